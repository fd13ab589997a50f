/*
 * UI clock source: Client, which is value 0, or GPS.
 */
namespace SmartSDR.ViewModels
{
    public enum UIClockSource
    {
        Client,
        GPS
    }
}
