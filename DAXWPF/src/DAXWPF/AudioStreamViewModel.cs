/*
 * Tracks one DAX receive channel. It follows the radio held by the parent view model and finds the
 * slice of the bound GUI client whose DAX channel matches. It requests a receive audio stream from
 * the radio when the output pipe enters run, and drops that stream when the pipe leaves run.
 * Radio, slice and stream events all feed the Slice and AudioStream properties. Each change
 * re-applies the stream sample rate and recomputes StreamState through AdvanceState. A one-second
 * delay after a stream arrives holds the state at StreamStarting before the data rate is judged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DAXWPF.Audio;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using ThinAudioGateway;

namespace DAXWPF
{
    public class AudioStreamViewModel : DaxOutputStreamViewModel
    {
        /// <summary>
        /// Cleared whenever a stream is attached or removed, and set one second after a stream is
        /// added. Until then AdvanceState reports StreamStarting rather than NoData. It is written
        /// from a thread-pool continuation, hence volatile.
        /// </summary>
        volatile bool _streamShouldBeUp;
        private Flex.Smoothlake.FlexLib.Radio _radio;
        private Slice _slice;

        public AudioStreamViewModel(DaxViewModel model, int daxChannel) :
            base(model, daxChannel)
        {
            // Open must come before the subscription below because it creates OutputStream. If
            // creating the wave provider throws, OutputStream stays null and no pipe state events
            // are handled.
            Open();

            // pickup state changes and slice updates from the output audio stream
            if (OutputStream != null)
                OutputStream.StreamStateChanged += OutputStream_StreamStateChanged;

        }

        #region DaxViewModel interface
        /// <summary>
        /// Acts only when Radio changes to a different instance. It unhooks the old radio's events
        /// and drops the stream and slice, then hooks the new radio and adopts any matching stream
        /// and slice already present.
        /// </summary>
        protected override void DAXViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.DAXViewModel_PropertyChanged(sender, e);

            var viewModel = sender as DaxViewModel;
            if (viewModel == null)
                return;

            if (e.PropertyName == "Radio" && viewModel.Radio != _radio)
            {
                if(_radio != null)
                {
                    _radio.DAXRXAudioStreamAdded -= Radio_AudioStreamAdded;
                    _radio.DAXRXAudioStreamRemoved -= Radio_AudioStreamRemoved;
                    _radio.SliceAdded -= Radio_SliceAdded;
                    _radio.SliceRemoved -= Radio_SliceRemoved;
                    _radio.PropertyChanged -= Radio_PropertyChanged;
                }

                // The stream is closed on the old radio before _radio is replaced. Clearing Slice
                // re-runs AdvanceState with no slice.
                RemoveStream();
                Slice = null;

                _radio = viewModel.Radio;
                if(_radio != null)
                {
                    _radio.DAXRXAudioStreamAdded += Radio_AudioStreamAdded;
                    _radio.DAXRXAudioStreamRemoved += Radio_AudioStreamRemoved;
                    _radio.SliceAdded += Radio_SliceAdded;
                    _radio.SliceRemoved += Radio_SliceRemoved;
                    _radio.PropertyChanged += Radio_PropertyChanged;

                    // find existing slice/audio stream if any
                    var boundClientId = _radio.BoundClientID;
                    if (!String.IsNullOrEmpty(boundClientId))
                    {
                        // If there is no bound client ID, or no GUI client carries it, no existing
                        // stream or slice is adopted.
                        var guiClient = _radio.GuiClients.FirstOrDefault(c => c.ClientID == boundClientId);
                        if(guiClient != null)
                        {
                            // The stream must carry this program's own client handle, while slices
                            // below are matched on the GUI client's handle.
                            foreach (var stream in _radio.DAXRXAudioStreamList)
                                if (stream.ClientHandle == _radio.ClientHandle &&
                                    stream.DAXChannel == DAXChannel)
                                {
                                    AudioStream = stream;
                                    break;
                                }
                            foreach(var slice in _radio.SliceList)
                            {
                                if (slice.ClientHandle == guiClient.ClientHandle)
                                {
                                    // watch for changes in dax channel using for this DG 
                                    slice.PropertyChanged += Slice_PropertyChanged;

                                    if (slice.DAXChannel == DAXChannel)
                                    {
                                        Slice = slice;
                                    }
                                }
                            }
                        }
                    }

                    // Channels numbered above the slice count listed for the radio's model are
                    // hidden. For example, with two slices listed, channels 1 and 2 show and
                    // channel 3 is hidden.
                    IsVisible = DAXChannel <= ModelInfo.GetModelInfoForModel(viewModel.Radio?.Model).SliceList.Count;
                }
            }
        }

        /// <summary>
        /// Accepts a new radio stream only if it is not already attached and carries this client's
        /// handle and this DAX channel.
        /// </summary>
        private void Radio_AudioStreamAdded(DAXRXAudioStream audioStream)
        {
            if (audioStream == AudioStream)
                return;

            if (audioStream?.ClientHandle != _radio?.ClientHandle ||
              audioStream?.DAXChannel != DAXChannel)
                return;

            // A stream that arrives while the pipe is missing or not running is closed at once and
            // never attached.
            if (OutputStream == null || OutputStream.State != KsState.Run)
            {
                // we don't want it since we cannot play it to sound card
                audioStream.Close();
                return;
            }

            // The rate comes from the new stream, falling back to the slice rate. It is applied
            // before the stream is attached, and attaching also hooks the stream's DataReady
            // handler.
            ApplyStreamRate(ResolveStreamRate(audioStream));
            AudioStream = audioStream;
            _streamShouldBeUp = false;
            // One second later, if any stream is still attached, the stream is marked as expected
            // to flow and the state is re-evaluated. The continuation runs on the thread pool.
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
            {
                if (AudioStream != null)
                {
                    _streamShouldBeUp = true;
                    AdvanceState();
                }
            }, TaskScheduler.Default);

            AdvanceState();
        }

        /// <summary>
        /// Any stream matching this client handle and channel clears AudioStream; it is detached
        /// here, not closed.
        /// </summary>
        private void Radio_AudioStreamRemoved(DAXRXAudioStream audioStream)
        {
            if (audioStream?.ClientHandle != _radio?.ClientHandle ||
                audioStream?.DAXChannel != DAXChannel)
                return;

            AudioStream = null;
            AdvanceState();
        }

        private void Radio_SliceAdded(Slice slc)
        {
            if (slc == null)
                return;

            // Only slices owned by the GUI client named by BoundClientID are watched.
            if (slc.ClientHandle != _radio?.GuiClients.FirstOrDefault(c => c.ClientID == _radio.BoundClientID)?.ClientHandle)
                return;

            // watch for changes in dax channel using for this DG 
            slc.PropertyChanged += Slice_PropertyChanged;

            if (slc.DAXChannel == DAXChannel)
            {
                Slice = slc;
            }
        }

        private void Radio_SliceRemoved(Slice slc)
        {
            if (slc == null)
                return;

            if (slc.ClientHandle != _radio?.GuiClients.FirstOrDefault(c => c.ClientID == _radio.BoundClientID)?.ClientHandle)
                return;

            // Unhooks the handler added in Radio_SliceAdded and clears Slice only if it is this
            // slice.
            slc.PropertyChanged -= Slice_PropertyChanged;

            if (Slice == slc)
                Slice = null;
        }

        private void Slice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var slice = sender as Flex.Smoothlake.FlexLib.Slice;
            if (slice == null)
                return;

            switch (e.PropertyName)
            {
                case "DAXChannel":
                    // A slice moving onto this channel becomes Slice, and the current slice moving
                    // to another channel clears it.
                    if(slice.DAXChannel == DAXChannel)
                    {
                        Slice = slice;
                    }
                    else if(Slice == slice)
                    {
                        Slice = null;
                    }
                    break;
                case "SampleRate":   // slice sample rate property is new, this will be null before FW version 4.2
                    // The rate is re-resolved only for the slice currently assigned.
                    if (Slice == slice)
                        ApplyStreamRate(ResolveStreamRate(AudioStream));
                    break;
            }
        }

        protected override void AudioStream_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.AudioStream_PropertyChanged(sender, e);

            // stream sample rate is new in FW v4.2, it arrives after the stream is added and may arrive after
            // slice has already changed DAX channels and stream has lost its DAX channel assignment
            // keep the rate cached until pipe is set correctly.
            if(e.PropertyName == "SampleRate")
                ApplyStreamRate(ResolveStreamRate(AudioStream));
        }

        // Resolve the stream rate: if set, use it.  Else use slice sample rate ( zero will be returned if the slice doesn't support sample rate likely FW before 4.2)
        private int ResolveStreamRate(DAXRXAudioStream stream)
        {
            // Example: a stream rate of 0 with a slice rate of 48000 gives 48000. If both are
            // missing the result is 0, which ApplyStreamRate turns into 24000.
            var streamRate = stream?.SampleRate ?? 0;
            if (streamRate > 0)
                return streamRate;
            else
                return Slice?.SampleRate ?? 0;
        }

        private void Radio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var radio = sender as Radio;
            if (radio == null)
                return;

            // On a change of bound client, only that client's slices stay watched, and a new
            // matching slice can be picked.
            if (e.PropertyName == "BoundClientID")
            {
                var client = _radio?.GuiClients.FirstOrDefault(c => c.ClientID == _radio.BoundClientID);

                if (Slice != null && Slice.ClientHandle != client?.ClientHandle)
                    Slice = null;

                // take care of any slices we know about...
                foreach (var slice in radio.SliceList)
                {
                    if (slice.ClientHandle != client?.ClientHandle)
                    {
                        slice.PropertyChanged -= Slice_PropertyChanged;
                        continue;
                    }

                    // take care of finding a new slice
                    slice.PropertyChanged -= Slice_PropertyChanged;
                    slice.PropertyChanged += Slice_PropertyChanged;
                    if (slice.DAXChannel == DAXChannel)
                        Slice = slice;
                }
            }
        }
        #endregion DaxViewModel interface

        /// <summary>
        /// Typed view of the base stream property. Setting it moves the DataReady subscription to
        /// the new stream.
        /// </summary>
        internal DAXRXAudioStream AudioStream
        {
            get { return DaxRxAudioStream as DAXRXAudioStream; }
            set { DaxRxAudioStream = value; }
        }

        #region Stream Management
        /// <summary>
        /// oldState is the state just left and the pipe is the sender. Pause to Run with no stream
        /// requests one, leaving Run drops the stream, and Acquire to Stop drops it too.
        /// </summary>
        void OutputStream_StreamStateChanged(object sender, KsState oldState)
        {
            var outputPipe = sender as global::ThinAudioGateway.Pipe;
            if (outputPipe == null)
                return;

            switch (oldState)
            {
                case KsState.Pause:
                    if(outputPipe.State == KsState.Run && AudioStream == null)
                    {
                        AddStream();
                    }
                    break;

                case KsState.Run:
                    RemoveStream();
                    break;

                case KsState.Acquire:
                    if(outputPipe.State == KsState.Stop)
                    {
                        RemoveStream();
                    }
                    break;
            }
        }

        private void AddStream()
        {
            // Only a request. The stream arrives later through DAXRXAudioStreamAdded and is
            // attached in Radio_AudioStreamAdded.
            _radio?.RequestDAXRXAudioStream(this.DAXChannel);
        }

        public void RemoveStream()
        {
            // Closes and detaches the stream and clears the startup flag, so the state falls back
            // to Ready or an earlier state.
            AudioStream?.Close();
            AudioStream = null;
            _streamShouldBeUp = false;

            AdvanceState();
        }
        #endregion Stream Management

        /// <summary>
        /// Drops the stream first, then unhooks and disposes the pipe, then lets the base class
        /// finish.
        /// </summary>
        public override void Close()
        {
            RemoveStream();

            if (OutputStream != null)
                OutputStream.StreamStateChanged -= OutputStream_StreamStateChanged;
            OutputStream?.Dispose();

            base.Close();
        }

        #region UI properties
        public override string ToolTip
        {
            get
            {
                var extraLines = new List<string>();
                // Names the slice letter when a slice is assigned, or otherwise tells how to
                // select the channel.
                extraLines.Add(Slice != null ? 
                        $"This channel is connected to slice {Slice.Letter}" :
                        $"This channel not selected in a SmartSDR slice -- select channel using DAX button on slice flag"
                );

                return ToolTipDefault(extraLines);
            }
        }

        bool _isVisible;
        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            // Set only when the radio changes; a property change is raised only on an actual
            // change.
            private set
            {
                if (_isVisible == value)
                    return;
                _isVisible = value;
                RaisePropertyChanged("IsVisible");
            }
        }

        protected override uint LineId
        {
            get
            {
                // The output line ID is the DAX channel number itself.
                return (uint)DAXChannel;
            }
        }

        public Slice Slice
        {
            get
            {
                return _slice;
            }
            set
            {
                // Assigning the same slice does nothing. A real change re-applies the rate and
                // requests a stream if the pipe runs with none attached. It then pushes Gain to an
                // existing stream and re-evaluates the state.
                if (_slice == value)
                    return;
                _slice = value;
                RaisePropertyChanged("Slice");

                ApplyStreamRate(ResolveStreamRate(AudioStream));

                // if the output stream is open then add the stream
                if (OutputStream?.State == KsState.Run && AudioStream == null)
                    AddStream();

                // set the gain if stream exists to stage - this will be set when slice recreated
                if (_slice != null && AudioStream != null)
                    AudioStream.RXGain = Gain;

                AdvanceState();
            }
        }
        #endregion UI properties

        protected override string DeviceName
        {
            // Example: channel 3 gives "DAX RX 3".
            get { return $"DAX RX {DAXChannel}"; }
        }

        /// <summary>
        /// The first matching case wins, checked in this order: driver failure, not connected, no
        /// slice, no stream (Ready), within the one-second startup (StreamStarting), under 1000
        /// bytes/s (NoData), otherwise Streaming. For example, a stream attached two seconds ago
        /// that receives 800 bytes/s gives NoData.
        /// </summary>
        public override void AdvanceState()
        {
            if (_daxViewModel.DriverFailure)
            {
                StreamState = StreamStateEnum.DriverError;
            }
            else if (!_daxViewModel.Connected)
            {
                StreamState = StreamStateEnum.NotConnected;
            }
            else if (Slice == null)
            {
                StreamState = StreamStateEnum.NoSlice;
            }
            else if (AudioStream == null)
            {
                StreamState = StreamStateEnum.Ready;
            }
            else if(!_streamShouldBeUp)
            {
                StreamState = StreamStateEnum.StreamStarting;
            }
            else if(_streamShouldBeUp && BytesPerSecFromRadio < 1000)
            {
                StreamState = StreamStateEnum.NoData;
            }
            else
            {
                StreamState = StreamStateEnum.Streaming;
            }
        }
    }
}
