// Stand-in for FlexLib's Slice, GUIClient, Spot, Panadapter and Waterfall: in-memory state, no device.
using System;

namespace Flex.Smoothlake.FlexLib
{
    public class Slice : ObservableModel
    {
        private readonly Radio _radio;

        internal Slice(Radio radio) => _radio = radio;

        public string Letter { get => Get<string>(); internal set => Set(value); }
        public uint ClientHandle { get => Get<uint>(); internal set => Set(value); }
        public int DAXChannel { get => Get<int>(); set => Set(value); }
        public int SampleRate { get => Get<int>(); set => Set(value); }
        public bool Active { get => Get<bool>(); set => Set(value); }
        public bool Mute { get => Get<bool>(); set => Set(value); }
        public int AudioPan { get => Get<int>(); set => Set(value); }

        // The radio has one transmit slice: choosing this one clears it on the others
        public bool IsTransmitSlice
        {
            get => Get<bool>();
            set
            {
                if (value && _radio != null)
                    foreach (Slice other in _radio.Slices())
                        if (other != this) other.IsTransmitSlice = false;
                Set(value);
            }
        }
    }

    public class GUIClient
    {
        public GUIClient(uint clientHandle, string clientID, string program, string station, bool isLocalPtt, bool isAvailable)
        {
            ClientHandle = clientHandle;
            ClientID = clientID;
            Program = program;
            Station = station;
            IsLocalPtt = isLocalPtt;
            IsAvailable = isAvailable;
        }

        public uint ClientHandle { get; }
        public string ClientID { get; internal set; }
        public string Program { get; internal set; }
        public string Station { get; internal set; }
        public bool IsLocalPtt { get; }
        public bool IsAvailable { get; internal set; }
    }

    public class Spot
    {
        public string Callsign { get; set; }
        public double RXFrequency { get; set; }
        public string Source { get; set; }
        public string SpotterCallsign { get; set; }
        public string Comment { get; set; }
        public string Color { get; set; }
        public int Priority { get; set; }
        public DateTime Timestamp { get; set; }
        public int LifetimeSeconds { get; set; }
    }

    public class Panadapter : ObservableModel
    {
        public uint ClientHandle { get => Get<uint>(); internal set => Set(value); }
        public int DAXIQChannel { get => Get<int>(); set => Set(value); }
    }

    public class Waterfall { }
}
