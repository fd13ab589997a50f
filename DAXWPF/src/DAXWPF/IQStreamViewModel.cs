/*
 * Binds one DAX IQ channel to an audio driver line. It tracks the bound station's panadapter set
 * to that channel and asks the radio for an IQ stream only while such a pan exists and the line's
 * pipe is in Run. It drops the stream when either goes away. Radio and pan events re-run FindPan
 * through the Pan setter, and line state arrives through OutputStream_StreamStateChanged. The
 * stream itself comes later through Radio_IQStreamAdded, not from the request. It is kept in the
 * base's DaxRxAudioStream, and each change ends in AdvanceState recomputing StreamState.
 */
using System;
using System.ComponentModel;
using System.Linq;
using DAXWPF.Audio;
using Flex.Smoothlake.FlexLib;
using ThinAudioGateway;

namespace DAXWPF
{
    // DAX IQ: the IQ data of the panadapter set to this channel goes to the driver line unresampled
    public class IQStreamViewModel : DaxOutputStreamViewModel
    {
        private Radio _radio;
        private Panadapter _pan;
        /// <summary>
        /// Starts at 48000 Hz; the constructor's ApplySampleRate pushes it to the line before any
        /// stream exists.
        /// </summary>
        private int _sampleRate = 48000;

        public IQStreamViewModel(DaxViewModel model, int daxIqChannel)
            : base(model, daxIqChannel)
        {
            Open();
            ApplySampleRate();

            // OutputStream can be null, so the line's state changes are followed only when it
            // exists.
            if (OutputStream != null)
                OutputStream.StreamStateChanged += OutputStream_StreamStateChanged;
        }

        protected override void DAXViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.DAXViewModel_PropertyChanged(sender, e);

            DaxViewModel viewModel = sender as DaxViewModel;
            // Returning when the radio is unchanged keeps the handlers below from being attached
            // twice.
            if (viewModel == null || e.PropertyName != "Radio" || viewModel.Radio == _radio)
                return;

            if (_radio != null)
            {
                _radio.DAXIQStreamAdded -= Radio_IQStreamAdded;
                _radio.DAXIQStreamRemoved -= Radio_IQStreamRemoved;
                _radio.PanadapterAdded -= Radio_PanadapterAdded;
                _radio.PanadapterRemoved -= Radio_PanadapterRemoved;
                _radio.PropertyChanged -= Radio_PropertyChanged;
                foreach (var pan in _radio.PanadapterList)
                    pan.PropertyChanged -= Pan_PropertyChanged;
            }

            // Any stream held for the old radio is closed before _radio is replaced.
            RemoveStream();
            _radio = viewModel.Radio;

            if (_radio != null)
            {
                _radio.DAXIQStreamAdded += Radio_IQStreamAdded;
                _radio.DAXIQStreamRemoved += Radio_IQStreamRemoved;
                _radio.PanadapterAdded += Radio_PanadapterAdded;
                _radio.PanadapterRemoved += Radio_PanadapterRemoved;
                _radio.PropertyChanged += Radio_PropertyChanged;
                foreach (var pan in _radio.PanadapterList)
                    pan.PropertyChanged += Pan_PropertyChanged;
            }

            // Pan is recomputed for the new radio, or becomes null when there is none.
            Pan = FindPan();
            AdvanceState();
        }

        #region Panadapters
        private void Radio_PanadapterAdded(Panadapter pan, Waterfall fall)
        {
            pan.PropertyChanged += Pan_PropertyChanged;
            Pan = FindPan();
        }

        private void Radio_PanadapterRemoved(Panadapter pan)
        {
            pan.PropertyChanged -= Pan_PropertyChanged;
            Pan = FindPan();
        }

