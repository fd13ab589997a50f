// Stands in for Util's SmartSDRNetwork: tells whether this PC has a network, and raises PropertyChanged when that changes.
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace Util
{
    public class SmartSDRNetwork : INotifyPropertyChanged
    {
        private bool _isInternetAvailable = NetworkInterface.GetIsNetworkAvailable();

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsInternetAvailable
        {
            get => _isInternetAvailable;
            private set
            {
                if (_isInternetAvailable == value) return;
                _isInternetAvailable = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInternetAvailable)));
            }
        }

        /// <summary>Starts following the network state.</summary>
        public void Initialize()
        {
            NetworkChange.NetworkAvailabilityChanged += (s, e) => IsInternetAvailable = e.IsAvailable;
            IsInternetAvailable = NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
