/*
 * Connects a radio slice's AutoDX automation to WPF bindings. Setting MainViewModel subscribes to
 * the available slices. RefreshSliceSelection then picks a CW listening slice, and the Slice
 * setter detaches from the old slice's AutoDX and attaches to the new one. Radio changes arrive
 * through AutoDX_PropertyChanged and Slice_PropertyChanged and are re-raised as view-model
 * properties. Four timing settings go through slider fields with hold, send and sync steps so that
 * drags and radio echoes do not fight. Sent and decoded CW text leave through events, and a QSO
 * tally is accumulated from the radio's raw counter under a lock.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// View model for the AutoDX panel. Every slice-dependent member reads _slice or _autoDX and
    /// falls back to a neutral value while they are null.
    /// </summary>
    public class AutoDXViewModel : ObservableObject
    {
        /// <summary>
        /// The attached radio slice. It is set only through the Slice property, which keeps event
        /// subscriptions paired.
        /// </summary>
        private Slice _slice;
        /// <summary>
        /// The AutoDX object of _slice, captured in Attach and cleared in Detach. Handlers test it
        /// for null to ignore events after detaching.
        /// </summary>
        private AutoDX _autoDX;
        private SliceViewModel _selectedRxSlice;
        /// <summary>
        /// Running QSO total shown to the user. It is independent of the radio's raw counter, which
        /// may drop back.
        /// </summary>
        private uint _qsoTally;
        /// <summary>
        /// Last raw counter value read from the radio, used as the baseline for the next increment.
        /// </summary>
        private uint _qsoRawSeen;
        /// <summary>
        /// False until the first counter reading after Attach or Detach, so that reading only sets
        /// the baseline and adds nothing.
        /// </summary>
        private bool _qsoRawSeenValid;
        /// <summary>
        /// The only AutoDX whose counter events are counted. Events from any other instance are
        /// ignored.
        /// </summary>
        private AutoDX _qsoBaselineOwner;
        /// <summary>
        /// Guards the four QSO fields together, because the tally and its baseline must change as a
        /// unit.
        /// </summary>
        private readonly object _qsoLock = new object();
        /// <summary>
        /// The following field groups share one pattern per setting. The slider value lives in the
        /// field and the value at drag start in the AtHold field. Held is true while dragging.
        /// SuppressSync is true during a write to the radio. The Sent field holds the last value
        /// written or accepted, where -1 means none.
        /// </summary>
        private double _txDelaySec;
        private double _txDelaySecAtHold;
        private bool _txDelayHeld;
        private bool _txDelaySuppressSync;
        private int _txDelaySentMs = -1;
        private double _awaitReplySec;
        private double _awaitReplySecAtHold;
        private bool _awaitReplyHeld;
        private bool _awaitReplySuppressSync;
        private int _awaitReplySentMs = -1;
        private double _timeoutMin;
        private double _timeoutMinAtHold;
        private bool _timeoutHeld;
        private bool _timeoutSuppressSync;
        private int _timeoutSentMs = -1;
        private int _callRetries;
        private int _callRetriesAtHold;
        private bool _callRetriesHeld;
        private bool _callRetriesSuppressSync;
        private int _callRetriesSent = -1;
        /// <summary>
        /// Slider changes smaller than this are treated as no change, so floating-point jitter does
        /// not trigger a send.
        /// </summary>
        private const double SLIDER_EPSILON = 0.0005;

        public static readonly SolidColorBrush RxBrush = new SolidColorBrush(Color.FromRgb(0x7C, 0xFC, 0x7C));
        public static readonly SolidColorBrush TxBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));

        /// <summary>
        /// Freezing makes the shared static brushes immutable, so any thread can use them.
        /// </summary>
        static AutoDXViewModel()
        {
            RxBrush.Freeze();
            TxBrush.Freeze();
        }

        /// <summary>
        /// Carries a text segment and whether it was transmitted (true) or decoded from reception
        /// (false).
        /// </summary>
        public event Action<string, bool> DecodeSegmentAppended;

        /// <summary>
        /// Raised on every Detach and by ClearDecodedTextCommand so the view can empty its text
        /// display.
        /// </summary>
        public event Action DecodeCleared;

        /// <summary>
        /// Non-transmit CW slices that can be chosen for listening. SyncRxSliceChoices updates this
        /// collection in place instead of replacing it, so bindings keep the same instance.
        /// </summary>
        public SafeObservableCollection<SliceViewModel> RxSliceChoices { get; } =
            new SafeObservableCollection<SliceViewModel>();
        /// <summary>
        /// Slice view models currently subscribed to SliceViewModel_PropertyChanged. Keeping them
        /// in a list allows each one to be unsubscribed exactly once.
        /// </summary>
        private readonly List<SliceViewModel> _watchedSlices = new List<SliceViewModel>();

        public AutoDXViewModel() { }

        #region Radio slice
        public Slice Slice
        {
            get => _slice;
            // Detach runs before the new value is stored, so the old AutoDX is disabled and
            // unhooked first. Clearing the slice also clears the tally, while switching to another
            // slice keeps it. RaiseAll then refreshes every binding that depends on the slice.
            set
            {
                if (_slice == value) return;
                Detach();
                _slice = value;
                if (value == null) ResetQsoTally();
                Attach();
                RaiseAll();
            }
        }

        private void Attach()
        {
            if (_slice == null) return;
            _autoDX = _slice.AutoDX;
            // A new baseline owner with an invalid baseline means the new AutoDX's first counter
            // reading is taken as the starting point, not as new QSOs.
            lock (_qsoLock)
            {
                _qsoBaselineOwner = _autoDX;
                _qsoRawSeenValid = false;
            }
            _slice.PropertyChanged += Slice_PropertyChanged;
            if (_autoDX != null)
            {
                _autoDX.PropertyChanged += AutoDX_PropertyChanged;
                _autoDX.SentTextTransmitted += AutoDX_SentText;
                // After the status request, the four timing sliders are set from the values the
                // AutoDX object currently holds.
                _autoDX.RequestStatus();
                SyncTxDelayFromRadio();
                SyncAwaitReplyFromRadio();
                SyncTimeoutFromRadio();
                SyncCallRetriesFromRadio();
            }
        }

        private void Detach()
        {
            if (_slice != null) _slice.PropertyChanged -= Slice_PropertyChanged;
            if (_autoDX != null)
            {
                // Leaving a slice switches its automation off, so AutoDX does not keep running on
                // a slice the panel no longer shows.
                if (_autoDX.Enabled) _autoDX.Enabled = false;
                _autoDX.PropertyChanged -= AutoDX_PropertyChanged;
                _autoDX.SentTextTransmitted -= AutoDX_SentText;
            }
            _autoDX = null;
            _slice = null;
            // Resetting the sent markers to -1 makes the next sync accept whatever the radio
            // reports, even a value equal to an earlier one. Clearing the holds stops a drag that
            // was in progress from blocking those syncs.
            _txDelaySentMs = _awaitReplySentMs = _timeoutSentMs = _callRetriesSent = -1;
            _txDelayHeld = _awaitReplyHeld = _timeoutHeld = _callRetriesHeld = false;
            lock (_qsoLock)
            {
                _qsoBaselineOwner = null;
                _qsoRawSeenValid = false;
            }
            DecodeCleared?.Invoke();
        }
        #endregion

        public bool IsAvailable
        {
            // Local copies keep the null check and the later reads on the same objects. ChainMode
            // takes precedence, and DemodMode is used only when ChainMode is null or empty.
            get
            {
                AutoDX autoDX = _autoDX;
                Slice slice = _slice;
                if (autoDX == null || slice == null) return false;
                string mode = slice.ChainMode;
                return IsCwMode(string.IsNullOrEmpty(mode) ? slice.DemodMode : mode);
            }
        }

        /// <summary>
        /// An enabled session stays armable even with a setup fault, so the user can still switch
        /// it off.
        /// </summary>
        public bool IsArmable => Enabled || (IsAvailable && !HasSetupFault);

        public double ReadoutOpacity => IsAvailable ? 1.0 : 0.4;

        public bool Enabled
        {
            get => _autoDX != null && _autoDX.Enabled;
            set
            {
                // Without an AutoDX the value is not stored. Raising Enabled makes a bound toggle
                // read back false and revert.
                AutoDX autoDX = _autoDX;
                if (autoDX != null) autoDX.Enabled = value;
                else RaisePropertyChanged("Enabled");
            }
        }

        private string RadioCallsign => MainViewModel?.RadioViewModel?.Callsign ?? "";

        /// <summary>
        /// Limits a value to min..max inclusive. For example, Clamp(50, 100, 2000) gives 100.
        /// </summary>
        private static int Clamp(int ms, int min, int max) =>
            ms < min ? min : (ms > max ? max : ms);

        /// <summary>
        /// Returns true when the call was posted to the UI dispatcher, and the caller must then
        /// return. It returns false on the UI thread or when there is no application dispatcher, so
        /// the caller runs inline.
        /// </summary>
        private bool MarshalToUi(Action again)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) return false;
            dispatcher.BeginInvoke(again);
            return true;
        }

        /// <summary>
        /// Uses the same ChainMode-then-DemodMode rule as IsAvailable, applied to a slice view
        /// model.
        /// </summary>
        private static bool IsCw(SliceViewModel slice)
        {
            if (slice == null) return false;
            string mode = slice.ChainMode;
            return IsCwMode(string.IsNullOrEmpty(mode) ? slice.DemodMode : mode);
        }

        /// <summary>
        /// Rounds both frequencies to millionths of their unit before comparing. For example,
        /// 14.0250004 and 14.025 both become 14025000 and count as equal.
        /// </summary>
        private static bool SameFrequency(SliceViewModel a, SliceViewModel b)
        {
            return Math.Round(a.Freq * 1e6) == Math.Round(b.Freq * 1e6);
        }

        /// <summary>
        /// Mode names match without regard to case, so "cw" counts as CW.
        /// </summary>
        private static bool IsCwMode(string mode) =>
            string.Equals(mode, "CW", StringComparison.OrdinalIgnoreCase);

        #region Slice selection and setup checks
        public MainViewModel MainViewModel
        {
            get => _mainViewModel;
            // Handlers move from the old main view model to the new one, so neither leaks nor
            // fires twice. The slice selection is then rebuilt against the new slice list.
            set
            {
                if (_mainViewModel == value) return;
                if (_mainViewModel != null)
                {
                    _mainViewModel.PropertyChanged -= MainViewModel_PropertyChanged;
                    _mainViewModel.AvailableSlices.CollectionChanged -= AvailableSlices_CollectionChanged;
                }
                _mainViewModel = value;
                if (_mainViewModel != null)
                {
                    _mainViewModel.PropertyChanged += MainViewModel_PropertyChanged;
                    _mainViewModel.AvailableSlices.CollectionChanged += AvailableSlices_CollectionChanged;
                }
                RaisePropertyChanged("MainViewModel");
                RefreshSliceSelection();
            }
        }
        private MainViewModel _mainViewModel;

        private void SyncRxSliceChoices()
        {
            // Transmit slices and non-CW slices are excluded. Existing items not in the wanted
            // list are removed first, then missing ones are added, so items that stay keep their
            // position.
            var wanted = _mainViewModel == null
                ? new List<SliceViewModel>()
                : _mainViewModel.AvailableSlices
                    .Where(s => s != null && !s.IsTransmitSlice && IsCw(s)).ToList();
            foreach (SliceViewModel s in RxSliceChoices.SafeGetList())
                if (!wanted.Contains(s)) RxSliceChoices.Remove(s);
            foreach (SliceViewModel s in wanted)
                if (!RxSliceChoices.SafeContains(s)) RxSliceChoices.Add(s);
        }

        public SliceViewModel SelectedRxSlice
        {
            get => _selectedRxSlice;
            set
            {
                // A selection is stored even when the radio lacks AutoDX, but then no Slice is
                // attached. This lets the selection survive until support appears.
                if (_selectedRxSlice == value) return;
                _selectedRxSlice = value;
                Slice = (value == null || !IsAutoDXOnRadio) ? null : value.Slice;
                RaisePropertyChanged("SelectedRxSlice");
                RaisePropertyChanged("RxSliceText");
                RaiseSetup();
            }
        }

        public bool IsAutoDXOnRadio =>
            _mainViewModel != null && _mainViewModel.RadioViewModel != null &&
            _mainViewModel.RadioViewModel.AutoDXAvailable;

        /// <summary>
        /// The first slice flagged for transmit. Any further transmit slices are ignored.
        /// </summary>
        private SliceViewModel TxSlice =>
            _mainViewModel?.AvailableSlices.FirstOrDefault(s => s != null && s.IsTransmitSlice);

        public string RxSliceText => _selectedRxSlice?.Letter ?? "none";
        public string TxSliceText => TxSlice?.Letter ?? "none";

        public string SetupFault
        {
            get
            {
                // Without a main view model there is nothing to check, so no fault is reported. An
                // unsupported radio returns a single message right away.
                if (_mainViewModel == null) return null;
                if (!IsAutoDXOnRadio) return "This radio does not support AutoDX.";
                SliceViewModel rx = _selectedRxSlice;
                SliceViewModel tx = TxSlice;
                var faults = new List<string>();
                // Faults accumulate. For example, no listening slice while choices exist plus no
                // TX slice gives two bulleted lines joined by newlines, while a single fault is
                // returned without a bullet.
                if (rx == null)
                    faults.Add(RxSliceChoices.SafeCount == 0
                        ? "No slice can listen for the DX. AutoDX needs a CW slice other than the transmitter."
                        : "Choose the slice to listen for the DX on.");
                else if (!IsCw(rx)) faults.Add("The listening slice (" + rx.Letter + ") is not in CW.");
                if (tx == null) faults.Add("No slice is set to transmit. Designate a TX slice.");
                else if (tx != rx && !IsCw(tx)) faults.Add("The transmit slice (" + tx.Letter + ") is not in CW.");
                if (rx != null && tx != null)
                {
                    if (rx == tx) faults.Add("The listening slice is the transmitter. AutoDX needs a separate TX slice.");
                    else if (SameFrequency(rx, tx)) faults.Add("Both slices are on the same frequency. AutoDX needs split.");
                }
                if (string.IsNullOrEmpty(RadioCallsign)) faults.Add("The radio has no callsign. Set one in Settings.");
                if (faults.Count == 0) return null;
                return faults.Count == 1 ? faults[0]
                    : string.Join(Environment.NewLine, faults.Select(f => "• " + f));
            }
        }

        public bool HasSetupFault => SetupFault != null;

        /// <summary>
        /// Reposts itself to the UI thread when called elsewhere, because it changes bound
        /// collections and the selection.
        /// </summary>
        public void RefreshSliceSelection()
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke((Action)RefreshSliceSelection);
                return;
            }
            SliceViewModel previous = _selectedRxSlice;
            WatchSlices();
            SyncRxSliceChoices();
            List<SliceViewModel> choices = RxSliceChoices.SafeGetList();
            // When the previous selection has just disappeared, it is cleared but not replaced in
            // this pass. The first choice is picked automatically only on a later refresh that
            // starts with nothing selected.
            bool staleDeselect = previous != null && !choices.Contains(previous);
            if (_selectedRxSlice != null && !choices.Contains(_selectedRxSlice)) SelectedRxSlice = null;
            if (_selectedRxSlice == null && !staleDeselect && IsAutoDXOnRadio)
                SelectedRxSlice = choices.FirstOrDefault();
            else if (_selectedRxSlice != null && !IsAutoDXOnRadio)
                Slice = null;
            RaiseSetup();
        }

        private void WatchSlices()
        {
            var wanted = _mainViewModel == null
                ? new List<SliceViewModel>()
                : _mainViewModel.AvailableSlices.Where(s => s != null).ToList();
            // The loop runs backwards, so RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = _watchedSlices.Count - 1; i >= 0; i--)
                if (!wanted.Contains(_watchedSlices[i]))
                {
                    _watchedSlices[i].PropertyChanged -= SliceViewModel_PropertyChanged;
                    _watchedSlices.RemoveAt(i);
                }
            foreach (SliceViewModel s in wanted)
                if (!_watchedSlices.Contains(s))
                {
                    s.PropertyChanged += SliceViewModel_PropertyChanged;
                    _watchedSlices.Add(s);
                }
        }

        private void SliceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Transmit flag and mode changes can change which slices qualify, so they rebuild the
            // selection. Frequency and letter changes only alter the fault text and labels.
            switch (e.PropertyName)
            {
                case "IsTransmitSlice":
                case "ChainMode":
                case "DemodMode":
                    RefreshSliceSelection();
                    break;
                case "Freq":
                case "Letter":
                    RaiseSetup();
                    break;
            }
        }

        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RadioViewModel") RefreshSliceSelection();
        }

        private void AvailableSlices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshSliceSelection();
        }

        /// <summary>
        /// Re-raises everything shown in the setup area after any slice or radio change.
        /// </summary>
        private void RaiseSetup()
        {
            RaisePropertyChanged("RxSliceChoices");
            RaisePropertyChanged("RxSliceText");
            RaisePropertyChanged("TxSliceText");
            RaisePropertyChanged("SetupFault");
            RaisePropertyChanged("HasSetupFault");
            RaisePropertyChanged("IsArmable");
            RaisePropertyChanged("IsAutoDXOnRadio");
        }
        #endregion

        #region Automation settings
        public string Detect
        {
            get => _autoDX?.Detect ?? "";
            set
            {
                AutoDX autoDX = _autoDX;
                if (autoDX != null) autoDX.Detect = value;
                else RaisePropertyChanged("Detect");
            }
        }

        public AutoDXTrigger Trigger
        {
            // When no AutoDX is attached, the trigger reads as CallOrUp.
            get => _autoDX?.Trigger ?? AutoDXTrigger.CallOrUp;
            set
            {
                AutoDX autoDX = _autoDX;
                if (autoDX != null) autoDX.Trigger = value;
                else RaisePropertyChanged("Trigger");
                RaisePropertyChanged("TriggerText");
            }
        }

        private static readonly string[] _triggerLabels = { "Call or Up", "Call + Up", "Up only" };
        public IEnumerable<string> TriggerChoices => _triggerLabels;

        /// <summary>
        /// Maps the enum's numeric value to a label by position, so label order must match the enum
        /// order. An unknown value shows "—", and setting an unrecognised label does nothing.
        /// </summary>
        public string TriggerText
        {
            get
            {
                int index = (int)Trigger;
                return (index < 0 || index >= _triggerLabels.Length) ? "—" : _triggerLabels[index];
            }
            set
            {
                int index = Array.IndexOf(_triggerLabels, value);
                if (index < 0) return;
                Trigger = (AutoDXTrigger)index;
            }
        }

        public string Exchange
        {
            get => _autoDX?.Exchange ?? "";
            set
            {
                AutoDX autoDX = _autoDX;
                if (autoDX != null) autoDX.Exchange = value;
                else RaisePropertyChanged("Exchange");
            }
        }

        /// <summary>
        /// Writes milliseconds straight to the AutoDX, without the hold and rounding path that
        /// AwaitReplySeconds uses.
        /// </summary>
        public int AwaitReplyMs
        {
            get => _autoDX?.AwaitReplyMs ?? 0;
            set
            {
                AutoDX autoDX = _autoDX;
                if (autoDX != null) autoDX.AwaitReplyMs = value;
                else RaisePropertyChanged("AwaitReplyMs");
            }
        }
        #endregion

        #region Listen before call
        /// <summary>
        /// The slider stores seconds. While a drag holds the value, nothing is sent, and the value
        /// is sent when HoldTxDelay(false) is called.
        /// </summary>
        public double TxDelaySeconds
        {
            get => _txDelaySec;
            set
            {
                if (Math.Abs(_txDelaySec - value) < SLIDER_EPSILON) return;
                _txDelaySec = value;
                RaisePropertyChanged("TxDelaySeconds");
                RaisePropertyChanged("TxDelayText");
                if (!_txDelayHeld) SendTxDelay();
            }
        }

        private bool SendTxDelay()
        {
            AutoDX autoDX = _autoDX;
            if (autoDX == null) return false;
            // Rounds to tenths of a second. For example, 1.26 s gives Math.Round(12.6) = 13, which
            // becomes 1300 ms. A value equal to the last one sent is not written again.
            int ms = (int)Math.Round(_txDelaySec * 10) * 100;
            if (ms == _txDelaySentMs) return false;
            // The suppress flag makes a property-change echo raised during this write return early
            // in SyncTxDelayFromRadio. The finally block clears the flag even if the write throws.
            _txDelaySuppressSync = true;
            try { autoDX.TxDelayMs = ms; }
            finally { _txDelaySuppressSync = false; }
            // Stores what the AutoDX property reports after the write, so a later echo of that
            // same value is recognised and ignored.
            _txDelaySentMs = autoDX.TxDelayMs;
            return true;
        }

        /// <summary>
        /// Runs on the UI thread. It ignores radio values during a write, during a drag, and when
        /// the value equals the last one sent. An echo posted from another thread arrives after the
        /// suppress flag is cleared and is dropped by that last comparison.
        /// </summary>
        private void SyncTxDelayFromRadio()
        {
            if (MarshalToUi(SyncTxDelayFromRadio)) return;
            if (_txDelaySuppressSync) return;
            int ms = _autoDX?.TxDelayMs ?? 0;
            if (_txDelayHeld) return;
            if (ms == _txDelaySentMs) return;
            _txDelaySentMs = ms;
            // Only the slider value is clamped to 0.1–2.0 s, while the unclamped milliseconds are
            // remembered. For example, 50 ms shows 0.1 s. The field is assigned directly, so
            // nothing is sent back.
            _txDelaySec = Clamp(ms, 100, 2000) / 1000.0;
            RaisePropertyChanged("TxDelaySeconds");
            RaisePropertyChanged("TxDelayText");
        }

        /// <summary>
        /// Pressing records the value at drag start once, and repeated presses keep that first
        /// value. Releasing sends when the slider moved at least epsilon. When there is nothing to
        /// send, it pulls the radio's value instead, which also picks up changes ignored during the
        /// hold.
        /// </summary>
        public void HoldTxDelay(bool held)
        {
            if (held)
            {
                if (!_txDelayHeld) _txDelaySecAtHold = _txDelaySec;
                _txDelayHeld = true;
                return;
            }
            if (!_txDelayHeld) return;
            _txDelayHeld = false;
            if (Math.Abs(_txDelaySec - _txDelaySecAtHold) >= SLIDER_EPSILON)
            {
                if (!SendTxDelay()) SyncTxDelayFromRadio();
            }
            else SyncTxDelayFromRadio();
        }

        /// <summary>
        /// Same press and release handling as HoldTxDelay, for the await-reply slider.
        /// </summary>
        public void HoldAwaitReply(bool held)
        {
            if (held)
            {
                if (!_awaitReplyHeld) _awaitReplySecAtHold = _awaitReplySec;
                _awaitReplyHeld = true;
                return;
            }
            if (!_awaitReplyHeld) return;
            _awaitReplyHeld = false;
            if (Math.Abs(_awaitReplySec - _awaitReplySecAtHold) >= SLIDER_EPSILON)
            {
                if (!SendAwaitReply()) SyncAwaitReplyFromRadio();
            }
            else SyncAwaitReplyFromRadio();
        }
        #endregion

        #region Watchdog
        /// <summary>
        /// Same press and release handling as HoldTxDelay, for the timeout slider in minutes.
        /// </summary>
        public void HoldTimeout(bool held)
        {
            if (held)
            {
                if (!_timeoutHeld) _timeoutMinAtHold = _timeoutMin;
                _timeoutHeld = true;
                return;
            }
            if (!_timeoutHeld) return;
            _timeoutHeld = false;
            if (Math.Abs(_timeoutMin - _timeoutMinAtHold) >= SLIDER_EPSILON)
            {
                if (!SendTimeout()) SyncTimeoutFromRadio();
            }
            else SyncTimeoutFromRadio();
        }

        /// <summary>
        /// Same press and release handling for retries, but it compares whole numbers instead of
        /// using epsilon.
        /// </summary>
        public void HoldCallRetries(bool held)
        {
            if (held)
            {
                if (!_callRetriesHeld) _callRetriesAtHold = _callRetries;
                _callRetriesHeld = true;
                return;
            }
            if (!_callRetriesHeld) return;
            _callRetriesHeld = false;
            if (_callRetries != _callRetriesAtHold)
            {
                if (!SendCallRetries()) SyncCallRetriesFromRadio();
            }
            else SyncCallRetriesFromRadio();
        }

        public double AwaitReplySeconds
        {
            get => _awaitReplySec;
            set
            {
                if (Math.Abs(_awaitReplySec - value) < SLIDER_EPSILON) return;
                _awaitReplySec = value;
                RaisePropertyChanged("AwaitReplySeconds");
                RaisePropertyChanged("AwaitReplyText");
                if (!_awaitReplyHeld) SendAwaitReply();
            }
        }

        private bool SendAwaitReply()
        {
            AutoDX autoDX = _autoDX;
            if (autoDX == null) return false;
            // Rounds to whole seconds with .NET's default round-half-to-even. For example, 12.4
            // gives 12000 ms and 12.5 also gives 12000 ms.
            int ms = (int)Math.Round(_awaitReplySec) * 1000;
            if (ms == _awaitReplySentMs) return false;
            _awaitReplySuppressSync = true;
            try { autoDX.AwaitReplyMs = ms; }
            finally { _awaitReplySuppressSync = false; }
            _awaitReplySentMs = autoDX.AwaitReplyMs;
            return true;
        }

        private void SyncAwaitReplyFromRadio()
        {
            if (MarshalToUi(SyncAwaitReplyFromRadio)) return;
            if (_awaitReplySuppressSync) return;
            int ms = _autoDX?.AwaitReplyMs ?? 0;
            if (_awaitReplyHeld) return;
            if (ms == _awaitReplySentMs) return;
            _awaitReplySentMs = ms;
            // Clamps the slider to 2–60 s. For example, a reported 90000 ms shows 60 s, while
            // 90000 is still remembered as the last value sent.
            _awaitReplySec = Clamp(ms, 2000, 60000) / 1000.0;
            RaisePropertyChanged("AwaitReplySeconds");
            RaisePropertyChanged("AwaitReplyText");
        }

        public double TimeoutMinutes
        {
            get => _timeoutMin;
            set
            {
                if (Math.Abs(_timeoutMin - value) < SLIDER_EPSILON) return;
                _timeoutMin = value;
                RaisePropertyChanged("TimeoutMinutes");
                RaisePropertyChanged("TimeoutText");
                if (!_timeoutHeld) SendTimeout();
            }
        }

        private bool SendTimeout()
        {
            AutoDX autoDX = _autoDX;
            if (autoDX == null) return false;
            // Rounds to whole minutes. For example, 2.6 gives 3 × 60000 = 180000 ms.
            int ms = (int)Math.Round(_timeoutMin) * 60000;
            if (ms == _timeoutSentMs) return false;
            _timeoutSuppressSync = true;
            try { autoDX.TimeoutMs = ms; }
            finally { _timeoutSuppressSync = false; }
            _timeoutSentMs = autoDX.TimeoutMs;
            return true;
        }

        private void SyncTimeoutFromRadio()
        {
            if (MarshalToUi(SyncTimeoutFromRadio)) return;
            if (_timeoutSuppressSync) return;
            int ms = _autoDX?.TimeoutMs ?? 0;
            if (_timeoutHeld) return;
            if (ms == _timeoutSentMs) return;
            _timeoutSentMs = ms;
            // Clamps the slider to 1–10 minutes. For example, 30000 ms shows 1 minute.
            _timeoutMin = Clamp(ms, 60000, 600000) / 60000.0;
            RaisePropertyChanged("TimeoutMinutes");
            RaisePropertyChanged("TimeoutText");
        }

        /// <summary>
        /// Direct milliseconds pass-through that bypasses the minute slider and its rounding.
        /// </summary>
        public int TimeoutMs
        {
            get => _autoDX?.TimeoutMs ?? 0;
            set
            {
                AutoDX autoDX = _autoDX;
                if (autoDX != null) autoDX.TimeoutMs = value;
                else RaisePropertyChanged("TimeoutMs");
            }
        }

        public bool TimeoutRestart
        {
            get => _autoDX != null && _autoDX.TimeoutRestart;
            set
            {
                AutoDX autoDX = _autoDX;
                if (autoDX != null) autoDX.TimeoutRestart = value;
                else RaisePropertyChanged("TimeoutRestart");
            }
        }

        public int CallRetries
        {
            get => _callRetries;
            set
            {
                if (_callRetries == value) return;
                _callRetries = value;
                RaisePropertyChanged("CallRetries");
                RaisePropertyChanged("CallRetriesText");
                if (!_callRetriesHeld) SendCallRetries();
            }
        }

        private bool SendCallRetries()
        {
            AutoDX autoDX = _autoDX;
            if (autoDX == null) return false;
            // Nothing is written while the radio reports 0 retries. The sync path also never
            // adopts 0, so the slider keeps its own value until the radio reports a nonzero count.
            if (autoDX.CallRetries == 0) return false;
            if (_callRetries == _callRetriesSent) return false;
            _callRetriesSuppressSync = true;
            try { autoDX.CallRetries = _callRetries; }
            finally { _callRetriesSuppressSync = false; }
            _callRetriesSent = autoDX.CallRetries;
            return true;
        }

        private void SyncCallRetriesFromRadio()
        {
            if (MarshalToUi(SyncCallRetriesFromRadio)) return;
            if (_callRetriesSuppressSync) return;
            int value = _autoDX?.CallRetries ?? 0;
            if (_callRetriesHeld) return;
            if (value == _callRetriesSent) return;
            if (value == 0) return;
            _callRetriesSent = value;
            _callRetries = value;
            RaisePropertyChanged("CallRetries");
            RaisePropertyChanged("CallRetriesText");
        }
        #endregion

        #region Readouts
        /// <summary>
        /// Picks the singular only for exactly 1. For example, 0 gives "0 seconds" and 1 gives "1
        /// second".
        /// </summary>
        private static string Counted(int count, string singular, string plural) =>
            count.ToString() + " " + (count == 1 ? singular : plural);

        public string TxDelayText => _txDelaySec.ToString("F1") + " seconds";
        /// <summary>
        /// Rounds the same way as SendAwaitReply, so the label matches the milliseconds that get
        /// sent.
        /// </summary>
        public string AwaitReplyText => Counted((int)Math.Round(_awaitReplySec), "second", "seconds");
        public string TimeoutText => Counted((int)Math.Round(_timeoutMin), "minute", "minutes");
        public string CallRetriesText => Counted(_callRetries, "attempt", "attempts");

        public AutoDXState State => _autoDX?.State ?? AutoDXState.Off;

        public string StateText
        {
            get
            {
                switch (State)
                {
                    case AutoDXState.Off: return "Off";
                    case AutoDXState.Monitoring: return "Monitoring";
                    case AutoDXState.DetectedDx: return "About to call";
                    case AutoDXState.Calling: return "Calling";
                    case AutoDXState.AwaitingReply: return "Awaiting reply";
                    case AutoDXState.SendingResponse: return "Sending exchange";
                    case AutoDXState.LoggingQso: return "Logging";
                    default: return "—";
                }
            }
        }

        /// <summary>
        /// Red for DetectedDx, Calling and SendingResponse. Green for Monitoring, AwaitingReply and
        /// LoggingQso. White for Off and any other state.
        /// </summary>
        public Brush StateBrush
        {
            get
            {
                switch (State)
                {
                    case AutoDXState.DetectedDx:
                    case AutoDXState.Calling:
                    case AutoDXState.SendingResponse:
                        return TxBrush;
                    case AutoDXState.Monitoring:
                    case AutoDXState.AwaitingReply:
                    case AutoDXState.LoggingQso:
                        return RxBrush;
                    default:
                        return Brushes.White;
                }
            }
        }

        public bool InQso
        {
            get
            {
                AutoDXState state = State;
                // Compares the enum's numeric values, so InQso covers every value from DetectedDx
                // through LoggingQso, including any added between them.
                return state >= AutoDXState.DetectedDx && state <= AutoDXState.LoggingQso;
            }
        }

        public string DxCall => _autoDX?.DxCall ?? "";
        public string RxRst => _autoDX?.RxRst ?? "";
        public string RxExchange => _autoDX?.RxExchange ?? "";
        public bool HasRxExchange =>
            !string.IsNullOrEmpty(RxRst) || !string.IsNullOrEmpty(RxExchange);
        #endregion

        #region QSO counter

        /// <summary>
        /// Read under the lock because AccumulateQsoTally may update the tally at the same time.
        /// </summary>
        public uint QsoCount { get { lock (_qsoLock) { return _qsoTally; } } }

        /// <summary>
        /// The command is created on first access and then reused.
        /// </summary>
        public ICommand ClearDecodedTextCommand => _clearDecodedTextCommand ??
            (_clearDecodedTextCommand = new RelayCommand<object>(param => DecodeCleared?.Invoke()));
        private ICommand _clearDecodedTextCommand;

        public ICommand ResetQsoCountCommand => _resetQsoCountCommand ??
            (_resetQsoCountCommand = new RelayCommand<object>(param => ResetQsoTally()));
        private ICommand _resetQsoCountCommand;

        /// <summary>
        /// Only the visible tally is zeroed. The raw baseline is kept, so counting continues from
        /// the radio's current counter.
        /// </summary>
        private void ResetQsoTally()
        {
            lock (_qsoLock)
                _qsoTally = 0;
            RaisePropertyChanged("QsoCount");
        }

        /// <summary>
        /// Adds increments of the radio's raw counter. For example, with a baseline of 5, a reading
        /// of 7 adds 2. A reading of 3 after that drop adds 3, counting the new value from zero. An
        /// equal reading adds nothing.
        /// </summary>
        private void AccumulateQsoTally(object sender)
        {
            lock (_qsoLock)
            {
                AutoDX autoDX = sender as AutoDX;
                // Events from an AutoDX that is no longer the baseline owner, such as late events
                // after switching slices, are dropped.
                if (autoDX == null || autoDX != _qsoBaselineOwner) return;
                uint raw = autoDX.QsoCount;
                if (!_qsoRawSeenValid)
                {
                    _qsoRawSeen = raw;
                    _qsoRawSeenValid = true;
                    return;
                }
                if (raw > _qsoRawSeen)
                    _qsoTally += raw - _qsoRawSeen;
                else if (raw < _qsoRawSeen)
                    _qsoTally += raw;
                _qsoRawSeen = raw;
            }
        }
        #endregion

        #region Printed CW text

        private void RaiseSegment(string text, bool isTx)
        {
            // Null or empty segments are never forwarded, so a null sent text from AutoDX_SentText
            // is dropped.
            if (string.IsNullOrEmpty(text)) return;
            DecodeSegmentAppended?.Invoke(text, isTx);
        }

        private void AutoDX_SentText(string text)
        {
            RaiseSegment(text ?? "", true);
        }
        #endregion

        #region Decode metrics

        public bool DecodeActive => _slice != null && _slice.CwDecodeActive;
        public double DecodeWpm => _slice?.CwDecodeWpm ?? 0.0;
        public double DecodeSnrDb => _slice?.CwDecodeSnrDb ?? 0.0;
        public bool DecodeLocked => _slice != null && _slice.CwDecodeLocked;

        /// <summary>
        /// Non-breaking spaces keep each number with its unit when the text wraps. F0 rounds, so
        /// 24.6 WPM shows as 25.
        /// </summary>
        public string DecodeMetricsText =>
            string.Format("{0:F0}\u00A0WPM   SNR\u00A0{1:F0}\u00A0dB   {2}",
                DecodeWpm, DecodeSnrDb, DecodeLocked ? "Locked" : "Not\u00A0locked");

        public string DecodeStatusText =>
            string.Format("Decoder — {0:F0} WPM  ·  SNR {1:F0} dB  ·  {2}",
                DecodeWpm, DecodeSnrDb, DecodeLocked ? "Locked" : "Not locked");
        #endregion

        #region Event handlers
        private void AutoDX_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Late events after Detach are ignored because _autoDX is already null.
            if (_autoDX == null) return;
            switch (e.PropertyName)
            {
                case "Trigger":
                    RaisePropertyChanged("Trigger");
                    RaisePropertyChanged("TriggerText");
                    break;
                case "Detect":
                case "Exchange":
                case "DxCall":
                    RaisePropertyChanged(e.PropertyName);
                    break;
                case "TxDelayMs":
                    SyncTxDelayFromRadio();
                    break;
                // Updates both the seconds slider and the raw milliseconds binding, since both
                // depend on the same radio value.
                case "AwaitReplyMs":
                    SyncAwaitReplyFromRadio();
                    RaisePropertyChanged("AwaitReplyMs");
                    break;
                case "TimeoutMs":
                    SyncTimeoutFromRadio();
                    RaisePropertyChanged("TimeoutMs");
                    break;
                case "TimeoutRestart":
                    RaisePropertyChanged(e.PropertyName);
                    break;
                case "CallRetries":
                    SyncCallRetriesFromRadio();
                    break;
                // A change of Enabled also reads the counter. The first reading after Attach sets
                // the baseline, so an existing count is not added to the tally.
                case "Enabled":
                    RaisePropertyChanged("Enabled");
                    RaisePropertyChanged("IsArmable");
                    AccumulateQsoTally(sender);
                    RaisePropertyChanged("QsoCount");
                    break;
                case "QsoCount":
                    AccumulateQsoTally(sender);
                    RaisePropertyChanged("QsoCount");
                    break;
                case "State":
                    RaisePropertyChanged("State");
                    RaisePropertyChanged("StateText");
                    RaisePropertyChanged("StateBrush");
                    RaisePropertyChanged("InQso");
                    break;
                case "RxRst":
                    RaisePropertyChanged("RxRst");
                    RaisePropertyChanged("HasRxExchange");
                    break;
                case "RxExchange":
                    RaisePropertyChanged("RxExchange");
                    RaisePropertyChanged("HasRxExchange");
                    break;
            }
        }

        private void Slice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A local copy guards against _slice being cleared while the event is handled.
            Slice slice = _slice;
            if (slice == null) return;
            switch (e.PropertyName)
            {
                case "ChainMode":
                case "DemodMode":
                    RaisePropertyChanged("IsAvailable");
                    RaisePropertyChanged("ReadoutOpacity");
                    RaiseSetup();
                    break;
                // Each change forwards the slice's current CwDecodeText as one received segment,
                // not the difference from the previous value.
                case "CwDecodeText":
                    RaiseSegment(slice.CwDecodeText, false);
                    break;
                case "CwDecodeActive":
                    RaisePropertyChanged("DecodeActive");
                    break;
                case "CwDecodeWpm":
                    RaisePropertyChanged("DecodeWpm");
                    RaiseDecodeReadoutChanged();
                    break;
                case "CwDecodeSnrDb":
                    RaisePropertyChanged("DecodeSnrDb");
                    RaiseDecodeReadoutChanged();
                    break;
                case "CwDecodeLocked":
                    RaisePropertyChanged("DecodeLocked");
                    RaiseDecodeReadoutChanged();
                    break;
            }
        }
        #endregion

        private void RaiseDecodeReadoutChanged()
        {
            RaisePropertyChanged("DecodeMetricsText");
            RaisePropertyChanged("DecodeStatusText");
        }

        /// <summary>
        /// Called after every slice swap, because all of these values come from the slice or its
        /// AutoDX object.
        /// </summary>
        private void RaiseAll()
        {
            RaisePropertyChanged("IsAvailable");
            RaisePropertyChanged("IsArmable");
            RaisePropertyChanged("ReadoutOpacity");
            RaisePropertyChanged("Enabled");
            RaisePropertyChanged("Detect");
            RaisePropertyChanged("Exchange");
            RaisePropertyChanged("Trigger");
            RaisePropertyChanged("TriggerText");
            RaisePropertyChanged("TxDelaySeconds");
            RaisePropertyChanged("TxDelayText");
            RaisePropertyChanged("AwaitReplySeconds");
            RaisePropertyChanged("AwaitReplyText");
            RaisePropertyChanged("TimeoutMinutes");
            RaisePropertyChanged("TimeoutText");
            RaisePropertyChanged("AwaitReplyMs");
            RaisePropertyChanged("TimeoutMs");
            RaisePropertyChanged("TimeoutRestart");
            RaisePropertyChanged("CallRetries");
            RaisePropertyChanged("CallRetriesText");
            RaisePropertyChanged("State");
            RaisePropertyChanged("StateText");
            RaisePropertyChanged("StateBrush");
            RaisePropertyChanged("InQso");
            RaisePropertyChanged("DxCall");
            RaisePropertyChanged("RxRst");
            RaisePropertyChanged("RxExchange");
            RaisePropertyChanged("HasRxExchange");
            RaisePropertyChanged("QsoCount");
            RaisePropertyChanged("DecodeActive");
            RaisePropertyChanged("DecodeWpm");
            RaisePropertyChanged("DecodeSnrDb");
            RaisePropertyChanged("DecodeLocked");
            RaiseDecodeReadoutChanged();
        }
    }
}
