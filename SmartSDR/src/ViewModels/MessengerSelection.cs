/*
 * Messenger choices: None, PSK, MS110, or two ALE variants.
 */
namespace SmartSDR.ViewModels
{
    public enum MessengerSelection
    {
        None,
        PSK,
        MS110,
        ALEOneTime,
        ALEPersistent
    }
}
