/*
 * Transmit view layouts: Voice, which is value 0, or CW.
 */
namespace SmartSDR.ViewModels
{
    public enum TXViewVisualState
    {
        Voice,
        CW
    }
}