        // the pan belongs to the bound station, so it follows a change of station
        private void Radio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "BoundClientID")
                Pan = FindPan();
        }

        private void Pan_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DAXIQChannel")
                Pan = FindPan();
        }

        // the bound station's panadapter set to this DAX IQ channel
        private Panadapter FindPan()
        {
            // If _radio is null both lookups yield null, so Pan becomes null and the stream is
            // removed.
            var client = _radio?.GuiClients.FirstOrDefault(c => c.ClientID == _radio.BoundClientID);
            return _radio?.PanadapterList.FirstOrDefault(p => p.DAXIQChannel == DAXChannel && p.ClientHandle == client?.ClientHandle);
        }

        public Panadapter Pan
        {
            get { return _pan; }
            private set
            {
                if (_pan == value)
                    return;
                _pan = value;
                RaisePropertyChanged(nameof(Pan));

                // A lost pan closes the stream. A new pan requests one only if the line already
                // runs and none is held; otherwise the later Pause-to-Run change makes the
                // request.
                if (_pan == null)
                    RemoveStream();
                else if (OutputStream?.State == KsState.Run && IQStream == null)
                    AddStream();

                AdvanceState();
            }
        }
        #endregion

        #region Stream Management
        void OutputStream_StreamStateChanged(object sender, KsState oldState)
        {
            var pipe = sender as Pipe;
            if (pipe == null)
                return;

            // Cases are on the old state: Pause to Run asks for a stream, leaving Run drops it,
            // and Acquire to Stop drops it. Every change refreshes CanChangeSampleRate, which
            // depends on the pipe's state.
            switch (oldState)
            {
                case KsState.Pause:
                    if (pipe.State == KsState.Run && IQStream == null)
                        AddStream();
                    break;

                case KsState.Run:
                    RemoveStream();
                    break;

                case KsState.Acquire:
                    if (pipe.State == KsState.Stop)
                        RemoveStream();
                    break;
            }
            RaisePropertyChanged(nameof(CanChangeSampleRate));
        }

        private void AddStream()
        {
            // With _radio null, _radio?.IsWan is null and null == false is false, so no request is
            // sent; a WAN radio is never asked either.
            if (Pan != null && _radio?.IsWan == false)
                _radio.RequestDAXIQStream(DAXChannel);
        }

        public void RemoveStream()
        {
            // Close is sent before the reference is cleared, so a later Radio_IQStreamRemoved for
            // it finds IQStream null and ignores it.
            IQStream?.Close();
            IQStream = null;
            AdvanceState();
        }

        private void Radio_IQStreamAdded(DAXIQStream iqStream)
        {
            // Only a stream for this client and this channel is taken; others pass untouched.
            if (iqStream?.ClientHandle != _radio?.ClientHandle || iqStream?.DAXIQChannel != DAXChannel)
                return;

            // nobody records from the line, so the data would have nowhere to go
            if (OutputStream == null || OutputStream.State != KsState.Run)
            {
                iqStream.Close();
                return;
            }

            // The rate is set before the stream is stored, so it matches what ApplySampleRate gave
            // the line.
            iqStream.SampleRate = SampleRate;
            IQStream = iqStream;
            AdvanceState();
        }

        private void Radio_IQStreamRemoved(DAXIQStream iqStream)
        {
            // Only the stream held here is cleared, and it is not closed again.
            if (iqStream == null || iqStream != IQStream)
                return;

            IQStream = null;
            AdvanceState();
        }

        internal DAXIQStream IQStream
        {
            // The as cast makes any non-IQ stream in DaxRxAudioStream read as null.
            get { return DaxRxAudioStream as DAXIQStream; }
            set
            {
                DaxRxAudioStream = value;
                RaisePropertyChanged(nameof(CanChangeSampleRate));
            }
        }

        public override void Close()
        {
            // The stream is closed and the handler detached before the line is disposed and the
            // base closed.
            RemoveStream();

            if (OutputStream != null)
                OutputStream.StreamStateChanged -= OutputStream_StreamStateChanged;
            OutputStream?.Dispose();

            base.Close();
        }
        #endregion

        #region Sample rate
        // the rate can change only while the radio has no IQ stream for this channel and no program records the line
        public bool CanChangeSampleRate
        {
            // With no OutputStream, State is null, which differs from Run, so only the absence of
            // a stream then decides.
            get { return IQStream == null && OutputStream?.State != KsState.Run; }
        }

        public int SampleRate
        {
            get { return _sampleRate; }
            set
            {
                // A rejected value is dropped silently and no change event is raised.
                if (_sampleRate == value || !CanChangeSampleRate)
                    return;
                _sampleRate = value;
                ApplySampleRate();
                RaisePropertyChanged(nameof(SampleRate));
            }
        }

        // IQ is never resampled: the line offers the stream's own rate
        private void ApplySampleRate()
        {
            if (OutputStream != null)
            {
                OutputStream.PipeSampleRate = _sampleRate;
                OutputStream.StreamSampleRate = _sampleRate;
            }
            // At 48000 Hz, 128/48000 s is about 2.667 ms and 40 ms divided by that is 15. At 24000
            // Hz the quotient is 7.5, floored to 7. At 3000 Hz it is 0.9375, which Math.Max lifts
            // to 1. The rate must be positive: 128.0/0 is infinite and TimeSpan.FromSeconds throws
            // on it.
            PacketsPerUpdate = Math.Max(1, (int)Math.Floor(TimeSpan.FromMilliseconds(40) / TimeSpan.FromSeconds(128.0 / _sampleRate)));
        }

        protected override TagRenderWaveProvider GetOutputWaveProvider()
        {
            // The line is made before the provider that renders to LineId is built.
            CreateLineIfNeeded(true);

            // UseNativeSampleRate is set, in keeping with the equal pipe and stream rates from
            // ApplySampleRate.
            return new TagRenderWaveProvider(LineId, TimeSpan.FromMilliseconds(JitterBufferMs))
            {
                UseNativeSampleRate = true
            };
        }
        #endregion

        protected override uint LineId
        {
            get { return (uint)(8 + DAXChannel); }
        }

        protected override string DeviceName
        {
            get { return $"DAX IQ {DAXChannel}"; }
        }

        public override void AdvanceState()
        {
            // The first matching check wins, so a driver failure hides all else. A held stream
            // bringing under 1000 bytes per second gives NoData. With _radio null, IsWan == true
            // is false and the later checks decide.
            if (_daxViewModel.DriverFailure)
                StreamState = StreamStateEnum.DriverError;
            else if (!_daxViewModel.Connected)
                StreamState = StreamStateEnum.NotConnected;
            else if (_radio?.IsWan == true)
                StreamState = StreamStateEnum.SmartLink;
            else if (Pan == null)
                StreamState = StreamStateEnum.NoPan;
            else if (IQStream == null)
                StreamState = StreamStateEnum.Ready;
            else if (BytesPerSecFromRadio < 1000)
                StreamState = StreamStateEnum.NoData;
            else
                StreamState = StreamStateEnum.Streaming;
        }
    }
}
