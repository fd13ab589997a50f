namespace CatWPF.ViewModels
{
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Windows;
    using Flex.Smoothlake.FlexLib;
    using Flex.UiWpfFramework.Mvvm;

    public class RadioListViewModel : ObservableObject
    {
        #region Private Data

        private IMainViewModel _mainViewModel;
        private SafeObservableCollection<RadioViewModel> _discoveredRadios;
        private SafeObservableCollection<RadioViewModel> _connectedRadios;

        /// <summary>
        /// Constructor for new view model
        /// </summary>
        /// <param name="mainViewModel"></param>
        public RadioListViewModel(IMainViewModel mainViewModel)
        {
            string[] commandLineArgs = System.Environment.GetCommandLineArgs();

            _mainViewModel = mainViewModel;

            _discoveredRadios = new SafeObservableCollection<RadioViewModel>();

            _connectedRadios = new SafeObservableCollection<RadioViewModel>();

            //register to receive radio events

            API.RadioAdded += API_RadioAdded;
            API.RadioRemoved += API_RadioRemoved;

            // Set before Init so they are already in place when Init runs.
            API.ProgramName = "CAT";
            API.IsGUI = false;

            // Handlers are attached before Init and the existing RadioList is replayed afterwards,
            // so radios found before and after Init are both listed; the duplicate check in
            // API_RadioAdded keeps a radio seen both ways from being added twice.
            API.Init();

            foreach (Radio r in API.RadioList)
            {
                API_RadioAdded(r);
            }
        }

        private void API_RadioAdded(Radio radio)
        {
            RadioViewModel newRadioVM = null;

            lock(_discoveredRadios)
            {
                //check if info already in collection, if not add a new RadioViewModel
                if (RadioInDiscoveredList(radio) == null)
                {
                    newRadioVM = new RadioViewModel(radio);

                    _discoveredRadios.Add(newRadioVM);
                }
            }

            //if nothing selected, select it
            if ((newRadioVM != null) && (_mainViewModel.RadioViewModel == null))
            {
                _mainViewModel.RadioViewModel = newRadioVM;
            }
        }

        private void API_RadioRemoved(Radio radio)
        {
            RadioViewModel rvm;

            lock (_discoveredRadios)
            {
                //check if radio is in collection, if so remove it
                rvm = RadioInDiscoveredList(radio);
                if (rvm != null)
                {
                    _discoveredRadios.Remove(rvm);

                    // Reference comparison works because the selection is always an instance taken
                    // from this list.
                    if (rvm == _mainViewModel.RadioViewModel)
                    {
                        //deselect it
                        _mainViewModel.RadioViewModel = null;
                    }

                }
            }

        }

        public void Radio_Disconnected(Radio radio)
        {
            RadioViewModel rvm;

            rvm = RadioInDiscoveredList(radio);
            if (rvm != null)
            {
                lock (_discoveredRadios)
                {
                    _discoveredRadios.Remove(rvm);
                }
            }
        }

        /// <summary>
        /// Property for holding all discovered radios (observable collection)
        /// </summary>
        public SafeObservableCollection<RadioViewModel> DiscoveredRadios
        {
            get
            {
                return _discoveredRadios;
            }

            set
            {
                _discoveredRadios = value;
                RaisePropertyChanged("DiscoveredRadios");

            }
        }

        /// <summary>
        /// Property for holding connected radios
        /// </summary>
        public SafeObservableCollection<RadioViewModel> ConnectedRadios
        {
            get
            {
                return _connectedRadios;
            }

        }

        #endregion

        #region Private Functions

        /// <summary>
        /// check if radio is already listed as discovered
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        private RadioViewModel RadioInDiscoveredList(Radio r)
        {
            // Callers may already hold this lock; Monitor locks are reentrant, so the nested lock
            // does not block.
            lock (_discoveredRadios)
            {
                foreach (RadioViewModel rvm in _discoveredRadios)
                {
                    // A radio is matched by Model and Serial, not by reference, so a new Radio
                    // object for the same unit finds the existing view model.
                    if ((rvm.Model == r.Model) && (rvm.Serial == r.Serial))
                    {
                        return rvm;
                    }
                }
            }
            return null;
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Function to connect a radio view model
        /// </summary>
        /// <param name="rvm"></param>
        /// <returns></returns>
        public bool ConnectRadio(RadioViewModel rvm)
        {
            // The view model is listed as connected before Connect is called, and stays listed
            // whatever Connect returns.
            lock (_connectedRadios)
            {
                if (!_connectedRadios.Contains(rvm))
                    _connectedRadios.Add(rvm);
            }

            return rvm.Radio.Connect();

        }

        /// <summary>
        /// Function to close active session
        /// </summary>
        public void DisconnectSession()
        {
            API.CloseSession();
        }

        #endregion
    }
}
