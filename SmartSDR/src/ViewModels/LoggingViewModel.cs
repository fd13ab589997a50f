/*
 * Exposes the radio's log modules as a bindable collection. Assigning Radio moves its
 * PropertyChanged subscription from the old radio to the new one. Each "LogModules" notification
 * builds a fresh ObservableCollection copy and announces ModuleCollection, which stays null until
 * the first such notification.
 */
using System.Windows;
using System.Collections.ObjectModel;

using Flex.UiWpfFramework.Mvvm;
using Flex.Smoothlake.FlexLib;

namespace SmartSDR.ViewModels
{
    public class LoggingViewModel : ObservableObject
    {
        private Radio _radio;

        public Radio Radio
        {
            get { return _radio; }
            set
            {
                if(_radio != null)
                    _radio.PropertyChanged -= Radio_PropertyChanged;

                _radio = value;

                if(_radio != null)
                    _radio.PropertyChanged += Radio_PropertyChanged;
            }
        }

        public LoggingViewModel(Radio radio)
        {


            Radio = radio;                                   

        }

        private void Radio_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_radio == null) return;
            if (e.PropertyName == "LogModules")
            {
                // A new collection replaces the old one instead of being edited in place. The
                // change is raised by hand because the auto-property does not notify.
                ModuleCollection = new ObservableCollection<LogModule>( _radio.LogModules);

                RaisePropertyChanged("ModuleCollection");
            }
        }


        public ObservableCollection<LogModule> ModuleCollection { get; set; }
    }
}
