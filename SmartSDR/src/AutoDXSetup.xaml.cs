using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SmartSDR.Utils.Wpf;
using SmartSDR.ViewModels;
using SmartSDR.Properties;

namespace SmartSDR
{
    /// <summary>
    /// AutoDX operator setup pop-up.
    /// </summary>
    public partial class AutoDXSetup : UserControl
    {
        /// <summary>The zoom of the decoded-text transcript in the pop-up.</summary>
        public FontZoom DecodeZoom { get; }

        /// <summary>The pop-up's decode-text zoom persists its own,
        /// independent setting.</summary>
        private const int DEFAULT_DECODE_FONT_SIZE = 13;
        private const int MIN_DECODE_FONT_SIZE = 10;
        private const int MAX_DECODE_FONT_SIZE = 28;

        private readonly System.Windows.Threading.DispatcherTimer _decodeFontSaveTimer;
        private Window _keyHost;

        // ----- Timing-slider gesture tracking -----

        private Slider _settleSlider;
        private readonly DispatcherTimer _settleQuiet = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };

        public AutoDXSetup()
        {
            // DecodeZoom is a get-only property with no change notice, so it is built before
            // InitializeComponent so that anything the XAML binds to it already finds it set.
            DecodeZoom = new FontZoom(MIN_DECODE_FONT_SIZE, MAX_DECODE_FONT_SIZE,
                                          Settings.Default.AutoDXDecodeFontSize,
                                          DEFAULT_DECODE_FONT_SIZE, StoreDecodeFontSize, 1);
            InitializeComponent();
            // Each zoom step restarts this one-second timer, so a burst of steps ends in a single
            // Settings.Save after a second with no further changes.
            _decodeFontSaveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _decodeFontSaveTimer.Tick += (_, _) => SaveDecodeFontSize();

            _settleQuiet.Tick += SettleQuiet_Tick;
            // This releases every slider hold and the main view's wheel override on unload, so
            // neither outlives the pop-up.
            Unloaded += (_, _) => ReleaseSliders();

            // A slider is held while its thumb is captured, and through any keyboard
            // adjustment (each gesture holds it again before moving, then a short quiet releases it).
            foreach (var slider in new[] { sldTxDelay, sldAwaitReply, sldTimeout, sldRetries })
            {
                // Registered with handledEventsToo, so capture changes still arrive when an inner
                // part of the slider has already marked them handled.
                slider.AddHandler(Mouse.GotMouseCaptureEvent, new MouseEventHandler(Slider_GotMouseCapture), true);
                slider.AddHandler(Mouse.LostMouseCaptureEvent, new MouseEventHandler(Slider_LostMouseCapture), true);
                slider.PreviewKeyDown += Slider_PreviewKeyDown;
            }

            // PreviewKeyDown follows keyboard focus, escaping it when focus sits outside
            // this pop-up - so the zoom shortcuts are caught on the host window instead.
            Loaded += (_, _) => HookHostKeys();
            Unloaded += (_, _) =>
            {
                UnhookHostKeys();
                // This flushes a pending zoom change at once instead of waiting for the timer.
                SaveDecodeFontSize();
            };
        }

