// Stand-in for FlexLib's SmartLink (WAN) server client: no SmartLink server is reachable from here, so it never connects;
// it reports what it is told.
using System;
using System.Collections.Generic;

namespace Flex.Smoothlake.FlexLib
{
    public class WanServer : ObservableModel
    {
        public WanServer() => UserSettings = new WanUserSettings();

        // The SmartLink server to connect to: none is reachable from here
        public WanServer(string host, int port) : this()
        {
        }

        public bool IsConnected { get => Get<bool>(); private set => Set(value); }
        public string SslClientPublicIp { get => Get<string>(); private set => Set(value); }
        public WanUserSettings UserSettings { get => Get<WanUserSettings>(); private set => Set(value); }

        public event Action<string, string> WanRadioConnectReady;   // (connection handle, radio serial)
        public event Action<WanTestConnectionResults> TestConnectionResultsReceived;
        public event Action WanApplicationRegistrationInvalid;

        // The server is out of reach: no connection is made, and the caller tries again later
        public void Connect() { }
        public void Disconnect() => IsConnected = false;

        // Messages for the server: none reaches one from here, so only what the server would answer locally happens
        public void SendRegisterApplicationMessageToServer(string program, string platform, string idToken) { }

        public void SendSetUserInfoToServer(string idToken, WanUserSettings settings) => UserSettings = (WanUserSettings)settings.Clone();

        public void SendConnectMessageToRadio(string serial, int holePunchPort)
        {
            if (IsConnected) WanRadioConnectReady?.Invoke(Guid.NewGuid().ToString("N"), serial);
        }

        // Nothing remote is reachable, so no test passes
        public void SendTestConnection(string serial) =>
            TestConnectionResultsReceived?.Invoke(new WanTestConnectionResults { radio_serial = serial });

        public void SendDisconnectUsersMessageToServer(string serial) { }
        public void SendDisconnectSingleUserMessageToServer(string serial, string handle) { }
        public void SendRefreshLicenseMessageToServer(string serial) { }
    }

    public class WanUserSettings : ICloneable
    {
        public Dictionary<string, string> Values { get; private set; } = new Dictionary<string, string>();

        public void Clear() => Values.Clear();
        public object Clone() => new WanUserSettings { Values = new Dictionary<string, string>(Values) };
    }

    public class WanTestConnectionResults
    {
        public string radio_serial;
        public bool upnp_tcp_port_working, upnp_udp_port_working, forward_tcp_port_working, forward_udp_port_working, nat_supports_hole_punch;
    }
}
