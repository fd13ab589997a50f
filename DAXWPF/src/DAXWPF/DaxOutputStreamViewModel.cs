using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DAXWPF.Audio;
using Flex.Smoothlake.FlexLib;

namespace DAXWPF
{
    // Base class for DAX RX streams (TX slices and Audio Streams)
    public abstract class DaxOutputStreamViewModel : DaxStreamViewModel
    {
        /// <summary>
        /// Jitter buffer depth handed to every output provider this class creates.
        /// </summary>
        protected const int JitterBufferMs = 50;
        protected TagRenderWaveProvider OutputStream;
        const int LEGACY_STREAM_RATE = 24000;

        // Apply the output system sample rate
        // During reestablishment of stream, sample rate property may not be updated, so 0 rate may be possible
        // in this case we just assume the legacy 24000 rate.Also zero is possible if not supported just return legacy rate

        protected void ApplyStreamRate(int rate)
        {
            // With no output stream, neither the rate nor PacketsPerUpdate is changed.
            if (OutputStream == null)
                return;

            if (rate <= 0)
                rate = LEGACY_STREAM_RATE;
            else
            {
                // Supported values on FLEX-6000 series are 24000, 48000 and 96000
                if (Array.IndexOf<int>(s_supportedStreamRates, rate) < 0)
                    rate = LEGACY_STREAM_RATE;
            }

            if (OutputStream.StreamSampleRate != rate)
                OutputStream.StreamSampleRate = rate;

            // packets are still 128 bytes, (i.e. 32 samples @ 4x compression of floating point and stereo)
            // so this is how many packets arrive per 40ms update
            PacketsPerUpdate = Math.Max(1, (int)Math.Floor(TimeSpan.FromMilliseconds(40) / TimeSpan.FromSeconds(128.0 / rate)));
        }
        
        static readonly int[] s_supportedStreamRates = { 24000, 48000, 96000 };

    
        // construction/cleanup
        public DaxOutputStreamViewModel(DaxViewModel model, int daxChannel) :
    base(model)
        {
            DAXChannel = daxChannel;
        }

        // This called by resume button, to recreate a paused stream. For audio streams, cancel is also called
        // since removal is where pause originates (due to DAX channel removal and client disconnect).
        public override void CancelPipe()
        {
            if (OutputStream != null)
                OutputStream.Cancel();
        }

        protected void Open()
        {
            try
            {
                // On failure OutputStream stays null, and every user of it checks for null.
                OutputStream = GetOutputWaveProvider();
            }
            catch (Exception)
            {
                // possibly missing driver - we can handle this silently
            }
        }

        void AudioStream_DataReady(RXAudioStream rxAudioStream, float[] rxData)
        {
            if (OutputStream != null)
            {
                OutputStream.AddSamples(rxData);
            }
            // The meter is fed even when no output stream exists.
            UpdateMeter(rxData);
        }

        double _bytesPerSecFromRadio;
        int _errorCount;
        int _totalCount;
        #region UI Properties

        // this is now used to determine if stream is no longer flowing
        // Shouldn't scale with the number of streams.
        public double BytesPerSecFromRadio
        {
            get
            {
                return _bytesPerSecFromRadio;
            }
            set
            {
                // Unchanged values raise nothing and do not re-evaluate state.
                if (_bytesPerSecFromRadio == value)
                    return;

                // change state as stream start/stops flowing data - stream changes faster so set on stream values
                _bytesPerSecFromRadio = value;
                RaisePropertyChanged("BytesPerSecFromRadio");
                RaisePropertyChanged("RXKbps");
                // State is re-evaluated only when the rate crosses 1000 bytes/s relative to
                // NoData. Exactly 1000 triggers neither branch.
                if ((StreamState == StreamStateEnum.NoData && _bytesPerSecFromRadio > 1000) ||
                    (StreamState != StreamStateEnum.NoData && _bytesPerSecFromRadio < 1000))
                {
                    AdvanceState();
                }
            }
        }

        public int RXKbps
        {
            get
            {
                // For example, 12000 bytes/s × 8 / 1000 = 96 kbps, truncated to an integer.
                return (int)(_bytesPerSecFromRadio * 8 / 1000);
            }
        }

        protected override void AudioStream_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.AudioStream_PropertyChanged(sender, e);

            if (DaxRxAudioStream == null)
                return;

            switch (e.PropertyName)
            {
                case "BytesPerSecFromRadio":
                    BytesPerSecFromRadio = DaxRxAudioStream.BytesPerSecFromRadio;
                    break;

                case "ErrorCount":
                    _errorCount = DaxRxAudioStream.ErrorCount;
                    RaisePropertyChanged("ToolTip");
                    break;

                case "TotalCount":
                    _totalCount = DaxRxAudioStream.TotalCount;
                    // Refreshes only when the count lands exactly on a multiple of 1000.
                    if (_totalCount % 1000 == 0)        // don't do this super often since it is expensive
                        RaisePropertyChanged("ToolTip");
                    break;
            }
        }

        protected override string ToolTipDefault(List<string> extraLines)
        {
            extraLines.Add($"\nStreaming data at {RXKbps:N0} kbps");
            // The error percentage is floating-point, so a zero total yields NaN or Infinity
            // rather than an exception. For example, 5 errors in 1000 gives 0.50 %.
            return base.ToolTipDefault(extraLines) +
               (_daxViewModel.ControlKey ? $" ({_errorCount} total errors since start, {(double)(_errorCount) * 100.0 / _totalCount:f2} %)" : "");
        }
        #endregion UI Properties

        // Abstract/virtual methods
        protected virtual TagRenderWaveProvider GetOutputWaveProvider()
        {
            CreateLineIfNeeded(true);

            // The line runs at 48000 while the stream assumes 24000 until ApplyStreamRate sets the
            // real rate.
            TagRenderWaveProvider provider = new(LineId, TimeSpan.FromMilliseconds(JitterBufferMs))
            {
                PipeSampleRate = 48000,
                StreamSampleRate = LEGACY_STREAM_RATE
            };

            return provider;
        }

        // caller responsible for making sure set to null before closing - stream will be invalid once closed
        internal Flex.Smoothlake.FlexLib.Interface.IDaxRxStream DaxRxAudioStream
        {
            get { return DaxStream as Flex.Smoothlake.FlexLib.Interface.IDaxRxStream; }
            set
            {
                // Unhooks the previous stream first, so a replaced stream no longer feeds this
                // output.
                if (DaxRxAudioStream != null)
                    DaxRxAudioStream.DataReady -= AudioStream_DataReady;

                DaxStream = value;

                if (DaxRxAudioStream == null)
                    return;

                // A new stream starts from zero rate and stays below the data threshold until the
                // radio reports.
                BytesPerSecFromRadio = 0.0;
                DaxRxAudioStream.DataReady += AudioStream_DataReady;

            }
        }
        int _daxChannel;
        public int DAXChannel
        {
            get
            {
                return _daxChannel;
            }
            private set
            {
                if (_daxChannel == value)
                    return;
                _daxChannel = value;
                RaisePropertyChanged("DAXChannel");
            }
        }
    }
}
