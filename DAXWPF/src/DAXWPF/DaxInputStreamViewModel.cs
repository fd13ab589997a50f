/*
 * Captures audio from a local capture device and sends it to the radio's TX stream in fixed-size
 * chunks scaled by a gain, while working out a display state. Assigning DaxTxAudioStream opens the
 * capture and hooks OnInputDataAvailable. Each capture event drains whole chunks, applies
 * GainScaler, sends them and updates the meter. Changes to Transmit, Mox or DAXOn all lead to
 * AdvanceState, which refines the base state once it reports Streaming.
 */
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
        private WasapiCaptureWaveProvider _inputStream = null;
        private const int SAMPLES_TO_SEND = 256;
        /// <summary>
        /// 256 samples × 4 bytes = 1024 bytes per chunk.
        /// </summary>
        private const int BYTES_TO_SEND = SAMPLES_TO_SEND * sizeof(float);
        /// <summary>
        /// Both buffers are reused for every chunk rather than allocated per event.
        /// </summary>
        private byte[] txSamples = new byte[BYTES_TO_SEND];
        private float[] txData = new float[SAMPLES_TO_SEND];
        private bool _transmit = false;

        public DaxInputStreamViewModel(DaxViewModel model) : base(model)
        { }
        ~DaxInputStreamViewModel()
        {
            _inputStream?.Dispose();
        }

        // TX has no driver pipe: stop capturing from the DAX TX device
        public override void CancelPipe()
        {
            _inputStream?.Stop();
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
                // Writes the backing field directly, so the setter's write-back to the stream and
                // its meter reset are skipped.
                _transmit = DaxTxAudioStream.Transmit;
                AdvanceState();
                RaisePropertyChanged(nameof(Transmit));
                return;
            }
        }

        protected override void DAXViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from senders that are not a DaxViewModel are dropped before the base class
            // sees them.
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

        private void OnInputDataAvailable(object sender, WaveInEventArgs e)
        {
            if (Active && _transmit)
            {
                // Only whole chunks are sent; a remainder stays buffered for the next event. For
                // example, 2500 bytes available gives two chunks sent and 452 bytes kept.
                while (_inputStream.Length >= txSamples.Length)
                {
                    _inputStream.Read(txSamples, 0, txSamples.Length);
                    // Copies raw bytes into the float array, reading them as 32-bit floats.
                    Buffer.BlockCopy(txSamples, 0, txData, 0, txSamples.Length);
                    for (int i = 0; i < txData.Length; i++)
                    {
                        txData[i] *= GainScaler;
                    }
                    // If the stream has been cleared, the chunk is not sent, but the meter still
                    // updates.
                    DaxTxAudioStream?.AddTXData(txData, SendReducedBW);
                    UpdateMeter(txData);
                }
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
                // Goes through the setter, which only acts when the value differs from _transmit.
                Transmit = DaxTxAudioStream.Transmit;
                try
                {
                    _inputStream = new WasapiCaptureWaveProvider(AudioDevice, 10);
                    _inputStream.DataAvailable += OnInputDataAvailable;
                    _inputStream.Start();
                }
                catch (Exception)
                {
                    // A capture that fails to open sets DriverFailure; the stream stays assigned.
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
                // Skips redundant stream writes and property-change events.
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
            // The meter reads zero whenever not transmitting.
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
            // Checked in order: Mox, DAXOn and stream Transmit all true gives Transmitting.
            if ((_daxViewModel != null && _daxViewModel.Mox && _daxViewModel.DAXOn) && (DaxTxAudioStream?.Transmit ?? false))
            {
                StreamState = StreamStateEnum.Transmitting;
                return;
            }
            // If only the stream's Transmit is true, the result is Streaming when DAXOn is set and
            // Idle otherwise.
            if (DaxTxAudioStream?.Transmit ?? false)
            {
                StreamState = (_daxViewModel?.DAXOn ?? false) ? StreamStateEnum.Streaming : StreamStateEnum.Idle;
                return;
            }
            // A stream with Transmit false gives Busy.
            if (DaxTxAudioStream?.Transmit == false)
            {
                StreamState = StreamStateEnum.Busy;
                return;
            }
            // With no stream, a connected model gives NoData; otherwise the state stays Streaming.
            if (_daxViewModel?.Connected ?? false)
                StreamState = StreamStateEnum.NoData;
        }
    }
}
