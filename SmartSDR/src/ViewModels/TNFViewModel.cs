/*
 * Wraps one TNF for binding. The constructor copies its values into fields, listens for its
 * PropertyChanged notices and starts a long-running background loop that animates TnfOpacity.
 * Public setters validate input, push accepted values into the TNF and raise change notices, while
 * model notices update the fields directly so nothing is written back. Setting IsFlashing to true
 * wakes the loop through an AutoResetEvent; the loop fades the opacity between 0 and 1 until
 * IsFlashing turns false, then restores it to 1.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;

using Flex.Util;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class TNFViewModel : ObservableObject
    {
        #region Private members

        private readonly TNF _tnf;

        private bool _closing;
        private uint _id;
        private double _frequency;
        private bool _permanent;
        private bool _isFlashing;

        /// <summary>
        /// Starts unsignaled; each Set from IsFlashing releases the waiting loop once.
        /// </summary>
        private AutoResetEvent _startFlashingARE = new AutoResetEvent(false);

        /// <summary>
        /// These are placeholders until TNFReadyUpdate copies the model's values in the
        /// constructor.
        /// </summary>
        private uint _depth = 1;
        private double _bandwidth = 0.001;

        private double _tnfOpacity = 1;
        #endregion

        #region Constructors

        public TNFViewModel(TNF tnf)
        {
            // Started before _tnf is assigned; the loop first blocks on the event, so it touches
            // nothing else until IsFlashing is set.
            Task.Factory.StartNew(() => {
                FlashingThread();
            }, TaskCreationOptions.LongRunning);

            ContextMenuFontSize = 18;

            _tnf = tnf;
            _tnf.PropertyChanged += TNF_PropertyChanged;
            TNFReadyUpdate();
        }

        public int ContextMenuFontSize { get; private set; }
        /// <summary>
        /// Steps opacity by 0.1 every 50 ms and reverses at the clamped ends, so fading from 1 to 0
        /// takes about ten steps, roughly half a second. Once IsFlashing is false, the inner loop
        /// ends after at most one more step, and opacity returns to 1 before the loop waits again.
        /// TnfOpacity notices are raised from this background thread.
        /// </summary>
        private void FlashingThread()
        {
            while (true) { 
                _startFlashingARE.WaitOne();
                double dir = -1;
                while (_isFlashing)
                {
                    this.TnfOpacity += dir * 0.1; 
                    if (this._tnfOpacity <= 0)
                    {
                        this.TnfOpacity = 0; 
                        dir *= -1;
                    }
                    else if (this._tnfOpacity >= 1)
                    {
                        this.TnfOpacity = 1;
                        dir *= -1;
                    }
                    Thread.Sleep(50);
                }
                this.TnfOpacity = 1;
            }

          
        }
        /// <summary>
        /// Writes the fields rather than calling the setters, so the model's values are not sent
        /// back to it. ID is copied, but no notice is raised for it.
        /// </summary>
        private void TNFReadyUpdate()
        {
            _id = _tnf.ID;
            _frequency = _tnf.Frequency;
            _depth = _tnf.Depth;
            _bandwidth = _tnf.Bandwidth;
            _permanent = _tnf.Permanent;
            RaisePropertyChanged("Frequency");
            RaisePropertyChanged("Depth");
            RaisePropertyChanged("Bandwidth");
            RaisePropertyChanged("Permanent");
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Fields are set directly here for the same reason: the public setters would write each
        /// value back into the TNF.
        /// </summary>
        private void TNF_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not TNF) return;
            string propertyName = e.PropertyName;
            switch (propertyName)
            {
                case "Frequency":
                    _frequency = _tnf.Frequency;
                    RaisePropertyChanged("Frequency");
                    break;

                case "Depth":
                    _depth = _tnf.Depth;
                    RaisePropertyChanged("Depth");
                    break;

                case "Bandwidth":
                    _bandwidth = _tnf.Bandwidth;
                    RaisePropertyChanged("Bandwidth");
                    break;

                case "Permanent":
                    _permanent = _tnf.Permanent;
                    RaisePropertyChanged("Permanent");
                    break;

                default:
                    return;
            }
        }

        #endregion

        #region Public/Private methods

        /// <summary>
        /// Repeated calls return at once. With close_model true, the underlying TNF is closed as
        /// well.
        /// </summary>
        public void Close(bool close_model)
        {
            if (_closing == true) return;
            _closing = true;

            _tnf.PropertyChanged -= TNF_PropertyChanged;
            if (close_model) _tnf.Close();
        }

        #endregion

        #region Public properties

        public uint ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public double Frequency
        {
            set
            {
                if (_frequency == value)
                    return;
                _frequency = value;
                _tnf.Frequency = _frequency;
                RaisePropertyChanged("Frequency");
            }
            get { return _frequency; }
        }

        /// <summary>
        /// Accepts 1 to 3 inclusive. Out-of-range input, say 5, leaves the value unchanged but
        /// still raises a notice so a binding reverts to the stored depth.
        /// </summary>
        public uint Depth
        {
            set
            {
                if (value > 3 || value < 1)
                {
                    RaisePropertyChanged("Depth");
                    return;
                }

                if (_depth == value) return;

                _depth = value;
                _tnf.Depth = _depth;
                RaisePropertyChanged("Depth");
            }
            get { return _depth; }
        }

        /// <summary>
        /// Pushes the value to the model but raises no change notice itself.
        /// </summary>
        public bool Permanent
        {
            set
            {
                if (_permanent == value) return;

                _permanent = value;
                _tnf.Permanent = _permanent;
            }
            get { return _permanent; }
        }

        /// <summary>
        /// Accepts 0.000005 to 0.006 inclusive. A value such as 0.01 is rejected, and the notice
        /// makes the bound control show the old value again.
        /// </summary>
        public double Bandwidth
        {
            set
            {
                if (value > 0.006 || value < 0.000005)
                {
                    RaisePropertyChanged("Bandwidth");
                    return;
                }

                if (_bandwidth == value) return;
                _bandwidth = value;
                _tnf.Bandwidth = _bandwidth;
                RaisePropertyChanged("Bandwidth");
            }
            get { return _bandwidth; }
        }

        /// <summary>
        /// Setting false does not signal the event; the running loop sees the cleared flag and
        /// stops on its own.
        /// </summary>
        public bool IsFlashing
        {
            set
            {
                _isFlashing = value;
                if(_isFlashing) { 
                    _startFlashingARE.Set();
                }
                RaisePropertyChanged("IsFlashing");
            }
            get { return _isFlashing; }
        }

        public double TnfOpacity
        {
            set
            {
                this._tnfOpacity = value;
                RaisePropertyChanged("TnfOpacity");
            }
            get { return _tnfOpacity; }
        }

        /// <summary>
        /// Static, so one subscriber hears edit requests from every instance, with the instance as
        /// sender.
        /// </summary>
        public static EventHandler EditRequested; 

        public void RequestEdit()
        {
            OnEditRequested(EventArgs.Empty); 
        }

        private void OnEditRequested(EventArgs e)
        {
            EditRequested?.Invoke(this, e);
        }
        #endregion
    }
}
