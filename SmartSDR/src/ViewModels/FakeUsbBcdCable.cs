/*
 * A BCD cable type that implements IUsbBcdCable and keeps every value in memory; status text
 * passed to ParseStatus is ignored. When raisePropertyTest is true, a background task changes the
 * name, enabled and present flags, antennas and BCD type once a second without end, raising change
 * notifications each time. The base class separately emits a random log line each second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class FakeUsbBcdCable : FakeUsbCable, IUsbBcdCable
    {
        private static Random random = new Random();

        public FakeUsbBcdCable(bool raisePropertyTest)
        {
            CableType = UsbCableType.BCD;
            Name = "Fake BCD Cable";
            _serialNumber = "asd2345SerialNuasdfa";
            _source = UsbCableFreqSource.Receive;
            if (raisePropertyTest)
            {
                // Cycle counters captured by the loop below. Antennas go ANT2, ANT1, ANT2, and so
                // on; BCD types go Digital, JumperOut1, JumperOut2, None, then repeat.
                int j = 0;
                int i = 0;
                List<string> antennas = new List<string>() { "ANT2", "ANT1" };
                List<BcdCableType> selectedBcdCableTypes = new List<BcdCableType>() { BcdCableType.Digital, BcdCableType.JumperOut1, BcdCableType.JumperOut2, BcdCableType.None};
                // The loop never exits and runs on a thread-pool thread, so property changes are
                // raised from that thread, not the UI thread.
                Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        Name = GetRandomString(8);
                        Enabled = !_enabled;

                        // Present has no setter, so the field is flipped and the change is raised
                        // by hand.
                        _present = !_present;
                        RaisePropertyChanged("Present");

                        if (i >= antennas.Count)
                        {
                            i = 0;
                        }
                        SelectedRxAnt = antennas[i];
                        SelectedTxAnt = antennas[i];
                        i++;

                        if (j >= selectedBcdCableTypes.Count)
                        {
                            j = 0;
                        }
                        BcdType = selectedBcdCableTypes[j];
                        j++;
                        System.Threading.Thread.Sleep(1000);
                    }
                });
            }
        }

        private string GetRandomString(int length)
        {
            // Builds a string of the given length by choosing each character at random from A–Z
            // and 0–9.
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length).Select(s => s[random.Next(s.Length)]).ToArray());
        }
        

        BcdCableType _bcdType;
        public BcdCableType BcdType
        {
            get => _bcdType;
            set
            {
                _bcdType = value;
                RaisePropertyChanged("BcdType");
            }
        }

        UsbCableFreqSource _source;
        public UsbCableFreqSource Source
        {
            get => _source;
            set
            {
                _source = value;
                RaisePropertyChanged("Source");
            }
        }

        string _selectedRxAnt;
        public string SelectedRxAnt
        {
            get => _selectedRxAnt;
            set
            {
                _selectedRxAnt = value;
                RaisePropertyChanged("SelectedRxAnt");
            }
        }

        string _selectedTxAnt;
        public string SelectedTxAnt
        {
            get => _selectedTxAnt;
            set
            {
                _selectedTxAnt = value;
                RaisePropertyChanged("SelectedTxAnt");
            }
        }

        /// <summary>
        /// Status text is ignored.
        /// </summary>
        internal override void ParseStatus(string s) { }
        /// <summary>
        /// These two are plain auto-properties and raise no change notification.
        /// </summary>
        public string SelectedSlice { get; set; }
        public bool IsActiveHigh { get; set; }
    }
}
