using System.Collections.ObjectModel;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// The notifications shown in the push notification window
    /// </summary>
    public class PushNotificationViewModel : ObservableObject
    {
        public ObservableCollection<PushNotificationMessageViewModel> Messages { get; } = new ObservableCollection<PushNotificationMessageViewModel>();
    }
}
