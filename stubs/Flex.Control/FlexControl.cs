// Stand-in for Flex.Control: the FlexControl USB tuning knob and its manager. No USB device is read: the manager
// knows only the knobs added to it, and a knob raises its events only when told that it was turned or clicked.
using System.Collections.Generic;

namespace Flex.Control
{
    public class FlexControl
    {
        public enum Button { Knob, Left, Middle, Right }
        public enum ClickType { Normal, LongPress }
        public enum RotateDirection { Left, Right }

        public delegate void ButtonClickedEventHandler(Button button, ClickType type);
        public delegate void KnobRotatedEventHandler(RotateDirection direction, int num_steps);
        public delegate void DisconnectHandler(FlexControl flex_control);

        public event ButtonClickedEventHandler ButtonClicked;
        public event KnobRotatedEventHandler KnobRotated;
        public event DisconnectHandler Disconnected;

        // The three LEDs over the Left, Middle and Right buttons
        public bool[] LEDs { get; } = new bool[3];

        public void SetLEDStatus(bool left, bool middle, bool right)
        {
            LEDs[0] = left;
            LEDs[1] = middle;
            LEDs[2] = right;
        }

        public void Click(Button button, ClickType type) => ButtonClicked?.Invoke(button, type);
        public void Rotate(RotateDirection direction, int num_steps) => KnobRotated?.Invoke(direction, num_steps);
        public void Disconnect() => Disconnected?.Invoke(this);
    }

    public static class FlexControlManager
    {
        private static readonly List<FlexControl> _devices = new List<FlexControl>();
        private static readonly List<FlexControl> _found = new List<FlexControl>();

        // A knob plugged in: found by the next Rescan
        public static void Add(FlexControl fc)
        {
            lock (_devices) _devices.Add(fc);
        }

        public static bool Rescan(string reason)
        {
            lock (_devices)
            {
                _found.Clear();
                _found.AddRange(_devices);
            }
            return true;
        }

        public static int DeviceCount
        {
            get { lock (_devices) return _found.Count; }
        }

        public static FlexControl GetFlexControl(int index)
        {
            lock (_devices) return _found[index];
        }

        // Lets go of every knob found: each raises Disconnected
        public static void Close()
        {
            FlexControl[] found;
            lock (_devices)
            {
                found = _found.ToArray();
                _found.Clear();
            }
            foreach (FlexControl fc in found) fc.Disconnect();
        }
    }
}
