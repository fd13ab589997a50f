/*
 * Transmit view meter: SWR, which is value 0, or ALC.
 */
namespace SmartSDR.ViewModels
{
    public enum TXViewVisualStateMeter
    {
        SWR,
        ALC
    }
}
