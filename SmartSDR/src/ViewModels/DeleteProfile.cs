/*
 * Callback signature that takes the name of a profile to delete.
 */
namespace SmartSDR.ViewModels
{
    public delegate void DeleteProfile(string profile);
}
