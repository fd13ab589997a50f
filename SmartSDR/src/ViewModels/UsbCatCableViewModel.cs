/*
 * Adds serial-port and frequency-source settings to the base cable view model for a CAT cable. The
 * constructor runs the base constructor first and then attaches a second PropertyChanged handler
 * to the same cable. That handler covers only the CAT-specific property names, while the base
 * handler keeps covering name, type, presence and logging. Each setter writes to the cable and
 * raises a notification. The handler copies cable-side changes into the fields without writing
 * them back. The source selection is kept as an entry of the shared UsbCableSourceList, while the
 * cable itself stores only the enum value.
 */
using System.Collections.Generic;
using System.Linq;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.Utils.Wpf;
using System.ComponentModel;
using System.Collections.Immutable;

namespace SmartSDR.ViewModels
{
    public class UsbCatCableViewModel : UsbCableViewModel
    {
        private readonly IUsbCatCable _usbCatCable;
        /// <summary>
        /// The same shared static list as UsbCableViewModel.UsbCableSourceList, not a per-instance
        /// copy. Entries are compared by reference when SelectedSource changes.
        /// </summary>
        private readonly SafeObservableCollection<UsbCableSource> _sourceList = UsbCableViewModel.UsbCableSourceList;
        private SerialSpeed _speed;
        private SerialDataBits _dataBits;
        private SerialStopBits _stopBits;
        private SerialParity _parity;
        private SerialFlowControl _flowControl;
        private bool _autoReport;
        private UsbCableSource _selectedSource;
        SafeObservableCollection<string> _rxAntList;
        SafeObservableCollection<string> _txAntList;
        SafeObservableCollection<string> _sliceList;
        string _selectedRxAnt;
        string _selectedTxAnt;
        string _selectedSlice;

        #region Constructors
        /// <summary>
        /// The antenna and slice lists are turned into new collections once, here. Later changes to
        /// the passed lists do not reach this view model.
        /// </summary>
        public UsbCatCableViewModel(IUsbCatCable usbCatCable,
            List<string> rxAntList,
            List<string> txAntList,
            ImmutableList<string> sliceList)
            : base(usbCatCable)
        {
            _usbCatCable = usbCatCable;
            // This handler and the base class handler are both attached to the same cable, and
            // each one reacts to a different set of property names.
            _usbCatCable.PropertyChanged += _usbCatCable_PropertyChanged;

            _rxAntList = new SafeObservableCollection<string>(rxAntList);
            _txAntList = new SafeObservableCollection<string>(txAntList);
            _sliceList = new SafeObservableCollection<string>(sliceList);

            _autoReport = _usbCatCable.AutoReport;
            // The cable's enum value is mapped to its entry in the shared list. If no entry
            // matches, _selectedSource is null.
            _selectedSource = _sourceList.FirstOrDefault(x => x.UnderlyingEnumValue == _usbCatCable.Source);
            _selectedRxAnt = _usbCatCable.SelectedRxAnt;
            _selectedTxAnt = _usbCatCable.SelectedTxAnt;
            _selectedSlice = _usbCatCable.SelectedSlice;
            _speed = _usbCatCable.Speed;
            _dataBits = _usbCatCable.DataBits;
            _parity = _usbCatCable.Parity;
            _stopBits = _usbCatCable.StopBits;
            _flowControl = _usbCatCable.FlowControl;
        }
        #endregion

