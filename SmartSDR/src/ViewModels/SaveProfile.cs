/*
 * Callback signature that takes the name of a profile to save.
 */
namespace SmartSDR.ViewModels
{
    public delegate void SaveProfile(string profile);
}
