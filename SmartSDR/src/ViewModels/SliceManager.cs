/*
 * Keeps the radio's slices and the view models the UI shows for them. When the main view model's
 * RadioViewModel changes, the manager moves its SliceAdded and SliceRemoved handlers to the new
 * radio. Each added slice goes into a locked raw list, and those that qualify also get a
 * SliceViewModel, built on the UI dispatcher and announced through SliceViewModelAdded. Removal
 * mirrors this and saves the active slice's meter value, so the next view model starts from it.
 * The dBm visibility flag is saved in settings and copied to every view model when any one of them
 * changes it.
 */
using Flex.Smoothlake.FlexLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SmartSDR.Properties;
using Flex.UiWpfFramework.Mvvm;
using System.Threading;

namespace SmartSDR.ViewModels
{
    public class SliceManager
    {
        #region Private Fields
        private MainViewModel _mainViewModel;
        /// <summary>
        /// View models bound to the UI. The add and remove paths change it on the dispatcher, and
        /// readers work on SafeGetList snapshots.
        /// </summary>
        SafeObservableCollection<SliceViewModel> _svmList = new SafeObservableCollection<SliceViewModel>();
        /// <summary>
        /// Raw slices, including ones with no view model. It is guarded by locking on the list
        /// itself, and UpdateBoundGuiResources rebuilds view models from it.
        /// </summary>
        private List<Slice> _sliceList;
        /// <summary>
        /// Meter value given to each new view model. It starts at -127 and is overwritten when the
        /// active view model is removed.
        /// </summary>
        private float lastLevelMeterValue = -127f;
        bool _isDbmVisible;
        RadioViewModel _radioViewModel;
        AutoResetEvent _sliceVMCreatedARE = new AutoResetEvent(false);
        #endregion

        #region Ctor
        public SliceManager(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;

            // Subscribing here means a new RadioViewModel rewires the slice events through the
            // RadioViewModel setter.
            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;
            _sliceList = new List<Slice>();

            RestoreSettings();
        }

        // Restore any settings needed
        private void RestoreSettings()
        {
            _isDbmVisible = SmartSDR.Properties.Settings.Default.IsDbmVisible;
        }
        #endregion

        #region Public Methods
        public bool IsDbmVisible
        {
            get { return _isDbmVisible; }
            set
            {
                // Settings are only written and saved when the value actually changes, so repeated
                // sets with the same value don't save again.
                if (_isDbmVisible != value)
                {
                    _isDbmVisible = value;
                    SmartSDR.Properties.Settings.Default.IsDbmVisible = _isDbmVisible;
                    SmartSDR.Properties.Settings.Default.Save();
                }
            }
        }

        public SafeObservableCollection<SliceViewModel> SliceViewModels
        {
            get { return _svmList; }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Apply the IsDbmVisible setting to every slice
        /// </summary>
        private void UpdateAllIsDbmVisible(bool isDbmVisible)
        {
            // Runs from Svm_PropertyChanged when one view model changes its flag. Going through
            // the property saves the setting, and the loop then copies the value to every view
            // model.
            IsDbmVisible = isDbmVisible;

            foreach (SliceViewModel item in _svmList.SafeGetList())
            {
                item.IsDbmVisible = _isDbmVisible;
            }
        }

        private void _mainViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            MainViewModel mvm = sender as MainViewModel;
            // Events from any MainViewModel other than the owning one are ignored.
            if (mvm == null || mvm != _mainViewModel) return;
            if (e.PropertyName == "RadioViewModel")
            {
                RadioViewModel = mvm.RadioViewModel;
            }
        }

        RadioViewModel RadioViewModel
        {
            set
            {
                // The lock makes unsubscribing from the old radio and subscribing to the new one
                // happen as one step when two swaps race.
                lock (this)
                {
                    if (_radioViewModel != value)
                    {
                        if (_radioViewModel != null && _radioViewModel.Radio != null)
                        {
                            _radioViewModel.Radio.SliceAdded -= Radio_SliceAdded;
                            _radioViewModel.Radio.SliceRemoved -= Radio_SliceRemoved;
                        }

                        _radioViewModel = value;

                        if (_radioViewModel != null && _radioViewModel.Radio != null)
                        {
                            _radioViewModel.Radio.SliceAdded += Radio_SliceAdded;
                            _radioViewModel.Radio.SliceRemoved += Radio_SliceRemoved;
                        }
                    }
                }
            }
        }

