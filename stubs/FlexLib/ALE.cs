// Stand-in for FlexLib's ALE (2G, 3G, 4G and the composite configuration): settings, link requests and sent messages
// go to the radio, which keeps them; no modem runs, so stations, status, configurations, LQA records and received
// messages are only what the radio was given.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Flex.Smoothlake.FlexLib
{
    public class ALECallee
    {
        public string Name { get; set; }
    }

    public class ALE2GStation : ALECallee { public bool Self { get; set; } }
    public class ALE3GStation : ALECallee { public bool Self { get; set; } }
    public class ALE4GStation : ALECallee { public bool Self { get; set; } }
    public class ALE2GNetwork : ALECallee { }
    public class ALEStationGroup : ALECallee { }
    public class ALEMultipoint : ALECallee { }

    public class ALE2GStatus { public string Self { get; set; } public string State { get; set; } }
    public class ALE3GStatus { public string Mode { get; set; } public string State { get; set; } }
    public class ALE4GStatus { public string State { get; set; } }
    public class ALE2GConfig { }
    public class ALE3GConfig { }
    public class ALE4GConfig { }
    public class ALE2GLQARecord { }
    public class ALE3GLQARecord { }
    public class ALE4GLQARecord { }

    public enum ALELinkType { Address, AddressGroup, GroupCall, MultipointCall, NetworkCall, Sounding1, Sounding2 }

    public delegate void ALEMessageEventHandler(string from_station, string to_station, string msg);

    // What the three ALE generations share: enable, sound, the link and the commands sent to the radio
    public abstract class ALE : ObservableModel
    {
        private readonly Radio _radio;
        private readonly string _generation;

        internal ALE(Radio radio, string generation)
        {
            _radio = radio;
            _generation = generation;
        }

        public bool Enable { get => Get<bool>(); set => Set(value); }
        public bool Sound { get => Get<bool>(); set => Set(value); }
        public bool Link { get => Get<bool>(); private set => Set(value); }
        public string LinkedStation { get => Get<string>(); private set => Set(value); }

        public Task SendConfigCommand(string command) => _radio.SendCommandAsync(command);

        protected void LinkTo(ALECallee station)
        {
            LinkedStation = station.Name;
            Link = true;
            SendConfigCommand($"ale {_generation} link station={station.Name}");
        }

        public void Unlink()
        {
            Link = false;
            LinkedStation = null;
            SendConfigCommand($"ale {_generation} unlink");
        }

        // A message to a station, linking to it first when asked
        protected void SendMessage(ALECallee station, string msg, bool link)
        {
            if (link) LinkTo(station);
            SendConfigCommand($"ale {_generation} msg station={station.Name} \"{msg}\"");
        }
    }

    public class ALE2G : ALE
    {
        internal ALE2G(Radio radio) : base(radio, "2g") { }

        public ALE2GStatus Status { get => Get<ALE2GStatus>(); set => Set(value); }
        public ALE2GConfig Config { get => Get<ALE2GConfig>(); set => Set(value); }
        public List<ALE2GStation> StationList { get; } = new List<ALE2GStation>();
        public List<ALE2GLQARecord> LQARecords { get; } = new List<ALE2GLQARecord>();
        public event Action<ALE2GStation> ALE2GStationAdded, ALE2GStationRemoved;
        public event ALEMessageEventHandler ALE2GAmd;

        public void SetLink(ALE2GStation station) => LinkTo(station);
        public void SendAmd(ALE2GStation station, string msg, bool link) => SendMessage(station, msg, link);
    }

    public class ALE3G : ALE
    {
        internal ALE3G(Radio radio) : base(radio, "3g") { }

        public ALE3GStatus Status { get => Get<ALE3GStatus>(); set => Set(value); }
        public ALE3GConfig Config { get => Get<ALE3GConfig>(); set => Set(value); }
        public List<ALE3GStation> StationList { get; } = new List<ALE3GStation>();
        public List<ALE3GLQARecord> LQARecords { get; } = new List<ALE3GLQARecord>();
        public event Action<ALE3GStation> ALE3GStationAdded, ALE3GStationRemoved;
        public event ALEMessageEventHandler ALE3GAmd;

        public void SetLink(ALE3GStation station) => LinkTo(station);
        public void SendAmd(ALE3GStation station, string msg, bool link) => SendMessage(station, msg, link);
    }

    public class ALE4G : ALE
    {
        internal ALE4G(Radio radio) : base(radio, "4g") { }

        public ALE4GStatus Status { get => Get<ALE4GStatus>(); set => Set(value); }
        public ALE4GConfig Config { get => Get<ALE4GConfig>(); set => Set(value); }
        public List<ALE4GStation> StationList { get; } = new List<ALE4GStation>();
        public List<ALE4GLQARecord> LQARecords { get; } = new List<ALE4GLQARecord>();
        public event Action<ALE4GStation> ALE4GStationAdded, ALE4GStationRemoved;
        public event ALEMessageEventHandler ALE4GMsg;

        public void SetLink(ALE4GStation station) => LinkTo(station);
        public void SendMsg(ALE4GStation station, string msg, bool link) => SendMessage(station, msg, link);
    }

    public class ALEConfiguration
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsValid { get; set; }
        public bool Has2GConfig { get; set; }
        public bool Has3GConfig { get; set; }
        public bool Has4GConfig { get; set; }
        public bool Valid2GConfig { get; set; }
        public bool Valid3GConfig { get; set; }
        public bool Valid4GConfig { get; set; }
        public List<ALE2GStation> Stations2G { get; } = new List<ALE2GStation>();
        public List<ALE3GStation> Stations3G { get; } = new List<ALE3GStation>();
        public List<ALE4GStation> Stations4G { get; } = new List<ALE4GStation>();
        public List<ALE2GNetwork> Networks2G { get; } = new List<ALE2GNetwork>();
        public List<ALEStationGroup> StationGroups { get; } = new List<ALEStationGroup>();
        public List<ALEMultipoint> Multipoints { get; } = new List<ALEMultipoint>();
    }

    public class ALEComposite : ObservableModel
    {
        private readonly Radio _radio;

        internal ALEComposite(Radio radio) => _radio = radio;

        public List<ALEConfiguration> ConfigurationList { get; } = new List<ALEConfiguration>();
        public List<ALEStationGroup> StationGroupList { get; } = new List<ALEStationGroup>();
        public List<ALEMultipoint> MultipointList { get; } = new List<ALEMultipoint>();
        public string ALECompositeCurrentStatusLabel { get => Get<string>(); set => Set(value); }
        public string ALEGlobalLinkStatus { get => Get<string>(); set => Set(value); }
        public bool ALE2GControlsActive { get => Get<bool>(); set => Set(value); }
        public bool ALE3GControlsActive { get => Get<bool>(); set => Set(value); }
        public bool ALE4GControlsActive { get => Get<bool>(); set => Set(value); }

        public ALEConfiguration SelectedALEConfig { get => Get<ALEConfiguration>(); set => Set(value); }

        public Task SendConfigCommand(string command) => _radio.SendCommandAsync(command);
    }
}
