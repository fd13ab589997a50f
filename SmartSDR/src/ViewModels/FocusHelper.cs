namespace SmartSDR.ViewModels
{
    /// <summary>
    /// Tells whether a control of the program holds the keyboard (a text box being edited, an open drop-down
    /// or context menu): while held, keys belong to that control and are not taken as program shortcuts.
    /// </summary>
    public class FocusHelper
    {
        public bool IsHeld { get; private set; }

        /// <summary>
        /// A single flag, not a count: one release clears it even if two controls had taken the
        /// keyboard.
        /// </summary>
        public void Hold(bool hold)
        {
            IsHeld = hold;
        }
    }
}
