// Stand-in for Flex.Control: the FlexControl USB tuning knob and its manager. No USB device is read, so a scan
// finds no knob.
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

        // The three LEDs over the Left, Middle and Right buttons (on a knob, which none is)
        public void SetLEDStatus(bool left, bool middle, bool right)
        {
        }
    }

    public static class FlexControlManager
    {
        // No knob is plugged into this machine, so a scan finds none
        private static readonly List<FlexControl> _found = new List<FlexControl>();

        public static bool Rescan(string reason)
        {
            lock (_found) _found.Clear();
            return true;
        }

        public static int DeviceCount
        {
            get { lock (_found) return _found.Count; }
        }

        public static FlexControl GetFlexControl(int index)
        {
            lock (_found) return _found[index];
        }

        // Lets go of every knob found
        public static void Close()
        {
            lock (_found) _found.Clear();
        }
    }
}
