/*
 * Code-behind for a window bound to the main view model that hides instead of closing, so the same
 * instance can be reopened.
 */
using System.Windows;
using System.Windows.Controls;

using Flex.UiWpfFramework.Mvvm;

using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
	/// <summary>
	/// Interaction logic for UnlockedFeaturesWindow.xaml
	/// </summary>
	public partial class UnlockedFeaturesWindow : Window
    {
        public UnlockedFeaturesWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            DataContext = mainViewModel;

            Closing += UnlockedFeaturesWindow_Closing;
        }

        private void UnlockedFeaturesWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the instance alive for reuse.
            Visibility = Visibility.Hidden;
            e.Cancel = true;
        }
    }
}
