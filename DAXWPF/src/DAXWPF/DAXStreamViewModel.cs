/*
 * Base view model for one DAX audio stream: it derives StreamState from the shared DaxViewModel's
 * Connected and DriverFailure flags and re-derives it whenever those change. The DaxStream setter
 * swaps PropertyChanged subscriptions as radio stream objects come and go, and it pushes the
 * channel gain into RX streams. UpdateMeter turns sample packets into a meter width. Subclasses
 * supply the line id, device name and pipe cancel, and must reach Close so the shared view model
 * drops its handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Flex.Smoothlake.FlexLib;
using NAudio.CoreAudioApi;
using ThinAudioGateway;

namespace DAXWPF
{
    // Base class of every DAX stream: the radio stream, its driver line, state, gain and meter
    public abstract class DaxStreamViewModel : ObservableObject
    {
        protected readonly DaxViewModel _daxViewModel;

        // full meter bar and the range it shows, down from full scale
        public const double MeterMaxWidth = 100;
        const double MeterRangeDb = 60;

        /// <summary>
        /// The handler is attached before AdvanceState, so the starting state matches the current
        /// connection. AdvanceState is virtual and runs here, so an override executes before the
        /// derived constructor body.
        /// </summary>
        public DaxStreamViewModel(DaxViewModel model)
        {
            _daxViewModel = model;
            _daxViewModel.PropertyChanged += DAXViewModel_PropertyChanged;
            AdvanceState();
        }

        /// <summary>
        /// Connected and DriverFailure changes re-derive the state. A ControlKey change only
        /// re-queries ToolTip, which subclass overrides may build from it.
        /// </summary>
        protected virtual void DAXViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DaxViewModel.Connected):
                case nameof(DaxViewModel.DriverFailure):
                    AdvanceState();
                    break;
                case nameof(DaxViewModel.ControlKey):
                    RaisePropertyChanged(nameof(ToolTip));
                    break;
            }
        }

        /// <summary>
        /// Empty hook for subclasses; the DaxStream setter attaches and detaches it on each stream
        /// object.
        /// </summary>
        protected virtual void AudioStream_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Without this the shared DaxViewModel keeps a reference to this stream through its event.
        /// </summary>
        public virtual void Close()
        {
            _daxViewModel.PropertyChanged -= DAXViewModel_PropertyChanged;
        }

        public abstract void CancelPipe();

        /// <summary>
        /// Precedence is driver failure, then disconnection, then streaming. For example,
        /// DriverFailure true while disconnected gives DriverError.
        /// </summary>
        public virtual void AdvanceState()
        {
            if (DriverFailure)
                StreamState = StreamStateEnum.DriverError;
            else if (!_daxViewModel.Connected)
                StreamState = StreamStateEnum.NotConnected;
            else
                StreamState = StreamStateEnum.Streaming;
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        // the radio's stream (IDaxRxStream or IDaxTxStream)
        object _daxStream;
        protected object DaxStream
        {
            get { return _daxStream; }
            // The old stream is detached before the new one is stored, so a replaced stream no
            // longer calls this object. Assigning null only detaches.
            set
            {
                if (_daxStream is INotifyPropertyChanged oldStream)
                    oldStream.PropertyChanged -= AudioStream_PropertyChanged;

                _daxStream = value;

                // a new stream starts at the channel's gain
                if (_daxStream is RXAudioStream rxStream)
                    rxStream.RXGain = Gain;

                if (_daxStream is INotifyPropertyChanged newStream)
                    newStream.PropertyChanged += AudioStream_PropertyChanged;
            }
        }

        /// <summary>
        /// Becomes true once any stream object is assigned, regardless of StreamState.
        /// </summary>
        protected bool Active
        {
            get { return DaxStream != null; }
        }

        /// <summary>
        /// The flag lives on the shared view model, so every stream sees the same value. Setting it
        /// makes each subscribed stream run AdvanceState through its PropertyChanged handler.
        /// </summary>
        public bool DriverFailure
        {
            get { return _daxViewModel.DriverFailure; }
            set { _daxViewModel.DriverFailure = value; }
        }

        protected abstract uint LineId { get; }

        protected abstract string DeviceName { get; }

        // the DAX TX capture device: what Windows programs play into DAX TX arrives there
        protected MMDevice AudioDevice
        {
            get { return MMDeviceHelper.GetDaxTxAudioDevice(); }
        }

        // Hands the driver this stream's line (its number, direction and endpoint name) before its pipe opens
        protected void CreateLineIfNeeded(bool capture)
        {
            Driver.Instance.CreateLine(new VirtualLineDesc
            {
                id = LineId,
                capture = capture,
                type = VirtualLineType.LineConnector,
                KsName = DeviceName,
                EpName = DeviceName
            });
        }

        StreamStateEnum _streamState;
        public StreamStateEnum StreamState
        {
            get { return _streamState; }
            // An equal value raises nothing. ToolTip is raised too because subclass tooltips may
            // include the state.
            protected set
            {
                if (_streamState == value)
                    return;
                _streamState = value;
                RaisePropertyChanged(nameof(StreamState));
                RaisePropertyChanged(nameof(ToolTip));
            }
        }

        /// <summary>
        /// Extra lines are joined with no separator, so each must carry its own newline. TrimEnd
        /// drops the trailing newline left when the list is empty.
        /// </summary>
        protected virtual string ToolTipDefault(List<string> extraLines)
        {
            return (DeviceName + "\n" + string.Concat(extraLines)).TrimEnd();
        }

        public virtual string ToolTip
        {
            get { return ToolTipDefault(new List<string>()); }
        }

        // Gain 0..100: the radio applies it to its RX streams, TX samples are scaled by GainScaler here
        int _gain = 50;
        public int Gain
        {
            get { return _gain; }
            // The value is not clamped here. An RX stream gets it immediately, and a later stream
            // gets it through the DaxStream setter.
            set
            {
                if (_gain == value)
                    return;
                _gain = value;
                if (DaxStream is RXAudioStream rxStream)
                    rxStream.RXGain = value;
                RaisePropertyChanged(nameof(Gain));
            }
        }

        /// <summary>
        /// For example, 50 gives 0.5 and 100 gives 1.0.
        /// </summary>
        protected float GainScaler
        {
            get { return _gain / 100f; }
        }

        double _meterWidth;
        public double MeterWidth
        {
            get { return _meterWidth; }
            set
            {
                if (_meterWidth == value)
                    return;
                _meterWidth = value;
                RaisePropertyChanged(nameof(MeterWidth));
            }
        }

        // how many packets make one meter update
        protected int PacketsPerUpdate { get; set; } = 1;

        /// <summary>
        /// The peak and the packet count carry across calls until PacketsPerUpdate packets have
        /// arrived.
        /// </summary>
        int _meterPackets;
        float _meterPeak;

        // Peak of the samples over PacketsPerUpdate packets, shown in dB over the meter's range
        protected virtual void UpdateMeter(float[] data)
        {
            // An empty array still counts as a packet and leaves the peak unchanged.
            foreach (var sample in data)
                _meterPeak = Math.Max(_meterPeak, Math.Abs(sample));

            if (++_meterPackets < PacketsPerUpdate)
                return;

            // The 1e-6 floor keeps Log10 away from zero, which would give negative infinity.
            var db = 20 * Math.Log10(Math.Max(_meterPeak, 1e-6f));
            // Example: a peak of 0.1 is -20 dB, (-20+60)/60 is about 0.667, giving a width of
            // about 66.7. Silence is -120 dB and clamps to 0, and peaks above 1.0 clamp to 100.
            MeterWidth = Math.Clamp((db + MeterRangeDb) / MeterRangeDb, 0, 1) * MeterMaxWidth;
            _meterPackets = 0;
            _meterPeak = 0;
        }
    }
}
