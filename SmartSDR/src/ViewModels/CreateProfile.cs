/*
 * Callback signature that takes the name of a profile to create.
 */
namespace SmartSDR.ViewModels
{
    public delegate void CreateProfile(string profile);
}
