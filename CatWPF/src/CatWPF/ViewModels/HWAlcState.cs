/*
 * Three-valued state enum; IDLE is its default, zero, value.
 */
namespace CatWPF.ViewModels
{
    public enum HWAlcState
    {
        IDLE,
        ACTIVE,
        HOLD
    }
}
