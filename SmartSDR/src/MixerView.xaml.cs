/*
 * Code-behind for a user control whose constructor only loads its XAML markup.
 */
using SmartSDR.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR
{
    public partial class MixerView : UserControl
    {

        public MixerView()
        {

            InitializeComponent();

        }
    }
}
