/*
 * Each property mirrors one setting of the bit at index Number on the cable. Every setter follows
 * the same steps: return if the value is unchanged, store it, compare it with the cable's current
 * value for that bit, call the cable's Set method only when they differ, then raise
 * PropertyChanged. Because of that comparison, filling the view model with values read from the
 * cable updates the view without sending them back. The four string lists are only held for the
 * view to pick from.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// One pin (bit) of a USB bit cable. A change made here that differs from the cable is sent to it.
    /// </summary>
    public class UsbBitCablePinViewModel : ObservableObject
    {
        /// <summary>
        /// Read at index Number to compare against, and written through its Set methods when a pin
        /// setting changes.
        /// </summary>
        private readonly IUsbBitCable _cable;
        private bool _isEnabled;
        private bool _isActiveHigh;
        private UsbCableSource _selectedSource;
        private UsbCableOutputType _selectedOutputType;
        private string _selectedRxAnt;
        private string _selectedTxAnt;
        private string _selectedSlice;
        private string _selectedBand;
        private string _freqHigh;
        private string _freqLow;
        private bool _isPttEnabled;
        private int _pttDelayMs;
        private int _txDelayMs;

        public UsbBitCablePinViewModel(IUsbBitCable cable)
        {
            _cable = cable;
        }

        /// <summary>
        /// Index into every per-bit array of _cable. Set it before any other property, since each
        /// setter reads the cable at this index.
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Options for the view's pickers. This class only holds these lists and never reads them.
        /// </summary>
        public SafeObservableCollection<string> RxAntList { get; set; }
        public SafeObservableCollection<string> TxAntList { get; set; }
        public SafeObservableCollection<string> SliceList { get; set; }
        public SafeObservableCollection<string> BandList { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                // A value that already matches the cable is stored and raised but not sent.
                // Assigning the cable's own value on load therefore issues no command.
                if (_cable.BitEnable[Number] != value) _cable.SetBitEnable(Number, value);
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        public bool IsActiveHigh
        {
            get => _isActiveHigh;
            set
            {
                if (_isActiveHigh == value) return;
                _isActiveHigh = value;
                if (_cable.BitActiveHigh[Number] != value) _cable.SetBitActiveHigh(Number, value);
                RaisePropertyChanged(nameof(IsActiveHigh));
            }
        }

        public UsbCableSource SelectedSource
        {
            get => _selectedSource;
            set
            {
                if (_selectedSource == value) return;
                _selectedSource = value;
                // A null selection is stored and raised, but nothing is sent because there is no
                // enum value to send.
                if (value != null && _cable.BitSource[Number] != value.UnderlyingEnumValue) _cable.SetBitSource(Number, value.UnderlyingEnumValue);
                RaisePropertyChanged(nameof(SelectedSource));
            }
        }

        public UsbCableOutputType SelectedOutputType
        {
            get => _selectedOutputType;
            set
            {
                if (_selectedOutputType == value) return;
                _selectedOutputType = value;
                // As with SelectedSource, null clears the selection locally and leaves the cable's
                // output as it was.
                if (value != null && _cable.BitOutput[Number] != value.UnderlyingEnumValue) _cable.SetBitOutput(Number, value.UnderlyingEnumValue);
                RaisePropertyChanged(nameof(SelectedOutputType));
            }
        }

        public string SelectedRxAnt
        {
            get => _selectedRxAnt;
            set
            {
                if (_selectedRxAnt == value) return;
                _selectedRxAnt = value;
                // Strings are compared by value, so the same antenna name read back from the cable
                // is not sent again.
                if (_cable.BitOrdinalRxAnt[Number] != value) _cable.SetBitSourceRxAnt(Number, value);
                RaisePropertyChanged(nameof(SelectedRxAnt));
            }
        }

        public string SelectedTxAnt
        {
            get => _selectedTxAnt;
            set
            {
                if (_selectedTxAnt == value) return;
                _selectedTxAnt = value;
                if (_cable.BitOrdinalTxAnt[Number] != value) _cable.SetBitSourceTxAnt(Number, value);
                RaisePropertyChanged(nameof(SelectedTxAnt));
            }
        }

        public string SelectedSlice
        {
            get => _selectedSlice;
            set
            {
                if (_selectedSlice == value) return;
                _selectedSlice = value;
                // The slice is sent as the selected string, in the same way as the antennas.
                if (_cable.BitOrdinalSlice[Number] != value) _cable.SetBitSourceSlice(Number, value);
                RaisePropertyChanged(nameof(SelectedSlice));
            }
        }

        public string SelectedBand
        {
            get => _selectedBand;
            set
            {
                if (_selectedBand == value) return;
                _selectedBand = value;
                // The band is sent as the chosen string.
                if (_cable.BitBand[Number] != value) _cable.SetBitBand(Number, value);
                RaisePropertyChanged(nameof(SelectedBand));
            }
        }

        /// <summary>Upper end of the pin's frequency range in MHz, as typed.</summary>
        public string FreqHigh
        {
            get => _freqHigh;
            set
            {
                if (_freqHigh == value) return;
                _freqHigh = value;
                // Text that does not parse as a double under the current culture, such as an empty
                // box, is kept and shown but leaves the cable's range alone. The range is sent
                // whole, with the low end read from the cable rather than from FreqLow. For
                // example, typing "14.35" while the cable holds 14.0 sends (14.0, 14.35).
                if (double.TryParse(value, out double high) && high != _cable.BitHighFreq[Number])
                    _cable.SetBitFreqRange(Number, _cable.BitLowFreq[Number], high);
                RaisePropertyChanged(nameof(FreqHigh));
            }
        }

        /// <summary>Lower end of the pin's frequency range in MHz, as typed.</summary>
        public string FreqLow
        {
            get => _freqLow;
            set
            {
                if (_freqLow == value) return;
                _freqLow = value;
                // This mirrors FreqHigh: the high end comes from the cable. Typing "7.0" while the
                // cable's high end is 7.3 sends (7.0, 7.3).
                if (double.TryParse(value, out double low) && low != _cable.BitLowFreq[Number])
                    _cable.SetBitFreqRange(Number, low, _cable.BitHighFreq[Number]);
                RaisePropertyChanged(nameof(FreqLow));
            }
        }

        public bool IsPttEnabled
        {
            get => _isPttEnabled;
            set
            {
                if (_isPttEnabled == value) return;
                _isPttEnabled = value;
                // PTT is a per-bit flag that is sent like IsEnabled.
                if (_cable.BitPtt[Number] != value) _cable.SetBitPtt(Number, value);
                RaisePropertyChanged(nameof(IsPttEnabled));
            }
        }

        public int PttDelayMs
        {
            get => _pttDelayMs;
            set
            {
                if (_pttDelayMs == value) return;
                _pttDelayMs = value;
                // The delay goes to the cable as given, with no range check here.
                if (_cable.BitPttDelayMs[Number] != value) _cable.SetBitPttDelayMs(Number, value);
                RaisePropertyChanged(nameof(PttDelayMs));
            }
        }

        public int TxDelayMs
        {
            get => _txDelayMs;
            set
            {
                if (_txDelayMs == value) return;
                _txDelayMs = value;
                // TxDelayMs is kept separately from PttDelayMs and uses its own cable array and
                // setter.
                if (_cable.BitTxDelayMs[Number] != value) _cable.SetBitTxDelayMs(Number, value);
                RaisePropertyChanged(nameof(TxDelayMs));
            }
        }
    }
}
