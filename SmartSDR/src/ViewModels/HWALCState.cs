/*
 * Three states, IDLE, ACTIVE and HOLD; IDLE is value 0.
 */
namespace SmartSDR.ViewModels
{
    public enum HWAlcState
    {
        IDLE,
        ACTIVE,
        HOLD
    }
}
