/*
 * Five slice placements; None is the default zero value, followed by positions ordered left to
 * right.
 */
namespace CatWPF.ViewModels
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
