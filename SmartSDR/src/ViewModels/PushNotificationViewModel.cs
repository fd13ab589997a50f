using System.Collections.ObjectModel;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// The notifications shown in the push notification window: the messages the radio puts up for the user
    /// </summary>
    public class PushNotificationViewModel : ObservableObject
    {
        private Radio _radio;

        /// <summary>
        /// The messages come in on the radio's thread: whoever shows them synchronizes on the list
        /// </summary>
        public ObservableCollection<PushNotificationMessageViewModel> Messages { get; } = new ObservableCollection<PushNotificationMessageViewModel>();

        public Radio Radio
        {
            get { return _radio; }
            set
            {
                // Detaching from the previous radio first stops its messages from landing here.
                // Assigning null only detaches.
                if (_radio != null) _radio.MessageReceived -= Radio_MessageReceived;
                _radio = value;
                if (_radio != null) _radio.MessageReceived += Radio_MessageReceived;
            }
        }

        private void Radio_MessageReceived(MessageSeverity severity, string msg)
        {
            // This locks the same object that readers of Messages lock on. The collection's change
            // events fire on the calling thread.
            lock (Messages) Messages.Add(new PushNotificationMessageViewModel(severity, msg));
        }
    }
}
