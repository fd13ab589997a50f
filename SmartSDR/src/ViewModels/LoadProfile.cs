/*
 * Callback signature that takes the name of a profile to load.
 */
namespace SmartSDR.ViewModels
{
    public delegate void LoadProfile(string profile);
}
