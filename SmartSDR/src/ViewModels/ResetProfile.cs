/*
 * Callback signature that takes the name of a profile to reset.
 */
namespace SmartSDR.ViewModels
{
    public delegate void ResetProfile(string profile);
}
