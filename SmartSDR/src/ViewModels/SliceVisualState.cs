/*
 * Slice placement: none, off screen either side, or on screen with info at left or right.
 */
namespace SmartSDR.ViewModels
{
    public enum SliceVisualState
    {
        None,
        OffScreenLeft,
        OnScreenInfoLeft,
        OnScreenInfoRight,
        OffScreenRight
    }
}
