/*
 * Tracks the panadapters and waterfalls that the connected radio reports, and keeps one
 * PanafallViewModel for each panadapter. Display settings shared by all of those view models are
 * also held here. When MainViewModel announces a new RadioViewModel, the radio event subscriptions
 * move to the new radio, and its existing panadapters are replayed through the same add handler.
 * Model objects are stored under list locks on the thread that raised the event. The matching view
 * model is then built or dropped later on the WPF dispatcher, which raises PanafallViewModelAdded
 * or PanafallViewModelRemoved. The active pan follows the selected slice, while pan fill, fill
 * color and click guide are saved to application settings and pushed to every view model.
 */
using System;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Threading;
using System.Windows;
using System.ComponentModel;
using Flex.UiWpfFramework.Mvvm;
using Flex.UiWpfFramework.Serializer;
using Flex.UiWpfFramework.Helpers;
using Flex.Util.Serializer;
using Flex.Util;
using Flex.Util.Serializer.Attributes;
using Flex.UiWpfFramework.Xmp;
using Flex.Smoothlake.FlexLib;
using System.IO.Compression;


namespace SmartSDR.ViewModels
{
    public class PanafallManager : ObservableObject
    {
        #region Private Properties

        #region Main View Model
        private MainViewModel _mainViewModel;
        #endregion Main View Model
        #region Radio View Model
        private RadioViewModel _radioViewModel;
        #endregion Radio View Model
        #region Panadapter Lists (Internal Storage)
        /// <summary>
        /// Each list is guarded by a lock on the list itself, and the add helpers skip items that
        /// are already present.
        /// </summary>
        private List<Panadapter> _panList = new List<Panadapter>();
        private List<Waterfall> _fallList = new List<Waterfall>();
        /// <summary>
        /// Changed on the dispatcher thread by the add and remove handlers, and locked whenever it
        /// is enumerated or searched under contention.
        /// </summary>
        private List<PanafallViewModel> _panafallViewModelList = new List<PanafallViewModel>();
        #endregion Panadapter Lists (Internal Storage)
        #region Active Panadapter and Active Panadapter View Model
        /// <summary>
        /// Null when no view model is active: a slice without a panadapter clears it, and so does
        /// removing the active view model.
        /// </summary>
        private PanafallViewModel _activePan = null;
        /// <summary>
        /// A public delegate field rather than an event. It is invoked right after the "ActivePan"
        /// property change notification.
        /// </summary>
        public EventHandler ActivePanChanged;
        #endregion Active Panadapter and Active Panadapter View Model
        #region Pan Fill Properties
        /// <summary>
        /// These fields cache the saved settings loaded in Init. Their setters write back and save
        /// only when the value actually changes.
        /// </summary>
        private int _panFill;
        private string _panFillColorHex;
        #endregion Pan Fill Properties
        #region Spot Click Guide Properties
        private bool _isClickGuideEnabled;
        #endregion Spot Click Guide Properties

        #endregion Private Properties

        #region Public Constructor

        /// <summary>
        /// The radio is not taken from mainViewModel here. RadioViewModel is assigned only when
        /// MainViewModel raises a change for "RadioViewModel".
        /// </summary>
        public PanafallManager(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;
            Init();
        }

        private void Init()
        {
            SpotsGlobalSettingsViewModel = new SpotsGlobalSettingsViewModel();
            // This single restored instance is passed to every PanafallViewModel created later.
            SpotsGlobalSettingsViewModel.RestoreSettings();
            _panFill = Properties.Settings.Default.PanFill;
            _panFillColorHex = Properties.Settings.Default.PanFillColorHex;
            _isClickGuideEnabled = Properties.Settings.Default.IsClickGuideEnabled;
        }
        #endregion Public Constructors

        #region Public Properties

        #region Spots Global Settings View Model
        public SpotsGlobalSettingsViewModel SpotsGlobalSettingsViewModel { get; set; }
        #endregion Spots Global Settings View Model

