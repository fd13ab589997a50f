/*
 * Wraps one Slice for the port views. Getters and setters go straight through to the slice, and
 * the slice's own change events are re-raised for six of the properties, so views learn of changes
 * made by any party, not only through these setters. The constructor attaches that handler and
 * Dispose removes it, so each instance needs disposing once its slice is dropped.
 */
using System;
using System.ComponentModel;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace CatWPF.ViewModels
{
    /// <summary>
    /// A radio Slice as the ports see it
    /// </summary>
    public class SliceViewModel : ObservableObject, IDisposable
    {
        private Slice _slice;

        public SliceViewModel(Slice slc)
        {
            _slice = slc;
            // A null slc throws here, since the handler is attached at once.
            _slice.PropertyChanged += _slice_PropertyChanged;
        }

        public void Dispose()
        {
            _slice.PropertyChanged -= _slice_PropertyChanged;
        }

        private void _slice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The name is passed on unchanged, so each case must match a property name below;
            // Letter and Slice are never forwarded.
            switch (e.PropertyName)
            {
                case "Active":
                case "Mute":
                case "AudioPan":
                case "IsTransmitSlice":
                case "Freq":
                case "DemodMode":
                    RaisePropertyChanged(e.PropertyName);
                    break;
            }
        }

        #region Properties

        public Slice Slice
        {
            get { return _slice; }
        }

        public string Letter
        {
            get { return _slice.Letter; }
        }

        public bool Active
        {
            get { return _slice.Active; }
            set
            {
                // Setters raise no event themselves: the view hears of the new value only when the
                // slice raises its own event and _slice_PropertyChanged forwards it. The check
                // skips writing a value the slice already holds.
                if (_slice.Active == value) return;
                _slice.Active = value;
            }
        }

        public bool Mute
        {
            get { return _slice.Mute; }
            set
            {
                if (_slice.Mute == value) return;
                _slice.Mute = value;
            }
        }

        /// <summary>
        /// Audio pan, 0 (left) to 100 (right)
        /// </summary>
        public int AudioPan
        {
            get { return _slice.AudioPan; }
            set
            {
                if (_slice.AudioPan == value) return;
                _slice.AudioPan = value;
            }
        }

        public bool IsTransmitSlice
        {
            get { return _slice.IsTransmitSlice; }
            set
            {
                if (_slice.IsTransmitSlice == value) return;
                _slice.IsTransmitSlice = value;
            }
        }

        /// <summary>
        /// Frequency in MHz
        /// </summary>
        public double Freq
        {
            get { return _slice.Freq; }
            set
            {
                // The comparison is exact, so a value differing only in its last bit is still
                // written.
                if (_slice.Freq == value) return;
                _slice.Freq = value;
            }
        }

        public string DemodMode
        {
            get { return _slice.DemodMode; }
            set
            {
                if (_slice.DemodMode == value) return;
                _slice.DemodMode = value;
            }
        }

        #endregion

        /// <summary>
        /// Remove the Slice from the radio
        /// </summary>
        public void Close()
        {
            // Only asks the slice to close; the event handler stays attached until Dispose.
            _slice.Close();
        }
    }
}
