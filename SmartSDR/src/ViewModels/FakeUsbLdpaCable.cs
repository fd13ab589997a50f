/*
 * An LDPA cable type that implements IUsbLdpaCable with a fixed name and serial number, keeping
 * its band and preamp state in memory; ParseStatus ignores its input. When raisePropertyTest is
 * true, a background task toggles the name, enabled and present flags, band and preamp once a
 * second without end, raising change notifications.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    internal class FakeUsbLdpaCable : FakeUsbCable, IUsbLdpaCable
    {
        private static Random random = new Random();

        public FakeUsbLdpaCable(bool raisePropertyTest)
        {
            CableType = UsbCableType.LDPA;
            Name = "Fake LDPA Cable";
            _serialNumber = "14ldpaSerialnu234";

            if (raisePropertyTest)
            {
                // Captured by the loop and flipped on every pass, so band and preamp alternate
                // together.
                bool alternatingFlag = true;
                Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        Name = GetRandomString(8);
                        Enabled = !_enabled;

                        _present = !_present;
                        // Present has no setter, so the field is flipped and the change is raised
                        // by hand.
                        RaisePropertyChanged("Present");

                        if (alternatingFlag)
                        {
                            Band = LdpaBand.Band20_6m;
                        }
                        else
                        {
                            Band = LdpaBand.Band2m;
                        }

                        // The preamp is on in passes that set Band20_6m and off in passes that set
                        // Band2m.
                        IsPreampOn = alternatingFlag;

                        alternatingFlag = !alternatingFlag;

                        System.Threading.Thread.Sleep(1000);
                    }
                });
            }
        }

        private string GetRandomString(int length)
        {
            // Each character is picked at random from A–Z and 0–9.
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length).Select(s => s[random.Next(s.Length)]).ToArray());
        }

        LdpaBand _band;
        public LdpaBand Band
        {
            get => _band;
            set
            {
                _band = value;
                RaisePropertyChanged("Band");
            }
        }

        bool _isPreampOn;
        public bool IsPreampOn
        {
            get => _isPreampOn;
            set
            {
                _isPreampOn = value;
                RaisePropertyChanged("IsPreampOn");
            }
        }

        internal override void ParseStatus(string s) { }
    }
}