        private void Radio_SliceAdded(Slice slc)
        {
            if (slc == null) return;
            // A local copy keeps the checks below and later use consistent if the radio view model
            // is swapped on another thread.
            RadioViewModel rvm = _radioViewModel;
            if (rvm == null) return;
            Radio radio = rvm.Radio;
            if (radio == null) return;
            if (API.IsGUI && slc.ClientHandle != radio.ClientHandle) return;    // Slice is for a different GUI client
            // Outside GUI mode, a slice whose handle doesn't match the selected GUI client, or
            // that arrives while none is selected, is only recorded raw. UpdateBoundGuiResources
            // can give it a view model later.
            if (!API.IsGUI)
            {
                // This is the client and another slice client is either not connected or not selected.  This slice is not meant for us.
                if (rvm.SelectedGuiClient == null || slc.ClientHandle != rvm.SelectedGuiClient.ClientHandle)
                {
                    AddSlice(slc);
                    return;
                }
            }
            // This is the client and the client handles match.
            AddSlice(slc);
            // BeginInvoke queues the view model creation on the UI thread, so the view model
            // appears only after this handler has returned.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CreateSliceViewModel(slc);
                }));            
        }

        /// <summary>
        /// Builds and registers a view model, makes it the active slice if its slice is active,
        /// seeds its meter, refreshes diversity state, then raises SliceViewModelAdded.
        /// </summary>
        private void CreateSliceViewModel(Slice slc)
        {
            if (slc == null) return;
            SliceViewModel svm = new SliceViewModel(_mainViewModel, slc);
            AddSliceViewModel(svm);
            if (svm.Active) _mainViewModel.ActiveSlice = svm;
            // For example, if the active slice was removed while showing -80, the next view model
            // starts at -80 instead of -127.
            svm.MeterValue = lastLevelMeterValue;
            // Diversity state depends on the full set of slices, so every view model is refreshed,
            // including the new one.
            foreach (SliceViewModel item in _svmList.SafeGetList())
            {
                item.UpdateDiversityState();
            }
            OnSliceViewModelAdded(svm);
            // The handler is attached after the added event, so property changes made by event
            // subscribers during that event are not forwarded.
            svm.PropertyChanged += Svm_PropertyChanged;
        }

        private void Svm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SliceViewModel svm = sender as SliceViewModel;
            if (svm == null) return;

            // Only IsDbmVisible is forwarded, so one view model's toggle reaches all of them.
            if (e.PropertyName == "IsDbmVisible")
            {
                UpdateAllIsDbmVisible(svm.IsDbmVisible);
            }
        }

        private void Radio_SliceRemoved(Slice slc)
        {
            if (slc == null) return;
            RadioViewModel rvm = _radioViewModel;
            if (rvm == null) return;
            Radio radio = rvm.Radio;
            if (radio == null) return;
            if (API.IsGUI && slc.ClientHandle != radio.ClientHandle) return;    // Slice is for a different GUI client
            // The raw list is updated at once on the event thread, and the view model is removed
            // later on the dispatcher.
            RemoveSlice(slc);
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Matching is by Slice reference. A slice that never got a view model leaves
                // nothing further to do.
                SliceViewModel svm = _svmList.SafeGetList().FirstOrDefault(x => x.Slice == slc);
                if (svm != null)
                {
                    RemoveSliceViewModel(svm);
                    OnSliceViewModelRemoved(svm);
                    svm.PropertyChanged -= Svm_PropertyChanged;
                }
            }));
        }

        public event SliceViewModelAddedEventHandler SliceViewModelAdded;
        public delegate void SliceViewModelAddedEventHandler(SliceViewModel svm);

        internal void OnSliceViewModelAdded(SliceViewModel svm)
        {
            if (SliceViewModelAdded != null)
            {
                SliceViewModelAdded(svm);
            }
        }

        public event SliceViewModelRemovedEventHandler SliceViewModelRemoved;
        public delegate void SliceViewModelRemovedEventHandler(SliceViewModel svm);

        internal void OnSliceViewModelRemoved(SliceViewModel svm)
        {
            if (SliceViewModelRemoved != null)
            {
                SliceViewModelRemoved(svm);
            }
        }

        public void AddSliceViewModel(SliceViewModel svm)
        {
            _svmList.Add(svm);
        }

        public void RemoveSliceViewModel(SliceViewModel svm)
        {
            // The active view model's meter is saved before removal so CreateSliceViewModel can
            // seed the next one.
            if (svm.Active)
            {
                lastLevelMeterValue = svm.MeterValue;
            }
            _svmList.Remove(svm);
        }

        public int GetSliceViewModelCount()
        {
            return _svmList.SafeCount;
        }

        public void AddSlice(Slice slc)
        {
            lock (_sliceList)
            {
                // Duplicates are not checked. A slice added twice is listed twice, and each
                // RemoveSlice call drops only its first occurrence.
                _sliceList.Add(slc);
            }
        }

        public void RemoveSlice(Slice slc)
        {
            lock (_sliceList)
            {
                _sliceList.Remove(slc);
            }
        }

        public bool ContainsSlice(Slice slc)
        {
            bool ret;
            lock (_sliceList)
            {
                ret = _sliceList.Contains(slc);
            }
            return ret;
        }

        internal void FavoriteModeSync()
        {
            // Copy the favorite modes to each slice
            foreach (SliceViewModel item in _svmList.SafeGetList())
            {
                // Copies the three favorite modes from the main view model to each view model.
                item.FavoriteMode0 = _mainViewModel.FavoriteMode0;
                item.FavoriteMode1 = _mainViewModel.FavoriteMode1;
                item.FavoriteMode2 = _mainViewModel.FavoriteMode2;
            }
        }

        public SliceViewModel GetSliceViewModelFromLetter(string sliceLetter)
        {
            // Returns the first view model with that letter, or null when none matches.
            return _svmList.SafeGetList().FirstOrDefault(svm => svm.Letter == sliceLetter);
        }

        public SliceViewModel GetFirstUnmutedSliceViewModel()
        {
            return _svmList.SafeGetList().FirstOrDefault(x => x.Mute == false);
        }

        /// <summary>
        /// Moves activity to the next view model in list order and wraps around. With three view
        /// models, active at index 2 gives index 0, and active at index 1 gives index 2. If none is
        /// active, nothing changes.
        /// </summary>
        public void ChangeActiveSliceToNext()
        {
            SliceViewModel svm = null;
            List<SliceViewModel> l = _svmList.SafeGetList();
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i].Active)
                {
                    if (i == (l.Count - 1))
                    {
                        svm = l[0];
                    }
                    else
                    {
                        svm = l[i + 1];
                    }
                    break;
                }
            }
            if (svm != null)
            {
                svm.Active = true;
            }
        }

        public void UpdateSplitSliceState(SliceViewModel parentSliceVM)
        {
            // A true IsSplitSlicePartner means split is being turned on; otherwise it is being
            // turned off.
            if (parentSliceVM.IsSplitSlicePartner)
            {
                // Split turn "On"
                Radio radio = _mainViewModel.RadioViewModel?.Radio;
                if (radio == null) return;
                // A null clone result makes WaitForSplitSVM return null, and the continuation then
                // does nothing.
                Slice splitSlice = radio.RequestCloneSliceBlocking(parentSliceVM.Slice);
                                   
                // The polling runs in a task so the caller isn't held for up to five seconds. The
                // continuation then links the two view models both ways and marks the clone as the
                // transmit and split slice.
                Task<SliceViewModel>.Factory.StartNew(() => WaitForSplitSVM(splitSlice)).ContinueWith(t =>
                {                    
                    SliceViewModel splitSVM = t.Result;
                    if (splitSVM == null) return;
                    splitSVM.IsTransmitSlice = true;
                    splitSVM.IsSplitSlice = true;
                    splitSVM.SplitSlicePartner = parentSliceVM;
                    parentSliceVM.SplitSlicePartner = splitSVM;
                });
            }
            else
            {
                if (parentSliceVM?.SplitSlicePartner == null)
                {
                    // Split turn "Off" without split Slice VM
                    Trace.WriteLine("Split Slice Partner did not exist!");
                    return; 
                }

                // Split turned "Off" with split Slice VM
                bool parentIsTransmitSlice = parentSliceVM.SplitSlicePartner.IsTransmitSlice;
                parentSliceVM.SplitSlicePartner.Close(true);
                if(parentIsTransmitSlice) parentSliceVM.IsTransmitSlice = true;
            }
        }
        private SliceViewModel WaitForSplitSVM(Slice splitSlice)
        {
            if (splitSlice == null) return null;
            SliceViewModel splitSVM = null;

            // try multiple times to wait for the SVM, fail if it takes too long
            int waitTimes = 50;
            // Up to 50 tries 100 ms apart, so about five seconds, matching by slice letter. The
            // view model appears only after the dispatcher runs CreateSliceViewModel.
            while (splitSVM == null && waitTimes-- > 0)
            {
                splitSVM = _svmList.SafeGetList().FirstOrDefault(svm => svm.Letter == splitSlice.Letter);
                if (splitSVM == null)
                {
                    System.Threading.Thread.Sleep(100); // ms
                    continue; // try again
                }
            }
            return splitSVM;
        }

        /// <summary>
        /// Discards all view models and recreates them only for raw slices whose handle matches the
        /// selected GUI client. With no radio view model, or no selected client, the list stays
        /// empty.
        /// </summary>
        public void UpdateBoundGuiResources()
        {
            // Need to take care that we're in the UI thread, etc.
            SliceViewModel[] svms = _svmList.SafeGetList().ToArray();
            // Clearing directly skips RemoveSliceViewModel, so lastLevelMeterValue is not updated
            // by this rebuild.
            _svmList.Clear();
            foreach (SliceViewModel svm in svms)
            {
                if (svm != null)
                {
                    OnSliceViewModelRemoved(svm);
                    svm.PropertyChanged -= Svm_PropertyChanged;
                }
            }

            RadioViewModel rvm = _radioViewModel;
            if (rvm == null) return;

            Slice[] sliceResources;
            lock (_sliceList)
            {
                // A snapshot is taken under the lock so CreateSliceViewModel runs without holding
                // it.
                sliceResources = _sliceList.ToArray();
            }

            foreach (Slice slc in sliceResources)
            {
                if (rvm.SelectedGuiClient != null && slc.ClientHandle == rvm.SelectedGuiClient.ClientHandle)
                {
                    CreateSliceViewModel(slc);
                }
            }
        }
        #endregion
    }
}