        /// <summary>
        /// Hook/unhook the host window's PreviewKeyDown (the pop-up's transcript zoom
        /// keys). The handler is added when the pop-up loads and removed when it unloads.
        /// </summary>
        private void HookHostKeys()
        {
            var host = Window.GetWindow(this);
            // Loaded can fire again for the same window; returning early keeps the handler from
            // being added twice.
            if (ReferenceEquals(host, _keyHost)) return;
            UnhookHostKeys();
            _keyHost = host;
            // handledEventsToo lets the zoom keys be seen even after another element has marked
            // them handled.
            _keyHost?.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(HostPreviewKeyDown), true);
        }

        private void UnhookHostKeys()
        {
            if (_keyHost == null) return;
            // A fresh delegate removes the earlier one because delegates compare equal by target
            // and method.
            _keyHost.RemoveHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(HostPreviewKeyDown));
            _keyHost = null;
        }

        private void StoreDecodeFontSize(int size)
        {
            Settings.Default.AutoDXDecodeFontSize = size;
            _decodeFontSaveTimer.Stop();
            _decodeFontSaveTimer.Start();
        }

        private void SaveDecodeFontSize()
        {
            // This saves only when a change is pending, so a repeat call from Unloaded after the
            // timer already fired does nothing.
            if (!_decodeFontSaveTimer.IsEnabled) return;
            _decodeFontSaveTimer.Stop();
            Settings.Default.Save();
        }

        /// <summary>
        /// Drives the transcript zoom's keys while the cursor hovers the transcript.
        /// While the cursor is over the transcript or keyboard focus is within the
        /// pop-up, zoom gestures are swallowed so they don't reach the host.
        /// </summary>
        private void HostPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!FontZoom.IsZoomGesture(e)) return;
            var overZoom = decodeTranscript.IsMouseOver;
            // With focus inside but the cursor off the transcript, the gesture is swallowed and
            // does not zoom.
            if (!overZoom && !IsKeyboardFocusWithin) return;
            e.Handled = true;
            if (overZoom) DecodeZoom.TryHandleKey(e);
        }

        /// <summary>
        /// Lets the mouse wheel zoom the transcript text.
        /// </summary>
        private void DecodeTranscript_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
            => e.Handled = DecodeZoom.TryHandleWheel(e);

        private void Slider_GotMouseCapture(object sender, MouseEventArgs e)
        {
            // Holding another slider while an earlier one is still settling ends that one's settle first.
            if (_settleSlider != null && !ReferenceEquals(_settleSlider, sender))
                EndSettleGesture();
            else
            {
                // This branch runs when no slider is settling, or when the same slider is grabbed
                // again.
                _settleQuiet.Stop();    // the same slider deliberately resumed - its settle is moot
                _settleSlider = null;
            }
            SetSliderHeld(sender, true);
        }

        private void Slider_LostMouseCapture(object sender, MouseEventArgs e) => SetSliderHeld(sender, false);

        /// <summary>
        /// A keyboard adjust (arrow / page / home / end) holds the slider up front and starts
        /// the settle-quiet clock, since a keyboard press leaves nothing to release early.
        /// </summary>
        private void Slider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down
                      or Key.PageUp or Key.PageDown or Key.Home or Key.End)
                BeginSettleGesture(sender as Slider);
        }

        private void SetSliderHeld(object sender, bool held)
        {
            // Without an AutoDXViewModel as DataContext, hold changes are dropped.
            if (!(DataContext is AutoDXViewModel model)) return;
            if (sender == sldTxDelay) model.HoldTxDelay(held);
            else if (sender == sldAwaitReply) model.HoldAwaitReply(held);
            else if (sender == sldTimeout) model.HoldTimeout(held);
            else if (sender == sldRetries) model.HoldCallRetries(held);
        }

        /// <summary>
        /// The mouse wheel adjusts the timing slider under the cursor - hold it up front, adjust, then
        /// an input-quiet interval releases it.
        /// </summary>
        private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is Slider slider)) return;
            e.Handled = true;
            BeginSettleGesture(slider);
            // Integer division: one 120-unit notch moves one SmallChange, and -240 moves two down.
            // A delta under 120 in size moves nothing.
            slider.Value += (e.Delta / 120) * slider.SmallChange;
        }

        /// <summary>
        /// Holds <paramref name="slider"/> up front for a settle gesture (wheel notch
        /// or keyboard adjust). Every input pushes back one settle interval;
        /// if a slider is left alone that long, the hold releases.
        /// </summary>
        private void BeginSettleGesture(Slider slider)
        {
            if (slider == null) return;
            // While the thumb is captured, the capture handlers own the hold. A settle timer here
            // would release it on quiet in mid-drag.
            if (slider.IsMouseCaptureWithin) return;
            // Moving to a different slider first releases the one still settling.
            if (!ReferenceEquals(_settleSlider, slider)) EndSettleGesture();
            _settleSlider = slider;
            SetSliderHeld(slider, true);
            // Restarting makes the 350 ms quiet count from the latest input.
            _settleQuiet.Stop();
            _settleQuiet.Start();
        }

        private void SettleQuiet_Tick(object sender, EventArgs e) => EndSettleGesture();

        /// <summary>Releases any gesture-held slider on unload, so a held state can never live on past the pop-up.</summary>
        private void ReleaseSliders()
        {
            EndSettleGesture();
            // A slider held by mouse capture is not tracked in _settleSlider, so each one is
            // released directly.
            SetSliderHeld(sldTxDelay, false); SetSliderHeld(sldAwaitReply, false);
            SetSliderHeld(sldTimeout, false); SetSliderHeld(sldRetries, false);
            SetIgnoreMouseWheel(false);
        }

        private void EndSettleGesture()
        {
            _settleQuiet.Stop();
            // The field is cleared before the release call, so any re-entry finds no slider to
            // end.
            var slider = _settleSlider;
            _settleSlider = null;
            if (slider != null) SetSliderHeld(slider, false);
        }

        /// <summary>While the cursor is over a slider, the main view ignores the mouse wheel.</summary>
        private void Slider_MouseEnter(object sender, MouseEventArgs e) => SetIgnoreMouseWheel(true);
        private void Slider_MouseLeave(object sender, MouseEventArgs e) => SetIgnoreMouseWheel(false);

        private void SetIgnoreMouseWheel(bool ignore)
        {
            if (DataContext is AutoDXViewModel { MainViewModel: { } main }) main.IgnoreMouseWheel = ignore;
        }

        private void txtbox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Keyboard.ClearFocus();
                // Commit the edited text to the bound value when Enter is pressed.
                if (sender is TextBox textBox)
                    textBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            }
        }
    }
}
