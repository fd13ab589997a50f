using System;
using System.Windows;
using System.Windows.Input;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.Utils.Wpf
{
    /// <summary>
    /// Font-zoom state for one window (bindable font size): ctrl+plus/minus on the
    /// main keyboard or the numpad step the size, ctrl+0 (main keyboard or numpad)
    /// resets it, and ctrl+mouse-wheel steps it, clamped to [min, max]. Alt and
    /// the Windows key must not be held. This class is UI-thread only.
    /// </summary>
    public class FontZoom : ObservableObject
    {
        private enum Gesture { None, Bigger, Smaller, Reset }

        private readonly int _min;
        private readonly int _max;
        private readonly int _step;
        private readonly int _default;
        private readonly Action<int> _store;
        private int _size;

        /// <param name="store">Called with the new size on each change.</param>
        /// <param name="step">Sizes bumped per keystroke or wheel notch.</param>
        public FontZoom(int min, int max, int stored, int fallback, Action<int> store, int step = 1)
        {
            if (min > max) throw new ArgumentOutOfRangeException(nameof(min));
            if (step < 1) throw new ArgumentOutOfRangeException(nameof(step));
            _min = min;
            _max = max;
            _step = step;
            _store = store;
            // The fallback is clamped into range so Reset always lands on a legal size. For
            // example, min 8, max 20 and fallback 30 give a default of 20.
            _default = Math.Min(max, Math.Max(min, fallback));
            // A stored size outside [min, max] is replaced by the default. The field is set
            // directly, so store is not called here.
            _size = (stored < min || stored > max) ? _default : stored;
        }

        /// <summary>Current font size in points.</summary>
        public int Size
        {
            get => _size;
            private set
            {
                // An unchanged size returns early. A step that is clamped at a limit therefore
                // raises no notification and does not call store.
                if (value == _size) return;
                _size = value;
                _store?.Invoke(_size);
                RaisePropertyChanged(nameof(Size));
            }
        }

        private static bool ZoomHeld()
        {
            ModifierKeys modifiers = Keyboard.Modifiers;
            // Shift is not checked, so Ctrl+Shift chords also count. Alt or the Windows key
            // cancels the gesture.
            return (modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                   (modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) == ModifierKeys.None;
        }

        private static Gesture GestureFor(KeyEventArgs e)
        {
            if (e == null || !ZoomHeld())
                return Gesture.None;

            switch (e.Key)
            {
                case Key.Add: case Key.OemPlus:
                    return Gesture.Bigger;
                case Key.Subtract: case Key.OemMinus:
                    return Gesture.Smaller;
                case Key.D0: case Key.NumPad0:
                    return Gesture.Reset;
                default:
                    return Gesture.None;
            }
        }

        /// <summary>True if <paramref name="e"/> is bigger/smaller/reset — the
        /// window can swallow such chords before its own input bindings run.</summary>
        public static bool IsZoomGesture(KeyEventArgs e) => GestureFor(e) != Gesture.None;

        /// <summary>
        /// A zero delta is not treated as a gesture, since it has no direction to step.
        /// </summary>
        public static bool IsZoomGesture(MouseWheelEventArgs e) =>
            e != null && e.Delta != 0 && ZoomHeld();

        public bool TryHandleKey(KeyEventArgs e)
        {
            switch (GestureFor(e))
            {
                case Gesture.Bigger: Step(_step); return true;
                case Gesture.Smaller: Step(-_step); return true;
                case Gesture.Reset: Size = _default; return true;
                default: return false;
            }
        }

        public bool TryHandleWheel(MouseWheelEventArgs e)
        {
            if (!IsZoomGesture(e))
                return false;
            // Each event moves exactly one step whatever its size, so a delta of 240 still moves
            // one step.
            Step(e.Delta > 0 ? _step : -_step);
            return true;
        }

        /// <summary>
        /// Clamped after adding. For example, size 19 with step 2 and max 20 gives 20.
        /// </summary>
        private void Step(int sizes) => Size = Math.Min(_max, Math.Max(_min, _size + sizes));
    }
}
