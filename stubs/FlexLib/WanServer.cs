// Stand-in for FlexLib's SmartLink (WAN) server client: connects to nothing remote; it reports what it is told.
using System;
using System.Collections.Generic;

namespace Flex.Smoothlake.FlexLib
{
    public class WanServer : ObservableModel
    {
        private readonly List<string> _sent = new List<string>();

        public WanServer() => UserSettings = new WanUserSettings();

        // The SmartLink server to connect to
        public WanServer(string host, int port) : this()
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public int Port { get; }

        public bool IsConnected { get => Get<bool>(); private set => Set(value); }
        public string SslClientPublicIp { get => Get<string>(); private set => Set(value); }
        public WanUserSettings UserSettings { get => Get<WanUserSettings>(); private set => Set(value); }

        public event Action<string, string> WanRadioConnectReady;   // (connection handle, radio serial)
        public event Action<WanTestConnectionResults> TestConnectionResultsReceived;
        public event Action WanApplicationRegistrationInvalid;

        public void Connect() => IsConnected = true;
        public void Disconnect() => IsConnected = false;

        // Keeps each message the programs send to the server
        private void Send(params object[] message)
        {
            lock (_sent) _sent.Add(string.Join(" ", message));
        }

        public void SendRegisterApplicationMessageToServer(string program, string platform, string idToken) =>
            Send(nameof(SendRegisterApplicationMessageToServer), program, platform);

        public void SendSetUserInfoToServer(string idToken, WanUserSettings settings)
        {
            Send(nameof(SendSetUserInfoToServer));
            UserSettings = (WanUserSettings)settings.Clone();
        }

        public void SendConnectMessageToRadio(string serial, int holePunchPort)
        {
            Send(nameof(SendConnectMessageToRadio), serial, holePunchPort);
            if (IsConnected) WanRadioConnectReady?.Invoke(Guid.NewGuid().ToString("N"), serial);
        }

        // Nothing remote is reachable, so no test passes
        public void SendTestConnection(string serial)
        {
            Send(nameof(SendTestConnection), serial);
            TestConnectionResultsReceived?.Invoke(new WanTestConnectionResults { radio_serial = serial });
        }

        public void SendDisconnectUsersMessageToServer(string serial) => Send(nameof(SendDisconnectUsersMessageToServer), serial);
        public void SendDisconnectSingleUserMessageToServer(string serial, string handle) => Send(nameof(SendDisconnectSingleUserMessageToServer), serial, handle);
        public void SendRefreshLicenseMessageToServer(string serial) => Send(nameof(SendRefreshLicenseMessageToServer), serial);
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
