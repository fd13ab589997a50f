/*
 * Draws one receive slice as a flag over a panafall display and lets the user edit that slice from
 * it. The control subscribes to the slice and panafall view models and filters their property
 * changes. It queues the relevant ones on its dispatcher, where they move the flag, play
 * visual-state animations and update checkboxes. User input goes the other way: frequency,
 * RIT/XIT, RTTY, digital offset, filter, mode and FM repeater edits are written straight to the
 * slice view model. Position and visual state form a loop. UpdatePosition converts frequency to a
 * pixel offset, UpdateVisualState may write a new state to the slice view model, and the queued
 * VisualState notification sets this control's VisualState, which animates and repositions. Close
 * must be called to detach the subscriptions; it runs once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Converter;
using Flex.UiWpfFramework.Helpers;
using Flex.Util;
using SmartSDR.Properties;
using SmartSDR.Utils.Wpf;
using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    public partial class SliceFlagView : UserControl
    {
        #region Constructor

        /// <summary>
        /// mainViewModel and panViewModel are dereferenced here without checks, so both must be
        /// non-null. sliceViewModel may be null, in which case no DataContext is set and the FM
        /// offset boxes fall back to simplex.
        /// </summary>
        public SliceFlagView(MainViewModel mainViewModel, PanafallViewModel panViewModel, SliceViewModel sliceViewModel, RadioViewModel radioViewModel)
        {
            // Must run before anything below, because the named elements used afterwards are only
            // assigned once the XAML is loaded.
            InitializeComponent();

            _mainViewModel = mainViewModel;

            _panViewModel = panViewModel;
            // Detached again in Close; until then every Bandwidth, CenterFreq or PanWidth change
            // on the panafall repositions this flag.
            panViewModel.PropertyChanged += PanViewModel_PropertyChanged;

            _sliceViewModel = sliceViewModel;
            if (sliceViewModel != null)
            {
                // XAML bindings in this control resolve against the slice view model.
                DataContext = sliceViewModel;
                sliceViewModel.PropertyChanged += SliceViewModel_PropertyChanged;
            }

            _radioViewModel = radioViewModel;
            // The QSK box binds against the radio view model instead of the slice DataContext.
            chkboxQSK.DataContext = radioViewModel;

            // configure the visuals
            txtFreqMajor.PreviewMouseLeftButtonDown += txtFreqMajor_PreviewMouseLeftButtonDown;
            txtFreqMajor.PreviewMouseDoubleClick += txtFreqMajor_PreviewMouseDoubleClick;
            txtFreqMajor.PreviewKeyDown += txtFreqMajor_PreviewKeyDown;

            chkboxSRLeftEar.Click += chkboxSRLeftEar_Click;
            chkboxSRRightEar.Click += chkboxSRRightEar_Click;

            // While the tone list is open the main view model is told to ignore the mouse wheel;
            // closing the list clears the flag again.
            cboFMToneValue.DropDownOpened += cboFMToneValue_DropDownOpened;
            cboFMToneValue.DropDownClosed += cboFMToneValue_DropDownClosed;

            HorizontalAlignment = HorizontalAlignment.Left;
            // Positioning needs the laid-out width of the info grid, so the first UpdatePosition
            // waits for Loaded.
            Loaded += SliceView_Loaded;

            // add handlers on textboxes in this view
            foreach (TextBox tb in DependencyObjectExtension.FindChildObjects<TextBox>(this))
            {
                // Each focused text box holds the main view model's FocusHelper, and losing focus
                // releases it; Close removes these handlers again.
                tb.GotFocus += TextBox_GotFocus;
                tb.LostFocus += TextBox_LostFocus;
            }

            // add handlers on comboboxes in this view
            foreach (ComboBox cb in DependencyObjectExtension.FindChildObjects<ComboBox>(this))
            {
                // Open drop-downs hold the FocusHelper in the same way as focused text boxes.
                cb.DropDownOpened += ComboBox_DropDownOpened;
                cb.DropDownClosed += ComboBox_DropDownClosed;
            }

            // Syncs the three FM offset direction boxes with the slice before any change
            // notification arrives.
            if (_sliceViewModel != null)
                updateFMTXOffsetDir(_sliceViewModel.RepeaterOffsetDirection);
            else
                chkFMTXOffsetDirSimplex.IsChecked = true;

            // Returns early when there is no slice or its DemodMode is empty, leaving the default
            // visual state.
            UpdateDemodModeVisualState();
            if (_sliceViewModel != null)
                chkboxFilter_Update(_sliceViewModel.PresetFilterIndex);

            // A slice created while new slices are set to start minimized fades out its info panel
            // immediately, and the letter box is checked to match.
            if (_mainViewModel.IsNewSliceMinimized)
            {
                VisualStateManager.GoToState(this, "SRInfoPanelFadeOut", true);
                chkboxSRLetter.IsChecked = true;
            }
        }
        void cboFMToneValue_DropDownOpened(object sender, EventArgs e)
        {
            _mainViewModel.IgnoreMouseWheel = true;
        }

        void cboFMToneValue_DropDownClosed(object sender, EventArgs e)
        {
            _mainViewModel.IgnoreMouseWheel = false;
        }
        #endregion


        #region Focus Helpers

        /// <summary>
        /// Hold(true) and Hold(false) are paired per text box, so focus moving between two boxes
        /// releases one hold and takes another.
        /// </summary>
        void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _mainViewModel.FocusHelper.Hold(true);
        }

        void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            _mainViewModel.FocusHelper.Hold(false);
        }

        void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            _mainViewModel.FocusHelper.Hold(true);
        }

        void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            _mainViewModel.FocusHelper.Hold(false);
        }
        #endregion
        #region Loaded Handler

        /// <summary>
        /// Runs once: the handler unsubscribes itself, so later Loaded events, for example after
        /// re-parenting, do not reposition the flag.
        /// </summary>
        void SliceView_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePosition();

            // don't let this get used more than once
            Loaded -= SliceView_Loaded;
        }
        #endregion

        #region Match Model

        /// <summary>
        /// Reference comparison. After Close(true) has cleared the slice reference, this returns
        /// true only for a null argument.
        /// </summary>
        public bool MatchViewModel(SliceViewModel sliceViewModel)
        {
            return sliceViewModel == _sliceViewModel;
        }
        #endregion

        #region Slice Attributes

        private PanafallViewModel _panViewModel;
        private MainViewModel _mainViewModel;
        private RadioViewModel _radioViewModel;

        private SliceViewModel _sliceViewModel;
        /// <summary>
        /// Exposes the slice this flag shows; it becomes null once Close has run with
        /// close_viewmodel set.
        /// </summary>
        internal SliceViewModel SliceViewModel => _sliceViewModel;

        internal RadioViewModel RadioViewModel => _radioViewModel;

        /// <summary>
        /// Mirrors the slice view model's VisualState; it changes only through the VisualState
        /// setter below.
        /// </summary>
        private SliceVisualState _visualState = SliceVisualState.OnScreenInfoLeft;
        /// <summary>
        /// The setter plays animations chosen from the old and new state before storing the new
        /// one. On-screen side switches play FlagLeft or FlagRight, and leaving the screen plays
        /// SRFadeOut. Returning on screen picks the side and then fades in. Moving between the two
        /// off-screen states, or assigning the current on-screen state again, plays nothing.
        /// </summary>
        public SliceVisualState VisualState
        {
            get
            {
                return _visualState;
            }
            set
            {
                // handle current state
                switch (_visualState)
                {
                    case SliceVisualState.OnScreenInfoLeft:
                        switch (value)
                        {
                            case SliceVisualState.OnScreenInfoRight: VisualStateManager.GoToState(this, "FlagRight", true); break;
                            case SliceVisualState.OffScreenLeft: VisualStateManager.GoToState(this, "SRFadeOut", true); break;
                            case SliceVisualState.OffScreenRight: VisualStateManager.GoToState(this, "SRFadeOut", true); break;
                        }
                        break;
                    case SliceVisualState.OnScreenInfoRight:
                        switch (value)
                        {
                            case SliceVisualState.OnScreenInfoLeft: VisualStateManager.GoToState(this, "FlagLeft", true); break;
                            case SliceVisualState.OffScreenLeft: VisualStateManager.GoToState(this, "SRFadeOut", true); break;
                            case SliceVisualState.OffScreenRight: VisualStateManager.GoToState(this, "SRFadeOut", true); break;
                        }
                        break;
                    case SliceVisualState.OffScreenLeft:
                    case SliceVisualState.OffScreenRight:
                        switch (value)
                        {
                            case SliceVisualState.OffScreenLeft: break;
                            case SliceVisualState.OffScreenRight: break;
                            // Order matters: the flag is turned to its side before the fade-in
                            // starts, so it does not appear on the wrong side first.
                            case SliceVisualState.OnScreenInfoLeft:
                                VisualStateManager.GoToState(this, "FlagLeft", true);
                                VisualStateManager.GoToState(this, "SRFadeIn", true);
                                break;
                            case SliceVisualState.OnScreenInfoRight:
                                VisualStateManager.GoToState(this, "FlagRight", true);
                                VisualStateManager.GoToState(this, "SRFadeIn", true);
                                break;
                        }
                        break;
                }
                // Stored last so that the switch above compares against the previous state.
                _visualState = value;
            }
        }
        #endregion

        #region View Methods

        /// <summary>
        /// Makes this slice the active one both on the slice itself and on the main view model; a
        /// null slice is ignored.
        /// </summary>
        private void SetActive()
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.Active = true;
            _mainViewModel.ActiveSlice = sliceViewModel;
        }
        
        #endregion

        #region Model Event Handlers

        /// <summary>
        /// Only the three properties that change the frequency-to-pixel mapping are forwarded. They
        /// are queued with BeginInvoke so the UI work runs on this control's dispatcher, whatever
        /// thread raised the event.
        /// </summary>
        private void PanViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Bandwidth":
                case "CenterFreq":
                case "PanWidth":
                    Dispatcher.BeginInvoke(new Action(() => PanViewModelPropertyChanged(e.PropertyName)));
                    break;
            }
        }

        /// <summary>
        /// Re-reads the slice reference because Close may have cleared it between queuing and
        /// running.
        /// </summary>
        private void PanViewModelPropertyChanged(string propertyName)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            switch (propertyName)
            {
                case "Bandwidth":
                case "CenterFreq":
                case "PanWidth":
                    // When the slice asks for pan changes to be ignored, the flag keeps its
                    // current margin.
                    if (!sliceViewModel.IgnorePanCenterFreqChanges) UpdatePosition();
                    break;
            }
        }

        /// <summary>
        /// Filters out properties this view does not react to before queuing, so frequent unrelated
        /// notifications do not each schedule dispatcher work.
        /// </summary>
        private void SliceViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_sliceViewModel == null)
                return;

            switch (e.PropertyName)
            {
                case "DbmAverage":
                case "MeterValue":
                case "DiversityChild":
                case "Ready":
                case "RITOn":
                case "Freq":
                case "Active":
                case "VisualState":
                case "DemodMode":
                case "IsTransmitSlice":
                case "ModeList":
                case "FMTX1750":
                case "PresetFilterIndex":
                case "RITFreq":
                case "RepeaterOffsetDirection":
                    Dispatcher.BeginInvoke(new Action(() => SliceViewModelPropertyChanged(e.PropertyName)));
                    break;
            }
        }

        /// <summary>
        /// Runs on the dispatcher. Close clears _panViewModel synchronously, so work queued before
        /// Close stops at the second check below.
        /// </summary>
        private void SliceViewModelPropertyChanged(string propertyName)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            PanafallViewModel panafallViewModel = _panViewModel;
            if (panafallViewModel == null)
                return;

            switch (propertyName)
            {
                case "DbmAverage":
                    sMeter.DbmAverage = _sliceViewModel.DbmAverage;
                    break;

                case "MeterValue":
                    sMeter.InputValue = _sliceViewModel.MeterValue;
                    break;

                case "DiversityChild":
                    // The diversity state is only entered here; nothing in this handler leaves it
                    // when DiversityChild turns false.
                    if (sliceViewModel.DiversityChild)
                        VisualStateManager.GoToState(this, "DiversityState", true);
                    break;

                case "Ready":
                    // The flag becomes visible only once the slice reports Ready, and
                    // UpdatePosition also refuses to place it before that.
                    Visibility = Visibility.Visible;
                    UpdatePosition();
                    break;
                case "RITOn":
                case "Freq":
                    {
                        UpdatePosition();
                        // After a frequency or RIT change the flag is repositioned and the
                        // panafall's CheckFlags is set to 1.
                        panafallViewModel.CheckFlags = 1;
                    }
                    break;
                case "Active":
                    // Only a change to active is mirrored to the main view model; deactivation is
                    // left to whoever activates another slice.
                    if (sliceViewModel.Active)
                        SetActive();
                    break;

                case "VisualState":
                    // The setter plays the transition, and the following UpdatePosition places the
                    // flag for the new side. That second UpdatePosition finds the state
                    // consistent, so the loop through UpdateVisualState stops.
                    VisualState = _sliceViewModel.VisualState;
                    UpdatePosition();
                    break;

                case "DemodMode":
                case "IsTransmitSlice":
                    UpdateDemodModeVisualState();
                    break;

                case "ModeList":
                    break;

                case "FMTX1750":
                    chkFMTX1750.IsChecked = sliceViewModel.FMTX1750;
                    break;

                case "PresetFilterIndex":
                    chkboxFilter_Update(sliceViewModel.PresetFilterIndex);
                    break;

                case "RITFreq":
                    UpdatePosition();
                    panafallViewModel.CheckFlags = 1;
                    break;
                case "RepeaterOffsetDirection":
                    updateFMTXOffsetDir(sliceViewModel.RepeaterOffsetDirection);
                    break;
            }
        }

        /// <summary>
        /// When this is the transmit slice, its mode is copied to the main view model's TXMode, and
        /// the mode checkboxes are resynced. A visual state is then chosen by substring tests in a
        /// fixed order. A mode containing "FM", or exactly "DSTR", wins first. Then come "RTTY",
        /// then "DIG" or a "FDV" prefix, then "CW", and anything else gets Default. A made-up mode
        /// containing both "FM" and "DIG" would therefore show the FM panel.
        /// </summary>
        private void UpdateDemodModeVisualState()
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null || string.IsNullOrEmpty(sliceViewModel.DemodMode))
                return;

            if (sliceViewModel.IsTransmitSlice)
            {
                _mainViewModel.TXMode = sliceViewModel.DemodMode;
            }
            chkboxModeSelect_Update();

            if (sliceViewModel.DemodMode.Contains("FM") || sliceViewModel.DemodMode.Equals("DSTR"))
            {
                VisualStateManager.GoToState(this, "FM", true);
            }
            else if (sliceViewModel.DemodMode.Contains("RTTY"))
            {
                VisualStateManager.GoToState(this, "RTTY", true);
            }
            else if (sliceViewModel.DemodMode.Contains("DIG") || sliceViewModel.DemodMode.StartsWith("FDV"))
            {
                VisualStateManager.GoToState(this, "DIGI", true);
            }
            else if (sliceViewModel.DemodMode.Contains("CW"))
            {
                VisualStateManager.GoToState(this, "CW", true);
            }
            else
            {
                VisualStateManager.GoToState(this, "Default", true);
            }
        }
        #endregion

        #region UI Event Handlers
        /// <summary>
        /// The first click into the unfocused frequency box activates the slice and selects all
        /// text. Marking the event handled keeps the TextBox from placing the caret, which would
        /// collapse the selection. Once the box has focus, clicks fall through normally.
        /// </summary>
        private void txtFreqMajor_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SetActive();
            if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                textBox.SelectAll();
                e.Handled = true;
                textBox.Focus();
            }
        }

        /// <summary>
        /// A double click selects the whole frequency instead of a single word.
        /// </summary>
        private void txtFreqMajor_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            textBox.SelectAll();
        }

        /// <summary>
        /// Uses the first character of the current culture's decimal separator. For '.', the
        /// main-keyboard period and the numpad decimal key count. For ',', the comma key also
        /// counts. Any other separator character throws an exception out of the calling key
        /// handler.
        /// </summary>
        private bool IsDecimalSeparator(Key key)
        {
            char decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
            return decimalSeparator switch
            {
                '.' => key == Key.OemPeriod || key == Key.Decimal,
                ',' => key == Key.OemComma || key == Key.OemPeriod || key == Key.Decimal,
                _ => throw new Exception($"Unexpected Decimal Separator ({decimalSeparator})"),
            };
        }

        /// <summary>
        /// Enter commits or reverts the typed frequency. Every other key is filtered so that only
        /// digits, the decimal separator and editing or navigation keys reach the box. A null slice
        /// lets all keys through unfiltered.
        /// </summary>
        private void txtFreqMajor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            // Enter
            if (e.Key == Key.Return)
            {
                FrequencyTextConverter c = new FrequencyTextConverter();
                // The filter below looks only at the Key, so characters typed with modifiers can
                // still reach the box. This regex admits only digits, '.' and ','. Empty text, a
                // failed match, or a value equal to the current frequency restores the box from
                // Freq. Any other value is committed with auto-pan on.
                if (txtFreqMajor.Text == "" || txtFreqMajor.Text == null || Regex.IsMatch(txtFreqMajor.Text, @"^[0-9\.,]+$") == false || (double)c.ConvertBack(txtFreqMajor.Text, typeof(double), null, CultureInfo.InvariantCulture) == _sliceViewModel.Freq)
                    txtFreqMajor.Text = (string)c.Convert(sliceViewModel.Freq, typeof(string), null, CultureInfo.InvariantCulture);
                else
                    SliceFlagView_UpdateFreq((double)c.ConvertBack(txtFreqMajor.Text, typeof(double), null, CultureInfo.InvariantCulture), true);

                // Clearing keyboard focus ends editing, which also releases the FocusHelper hold
                // through LostFocus.
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }

            // Accepted Keys : 0-9, navigation keys and Enter.
            // Monitor the Decimal Separator. Can be either , or . depending on system region setting
            if (IsDecimalSeparator(e.Key))
                return; // The Decimal key is a good key.

            // Is this a number key?
            if ((e.Key < Key.D0) || (e.Key > Key.D9))
            {
                // is this a numpad key?
                if ((e.Key < Key.NumPad0) || (e.Key > Key.NumPad9))
                {
                    // is this a navigation key?
                    if (e.Key != Key.Tab && e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left &&
                        e.Key != Key.Right && e.Key != Key.Home && e.Key != Key.End)
                    {
                        // Marking the key handled stops the TextBox from inserting it.
                        e.Handled = true; // bad user. . no biscuit for you
                    }
                }
            }
        }
        #endregion

        #region panafall frequency delegate
        /// <summary>
        /// Steps the audio pan toward the left ear. A pan right of centre snaps to centre (75
        /// becomes 50), and centre or left of it goes fully left (50 or 30 becomes 0).
        /// </summary>
        private void chkboxSRLeftEar_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            if (sliceViewModel.AudioPan > 50)
                sliceViewModel.AudioPan = 50;
            else
                sliceViewModel.AudioPan = 0;
        }

        /// <summary>
        /// Mirror of the left-ear step: 25 becomes 50, and 50 or 80 becomes 100.
        /// </summary>
        private void chkboxSRRightEar_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            if (sliceViewModel.AudioPan < 50)
                sliceViewModel.AudioPan = 50;
            else
                sliceViewModel.AudioPan = 100;
        }
        /// <summary>
        /// Maps the slice frequency linearly onto the panafall's pixel width and moves the flag by
        /// its left margin. With RIT on, RITFreq is scaled by 1e-6 before being added, so Freq 14.2
        /// with RITFreq 500 gives 14.2005. With LowFreq 14.0, Bandwidth 0.2, PanWidth 1000 and freq
        /// 14.05, the offset is 0.25 × 1000 = 250.
        /// </summary>
        public void UpdatePosition()
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            PanafallViewModel panafallViewModel = _panViewModel;
            if (sliceViewModel == null || panafallViewModel == null || sliceViewModel.Ready == false)
                return;

            double freq = sliceViewModel.Freq;
            if (sliceViewModel.RITOn)
                freq += sliceViewModel.RITFreq * 1e-6;

            double offset = (int)(((freq - panafallViewModel.LowFreq) / panafallViewModel.Bandwidth) * panafallViewModel.PanWidth);

            // UpdateVisualState writes only to the slice view model. The switch below still uses
            // the current _visualState, and the queued VisualState notification repositions the
            // flag afterwards.
            UpdateVisualState(offset);

            switch (_visualState)
            {
                case SliceVisualState.OnScreenInfoLeft:
                    // With the info panel to the left of the marker, the flag shifts left by the
                    // info grid width plus 4. A 200-wide grid turns offset 250 into a margin of
                    // 46.
                    offset -= (int)(gridSRData.Width + 4);
                    if (Margin.Left != offset)
                        Margin = new Thickness(offset, 0, 0, 0);
                    break;
                case SliceVisualState.OnScreenInfoRight:
                    // With the info panel to the right, the flag starts 3 pixels after the marker.
                    // Off-screen states leave the margin as it was.
                    offset += 3;
                    if (Margin.Left != offset)
                        Margin = new Thickness(offset, 0, 0, 0);
                    break;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Walks up the logical parent chain and returns the nearest PanafallView, or null if none
        /// is found.
        /// </summary>
        private PanafallView PanView
        {
            get
            {
                FrameworkElement parent = (FrameworkElement)Parent;
                while (parent != null)
                {
                    if (parent is PanafallView panview)
                        return panview;
                    parent = (FrameworkElement)parent.Parent;
                }
                return null;
            }
        }

        #endregion

        #region Process VisualState
        /// <summary>
        /// Decides from the pixel offset whether the flag is on screen, treating 0 and PanWidth as
        /// inside. Leaving either edge writes OffScreenLeft or OffScreenRight. Returning from off
        /// screen always yields OnScreenInfoLeft, and this method never chooses OnScreenInfoRight.
        /// With PanWidth 1000, offset -5 goes off left, and a later offset of 1200 goes straight to
        /// off right.
        /// </summary>
        private void UpdateVisualState(double offset)
        {
            PanafallViewModel panafallViewModel = _panViewModel;
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (panafallViewModel == null || sliceViewModel == null)
                return;

            double left_pos = 0;
            double right_pos = panafallViewModel.PanWidth;

            switch (_visualState)
            {
                case SliceVisualState.OnScreenInfoLeft:
                    if (offset < left_pos) { sliceViewModel.VisualState = SliceVisualState.OffScreenLeft; }
                    else if (offset > right_pos) { sliceViewModel.VisualState = SliceVisualState.OffScreenRight; }
                    break;

                case SliceVisualState.OnScreenInfoRight:
                    if (offset < left_pos) { sliceViewModel.VisualState = SliceVisualState.OffScreenLeft; }
                    else if (offset > right_pos) { sliceViewModel.VisualState = SliceVisualState.OffScreenRight; }
                    break;

                case SliceVisualState.OffScreenLeft:
                    if (offset > right_pos) { sliceViewModel.VisualState = SliceVisualState.OffScreenRight; }
                    else if (offset >= left_pos) { sliceViewModel.VisualState = SliceVisualState.OnScreenInfoLeft; }
                    break;

                case SliceVisualState.OffScreenRight:
                    if (offset < left_pos) { sliceViewModel.VisualState = SliceVisualState.OffScreenLeft; }
                    else if (offset <= right_pos) { sliceViewModel.VisualState = SliceVisualState.OnScreenInfoLeft; }
                    break;
            }
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Set on the first Close call and never cleared, so repeated Close calls do nothing.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Panafall and frequency-box handlers are detached at once. Removal from the parent Grid,
        /// unsubscribing from the slice and the optional slice close run later on the dispatcher.
        /// close_model is passed on to the slice view model's own Close. The slice reference is
        /// cleared only when close_viewmodel is true.
        /// </summary>
        public void Close(bool close_viewmodel, bool close_model = false)
        {
            if (_closing)
                return;

            _closing = true;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // If no Grid ancestor is found, the control is not removed, but the unsubscribing
                // below still happens.
                DependencyObjectExtension.FindParent<Grid>(this)?.Children.Remove(this);

                SliceViewModel sliceViewModel = _sliceViewModel;
                if (sliceViewModel != null)
                {
                    sliceViewModel.PropertyChanged -= SliceViewModel_PropertyChanged;
                    if (close_viewmodel)
                    {
                        sliceViewModel.Close(close_model);
                        _sliceViewModel = null;
                    }
                }

                // remove handlers on textboxes in this view
                foreach (TextBox tb in DependencyObjectExtension.FindChildObjects<TextBox>(this))
                {
                    tb.GotFocus -= TextBox_GotFocus;
                    tb.LostFocus -= TextBox_LostFocus;
                }
            }));

            // Clearing _panViewModel before the queued work runs makes any pending
            // SliceViewModelPropertyChanged or UpdatePosition return early.
            PanafallViewModel panafallViewModel = _panViewModel;
            if (panafallViewModel != null)
            {
                panafallViewModel.PropertyChanged -= PanViewModel_PropertyChanged;
                _panViewModel = null;
            }

            txtFreqMajor.PreviewMouseLeftButtonDown -= txtFreqMajor_PreviewMouseLeftButtonDown;
            txtFreqMajor.PreviewMouseDoubleClick -= txtFreqMajor_PreviewMouseDoubleClick;
            txtFreqMajor.PreviewKeyDown -= txtFreqMajor_PreviewKeyDown;

            chkboxSRLeftEar.Click -= chkboxSRLeftEar_Click;
            chkboxSRRightEar.Click -= chkboxSRRightEar_Click;
        }
        #endregion

        #region SliceView Buttons


        /// <summary>
        /// The flag's close button tears down the view, the slice view model and the model beneath
        /// it.
        /// </summary>
        private void btnSRClose_Click(object sender, RoutedEventArgs e)
        {
            Close(true, true);
        }
        #endregion

        #region Frequency functions

        // ----------------------------------------------------------------------
        // SliceFlagView UpdateFreq()
        // Update the frequency with a new value and adjust the panafall if auto pan
        // is enabled

        void SliceFlagView_UpdateFreq(double freq, bool auto_pan)
        {
            // Lock is read now, but CenterFreq and Freq are written on the dispatcher, and
            // svm.Freq is read there when computing the delta. With auto-pan on and the slice
            // unlocked, the panafall centre moves by the same amount as the slice. Going from
            // 14.10 to 14.15 with the centre at 14.20 gives a centre of 14.25, so the flag keeps
            // its screen position. A locked slice still gets the new Freq; only the pan shift is
            // skipped.
            SliceViewModel svm = _sliceViewModel;
            PanafallViewModel pvm = _panViewModel;
            if (svm == null || pvm == null)
                return;

            bool locked = svm.Lock;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (auto_pan && locked == false)
                    pvm.CenterFreq += (freq - svm.Freq);
                svm.Freq = freq;
            }));
        }
        #endregion

        #region Modes functions

        /// <summary>
        /// Checks exactly one of the six preset filter boxes; an index outside 0 to 5 leaves all
        /// six unchecked.
        /// </summary>
        private void chkboxFilter_Update(int preset_filter_index)
        {
            chkboxFilter0.IsChecked = false;
            chkboxFilter1.IsChecked = false;
            chkboxFilter2.IsChecked = false;
            chkboxFilter3.IsChecked = false;
            chkboxFilter4.IsChecked = false;
            chkboxFilter5.IsChecked = false;

            switch (preset_filter_index)
            {
                case 0: chkboxFilter0.IsChecked = true; break;
                case 1: chkboxFilter1.IsChecked = true; break;
                case 2: chkboxFilter2.IsChecked = true; break;
                case 3: chkboxFilter3.IsChecked = true; break;
                case 4: chkboxFilter4.IsChecked = true; break;
                case 5: chkboxFilter5.IsChecked = true; break;
            }
        }

        /// <summary>
        /// All six boxes are cleared first, so a sender that is not a CheckBox leaves none checked.
        /// The preset index comes from the name after its 12-character "chkboxFilter" prefix, so
        /// "chkboxFilter3" yields 3. A new filter box must keep that naming or int.Parse throws.
        /// </summary>
        private void chkboxFilter_Click(object sender, RoutedEventArgs e)
        {
            // set all mode boxes unchecked
            chkboxFilter0.IsChecked = false;
            chkboxFilter1.IsChecked = false;
            chkboxFilter2.IsChecked = false;
            chkboxFilter3.IsChecked = false;
            chkboxFilter4.IsChecked = false;
            chkboxFilter5.IsChecked = false;

            if (sender is not CheckBox cb) return;

            cb.IsChecked = true;

            int preset_filter_index = int.Parse(cb.Name.Substring(12));
            _sliceViewModel?.SetPresetFilter(preset_filter_index);
        }

        /// <summary>
        /// Right-clicking a quick mode button opens the combo box behind that slot so its mode can
        /// be chosen.
        /// </summary>
        private void chkboxModeSelect0_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            cboMode0.IsDropDownOpen = true;
        }

        private void chkboxModeSelect1_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            cboMode1.IsDropDownOpen = true;

        }

        private void chkboxModeSelect2_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            cboMode2.IsDropDownOpen = true;
        }

        /// <summary>
        /// Checks whichever quick mode button shows the slice's current mode. The null checks cover
        /// calls made before every named element has been connected. ModeMenuIndicator is checked
        /// when the mode is on none of the three buttons.
        /// </summary>
        private void cboModeSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (chkboxModeSelect0 == null || chkboxModeSelect1 == null || chkboxModeSelect2 == null || _sliceViewModel == null)
                return;

            chkboxModeSelect0.IsChecked = (string)chkboxModeSelect0.Content == _sliceViewModel.DemodMode;
            chkboxModeSelect1.IsChecked = (string)chkboxModeSelect1.Content == _sliceViewModel.DemodMode;
            chkboxModeSelect2.IsChecked = (string)chkboxModeSelect2.Content == _sliceViewModel.DemodMode;
            ModeMenuIndicator.IsChecked = !(chkboxModeSelect0.IsChecked == true || chkboxModeSelect1.IsChecked == true || chkboxModeSelect2.IsChecked == true);
        }

        /// <summary>
        /// Same matching as the selection handler, called from UpdateDemodModeVisualState whenever
        /// the mode or transmit flag changes.
        /// </summary>
        private void chkboxModeSelect_Update()
        {
            if (chkboxModeSelect0 == null || chkboxModeSelect1 == null || chkboxModeSelect2 == null || _sliceViewModel == null)
                return;

            chkboxModeSelect0.IsChecked = (string)chkboxModeSelect0.Content == _sliceViewModel.DemodMode;
            chkboxModeSelect1.IsChecked = (string)chkboxModeSelect1.Content == _sliceViewModel.DemodMode;
            chkboxModeSelect2.IsChecked = (string)chkboxModeSelect2.Content == _sliceViewModel.DemodMode;
            ModeMenuIndicator.IsChecked = !(chkboxModeSelect0.IsChecked == true || chkboxModeSelect1.IsChecked == true || chkboxModeSelect2.IsChecked == true);
        }

        /// <summary>
        /// Makes the clicked button the only checked one and writes its label into cboModeSelect,
        /// which is how the mode change is requested. When the sender is one of the three buttons,
        /// ModeMenuIndicator ends up unchecked.
        /// </summary>
        private void chkboxModeSelect_Click(object sender, RoutedEventArgs e)
        {
            if (chkboxModeSelect0 == null || chkboxModeSelect1 == null || chkboxModeSelect2 == null)
                return;

            chkboxModeSelect0.IsChecked = false;
            chkboxModeSelect1.IsChecked = false;
            chkboxModeSelect2.IsChecked = false;

            if (sender is not CheckBox cb) return;

            cb.IsChecked = true;
            cboModeSelect.Text = (string)cb.Content;
            ModeMenuIndicator.IsChecked = !(chkboxModeSelect0.IsChecked == true || chkboxModeSelect1.IsChecked == true || chkboxModeSelect2.IsChecked == true);
        }
        #endregion

        #region Slice Menu

        // ----------------------------------------------------------------------
        // On Checked for buttons
        // Cause the Slice Flag to remain displayed when one of its menu boxes are
        // pinned (checked)

        private void chkboxSliceMenu_Checked(object sender, RoutedEventArgs e)
        {
            // The radio view model comes from the main view model here, not from the one passed to
            // the constructor. Any missing slice, radio view model or radio aborts the handler.
            SliceViewModel sliceViewModel = _sliceViewModel;
            RadioViewModel radioViewModel = _mainViewModel.RadioViewModel;
            Radio radioModel = radioViewModel.Radio;
            if (sliceViewModel == null || radioViewModel == null || radioModel == null)
                return;

            if (!(sender is CheckBox checkbox))
                return;

            #region Menu Exclusions
            // Pinning the R/XIT menu also opens it.
            if (checkbox == chkboxPinR_XITMenu)
            {
                if (chkboxPinR_XITMenu.IsChecked == true)
                    chkboxR_XITMenu.IsChecked = true;
            }

            // Checking one pin box clears the other four, so only the sender stays pinned.
            if (checkbox != chkboxPinVolumeMenu)
                chkboxPinVolumeMenu.IsChecked = false;
            if (checkbox != chkboxPinDSPMenu)
                chkboxPinDSPMenu.IsChecked = false;
            if (checkbox != chkboxPinModeMenu)
                chkboxPinModeMenu.IsChecked = false;
            if (checkbox != chkboxPinR_XITMenu)
                chkboxPinR_XITMenu.IsChecked = false;
            if (checkbox != chkboxPinDAXMenu)
                chkboxPinDAXMenu.IsChecked = false;
            #endregion

            #region VolumeMenu

            if (checkbox == chkboxPinVolumeMenu)
            {
                if (chkboxPinVolumeMenu.IsChecked == true)
                {
                    // The volume panel has a diversity variant, used when the radio allows
                    // diversity and this slice is not itself a diversity child.
                    if (radioModel.DiversityIsAllowed && !sliceViewModel.DiversityChild)
                        VisualStateManager.GoToState(this, "AudioInDiversity", true);
                    else
                        VisualStateManager.GoToState(this, "AudioIn", true);                }
            }

            #endregion
        }

        // ----------------------------------------------------------------------
        // On Checked/Unchecked for the menu boxes
        // Open the box's panel in place of the others; unchecking it closes the panel

        private void chkboxMenu_Checked(object sender, RoutedEventArgs e)
        {
            // Unchecking the other menu boxes fires their Unchecked handlers first, so any open
            // panel plays its Out state before the new In state starts.
            foreach (CheckBox menu in new[] { chkboxSRVolumeMenu, chkboxDSPMenu, chkboxModeMenu, chkboxR_XITMenu, chkboxDAXMenu })
            {
                if (menu != sender)
                    menu.IsChecked = false;
            }

            if (sender == chkboxSRVolumeMenu)
            {
                // The null-conditional checks make a missing radio or slice fall back to the plain
                // AudioIn state; a null slice compares unequal to false.
                if (_radioViewModel?.Radio?.DiversityIsAllowed == true && _sliceViewModel?.DiversityChild == false)
                    VisualStateManager.GoToState(this, "AudioInDiversity", true);
                else
                    VisualStateManager.GoToState(this, "AudioIn", true);
            }
            else if (sender == chkboxDSPMenu)
                VisualStateManager.GoToState(this, "DSPIn", true);
            else if (sender == chkboxModeMenu)
                VisualStateManager.GoToState(this, "ModeIn", true);
            else if (sender == chkboxR_XITMenu)
                VisualStateManager.GoToState(this, "RXITIn", true);
            else if (sender == chkboxDAXMenu)
                VisualStateManager.GoToState(this, "DAXIn", true);
        }

        /// <summary>
        /// Closes the panel that belongs to the box being unchecked.
        /// </summary>
        private void chkboxMenu_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender == chkboxSRVolumeMenu)
                VisualStateManager.GoToState(this, "AudioOut", true);
            else if (sender == chkboxDSPMenu)
                VisualStateManager.GoToState(this, "DSPOut", true);
            else if (sender == chkboxModeMenu)
                VisualStateManager.GoToState(this, "ModeOut", true);
            else if (sender == chkboxR_XITMenu)
                VisualStateManager.GoToState(this, "RXITOut", true);
            else if (sender == chkboxDAXMenu)
                VisualStateManager.GoToState(this, "DaxOut", true);
        }

        /// <summary>
        /// A right-click on the volume pin toggles mute; a null IsChecked becomes true.
        /// </summary>
        private void chkboxPinVolumeMenu_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (chkboxSRMute == null)
                return;

            if (chkboxSRMute.IsChecked == true)
                chkboxSRMute.IsChecked = false;
            else
                chkboxSRMute.IsChecked = true;
        }
        #endregion

        #region MHz Zoom Buttons

        // ----------------------------------------------------------------------
        // On PreviewKeyDown for TextBoxes
        // Watch for those keys in the numeric formatting method
        // Check handled to prevent a beep
        private void NumberTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With no slice every key is swallowed. Enter parses the text as an integer and writes
            // it to the property picked by the box name. A failed parse restores the box from the
            // slice and leaves focus in place. Other keys are limited to digits, minus and editing
            // keys, so a value such as -50 can be entered for RIT.
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
            {
                e.Handled = true;
                return;
            }

            // Enter
            if (e.Key == Key.Return)
            {
                if (!(sender is TextBox textbox))
                    return;

                int ret_value = 0;
                if (int.TryParse(textbox.Text, out ret_value) == false || textbox.Text == "" || textbox.Text == null)
                {
                    switch (textbox.Name)
                    {
                        case "txtboxSRRit": textbox.Text = sliceViewModel.RITFreq.ToString(); break;
                        case "txtboxSRXit": textbox.Text = sliceViewModel.XITFreq.ToString(); break;
                        case "txtboxMark": textbox.Text = sliceViewModel.RTTYMark.ToString(); break;
                        case "txtboxShift": textbox.Text = sliceViewModel.RTTYShift.ToString(); break;
                        case "txtboxOffset": textbox.Text = sliceViewModel.DIGOffset.ToString(); break;
                    }
                    // Returning before ClearFocus keeps the box focused so the restored value can
                    // be edited again.
                    return;
                }
                else
                {
                    switch (textbox.Name)
                    {
                        case "txtboxSRRit": sliceViewModel.RITFreq = ret_value; break;
                        case "txtboxSRXit": sliceViewModel.XITFreq = ret_value; break;
                        case "txtboxMark": sliceViewModel.RTTYMark = ret_value; break;
                        case "txtboxShift": sliceViewModel.RTTYShift = ret_value; break;
                        case "txtboxOffset": sliceViewModel.DIGOffset = ret_value; break;
                    }
                }
                // A successful entry drops focus even when the box name matches none of the cases
                // above.
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }

            // Accepted Keys : 0-9, minus, navigation keys and Enter.

            // Is this a number key?
            if ((e.Key < Key.D0) || (e.Key > Key.D9))
            {
                // is this a numpad key?
                if ((e.Key < Key.NumPad0) || (e.Key > Key.NumPad9))
                {
                    // is this a navigation or minus key?
                    if (e.Key != Key.Tab && e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left &&
                        e.Key != Key.Right && e.Key != Key.Home && e.Key != Key.End &&
                        e.Key != Key.OemMinus && e.Key != Key.Subtract)
                    {
                        e.Handled = true; // bad user. . no biscuit for you
                    }
                }
            }
        }

        private void DecimalTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handles decimal text boxes in the same way, accepting the decimal separator instead
            // of minus. With a comma culture, commas are replaced by periods before parsing, so
            // "0,6" is passed to TryParseDouble as "0.6". Only the FM repeater offset box is
            // mapped to a slice property.
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
            {
                e.Handled = true;
                return;
            }

            // Enter
            if (e.Key == Key.Return)
            {
                if (!(sender is TextBox textbox))
                    return;

                if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
                    textbox.Text = textbox.Text.Replace(",", ".");

                double ret_value = 0;
                if (StringHelper.TryParseDouble(textbox.Text, out ret_value) == false || textbox.Text == "" || textbox.Text == null)
                {
                    switch (textbox.Name)
                    {
                        case "txtFMRptrOffset": textbox.Text = sliceViewModel.FMRepeaterOffsetFreq.ToString(); break;
                    }
                    return;
                }
                else
                {
                    switch (textbox.Name)
                    {
                        case "txtFMRptrOffset": sliceViewModel.FMRepeaterOffsetFreq = ret_value; break;
                    }
                }
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }

            // Accepted Keys : 0-9, navigation keys, the Decimal Separator and Enter.
            // The Decimal Separator can be either , or . depending on system region setting.

            // Is this a number key?
            if ((e.Key < Key.D0) || (e.Key > Key.D9))
            {
                // is this a numpad key?
                if ((e.Key < Key.NumPad0) || (e.Key > Key.NumPad9))
                {
                    // is this a navigation key or the decimal separator?
                    if (e.Key != Key.Tab && e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left &&
                        e.Key != Key.Right && e.Key != Key.Home && e.Key != Key.End && IsDecimalSeparator(e.Key) == false)
                    {
                        e.Handled = true; // bad user. . no biscuit for you
                    }
                }
            }
        }
        #endregion

        #region RTTY Mark, Shift, Offset
        /// <summary>
        /// Each arrow button moves its value by 10; no range is enforced here, so any limit depends
        /// on the slice view model.
        /// </summary>
        private void btnSRLeftMark_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.RTTYMark -= 10;
        }

        private void btnSRRightMark_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.RTTYMark += 10;
        }

        private void btnSRLeftShift_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.RTTYShift -= 10;
        }

        private void btnSRRightShift_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.RTTYShift += 10;
        }

        private void btnSRLeftOffset_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.DIGOffset -= 10;
        }

        private void btnSRRightOffset_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.DIGOffset += 10;
        }
        #endregion

        #region R-XIT
        /// <summary>
        /// Zeroes the receive offset directly.
        /// </summary>
        private void btnRIT0_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.RITFreq = 0;
        }

        private void btnSRLeftRIT_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.RITFreq -= 10;
        }

        private void btnSRRightRIT_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.RITFreq += 10;
        }

        private void btnSRLeftXIT_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.XITFreq -= 10;
        }

        private void btnSRRightXIT_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.XITFreq += 10;
        }

        private void btnXIT0_Click(object sender, RoutedEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            sliceViewModel.XITFreq = 0;
        }

        /// <summary>
        /// Unpinning closes the R/XIT panel only when neither RIT nor XIT is still switched on.
        /// </summary>
        private void chkboxPinR_XITMenu_Unchecked(object sender, RoutedEventArgs e)
        {
            if (chkboxRIT.IsChecked == true) return;
            if (chkboxXIT.IsChecked == true) return;

            if (chkboxR_XITMenu.IsChecked == true)
                chkboxR_XITMenu.IsChecked = false;
        }

        /// <summary>
        /// Switching RIT or XIT on opens the R/XIT panel so the offset can be seen.
        /// </summary>
        private void chkboxR_XIT_Checked(object sender, RoutedEventArgs e)
        {
            if (chkboxR_XITMenu.IsChecked == false)
                chkboxR_XITMenu.IsChecked = true;
        }

        /// <summary>
        /// The panel stays open while the other offset is on or the menu is pinned; it closes only
        /// when none of these holds.
        /// </summary>
        private void chkboxR_XIT_Unchecked(object sender, RoutedEventArgs e)
        {
            if (chkboxRIT.IsChecked == true) return;
            if (chkboxXIT.IsChecked == true) return;
            if (chkboxPinR_XITMenu.IsChecked == true) return;

            if (chkboxR_XITMenu.IsChecked == true)
                chkboxR_XITMenu.IsChecked = false;
        }
        #endregion

        #region FM Controls
        // Check the FM TX offset box matching the direction
        private void updateFMTXOffsetDir(FMTXOffsetDirection dir)
        {
            // Checks exactly one of the three direction boxes; a value matching no case leaves the
            // boxes as they were.
            switch (dir)
            {
                case FMTXOffsetDirection.DOWN:
                    chkFMTXOffsetDirDown.IsChecked = true;
                    chkFMTXOffsetDirSimplex.IsChecked = false;
                    chkFMTXOffsetDirUp.IsChecked = false;
                    break;

                case FMTXOffsetDirection.SIMPLEX:
                    chkFMTXOffsetDirDown.IsChecked = false;
                    chkFMTXOffsetDirSimplex.IsChecked = true;
                    chkFMTXOffsetDirUp.IsChecked = false;
                    break;

                case FMTXOffsetDirection.UP:
                    chkFMTXOffsetDirDown.IsChecked = false;
                    chkFMTXOffsetDirSimplex.IsChecked = false;
                    chkFMTXOffsetDirUp.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Matches on the box name, sets the boxes at once for immediate feedback, then writes the
        /// direction to the slice. If the slice then reports RepeaterOffsetDirection,
        /// updateFMTXOffsetDir sets the same states again.
        /// </summary>
        private void chkFMTXOffsetDir_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox chk) return;

            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
                return;

            switch (chk.Name)
            {
                case "chkFMTXOffsetDirDown":
                    chkFMTXOffsetDirDown.IsChecked = true;
                    chkFMTXOffsetDirSimplex.IsChecked = false;
                    chkFMTXOffsetDirUp.IsChecked = false;
                    sliceViewModel.RepeaterOffsetDirection = FMTXOffsetDirection.DOWN;
                    break;

                case "chkFMTXOffsetDirSimplex":
                    chkFMTXOffsetDirDown.IsChecked = false;
                    chkFMTXOffsetDirSimplex.IsChecked = true;
                    chkFMTXOffsetDirUp.IsChecked = false;
                    sliceViewModel.RepeaterOffsetDirection = FMTXOffsetDirection.SIMPLEX;
                    break;

                case "chkFMTXOffsetDirUp":
                    chkFMTXOffsetDirDown.IsChecked = false;
                    chkFMTXOffsetDirSimplex.IsChecked = false;
                    chkFMTXOffsetDirUp.IsChecked = true;
                    sliceViewModel.RepeaterOffsetDirection = FMTXOffsetDirection.UP;
                    break;

            }
        }

        /// <summary>
        /// The 1750 tone box acts as a momentary control: pressing sets the tone on and releasing
        /// sets it off. Handling both events stops the CheckBox from toggling itself on click.
        /// </summary>
        private void chkFMTX1750_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
            {
                e.Handled = true;
                return;
            }

            chkFMTX1750.IsChecked = true;
            sliceViewModel.FMTX1750 = true;
            e.Handled = true;
        }

        private void chkFMTX1750_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
            {
                e.Handled = true;
                return;
            }

            chkFMTX1750.IsChecked = false;
            sliceViewModel.FMTX1750 = false;
            e.Handled = true;
        }
        #endregion

        #region Slider Mousewheel

        // ----------------------------------------------------------------------
        // These events capture the associated mousewheel event and mark the handled property
        // to avoid panning the panafall view

        private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            (sender as Slider).Value += e.Delta / 120;
            // The line above adds e.Delta / 120 using integer division, so a standard notch of 120
            // moves one unit and a delta of 60 moves nothing. Handling the event keeps the wheel
            // from reaching and panning the panafall.
            e.Handled = true;
        }

        /// <summary>
        /// After the integer notch count, the step is divided by 50. One notch of 120 moves 0.02,
        /// and a delta under 120 still moves nothing.
        /// </summary>
        private void FloatSlider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            (sender as Slider).Value += (e.Delta / 120) / (float)50;
            e.Handled = true;
        }

        /// <summary>
        /// While the pointer is over a slider the main view model ignores the wheel; leaving clears
        /// that again.
        /// </summary>
        private void Slider_MouseEnter(object sender, MouseEventArgs e)
        {
            _mainViewModel.IgnoreMouseWheel = true;
        }

        private void Slider_MouseLeave(object sender, MouseEventArgs e)
        {
            _mainViewModel.IgnoreMouseWheel = false;
        }

        /// <summary>
        /// Each wheel notch changes RIT by 10, so a delta of -240 subtracts 20; the mark, shift and
        /// digital-offset handlers below use the same step.
        /// </summary>
        private void RIT_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
            {
                e.Handled = true;
                return;
            }

            sliceViewModel.RITFreq += (e.Delta / 120) * 10;
            e.Handled = true;
        }

        private void XIT_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
            {
                e.Handled = true;
                return;
            }

            sliceViewModel.XITFreq += (e.Delta / 120) * 10;
            e.Handled = true;
        }

        private void Mark_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
            {
                e.Handled = true;
                return;
            }

            sliceViewModel.RTTYMark += (e.Delta / 120) * 10;
            e.Handled = true;
        }
        private void Shift_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
            {
                e.Handled = true;
                return;
            }

            sliceViewModel.RTTYShift += (e.Delta / 120) * 10;
            e.Handled = true;
        }

        private void DigxOffset_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            SliceViewModel sliceViewModel = _sliceViewModel;
            if (sliceViewModel == null)
            {
                e.Handled = true;
                return;
            }

            sliceViewModel.DIGOffset += (e.Delta / 120) * 10;
            e.Handled = true;
        }
        #endregion

        #region ESC Control

        /// <summary>
        /// Stores the click point, in the bullseye's own coordinates, as the ESC selector position
        /// on the slice's ESC view model; without one the click is swallowed.
        /// </summary>
        private void ESCBullseye_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ESCViewModel escViewModel = _sliceViewModel?.ESCViewModel;
            if (escViewModel == null)
            {
                e.Handled = true;
                return;
            }

            Point mouse_click = e.GetPosition(ESCBullseye);
            escViewModel.ESCSelectorX = mouse_click.X;
            escViewModel.ESCSelectorY = mouse_click.Y;
        }

        /// <summary>
        /// Unchecks itself as soon as it is checked, so the box never stays checked.
        /// </summary>
        private void ESCAddOffset_Checked(object sender, RoutedEventArgs e)
        {
            ESCAddOffset.IsChecked = false;
        }

        // the phase slider shows degrees or radians: ticking one unticks the other
        private void ESCSelect_Click(object sender, RoutedEventArgs e)
        {
            // The other box always takes the inverse of the sender, so unticking the sender ticks
            // the other and one unit stays selected.
            CheckBox other = sender == ESCSelectDegrees ? ESCSelectRadians : ESCSelectDegrees;
            other.IsChecked = ((CheckBox)sender).IsChecked != true;
        }
        #endregion

        /// <summary>
        /// Opens the DSP controls window only when the application's main window is a MainWindow.
        /// </summary>
        private void btnDSPAdvanced_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.ShowDSPControlsWindow();
            }
        }
    }
}
