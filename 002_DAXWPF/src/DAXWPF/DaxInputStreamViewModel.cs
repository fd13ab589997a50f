using DAXWPF.Audio;
using Flex.Smoothlake.FlexLib;
using Flex.Smoothlake.FlexLib.Interface;
using NAudio.Wave;
using System;
using System.ComponentModel;

namespace DAXWPF
{
    public abstract class DaxInputStreamViewModel : DaxStreamViewModel
    {
        private TagCaptureWaveProvider _inputStream = null;
        private const int LineBufferMs = 50;
        private const int TX_STREAM_RATE = 24000;
        private const int SAMPLES_TO_SEND = 256;
        private float[] txData = new float[SAMPLES_TO_SEND];
        private bool _transmit = false;

        public DaxInputStreamViewModel(DaxViewModel model) : base(model)
        { }
        ~DaxInputStreamViewModel()
        {
            _inputStream?.Dispose();
        }

        public override void CancelPipe()
        {
            _inputStream?.Cancel();
        }

        public override void Close()
        {
            _inputStream?.Dispose();
            _inputStream = null;
            base.Close();
        }

        protected override void AudioStream_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.AudioStream_PropertyChanged(sender, e);
            if (e.PropertyName == nameof(Transmit))
            {
                _transmit = DaxTxAudioStream.Transmit;
                AdvanceState();
                RaisePropertyChanged(nameof(Transmit));
                return;
            }
        }

        protected override void DAXViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is DaxViewModel))
                return;

            base.DAXViewModel_PropertyChanged(sender, e);

            switch (e.PropertyName)
            {
                case nameof(DaxViewModel.Mox):
                    AdvanceState();
                    break;
                case nameof(DaxViewModel.DAXOn):
                    AdvanceState();
                    break;
                default:
                    return;
            }
        }

        // one packet of the driver line: SAMPLES_TO_SEND stereo float samples at the TX stream rate
        private void OnInputDataAvailable(TagCaptureWaveProvider sender, float[] data, int sampleCount)
        {
            if (Active && _transmit)
            {
                for (int i = 0; i < txData.Length; i++)
                {
                    txData[i] = data[i] * GainScaler;
                }
                DaxTxAudioStream?.AddTXData(txData, SendReducedBW);
                UpdateMeter(txData);
            }
        }

        internal IDaxTxStream DaxTxAudioStream
        {
            get
            {
                return DaxStream as IDaxTxStream;
            }
            set
            {
                DaxStream = value;
                if (DaxStream == null)
                {
                    _inputStream?.Dispose();
                    return;
                }
                Transmit = DaxTxAudioStream.Transmit;
                try
                {
                    _inputStream = new TagCaptureWaveProvider(LineId, TimeSpan.FromMilliseconds(LineBufferMs))
                    {
                        PipeSampleRate = 48000,
                        StreamSampleRate = TX_STREAM_RATE
                    };
                    _inputStream.DataAvailable += OnInputDataAvailable;
                }
                catch (Exception)
                {
                    DriverFailure = true;
                }
            }
        }

        public bool SendReducedBW { get; set; }

        public bool Transmit
        {
            get
            {
                return _transmit;
            }

            set
            {
                if (_transmit == value)
                    return;
                _transmit = value;
                if (DaxTxAudioStream != null)
                    DaxTxAudioStream.Transmit = value;
                RaisePropertyChanged(nameof(Transmit));
                if (!_transmit)
                    MeterWidth = 0;
                AdvanceState();
            }
        }

        protected override void UpdateMeter(float[] data)
        {
            if (!Transmit)
                MeterWidth = 0;
            else
                base.UpdateMeter(data);
        }

        public override void AdvanceState()
        {
            base.AdvanceState();
            if (StreamState != StreamStateEnum.Streaming)
                return;
            if ((_daxViewModel != null && _daxViewModel.Mox && _daxViewModel.DAXOn) && (DaxTxAudioStream?.Transmit ?? false))
            {
                StreamState = StreamStateEnum.Transmitting;
                return;
            }
            if (DaxTxAudioStream?.Transmit ?? false)
            {
                StreamState = (_daxViewModel?.DAXOn ?? false) ? StreamStateEnum.Streaming : StreamStateEnum.Idle;
                return;
            }
            if (DaxTxAudioStream?.Transmit == false)
            {
                StreamState = StreamStateEnum.Busy;
                return;
            }
            if (_daxViewModel?.Connected ?? false)
                StreamState = StreamStateEnum.NoData;
        }
    }
}
