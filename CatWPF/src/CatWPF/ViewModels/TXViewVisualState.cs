/*
 * Two enums choosing a Voice or CW view and an SWR or ALC meter.
 */
namespace CatWPF.ViewModels
{
    public enum TXViewVisualState
    {
        Voice,
        CW
    }

    public enum TXViewVisualStateMeter
    {
        SWR,
        ALC
    }
}