        #region Methods
        private void _usbCatCable_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is IUsbCatCable catCable))
                return;

            switch (e.PropertyName)
            {
                case "AutoReport":
                    _autoReport = catCable.AutoReport;
                    RaisePropertyChanged("AutoReport");
                    break;
                case "DataBits":
                    _dataBits = catCable.DataBits;
                    RaisePropertyChanged("DataBits");
                    break;
                case "Speed":
                    _speed = catCable.Speed;
                    RaisePropertyChanged("Speed");
                    break;
                case "Parity":
                    _parity = catCable.Parity;
                    RaisePropertyChanged("Parity");
                    break;
                case "StopBits":
                    _stopBits = catCable.StopBits;
                    RaisePropertyChanged("StopBits");
                    break;
                case "FlowControl":
                    _flowControl = catCable.FlowControl;
                    RaisePropertyChanged("FlowControl");
                    break;
                case "SelectedRxAnt":
                    _selectedRxAnt = catCable.SelectedRxAnt;
                    RaisePropertyChanged("SelectedRxAnt");
                    break;
                case "SelectedTxAnt":
                    _selectedTxAnt = catCable.SelectedTxAnt;
                    RaisePropertyChanged("SelectedTxAnt");
                    break;
                case "SelectedSlice":
                    _selectedSlice = catCable.SelectedSlice;
                    RaisePropertyChanged("SelectedSlice");
                    break;
                case "Source":
                    // The cable's Source enum is mapped back to its list entry. The notification
                    // is named SelectedSource, not Source, to match the bound property.
                    _selectedSource = _sourceList.FirstOrDefault(x => x.UnderlyingEnumValue == catCable.Source);
                    RaisePropertyChanged("SelectedSource");
                    break;
            }

        }
        #endregion Methods
        #region Properties

        public SerialSpeed Speed
        {
            get => _speed;
            set
            {
                if (_speed != value)
                {
                    _speed = value;
                    _usbCatCable.Speed = _speed;
                    RaisePropertyChanged("Speed");
                }
            }
        }

        public SerialDataBits DataBits
        {
            get => _dataBits;
            set
            {
                if (_dataBits != value)
                {
                    _dataBits = value;
                    _usbCatCable.DataBits = _dataBits;
                    RaisePropertyChanged("DataBits");
                }
            }
        }

        public SerialStopBits StopBits
        {
            get => _stopBits;
            set
            {
                if (_stopBits != value)
                {
                    _stopBits = value;
                    _usbCatCable.StopBits = _stopBits;
                    RaisePropertyChanged("StopBits");
                }
            }
        }

        public SerialParity Parity
        {
            get => _parity;
            set
            {
                if (_parity != value)
                {
                    _parity = value;
                    _usbCatCable.Parity = _parity;
                    RaisePropertyChanged("Parity");
                }
            }
        }

        public SerialFlowControl FlowControl
        {
            get => _flowControl;
            set
            {
                if (_flowControl != value)
                {
                    _flowControl = value;
                    _usbCatCable.FlowControl = _flowControl;
                    RaisePropertyChanged("FlowControl");
                }
            }
        }
        public bool AutoReport
        {
            get => _autoReport;
            set
            {
                if (_autoReport != value)
                {
                    _autoReport = value;
                    _usbCatCable.AutoReport = _autoReport;
                    RaisePropertyChanged("AutoReport");
                }
            }
        }

        public SafeObservableCollection<UsbCableSource> SourceList => _sourceList;

        /// <summary>
        /// The value must not be null, because its UnderlyingEnumValue is written to the cable.
        /// Only the enum value is sent.
        /// </summary>
        public UsbCableSource SelectedSource
        {
            get => _selectedSource;
            set
            {
                if (_selectedSource != value)
                {
                    _selectedSource = value;
                    _usbCatCable.Source = _selectedSource.UnderlyingEnumValue;
                    RaisePropertyChanged("SelectedSource");
                }
            }
        }
        public SafeObservableCollection<string> RxAntList => _rxAntList;

        public SafeObservableCollection<string> TxAntList => _txAntList;

        public SafeObservableCollection<string> SliceList => _sliceList;

        /// <summary>
        /// The antenna and slice strings are passed to the cable as they are, without any check
        /// against the lists above.
        /// </summary>
        public string SelectedRxAnt
        {
            get => _selectedRxAnt;
            set
            {
                if (_selectedRxAnt != value)
                {
                    _selectedRxAnt = value;
                    _usbCatCable.SelectedRxAnt = _selectedRxAnt;
                    RaisePropertyChanged("SelectedRxAnt");
                }
            }
        }

        public string SelectedTxAnt
        {
            get => _selectedTxAnt;
            set
            {
                if (_selectedTxAnt != value)
                {
                    _selectedTxAnt = value;
                    _usbCatCable.SelectedTxAnt = _selectedTxAnt;
                    RaisePropertyChanged("SelectedTxAnt");
                }
            }
        }

        public string SelectedSlice
        {
            get => _selectedSlice;
            set
            {
                if (_selectedSlice != value)
                {
                    _selectedSlice = value;
                    _usbCatCable.SelectedSlice = _selectedSlice;
                    RaisePropertyChanged("SelectedSlice");
                }
            }
        }

        #endregion Properties
    }
}
