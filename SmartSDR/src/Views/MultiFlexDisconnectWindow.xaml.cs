using System.Windows;
using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
    /// <summary>
    /// Lets the user disconnect one or all of the radio's stations before connecting
    /// </summary>
    public partial class MultiFlexDisconnectWindow : Window
    {
        public MultiFlexDisconnectWindow(RadioChooserViewModel radioChooserViewModel)
        {
            InitializeComponent();
            // The window binds to the chooser's own view model instance, so both show and change
            // the same state.
            DataContext = radioChooserViewModel;
        }
    }
}
