/*
 * Wraps one Xvtr for data binding and mirrors its settings in local fields. User edits go through
 * the setters, which store the value, write it to the Xvtr and raise change notification. Changes
 * reported by the Xvtr arrive through Xvtr_PropertyChanged, which refreshes only the fields. The
 * constructor subscribes and then copies the initial state in XvtrReady. Derived display values
 * are the LO frequency text, computed as RF minus IF, and a brush and label for validity; Remove
 * deletes the Xvtr and detaches the handler.
 */
using Flex.UiWpfFramework.Mvvm;
using Flex.Smoothlake.FlexLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace SmartSDR.ViewModels
{
    public class XvtrViewModel : ObservableObject
    {
        private const string DEFAULT_NAME = "XVTR";

        #region Fields

        private readonly Xvtr _xvtr;
        /// <summary>
        /// -1 and null mark Order and Name as not yet known, which XvtrReady uses to decide whether
        /// to read them from the Xvtr or push them to it.
        /// </summary>
        private int _index = -1;
        private int _order = -1;
        private string _name;
        private double _rfFreq;
        private double _ifFreq;
        private string _loFreqStr;
        private int _loError;
        private double _rxGain;
        private bool _rxOnly;
        private double _maxPower;
        private bool _valid;

        /// <summary>
        /// Both brushes are frozen in the constructor; _validColor and _validStr start as red and
        /// Invalid until UpdateValid replaces them.
        /// </summary>
        private Brush _validBrush = new SolidColorBrush(Colors.Green);
        private Brush _invalidBrush = new SolidColorBrush(Colors.Red);

        private Brush _validColor = new SolidColorBrush(Colors.Red);
        private string _validStr = "Invalid";

        #endregion Fields

        #region Constructor
        public XvtrViewModel(Xvtr xvtr)
        {
            // Subscribing before XvtrReady means no change raised by the Xvtr is missed between
            // the subscription and the initial copy.
            _xvtr = xvtr;
            _xvtr.PropertyChanged += Xvtr_PropertyChanged;
			_validBrush.Freeze();
			_invalidBrush.Freeze();

			XvtrReady();
        }
        #endregion Constructor

        #region Private Methods
        private void XvtrReady()
        {
            if (_xvtr == null)
                return;

            _index = _xvtr.Index;
            RaisePropertyChanged(nameof(Index));

            // A local order or name that is already set is pushed to the Xvtr; otherwise the
            // Xvtr's value is adopted. When called from the constructor both are still unset, so
            // both are read.
            if (_order != -1)
                _xvtr.Order = _order;
            else
                _order = _xvtr.Order;
            RaisePropertyChanged(nameof(Order));

            if (_name != null)
                _xvtr.Name = _name;
            else
                _name = _xvtr.Name;
            RaisePropertyChanged(nameof(Name));

            _rfFreq = _xvtr.RFFreq;
            RaisePropertyChanged(nameof(RFFreq));

            _ifFreq = _xvtr.IFFreq;
            RaisePropertyChanged(nameof(IFFreq));
            UpdateLOFreq();

            // LOError is held as an integer equal to the Xvtr value times one million, truncated;
            // for example 0.0000123 becomes 12.
            _loError = (int)(_xvtr.LOError * 1e6);
            RaisePropertyChanged(nameof(LOError));

            _rxGain = _xvtr.RXGain;
            RaisePropertyChanged(nameof(RXGain));

            _rxOnly = _xvtr.RXOnly;
            RaisePropertyChanged(nameof(RXOnly));

            _maxPower = _xvtr.MaxPower;
            RaisePropertyChanged(nameof(MaxPower));

            _valid = _xvtr.Valid;
            UpdateValid();
        }

        private void Xvtr_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from any object other than the wrapped Xvtr are ignored.
            var xvtr = sender as Xvtr;
            if (xvtr == null)
                return;
            if (xvtr != _xvtr)
                return;

            // The case labels use this class's property names, so they match only when the Xvtr
            // raises the same names. Fields are assigned directly rather than through the setters,
            // so an update from the Xvtr is not written back to it.
            switch (e.PropertyName)
            {
                case nameof(Index):
                    _index = _xvtr.Index;
                    RaisePropertyChanged(nameof(Index));
                    break;
                case nameof(Order):
                    _order = _xvtr.Order;
                    RaisePropertyChanged(nameof(Order));
                    break;
                case nameof(Name):
                    _name = _xvtr.Name;
                    RaisePropertyChanged(nameof(Name));
                    break;
                case nameof(RFFreq):
                    _rfFreq = _xvtr.RFFreq;
                    RaisePropertyChanged(nameof(RFFreq));
                    UpdateLOFreq();
                    break;
                case nameof(IFFreq):
                    _ifFreq = _xvtr.IFFreq;
                    RaisePropertyChanged(nameof(IFFreq));
                    UpdateLOFreq();
                    break;
                case nameof(LOError):
                    _loError = (int)(_xvtr.LOError * 1e6);
                    RaisePropertyChanged(nameof(LOError));
                    break;
                case nameof(MaxPower):
                    _maxPower = _xvtr.MaxPower;
                    RaisePropertyChanged(nameof(MaxPower));
                    break;
                case nameof(RXGain):
                    _rxGain = _xvtr.RXGain;
                    RaisePropertyChanged(nameof(RXGain));
                    break;
                case nameof(RXOnly):
                    _rxOnly = _xvtr.RXOnly;
                    RaisePropertyChanged(nameof(RXOnly));
                    break;
                case nameof(Valid):
                    _valid = _xvtr.Valid;
                    UpdateValid();
                    break;
            }
        }
        #endregion Private Methods

        #region Public Properties
        /// <summary>
        /// Read-only here; it changes only when the Xvtr reports a new Index.
        /// </summary>
        public int Index
        {
            get { return _index; }
        }

        public int Order
        {
            get
            {
                return _order;
            }

            set
            {
                if (_order == value)
                    return;
                _order = value;
                _xvtr.Order = _order;
                RaisePropertyChanged(nameof(Order));
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                // The comparison is ordinal string equality, so a change of letter case counts as
                // a change and is sent to the Xvtr.
                if (_name == value)
                    return;
                _name = value;
                _xvtr.Name = _name;
                RaisePropertyChanged(nameof(Name));
            }
        }

        public double RFFreq
        {
            get
            {
                return _rfFreq;
            }

            set
            {
                // Each setter returns early on an unchanged value, so rebinding the same value
                // sends nothing to the Xvtr. Changing RF or IF also recomputes the LO text.
                if (_rfFreq == value)
                    return;
                _rfFreq = value;
                _xvtr.RFFreq = _rfFreq;
                RaisePropertyChanged(nameof(RFFreq));
                UpdateLOFreq();
            }
        }

        public double IFFreq
        {
            get
            {
                return _ifFreq;
            }

            set
            {
                if (_ifFreq == value)
                    return;
                _ifFreq = value;
                _xvtr.IFFreq = _ifFreq;
                RaisePropertyChanged(nameof(IFFreq));
                UpdateLOFreq();
            }
        }

        public string LOFreqStr
        {
            get
            {
                return _loFreqStr;
            }

            set
            {
                if (_loFreqStr == value)
                    return;
                _loFreqStr = value;
                RaisePropertyChanged(nameof(LOFreqStr));
            }
        }

        private void UpdateLOFreq()
        {
            // The LO text is empty while either frequency is zero or when IF exceeds RF; otherwise
            // it is RF minus IF with three decimals, so RF 144 and IF 28 give 116.000.
            if (_rfFreq == 0.0 || _ifFreq == 0.0)
            {
                LOFreqStr = "";
                return;
            }

            double tmpFreq = _rfFreq - _ifFreq;
            if (tmpFreq < 0)
            {
                LOFreqStr = "";
                return;
            }

            // ToString uses the current culture, so the decimal separator follows the user's
            // settings.
            LOFreqStr = tmpFreq.ToString("f3");
        }

        public int LOError
        {
            get
            {
                return _loError;
            }

            set
            {
                if (_loError == value)
                    return;
                _loError = value;
                // Reverses the scaling from XvtrReady: an entry of 12 is sent to the Xvtr as
                // 0.000012.
                _xvtr.LOError = _loError * 1e-6;
                RaisePropertyChanged(nameof(LOError));
            }
        }

        public double RXGain
        {
            get
            {
                return _rxGain;
            }

            set
            {
                if (_rxGain == value)
                    return;
                _rxGain = value;
                _xvtr.RXGain = _rxGain;
                RaisePropertyChanged(nameof(RXGain));
            }
        }

        public bool RXOnly
        {
            get
            {
                return _rxOnly;
            }

            set
            {
                if (_rxOnly == value)
                    return;
                _rxOnly = value;
                _xvtr.RXOnly = _rxOnly;
                RaisePropertyChanged(nameof(RXOnly));
            }
        }

        public double MaxPower
        {
            get
            {
                return _maxPower;
            }

            set
            {
                if (_maxPower == value)
                    return;
                _maxPower = value;
                _xvtr.MaxPower = _maxPower;
                RaisePropertyChanged(nameof(MaxPower));
            }
        }

        /// <summary>
        /// Read-only; it is set from the Xvtr, and each update also refreshes ValidColor and
        /// ValidStr.
        /// </summary>
        public bool Valid
        {
            get
            {
                return _valid;
            }
        }

        private void UpdateValid()
        {
            // A valid Xvtr selects the green brush and the text Valid; otherwise the red brush and
            // Invalid Band are selected.
            if (_valid)
            {
                ValidColor = _validBrush;
                ValidStr = "Valid";
            }
            else
            {
                ValidColor = _invalidBrush;
                ValidStr = "Invalid Band";
            }
        }

        public Brush ValidColor
        {
            get
            {
                return _validColor;
            }

            set
            {
                if (_validColor == value)
                    return;
                _validColor = value;
                RaisePropertyChanged(nameof(ValidColor));
            }
        }

        public string ValidStr
        {
            get
            {
                return _validStr;
            }

            set
            {
                if (_validStr == value)
                    return;
                _validStr = value;
                RaisePropertyChanged(nameof(ValidStr));
            }
        }
        #endregion Public Properties

        #region Commands
        /// <summary>
        /// After Remove the handler is detached, so later changes reported by that Xvtr no longer
        /// reach this view model.
        /// </summary>
        public void Remove()
        {
            _xvtr.Remove();
            _xvtr.PropertyChanged -= Xvtr_PropertyChanged;
        }
        #endregion Commands
    }
}
