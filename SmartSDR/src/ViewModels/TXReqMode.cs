/*
 * Holds a mode name together with enabled and polarity flags, all set by the constructor and
 * changeable later.
 */
namespace SmartSDR.ViewModels
{
    public class TXReqMode
    {
        public string Mode { get; set; }

        public bool Enabled { get; set; }

        public bool Polarity { get; set; }

        public TXReqMode(string mode, bool enabled, bool polarity) 
        {
            Mode = mode;
            Enabled = enabled;
            Polarity = polarity;
        }
    }
}
