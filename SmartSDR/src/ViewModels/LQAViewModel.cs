/*
 * Mirrors link quality analysis (LQA) records from three ALE generation objects (2G, 3G and 4G)
 * into bindable collections, and exposes commands to poll a station, refresh scores and copy
 * records to the clipboard. Each ALE property setter moves a PropertyChanged subscription from the
 * old object to the new one. When an object reports a change to its records, the matching handler
 * wraps that generation's list in a new collection and raises a change for the bound property. The
 * commands send text commands through the same three objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class LQAViewModel : ObservableObject, IDisposable
    {
        #region Private Members

        private ALE2G _2g;
        private ALE3G _3g;
        private ALE4G _4g;

        /// <summary>
        /// Must equal the property name the ALE objects pass in PropertyChanged; a change under any
        /// other name is ignored by all three handlers.
        /// </summary>
        private const string RECORDS_FIELD_NAME = "LQARecords";

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Assigns through the properties rather than the fields, so each non-null object gets its
        /// PropertyChanged handler attached at construction.
        /// </summary>
        public LQAViewModel(ALE2G _2g, ALE3G _3g, ALE4G _4g)
        {
            ALE2G = _2g;
            ALE3G = _3g;
            ALE4G = _4g;
        }

        /// <summary>
        /// Clears the fields directly, so the property setters, and with them the handler
        /// detachment, do not run here.
        /// </summary>
        public void Dispose()
        {
            _2g = null;
            _3g = null;
            _4g = null;

            GC.SuppressFinalize(this);
        }

        #endregion

        #region Properties

        public ALE2G ALE2G
        {
            get => _2g;
            // Detaching from the old object before storing the new one keeps a replaced object
            // from still updating LQA2GRecords. Assigning the same instance again detaches and
            // reattaches it, so it stays subscribed exactly once.
            set
            {
                if (_2g != null)
                    _2g.PropertyChanged -= ALE2G_PropertyChanged;

                _2g = value;
                if (value != null)
                    _2g.PropertyChanged += ALE2G_PropertyChanged;
            }
        }

        public ALE3G ALE3G
        {
            get => _3g;
            set
            {
                if (_3g != null)
                    _3g.PropertyChanged -= ALE3G_PropertyChanged;

                _3g = value;
                if (value != null)
                    _3g.PropertyChanged += ALE3G_PropertyChanged;
            }
        }

        public ALE4G ALE4G
        {
            get => _4g;
            set
            {
                if (_4g != null)
                    _4g.PropertyChanged -= ALE4G_PropertyChanged;

                _4g = value;
                if (value != null)
                    _4g.PropertyChanged += ALE4G_PropertyChanged;
            }
        }

        private void ALE2G_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var ale = sender as ALE2G;
            if (ale == null)
                return;

            // A switch on the name lets unrelated property changes pass through without rebuilding
            // the collection.
            switch (e.PropertyName)
            {
                case RECORDS_FIELD_NAME:
                    // Builds a whole new collection on every change instead of editing the old
                    // one, so the binding sees a single property change. The cast requires
                    // ale.LQARecords to implement IList of the 2G record type.
                    LQA2GRecords = new SafeObservableCollection<ALE2GLQARecord>((IList<ALE2GLQARecord>)ale.LQARecords);
                    break;
            }
        }

        private void ALE3G_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var ale = sender as ALE3G;
            if (ale == null)
                return;

            switch (e.PropertyName)
            {
                case RECORDS_FIELD_NAME:
                    LQA3GRecords = new SafeObservableCollection<ALE3GLQARecord>((IList<ALE3GLQARecord>)ale.LQARecords);
                    break;
            }
        }

        private void ALE4G_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var ale = sender as ALE4G;
            if (ale == null)
                return;

            switch (e.PropertyName)
            {
                case RECORDS_FIELD_NAME:
                    LQA4GRecords = new SafeObservableCollection<ALE4GLQARecord>((IList<ALE4GLQARecord>)ale.LQARecords);
                    break;
            }
        }


        private SafeObservableCollection<ALE2GLQARecord> _lqa2gRecords;
        public SafeObservableCollection<ALE2GLQARecord> LQA2GRecords
        {
            get => _lqa2gRecords;
            set
            {
                // A null value is dropped, so a view bound to this property keeps showing the last
                // non-null records.
                if (value is null)
                    return;

                _lqa2gRecords = value;
                RaisePropertyChanged();
            }
        }

        private SafeObservableCollection<ALE3GLQARecord> _lqa3gRecords;
        public SafeObservableCollection<ALE3GLQARecord> LQA3GRecords
        {
            get => _lqa3gRecords;
            set
            {
                if (value is null)
                    return;

                _lqa3gRecords = value;
                RaisePropertyChanged();
            }
        }

        private SafeObservableCollection<ALE4GLQARecord> _lqa4gRecords;
        public SafeObservableCollection<ALE4GLQARecord> LQA4GRecords
        {
            get => _lqa4gRecords;
            set
            {
                if (value is null)
                    return;

                _lqa4gRecords = value;
                RaisePropertyChanged();
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Searches the station lists in the order 2G, 3G, 4G and polls only the first generation
        /// that has a station with this exact, case-sensitive name. For example, "ABC" found only
        /// in the 3G list sends "ale 3g lqa poll=ABC". A name in both the 2G and 4G lists is polled
        /// on 2G only. An unknown name sends nothing.
        /// </summary>
        private void PollStart(string station)
        {
            if (string.IsNullOrEmpty(station))
                return;

            // does it match a station in the 2G station array of strings?
            if (0 < (from x in _2g.StationList
                     where x.Name == station
                     select x).Count())
            {
                _2g.SendConfigCommand($"ale 2g lqa poll={station}");
                return;
            }

            // does it match a station in the 3G station array of strings?
            if (0 < (from x in _3g.StationList
                     where x.Name == station
                     select x).Count())
            {
                _3g.SendConfigCommand($"ale 3g lqa poll={station}");
                return;
            }

            // does it match a station in the 4G station array of strings?
            if (0 < (from x in _4g.StationList
                     where x.Name == station
                     select x).Count())
            {
                _4g.SendConfigCommand($"ale 4g lqa poll={station}");
                return;
            }
        }

        private ICommand _pollStartCommand;
        public ICommand PollStartCommand
        {
            get
            {
                // The command is created on the first read and reused afterwards; the setter can
                // replace it.
                if (_pollStartCommand == null)
                    _pollStartCommand = new RelayCommand<object>(param =>
                    {
                        // Any parameter that is not an ALECallee, including null, is ignored.
                        if (!(param is ALECallee callee))
                            return;

                        PollStart(callee.Name);
                    });

                return _pollStartCommand;
            }
            set
            {
                _pollStartCommand = value;
            }
        }

        /// <summary>
        /// whichGen must be "2G", "3G", "4G" or "All"; any other value, or an empty selection,
        /// leaves the clipboard unchanged.
        /// </summary>
        private void CopyLQA(string whichGen)
        {
            if (string.IsNullOrEmpty(whichGen))
                return;

            StringBuilder sb = null;

            // build the output string
            if (whichGen == "2G")
            {
                if (LQA2GRecords == null || LQA2GRecords.SafeCount == 0)
                    return;

                // string.Join uses each record's ToString, one record per line, separated by "\n".
                sb = new StringBuilder(string.Join("\n", LQA2GRecords) ?? "");
            }
            else if (whichGen == "3G")
            {
                if (LQA3GRecords == null || LQA3GRecords.SafeCount == 0)
                    return;

                sb = new StringBuilder(string.Join("\n", LQA3GRecords) ?? "");
            }
            else if (whichGen == "4G")
            {
                if (LQA4GRecords == null || LQA4GRecords.SafeCount == 0)
                    return;

                sb = new StringBuilder(string.Join("\n", LQA4GRecords) ?? "");
            }
            else if (whichGen == "All")
            {
                // Joins the non-empty generations in 2G, 3G, 4G order. AppendLine is added only
                // when text already exists, so empty generations leave no blank lines. For
                // example, two 2G records and one 4G record give "r1\nr2", then
                // Environment.NewLine, then "r3".
                sb = new StringBuilder();

                if (LQA2GRecords != null && LQA2GRecords.SafeCount != 0)
                    sb.Append($"{string.Join("\n", LQA2GRecords)}");

                if (LQA3GRecords != null && LQA3GRecords.SafeCount != 0)
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append($"{string.Join("\n", LQA3GRecords)}");
                }

                if (LQA4GRecords != null && LQA4GRecords.SafeCount != 0)
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append($"{string.Join("\n", LQA4GRecords)}");
                }

                if (sb.Length == 0)
                    return;
            }
            else
            {
                return;
            }

            // copy the records to the clipboard            
            Clipboard.SetDataObject(sb.ToString());
        }

        private ICommand _copyLQACommand;
        public ICommand CopyLQACommand
        {
            get
            {
                if (_copyLQACommand == null)
                    _copyLQACommand = new RelayCommand<object>(param =>
                    {
                        // A parameter that is not a string becomes null, which CopyLQA ignores.
                        CopyLQA(param as string);
                    });

                return _copyLQACommand;
            }
            set
            {
                _copyLQACommand = value;
            }
        }

        /// <summary>
        /// Sends two 2G queries (scores and values) and one SNR query each for 3G and 4G. The
        /// collections are not updated here; they change only when an ALE object raises a change
        /// for LQARecords.
        /// </summary>
        private void RefreshLQA()
        {
            _2g.SendConfigCommand("ale 2g lqa scores");
            _2g.SendConfigCommand("ale 2g lqa values");
            _3g.SendConfigCommand("ale 3g lqa snr");
            _4g.SendConfigCommand("ale 4g lqa snr");
        }

        private ICommand _refreshLQACommand;
        public ICommand RefreshLQACommand
        {
            get
            {
                if (_refreshLQACommand == null)
                    _refreshLQACommand = new RelayCommand<object>(param =>
                    {
                        RefreshLQA();
                    });

                return _refreshLQACommand;
            }
            set
            {
                _refreshLQACommand = value;
            }
        }

        #endregion
    }
}
