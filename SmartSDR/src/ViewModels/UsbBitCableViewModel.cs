/*
 * Shows a USB bit cable as a list of per-pin view models, one for each bit the cable exposes, and
 * refreshes those pins when the cable reports changes. The constructor stores the antenna, band
 * and slice lists it is given and builds every pin from the cable's parallel Bit* arrays. Only
 * after that does it subscribe to the cable's PropertyChanged event. Each array-level change
 * notification triggers a pass over all pins that copies any differing entry of that array into
 * its pin. The static output-type list sits alongside the shared source list and supplies the
 * objects a pin's output type can point at.
 */
using AsyncAwaitBestPractices.MVVM;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Flex.UiWpfFramework.Utility;
using SmartSDR.Utils.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;

namespace SmartSDR.ViewModels
{
    public class UsbBitCableViewModel : UsbCableViewModel
    {
        #region Constructor

        /// <summary>
        /// The lists are stored as given, not wrapped. Each pin later gets its own collections
        /// built from them.
        /// </summary>
        public UsbBitCableViewModel(IUsbBitCable usbBitCable, List<string> rxAntList, List<string> txAntList, List<string> bandList, ImmutableList<string> sliceList)
            : base(usbBitCable)
        {
            this._usbBitCable = usbBitCable;

            this._rxAntList = rxAntList;
            this._txAntList = txAntList;
            this._sliceList = sliceList;
            this._bandList = bandList;

            // The pins are built before the handler is attached, so the handler never runs while
            // _pinList is still unset.
            UpdatePinsFromModel();
            _usbBitCable.PropertyChanged += _usbBitCable_PropertyChanged;
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// Lists the two output types a pin can choose between. The flags tell the pin view which
        /// inputs apply: a frequency range for FreqRange, or a band list for Band. Pins look up
        /// their entry by enum value, so a cable value without an entry here gives a null output
        /// type.
        /// </summary>
        public static readonly SafeObservableCollection<UsbCableOutputType> UsbBitCableOutputTypeList = new SafeObservableCollection<UsbCableOutputType>()
            {
                new UsbCableOutputType()
                {
                    UnderlyingEnumValue = UsbBitCableOutputType.FreqRange,
                    Name = "Frequency Range",
                    HasFrequencyRange = true,
                    HasBandList = false,
                    CanChangePinPolarity = true
                },
                new UsbCableOutputType()
                {
                    UnderlyingEnumValue = UsbBitCableOutputType.Band,
                    Name = "Band",
                    HasFrequencyRange = false,
                    HasBandList = true,
                    CanChangePinPolarity = true
                }
            };

        public SafeObservableCollection<UsbBitCablePinViewModel> PinList
        {
            get { return _pinList; }
            // Replacing the whole collection raises PinList so that bindings pick up the new
            // instance.
            private set
            {
                _pinList = value;
                RaisePropertyChanged(nameof(PinList));
            }
        }

        #endregion Public Properties

        #region Private Methods
        /// <summary>
        /// Builds one pin for each entry of BitActiveHigh and reads index i from every other Bit*
        /// array, so those arrays must be at least that long. Antenna and slice selections are
        /// taken from the cable's ordinal arrays exactly as stored.
        /// </summary>
        private void UpdatePinsFromModel()
        {
            // Creates SafeObservableCollection of pin view models. Gets data from the model.
            _pinList = new SafeObservableCollection<UsbBitCablePinViewModel>();
            // The number of pins comes from the length of BitActiveHigh. For example, eight
            // entries give pins numbered 0 to 7, and the Number of each pin equals its array
            // index.
            for (int i = 0; i < _usbBitCable.BitActiveHigh.Length; i++)
            {
                // Each pin receives new collections built from the stored lists, so pins do not
                // share collection instances with one another.
                var pin = new UsbBitCablePinViewModel(_usbBitCable)
                {
                    Number = i,

                    IsEnabled = _usbBitCable.BitEnable[i],
                    IsActiveHigh = _usbBitCable.BitActiveHigh[i],

                    SelectedSource = UsbCableSourceList.FirstOrDefault(x => x.UnderlyingEnumValue == _usbBitCable.BitSource[i]),
                    SelectedOutputType = UsbBitCableOutputTypeList.FirstOrDefault(x => x.UnderlyingEnumValue == _usbBitCable.BitOutput[i]),

                    RxAntList = new SafeObservableCollection<string>(_rxAntList),
                    TxAntList = new SafeObservableCollection<string>(_txAntList),
                    SliceList = new SafeObservableCollection<string>(_sliceList),

                    SelectedRxAnt = _usbBitCable.BitOrdinalRxAnt[i],
                    SelectedTxAnt = _usbBitCable.BitOrdinalTxAnt[i],
                    SelectedSlice = _usbBitCable.BitOrdinalSlice[i],

                    BandList = new SafeObservableCollection<string>(_bandList),
                    SelectedBand = _usbBitCable.BitBand[i],

                    FreqHigh = _usbBitCable.BitHighFreq[i].ToString(),
                    FreqLow = _usbBitCable.BitLowFreq[i].ToString(),

                    IsPttEnabled = _usbBitCable.BitPtt[i],
                    PttDelayMs = _usbBitCable.BitPttDelayMs[i],
                    TxDelayMs = _usbBitCable.BitTxDelayMs[i],
                };

                // PinList returns the _pinList that was just created above. Adding through it does
                // not raise PinList itself.
                PinList.Add(pin);
            }
        }
        /// <summary>
        /// The cable reports changes one whole array at a time, so each case walks every pin and
        /// refreshes that one field from the matching array index. Names without a case are
        /// ignored.
        /// </summary>
        private void _usbBitCable_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The type check only filters events. The values themselves are read from the stored
            // _usbBitCable field, not from the sender.
            if (!(sender is IUsbBitCable bitCable))
                return;

            switch (e.PropertyName)
            {
                case "BitEnable":
                    // Each pin is assigned only when its value differs from the cable's, so pins
                    // that already match are left alone.
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        if (_pinList.SafeGetItemAtIndex(i).IsEnabled != _usbBitCable.BitEnable[i])
                            _pinList.SafeGetItemAtIndex(i).IsEnabled = _usbBitCable.BitEnable[i];
                    }
                    break;
                case "BitSource":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        // The comparison uses the enum value of the pin's current source, and the
                        // replacement is looked up in the shared source list by that same value.
                        if (_pinList.SafeGetItemAtIndex(i).SelectedSource.UnderlyingEnumValue != _usbBitCable.BitSource[i])
                            _pinList.SafeGetItemAtIndex(i).SelectedSource = UsbCableSourceList.FirstOrDefault(x => x.UnderlyingEnumValue == _usbBitCable.BitSource[i]);
                    }
                    break;
                case "BitOutput":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        // This works like the source case, but the replacement comes from
                        // UsbBitCableOutputTypeList.
                        if (_pinList.SafeGetItemAtIndex(i).SelectedOutputType.UnderlyingEnumValue != _usbBitCable.BitOutput[i])
                            _pinList.SafeGetItemAtIndex(i).SelectedOutputType = UsbBitCableOutputTypeList.FirstOrDefault(x => x.UnderlyingEnumValue == _usbBitCable.BitOutput[i]);
                    }
                    break;
                case "BitActiveHigh":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        if (_pinList.SafeGetItemAtIndex(i).IsActiveHigh != _usbBitCable.BitActiveHigh[i])
                            _pinList.SafeGetItemAtIndex(i).IsActiveHigh = _usbBitCable.BitActiveHigh[i];
                    }
                    break;
                case "BitPtt":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        if (_pinList.SafeGetItemAtIndex(i).IsPttEnabled != _usbBitCable.BitPtt[i])
                            _pinList.SafeGetItemAtIndex(i).IsPttEnabled = _usbBitCable.BitPtt[i];
                    }
                    break;
                case "BitPttDelayMs":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        if (_pinList.SafeGetItemAtIndex(i).PttDelayMs != _usbBitCable.BitPttDelayMs[i])
                            _pinList.SafeGetItemAtIndex(i).PttDelayMs = _usbBitCable.BitPttDelayMs[i];
                    }
                    break;
                case "BitTxDelayMs":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        if (_pinList.SafeGetItemAtIndex(i).TxDelayMs != _usbBitCable.BitTxDelayMs[i])
                            _pinList.SafeGetItemAtIndex(i).TxDelayMs = _usbBitCable.BitTxDelayMs[i];
                    }
                    break;
                case "BitOrdinalRxAnt":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        if (_pinList.SafeGetItemAtIndex(i).SelectedRxAnt != _usbBitCable.BitOrdinalRxAnt[i])
                            _pinList.SafeGetItemAtIndex(i).SelectedRxAnt = _usbBitCable.BitOrdinalRxAnt[i];
                    }
                    break;
                case "BitOrdinalTxAnt":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        if (_pinList.SafeGetItemAtIndex(i).SelectedTxAnt != _usbBitCable.BitOrdinalTxAnt[i])
                            _pinList.SafeGetItemAtIndex(i).SelectedTxAnt = _usbBitCable.BitOrdinalTxAnt[i];
                    }
                    break;
                case "BitOrdinalSlice":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        if (_pinList.SafeGetItemAtIndex(i).SelectedSlice != _usbBitCable.BitOrdinalSlice[i])
                            _pinList.SafeGetItemAtIndex(i).SelectedSlice = _usbBitCable.BitOrdinalSlice[i];
                    }
                    break;
                case "BitLowFreq":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        // Frequencies are held as text. The "0.######" format gives up to six
                        // decimals and drops trailing zeros, so 14.2 becomes "14.2" and 7 becomes
                        // "7". Both sides are compared in this format, so an unchanged value is
                        // not reassigned. The initial build in UpdatePinsFromModel uses plain
                        // ToString instead.
                        if (_pinList.SafeGetItemAtIndex(i).FreqLow != _usbBitCable.BitLowFreq[i].ToString("0.######"))
                            _pinList.SafeGetItemAtIndex(i).FreqLow = _usbBitCable.BitLowFreq[i].ToString("0.######");
                    }
                    break;
                case "BitHighFreq":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        // The high edge follows the same formatting and comparison as the low edge
                        // above.
                        if (_pinList.SafeGetItemAtIndex(i).FreqHigh != _usbBitCable.BitHighFreq[i].ToString("0.######"))
                            _pinList.SafeGetItemAtIndex(i).FreqHigh = _usbBitCable.BitHighFreq[i].ToString("0.######");
                    }
                    break;
                // The band is copied as the cable's string value, compared directly with the pin's
                // current selection.
                case "BitBand":
                    for (int i = 0; i < _pinList.SafeCount; i++)
                    {
                        if (_pinList.SafeGetItemAtIndex(i).SelectedBand != _usbBitCable.BitBand[i])
                            _pinList.SafeGetItemAtIndex(i).SelectedBand = _usbBitCable.BitBand[i];
                    }
                    break;
            }
        }
        #endregion Private Methods

        private IUsbBitCable _usbBitCable;

        private List<string> _rxAntList;
        private List<string> _txAntList;
        private List<string> _bandList;
        private ImmutableList<string> _sliceList;

        /// <summary>
        /// Pin order matches the indices of the cable's Bit* arrays, and the change handler relies
        /// on that order.
        /// </summary>
        private SafeObservableCollection<UsbBitCablePinViewModel> _pinList;
    }
}