        #region Radio View Model
        public RadioViewModel RadioViewModel
        {
            get { return _radioViewModel; }
            set
            {
                // The lock serialises concurrent swaps. Assigning the current value again does
                // nothing, so no handlers are attached twice.
                lock (this)
                {
                    if (_radioViewModel != value)
                    {
                        // Handlers are detached from the old radio first, so that its later pan
                        // and waterfall events no longer reach this manager.
                        if (_radioViewModel != null)
                        {
                            var radio = _radioViewModel.Radio;
                            if (radio != null)
                            {
                                radio.PanadapterAdded -= Radio_PanadapterAdded;
                                radio.PanadapterRemoved -= Radio_PanadapterRemoved;
                                radio.WaterfallRemoved -= Radio_WaterfallRemoved;
                            }
                        }

                        _radioViewModel = value;
                        RaisePropertyChanged("RadioViewModel");

                        if (_radioViewModel != null)
                        {
                            var radio = _radioViewModel.Radio;
                            if (radio != null)
                            {
                                radio.PanadapterAdded += Radio_PanadapterAdded;
                                radio.PanadapterRemoved += Radio_PanadapterRemoved;
                                radio.WaterfallRemoved += Radio_WaterfallRemoved;

                                // The radio's list is locked while it is enumerated, so
                                // panadapters that already exist are replayed into
                                // Radio_PanadapterAdded. A pan that also arrives through the event
                                // is dropped by the duplicate check there.
                                lock (radio.PanadapterList)
                                {
                                    foreach (var pan in radio.PanadapterList)
                                    {
                                        // Each replayed panadapter is paired with the waterfall
                                        // whose parent stream ID is the pan's stream ID.
                                        var fall = radio.FindWaterfallByParentStreamID(pan.StreamID);
                                        Radio_PanadapterAdded(pan, fall);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When API.IsGUI is true, panadapters owned by other client handles are ignored. A pan
        /// already in _panList returns before its waterfall is stored or a second view model is
        /// queued.
        /// </summary>
        private void Radio_PanadapterAdded(Panadapter pan, Waterfall fall)
        {
            if (API.IsGUI && (pan.ClientHandle != _radioViewModel?.Radio?.ClientHandle))
            {
                return;
            }

            // The view model and radio are captured into locals, so the deferred lambda builds
            // with the radio current at event time even if RadioViewModel changes before it runs.
            var rvm = _radioViewModel;
            var radio = rvm?.Radio;
            if (radio == null)
            {
                return;
            }

            lock (_panList)
            {
                if (_panList.Contains(pan))
                {
                    return;
                }

                _panList.Add(pan);
            }
            AddWaterfall(fall);

            // BeginInvoke queues the work without waiting. The view model is created, listed and
            // announced on the UI thread, in that order, so subscribers see it already in the
            // list.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                PanafallViewModel pvm = new PanafallViewModel(radio, pan, fall, this.SpotsGlobalSettingsViewModel, rvm);
                AddPanafallViewModel(pvm);
                OnPanafallViewModelAdded(pvm);
            }));
        }

        /// <summary>
        /// Raised on the dispatcher thread by the queued work in the add and remove handlers.
        /// </summary>
        public delegate void PanafallViewModelAddedEventHandler(PanafallViewModel pvm);
        public event PanafallViewModelAddedEventHandler PanafallViewModelAdded;
        internal void OnPanafallViewModelAdded(PanafallViewModel pvm)
        {
            PanafallViewModelAdded?.Invoke(pvm);
        }

        public delegate void PanafallViewModelRemovedEventHandler(PanafallViewModel pvm);
        public event PanafallViewModelRemovedEventHandler PanafallViewModelRemoved;
        internal void OnPanafallViewModelRemoved(PanafallViewModel pvm)
        {
            PanafallViewModelRemoved?.Invoke(pvm);
        }

        /// <summary>
        /// The guards mirror the add handler. The model list is updated at once, while the view
        /// model lookup is queued on the dispatcher so that it runs after an add already queued for
        /// the same pan.
        /// </summary>
        private void Radio_PanadapterRemoved(Panadapter pan)
        {
            var rvm = _radioViewModel;
            if (rvm == null)
            {
                return;
            }

            var radio = rvm.Radio;
            if (radio == null)
            {
                return;
            }

            if ((API.IsGUI) && (pan.ClientHandle != radio.ClientHandle))
            {
                return;
            }
            RemovePan(pan);

            PanafallViewModel pvm = null;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (_panafallViewModelList)
                {
                    // Finds the view model built for this panadapter. If none exists yet, nothing
                    // is removed and no event is raised.
                    pvm = _panafallViewModelList.FirstOrDefault(x => x.Panadapter != null && x.Panadapter == pan);
                    if (pvm != null)
                    {
                        // RemovePanadapterViewModel locks the same list again, which works because
                        // Monitor locks are reentrant on the same thread. It also clears the
                        // active pan if this was it.
                        RemovePanadapterViewModel(pvm);
                        OnPanafallViewModelRemoved(pvm);
                    }
                }
            }));
        }

        /// <summary>
        /// Only the stored waterfall is dropped here. The view model goes away through the
        /// panadapter removal.
        /// </summary>
        private void Radio_WaterfallRemoved(Waterfall fall)
        {
            RemoveWaterfall(fall);
        }

        private void _mainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Notifications from any other MainViewModel instance are ignored, as is every
            // property except "RadioViewModel".
            MainViewModel mvm = sender as MainViewModel;
            if (mvm == null || mvm != _mainViewModel)
            {
                return;
            }

            if (e.PropertyName == "RadioViewModel")
            {
                RadioViewModel = _mainViewModel.RadioViewModel;
            }
        }
        #endregion Radio View Model

        #region Active Panadapter and Active Panadapter View Model
        public PanafallViewModel ActivePan { get { return _activePan; } }

        private void OnActivePanChanged(EventArgs e)
        {
            RaisePropertyChanged("ActivePan");
            ActivePanChanged?.Invoke(this, e);
        }

        /// <summary>
        /// A null argument blanks every view model. Otherwise the given one is unblanked and all
        /// others are blanked, and this loop runs without taking the list lock.
        /// </summary>
        public void BlankAllPansExceptPan(PanafallViewModel pvm)
        {
            if (pvm == null)
            {
                lock (_panafallViewModelList)
                {
                    _panafallViewModelList.ForEach(delegate(PanafallViewModel x) { x.IsBlanked = true; });
                }
                return;
            }

            foreach (PanafallViewModel x in _panafallViewModelList)
            {
                if (x != pvm)
                {
                    x.IsBlanked = true;
                }
                else
                {
                    x.IsBlanked = false;
                }
            }
        }

        /// <summary>
        /// A null slice view model or slice leaves the active pan unchanged. A slice with no
        /// panadapter clears it, as does a panadapter that has no view model yet, since
        /// FirstOrDefault returns null.
        /// </summary>
        internal void SetActivePanFromSliceViewModel(SliceViewModel svm)
        {
            if(svm == null)
            {
                return;
            }

            Slice slice = svm.Slice;
            if(slice == null)
            {
                return;
            }

            Panadapter panadapter = slice.Panadapter;
            if(panadapter == null)
            {
                _activePan = null;
                OnActivePanChanged(null);
                return;
            }

            lock (_panafallViewModelList)
            {
                PanafallViewModel panVM = _panafallViewModelList.FirstOrDefault(x => x.Panadapter == panadapter);
                _activePan = panVM;
                OnActivePanChanged(null);
            }
        }
        #endregion Active Panadapter and Active Panadapter View Model

        #region Panadapter Find

        /// <summary>
        /// Returns the first matching pan in insertion order, or null when this client handle owns
        /// none.
        /// </summary>
        public Panadapter GetFirstPanForClientHandle(uint clientHandle)
        {
            lock (_panList)
            {
                return _panList.FirstOrDefault(x => x.ClientHandle == clientHandle);
            }
        }

        /// <summary>
        /// Searches without taking the list lock and returns null when no view model wraps the
        /// given panadapter.
        /// </summary>
        public PanafallViewModel FindPVM(Panadapter panReference)
        {
            return _panafallViewModelList.FirstOrDefault(x => x.Panadapter == panReference);
        }

        #endregion Panadapter Find

        #region Pan Fill Properties
        //Pan Fill functions
        public int PanFill
        {
            get { return _panFill; }
            // Assigned through UpdateAllPanFills, which then pushes the stored value to every view
            // model.
            internal set 
            {
                if (_panFill != value)
                {
                    _panFill = value;
                    Properties.Settings.Default.PanFill = _panFill;
                    Properties.Settings.Default.Save();
                }
            }
        }

        public string PanFillColorHex
        {
            get { return _panFillColorHex; }
            // Holds the text form of the color set in UpdateAllPanFillColors.
            internal set
            {
                if (_panFillColorHex != value)
                {
                    _panFillColorHex = value;
                    Properties.Settings.Default.PanFillColorHex = _panFillColorHex;
                    Properties.Settings.Default.Save();
                }
            }
        }
        #endregion Pan Fill Properties

        #region Spot Click Guide Properties
        //Click Guide
        public bool IsClickGuideEnabled
        {
            get { return _isClickGuideEnabled; }
            // Assigned through UpdateAllClickTuneGuides.
            internal set
            {
                if (_isClickGuideEnabled != value)
                {
                    _isClickGuideEnabled = value;
                    Properties.Settings.Default.IsClickGuideEnabled = _isClickGuideEnabled;
                    Properties.Settings.Default.Save();
                }
            }
        }
        #endregion Spot Click Guide Properties

        #endregion Public Properties

        #region Panadapter List Methods
        private void AddPan(Panadapter pan)
        {
            lock (_panList)
            {
                if (!_panList.Contains(pan))
                {
                    _panList.Add(pan);
                }
            }
        }

        /// <summary>
        /// This helper and RemoveWaterfall drop the item only if it is present, under the same list
        /// lock the add paths use.
        /// </summary>
        private void RemovePan(Panadapter pan)
        {
            lock (_panList)
            {
                if (_panList.Contains(pan))
                {
                    _panList.Remove(pan);
                }
            }
        }

        private void AddWaterfall(Waterfall fall)
        {
            lock (_fallList)
            {
                if (!_fallList.Contains(fall))
                {
                    _fallList.Add(fall);
                }
            }
        }

        private void RemoveWaterfall(Waterfall fall)
        {
            lock (_fallList)
            {
                if (_fallList.Contains(fall))
                {
                    _fallList.Remove(fall);
                }
            }
        }

        /// <summary>
        /// Public entry point that also serves the dispatcher work in Radio_PanadapterAdded. Adding
        /// the same view model twice leaves a single entry.
        /// </summary>
        public void AddPanafallViewModel(PanafallViewModel pan_vm)
        {
            lock (_panafallViewModelList)
            {
                if (!_panafallViewModelList.Contains(pan_vm))
                {
                    _panafallViewModelList.Add(pan_vm);
                }
            }
        }

        /// <summary>
        /// The active pan is cleared and ActivePanChanged is raised before the view model leaves
        /// the list.
        /// </summary>
        public void RemovePanadapterViewModel(PanafallViewModel pvm)
        {
            if (_activePan == pvm)
            {
                _activePan = null;
                OnActivePanChanged(null);
            }

            lock (_panafallViewModelList)
            {
                if (_panafallViewModelList.Contains(pvm))
                {
                    _panafallViewModelList.Remove(pvm);
                }
            }
        }

        #endregion Panadapter and Waterfall Lists

        #region Panadapter and Waterfall Network Statistics

        /// <summary>
        /// Adds FFT and waterfall packet totals across all view models. For example, counts of
        /// 100+50 and 20+30 return 200.
        /// </summary>
        public int GetTotalPanafallPackets()
        {
            int count = 0;
            lock (_panafallViewModelList)
            {
                foreach (PanafallViewModel pvm in _panafallViewModelList)
                {
                    count += pvm.FFTPacketTotalCount + pvm.FallPacketTotalCount;
                }
            }
            return count;
        }

        /// <summary>
        /// Sums FFT and waterfall error counts in the same way as the packet totals.
        /// </summary>
        public int GetTotalPanafallPacketErrors()
        {
            int count = 0;
            lock (_panafallViewModelList)
            {
                foreach (PanafallViewModel pvm in _panafallViewModelList)
                {
                    count += pvm.FFTPacketErrorCount + pvm.FallPacketErrorCount;
                }
            }
            return count;
        }

        /// <summary>
        /// Resets the counters held by each view model. Both sums return 0 until new packets
        /// arrive.
        /// </summary>
        public void ResetNetworkStatistics()
        {
            lock (_panafallViewModelList)
            {
                foreach (PanafallViewModel pvm in _panafallViewModelList)
                {
                    pvm.ResetPanafallNetworkStatistics();
                }
            }
        }

        #endregion Panadapter and Waterfall Network Statistics

        #region Propagate changes to panafalls

        /// <summary>
        /// The setting is saved only if it changed, but the stored value is still pushed to every
        /// view model each time.
        /// </summary>
        public void UpdateAllPanFills(int panFill)
        {
            PanFill = panFill;
            lock (_panafallViewModelList)
            {
                foreach (var pvm in _panafallViewModelList)
                {
                    pvm.PanFill = PanFill;
                }
            }
        }

        public void UpdateAllPanFillColors(Color panFillColor)
        {
            // WPF Color.ToString gives the "#AARRGGBB" form, so opaque red is stored as
            // "#FFFF0000".
            PanFillColorHex = panFillColor.ToString();
            lock (_panafallViewModelList)
            {
                foreach (var pvm in _panafallViewModelList)
                {
                    pvm.PanFillColor = panFillColor;
                }
            }
        }

        /// <summary>
        /// As with pan fill, every view model is updated even when the saved flag was already
        /// equal.
        /// </summary>
        public void UpdateAllClickTuneGuides(bool isEnabled)
        {
            IsClickGuideEnabled = isEnabled;
            lock (_panafallViewModelList)
            {
                foreach (var pvm in _panafallViewModelList)
                {
                    pvm.IsClickGuideEnabled = IsClickGuideEnabled;
                }
            }
        }

        #endregion Propagate to Panafalls
    }
}
