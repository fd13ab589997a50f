/*
 * Hosts the CWX panel: a scrolling stack of AMU message rows, a task bar and a setup panel, all
 * bound to one CWXViewModel that the constructor creates. Property changes from that view model
 * and from each row's view model are re-posted through Dispatcher.BeginInvoke and handled by
 * string-keyed overloads. SetupOpen shows or hides the setup panel. A commit appends a new focused
 * row and registers the committed row with CWXViewModel, and ClearHistory removes the committed
 * rows. The pop-out toggle moves the panel through MainWindow and saves the choice to user
 * settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.UserControls;
using SmartSDR.ViewModels;

namespace SmartSDR
{
    public partial class CWXView : UserControl
    {
        #region Fields

        private PopOutWindowCWX _popOutWindow;

        private CWXViewModel _cwxViewModel;

        private RadioViewModel _radioViewModel;

        /// <summary>
        /// Cap on children in stackPanCWX: when AddNewAMU takes the count to 101, the oldest child
        /// is closed and removed, leaving 100.
        /// </summary>
        private const int MAX_NUM_AMUS = 100;
        #endregion

        #region Properties

        public CWXViewModel CWXViewModel { get { return _cwxViewModel; } }

        /// <summary>
        /// The setter passes a new radio view model on to the CWXViewModel so both hold the same
        /// instance. Assigning the current value again does nothing.
        /// </summary>
        public RadioViewModel RadioViewModel
        {
            get { return _radioViewModel; }
            set
            {
                if (_radioViewModel != value)
                {
                    _radioViewModel = value;

                    if (_cwxViewModel != null)
                    {
                        _cwxViewModel.RadioViewModel = _radioViewModel;
                    }
                }
            }
        }

        /// <summary>
        /// This runs as a field initializer before the constructor body, and the cast throws if the
        /// application's main window is not a MainWindow.
        /// </summary>
        readonly MainWindow _mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;

        #endregion


        // ----------------------------------------------------------------------------
        #region Constructor

        public CWXView()
        {
            this.InitializeComponent();

            _cwxViewModel = new CWXViewModel();
            _cwxViewModel.PropertyChanged += CWXViewModel_PropertyChanged;

            this.DataContext = _cwxViewModel;

            this.cwxTaskBar.CWXViewModel = _cwxViewModel;

            this.cwxSetup.DataContext = _cwxViewModel;

            // The first row is added without taking focus. Rows added after a commit ask for
            // focus.
            AddNewAMU(false);
        }

        #endregion

        private void CWXViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only SetupOpen is acted on, and the work is queued on the control's dispatcher
            // rather than run inside the change notification.
            if (e.PropertyName == nameof(_cwxViewModel.SetupOpen))
                Dispatcher.BeginInvoke(new Action(() => CWXViewModel_PropertyChanged(sender, e.PropertyName)));
        }

        private void CWXViewModel_PropertyChanged(object sender, string property_name)
        {
            var vm = sender as CWXViewModel;
            if (vm == null) return;

            if (property_name == nameof(_cwxViewModel.SetupOpen))
            {
                if (vm.SetupOpen)
                {
                    this.cwxSetup.Visibility = Visibility.Visible;
                }
                else
                {
                    // Hidden rather than Collapsed keeps the setup panel's layout space reserved.
                    this.cwxSetup.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Appends a row that shares the CWXViewModel and scrolls to the bottom. Focus is asked for
        /// from the Loaded handler, so it happens once the row has loaded.
        /// </summary>
        private void AddNewAMU(bool focus)
        {
            AMU amu = new AMU(_cwxViewModel);
            amu.AMUViewModel.PropertyChanged += AMUViewModel_PropertyChanged;
            this.stackPanCWX.Children.Add(amu);
            this._scrollViewer.ScrollToEnd();
            if (focus) amu.Loaded += amu_Loaded;

            if (this.stackPanCWX.Children.Count > MAX_NUM_AMUS) 
            {
                AMU amu_to_remove = this.stackPanCWX.Children[0] as AMU;
                // If the oldest child is not an AMU, nothing is trimmed and the count stays above
                // the cap.
                if (amu_to_remove == null) return;
                amu_to_remove.Close();
                this.stackPanCWX.Children.Remove(amu_to_remove);
            }
        }

        void amu_Loaded(object sender, RoutedEventArgs e)
        {
            AMU amu = sender as AMU;
            if (amu == null) return;

            amu.FocusMessage();
        }

        /// <summary>
        /// Only Committed, ClearHistory and Closing are acted on. Each is queued on the dispatcher
        /// and handled by the string overload below.
        /// </summary>
        private void AMUViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(AMUViewModel.Committed):
                case nameof(AMUViewModel.ClearHistory):
                case nameof(AMUViewModel.Closing):
                    this.Dispatcher.BeginInvoke(new Action(() => AMUViewModel_PropertyChanged(sender, e.PropertyName)));
                    break;
            }
        }

        private void AMUViewModel_PropertyChanged(object sender, string property_name)
        {
            var vm = sender as AMUViewModel;
            if (vm == null) return;

            switch (property_name)
            {
                case nameof(AMUViewModel.Committed):
                    if (vm.Committed)
                    {
                        // The fresh row is added before the committed view model is registered
                        // with CWXViewModel.
                        AddNewAMU(true);
                        this._cwxViewModel.AddAMU(vm);
                    }
                    break;

                case nameof(AMUViewModel.ClearHistory):
                    // Removing while walking forward shifts later children down, so i--
                    // re-examines the same index and adjacent committed rows are not skipped.
                    // Uncommitted rows stay.
                    for (int i = 0; i < this.stackPanCWX.Children.Count; i++)
                    {
                        AMU amu = this.stackPanCWX.Children[i] as AMU;
                        if (amu != null && amu.AMUViewModel.Committed)
                        {
                            amu.Close();
                            this.stackPanCWX.Children.Remove(amu);
                            i--;
                        }
                    }
                    break;

                case nameof(AMUViewModel.Closing):
                    // Detaches from a closing row's view model so its later changes no longer
                    // reach this view.
                    vm.PropertyChanged -= AMUViewModel_PropertyChanged;
                    break;
            }
        }

        private void cwxViewPopoutButton_Click(object sender, RoutedEventArgs e)
        {
            // The toggle state chooses between pop-out and pop-in, and the choice is written to
            // IsCWXPoppedOut and saved on every click.
            if (this.cwxViewPopoutButton.IsChecked.GetValueOrDefault())
            {
                _mainWindow.PopoutCWX();
                SmartSDR.Properties.Settings.Default.IsCWXPoppedOut = true;
            }
            else
            {
                _mainWindow.PopinCWX();
                SmartSDR.Properties.Settings.Default.IsCWXPoppedOut = false;
            }

            SmartSDR.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Setting IsChecked from code does not raise Click, so this only syncs the toggle. It does
        /// not call MainWindow or change the saved setting.
        /// </summary>
        public void SetPopInButton(bool b)
        {
            this.cwxViewPopoutButton.IsChecked = b;
        }
    }
}
