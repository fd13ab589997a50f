/*
 * Loads the modem log control's XAML layout and adds no behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;

using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for ModemLogControl.xaml
    /// </summary>
    public partial class ModemLogControl : UserControl
    {
        public ModemLogControl()
        {
            InitializeComponent();
        }
    }
}
