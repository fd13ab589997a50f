// Stand-in for FlexLib's API: discovery finds one stand-in radio on this machine (127.0.0.1); no device is reached.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Flex.Smoothlake.FlexLib
{
    public static class API
    {
        public static string ProgramName { get; set; }
        public static bool IsGUI { get; set; }
        public static List<Radio> RadioList { get; } = new List<Radio>();

        public static event Action<Radio> RadioAdded;
        public static event Action<Radio> RadioRemoved;
        public static event Action<Radio> RadioChangedIp;
        public static event Action<List<Radio>> WanListReceived;

        // Version as the radio reports it: a.b.c.d packed 16 bits a part
        internal static ulong LibVersion
        {
            get
            {
                Version v = typeof(API).Assembly.GetName().Version;
                return (ulong)(ushort)v.Major << 48 | (ulong)(ushort)v.Minor << 32 | (ulong)(ushort)v.Build << 16 | (ushort)v.Revision;
            }
        }

        private static bool _initialized;

        // Starts discovery. The radio answers after Init has returned, as a radio on the network does: programs hear it
        // through RadioAdded (and find it in RadioList from then on).
        public static void Init()
        {
            lock (RadioList)
            {
                if (_initialized) return;
                _initialized = true;
            }
            Task.Run(async () =>
            {
                await Task.Delay(DiscoveryAnswerMs);
                Radio radio = new Radio
                {
                    Model = "Stand-in", Serial = "0000-0000-0000-0000", IP = IPAddress.Loopback,
                    Version = LibVersion, ReqVersion = LibVersion, Status = "Available", ConnectedState = "Available"
                };
                lock (RadioList) RadioList.Add(radio);
                RadioAdded?.Invoke(radio);
            });
        }

        private const int DiscoveryAnswerMs = 200;

        // Ends the session: connected radios are disconnected and discovery forgets them
        public static void CloseSession()
        {
            Radio[] radios;
            lock (RadioList)
            {
                radios = RadioList.ToArray();
                RadioList.Clear();
                _initialized = false;
            }
            foreach (Radio radio in radios)
            {
                radio.Disconnect();
                RadioRemoved?.Invoke(radio);
            }
        }
    }
}
