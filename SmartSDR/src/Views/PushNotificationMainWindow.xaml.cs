using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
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

            // the messages come in on the radio's thread
            BindingOperations.EnableCollectionSynchronization(viewModel.Messages, viewModel.Messages);
            DataContext = viewModel;
        }
    }
}
