/*
 * Exposes a USB BCD cable's settings to WPF bindings and keeps them in step with the cable object
 * in both directions. The constructor caches the cable's current values in backing fields and
 * subscribes to its PropertyChanged event. Each property setter writes a changed value to the
 * cable and then raises its own change notification. The event handler works the other way: when
 * the cable reports a change, it updates the matching backing field directly and raises the
 * notification without calling the setter. Antenna and slice choices come from lists passed in by
 * the caller, and source choices come from the shared UsbCableSourceList.
 */
using AsyncAwaitBestPractices.MVVM;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Flex.UiWpfFramework.Utility;
using SmartSDR.Utils.Wpf;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;

namespace SmartSDR.ViewModels
{
    public class UsbBcdCableViewModel : UsbCableViewModel
    {
        #region Constructor

        /// <summary>
        /// Wraps each of the three caller lists in a new SafeObservableCollection for binding. It
        /// then reads the cable's current source, BCD type, polarity, antennas and slice into the
        /// backing fields, so the view starts out showing the cable's state.
        /// </summary>
        public UsbBcdCableViewModel(IUsbBcdCable usbBcdCable, List<string> rxAntList, List<string> txAntList, ImmutableList<string> sliceList)
            : base(usbBcdCable)
        {
            this._usbBcdCable = usbBcdCable;

            // This subscribes before the initial values are read. A change reported in between
            // only updates fields that the lines below then overwrite with the cable's current
            // values.
            _usbBcdCable.PropertyChanged += _usbBcdCable_PropertyChanged;

            this._rxAntList = new SafeObservableCollection<string>(rxAntList);
            this._txAntList = new SafeObservableCollection<string>(txAntList);
            this._sliceList = new SafeObservableCollection<string>(sliceList);

            // Finds the source entry by its enum value. If no entry in the list matches,
            // FirstOrDefault leaves the selection null.
            this._selectedSource = _sourceList.FirstOrDefault(x => x.UnderlyingEnumValue == _usbBcdCable.Source);
            this._bcdType = _usbBcdCable.BcdType;
            this._isActiveHigh = _usbBcdCable.IsActiveHigh;
            this._selectedRxAnt = _usbBcdCable.SelectedRxAnt;
            this._selectedTxAnt = _usbBcdCable.SelectedTxAnt;
            this._selectedSlice = _usbBcdCable.SelectedSlice;
        }

        #endregion Constructor

        #region Public Properties

        public SafeObservableCollection<UsbCableSource> SourceList
        {
            get { return _sourceList; }
        }

        public bool IsActiveHigh
        {
            get { return _isActiveHigh; }
            // This setter pattern is used by every editable property here. It writes to the cable
            // and notifies only when the value actually differs, so assigning the current value
            // again sends nothing.
            set
            {
                if (_isActiveHigh != value)
                {
                    _isActiveHigh = value;
                    _usbBcdCable.IsActiveHigh = _isActiveHigh;
                    RaisePropertyChanged(nameof(IsActiveHigh));
                }
            }
        }

        public UsbCableSource SelectedSource
        {
            get { return _selectedSource; }
            set
            {
                // The entries come from _sourceList and are looked up again from it when the cable
                // changes, so the same source is always the same instance. That makes a reference
                // comparison enough here.
                if (!ReferenceEquals(_selectedSource, value))
                {
                    _selectedSource = value;


                    // Only the enum value is sent to the cable; the display object itself stays in
                    // the view model.
                    _usbBcdCable.Source = _selectedSource.UnderlyingEnumValue;

                    RaisePropertyChanged(nameof(SelectedSource));
                }
            }
        }

        public SafeObservableCollection<string> RxAntList
        {
            get { return _rxAntList; }
        }

        public SafeObservableCollection<string> TxAntList
        {
            get { return _txAntList; }
        }

        public SafeObservableCollection<string> SliceList
        {
            get { return _sliceList; }
        }

        public string SelectedRxAnt
        {
            get { return _selectedRxAnt; }
            set
            {
                if (_selectedRxAnt != value)
                {
                    _selectedRxAnt = value;
                    _usbBcdCable.SelectedRxAnt = _selectedRxAnt;
                    RaisePropertyChanged(nameof(SelectedRxAnt));
                }
            }
        }

        public string SelectedTxAnt
        {
            get { return _selectedTxAnt; }
            set
            {
                if (_selectedTxAnt != value)
                {
                    _selectedTxAnt = value;
                    _usbBcdCable.SelectedTxAnt = _selectedTxAnt;
                    RaisePropertyChanged(nameof(SelectedTxAnt));
                }
            }
        }

        public string SelectedSlice
        {
            get { return _selectedSlice; }
            set
            {
                if (_selectedSlice != value)
                {
                    _selectedSlice = value;

                    _usbBcdCable.SelectedSlice = _selectedSlice;

                    RaisePropertyChanged(nameof(SelectedSlice));
                }
            }
        }

        public BcdCableType BcdType
        {
            get { return _bcdType; }
            set
            {
                if (_bcdType != value)
                {
                    _bcdType = value;
                    _usbBcdCable.BcdType = _bcdType;
                    RaisePropertyChanged(nameof(BcdType));
                }
            }
        }

        #endregion Public Properties

        #region Private Methods
        /// <summary>
        /// Mirrors cable-side changes into the view model. Each case assigns the backing field, not
        /// the property, so the value is not written back to the cable it came from. Property names
        /// that have no case are ignored.
        /// </summary>
        private void _usbBcdCable_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Events whose sender is not an IUsbBcdCable are dropped, and the rest of the handler
            // reads from that sender.
            if (!(sender is IUsbBcdCable bcdCable))
                return;

            switch (e.PropertyName)
            {
                case "BcdType":
                    _bcdType = bcdCable.BcdType;
                    RaisePropertyChanged(nameof(BcdType));
                    break;

                case "IsActiveHigh":
                    _isActiveHigh = bcdCable.IsActiveHigh;
                    RaisePropertyChanged(nameof(IsActiveHigh));
                    break;

                case "SelectedRxAnt":
                    _selectedRxAnt = bcdCable.SelectedRxAnt;
                    RaisePropertyChanged(nameof(SelectedRxAnt));
                    break;

                case "SelectedTxAnt":
                    _selectedTxAnt = bcdCable.SelectedTxAnt;
                    RaisePropertyChanged(nameof(SelectedTxAnt));
                    break;

                case "SelectedSlice":
                    _selectedSlice = bcdCable.SelectedSlice;
                    RaisePropertyChanged(nameof(SelectedSlice));
                    break;

                // The cable reports an enum, so it is mapped back to the matching list entry. An
                // unmatched value gives a null selection.
                case "Source":
                    _selectedSource = _sourceList.FirstOrDefault(x => x.UnderlyingEnumValue == bcdCable.Source);
                    RaisePropertyChanged(nameof(SelectedSource));
                    break;
            }
        }
        #endregion Private Methods

        #region Private Members

        /// <summary>
        /// Points at the shared UsbCableSourceList, so SourceList offers the same entries as the
        /// other cable view models.
        /// </summary>
        private readonly SafeObservableCollection<UsbCableSource> _sourceList = UsbCableSourceList;
        private IUsbBcdCable _usbBcdCable;

        private bool _isActiveHigh;
        private UsbCableSource _selectedSource;

        private SafeObservableCollection<string> _rxAntList;
        private SafeObservableCollection<string> _txAntList;
        private SafeObservableCollection<string> _sliceList;

        private string _selectedRxAnt;
        private string _selectedTxAnt;
        private string _selectedSlice;

        private BcdCableType _bcdType;

        #endregion Private Members
    }
}
