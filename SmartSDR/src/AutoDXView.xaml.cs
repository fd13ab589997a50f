/*
 * Hosts the AutoDX panel: the control creates its own AutoDXViewModel as data context and keeps it
 * informed as the radio changes. Assigning MainViewModel moves the change handler to the new
 * instance, passes that instance on to the AutoDX view model and rewires to its current
 * RadioViewModel. A new radio selection, or a change to that radio's AutoDXAvailable or Callsign,
 * triggers RefreshSliceSelection. The popout toggle asks the main window to pop the panel out or
 * back in, then saves the choice in user settings.
 */
using SmartSDR.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace SmartSDR
{
    /// <summary>
    /// Interaction logic for AutoDXView.xaml
    /// </summary>
    public partial class AutoDXView : UserControl
    {
        private readonly AutoDXViewModel _autoDXViewModel;
        private MainViewModel _mainViewModel;
        private RadioViewModel _radioViewModel;

        public AutoDXView()
        {
            InitializeComponent();
            _autoDXViewModel = new AutoDXViewModel();
            DataContext = _autoDXViewModel;
            this.autoDXSetup.DataContext = _autoDXViewModel;
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this cast happens once per
        /// instance; it throws if the application's main window is some other type.
        /// </summary>
        private MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;

        public MainViewModel MainViewModel
        {
            get { return _mainViewModel; }
            set
            {
                // Returning on the same instance keeps the handler from being attached twice.
                if (ReferenceEquals(_mainViewModel, value)) return;
                // Detaching from the previous model stops its changes from reaching this control
                // after a swap.
                if (_mainViewModel != null) _mainViewModel.PropertyChanged -= MainViewModel_PropertyChanged;
                _mainViewModel = value;
                if (_mainViewModel != null) _mainViewModel.PropertyChanged += MainViewModel_PropertyChanged;
                _autoDXViewModel.MainViewModel = _mainViewModel;
                SubscribeRadioViewModel();
            }
        }

        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a swap of the radio object matters here; other main-model changes are ignored.
            if (e.PropertyName == nameof(MainViewModel.RadioViewModel))
            {
                SubscribeRadioViewModel();
                _autoDXViewModel.RefreshSliceSelection();
            }
        }

        private void SubscribeRadioViewModel()
        {
            // When called off the UI thread, the method re-queues itself on the dispatcher and
            // returns, so _radioViewModel is swapped only on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(SubscribeRadioViewModel));
                return;
            }

            var next = _mainViewModel == null ? null : _mainViewModel.RadioViewModel;
            // An unchanged radio leaves the single existing subscription in place.
            if (ReferenceEquals(next, _radioViewModel)) return;

            if (_radioViewModel != null) _radioViewModel.PropertyChanged -= RadioViewModel_PropertyChanged;
            _radioViewModel = next;
            if (_radioViewModel != null) _radioViewModel.PropertyChanged += RadioViewModel_PropertyChanged;
        }

        private void RadioViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(RadioViewModel.AutoDXAvailable) &&
                e.PropertyName != nameof(RadioViewModel.Callsign))
            {
                return;
            }

            _autoDXViewModel.RefreshSliceSelection();
        }     

        private void autoDXViewPopoutButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate state takes the pop-in branch.
            if (autoDXViewPopoutButton.IsChecked == true)
            {
                _mainWindow.PopoutAutoDX();
                Properties.Settings.Default.IsAutoDXPoppedOut = true;
            }
            else
            {
                _mainWindow.PopinAutoDX();
                Properties.Settings.Default.IsAutoDXPoppedOut = false;
            }

            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Setting IsChecked from code does not raise Click, so this only updates the button and
        /// neither moves the panel nor saves settings.
        /// </summary>
        public void SetPopInButton(bool b)
        {
            this.autoDXViewPopoutButton.IsChecked = b;
        }
    }
}
