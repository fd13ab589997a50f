using System.Windows;
using System.Windows.Controls;
using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for PushNotificationMainWindow.xaml
    /// </summary>
    public partial class PushNotificationMainWindow : Window
    {
        public PushNotificationMainWindow(PushNotificationViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
        }
    }
}
