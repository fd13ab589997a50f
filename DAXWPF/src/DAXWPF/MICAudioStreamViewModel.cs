/*
 * Keeps one radio microphone stream paired with a local output pipe, adding and removing it as the
 * pipe and the radio change. The constructor opens the pipe and listens to its state changes. When
 * the pipe returns from Pause to Run with no stream, a stream is requested from the radio. The
 * radio's added event filters by client handle and waits for RadioAck before adopting the stream,
 * which then drives the stream rate. Leaving Run, or going from Acquire to Stop, closes the
 * stream. AdvanceState turns this state into a status value.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System.ComponentModel;
using ThinAudioGateway;

namespace DAXWPF
{
    public class MICAudioStreamViewModel : DaxOutputStreamViewModel
    {
        /// <summary>
        /// The radio whose add and remove events are subscribed. It is compared with
        /// DaxViewModel.Radio to detect a change and supplies the ClientHandle used to filter
        /// streams.
        /// </summary>
        private Radio _radio;

        public MICAudioStreamViewModel(DaxViewModel model)
            : base(model, 0)
        {
            // If OutputStream is still null after Open, no pipe state events are handled, so
            // AddStream is never triggered from here.
            Open();

            if (OutputStream != null)
            {
                OutputStream.StreamStateChanged += new System.EventHandler<KsState>(OutputStream_StreamStateChanged);
            }
        }

        protected override void DAXViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.DAXViewModel_PropertyChanged(sender, e);

            DaxViewModel viewModel = sender as DaxViewModel;
            if (viewModel == null)
            {
                return;
            }

            // Acts only when the radio really changes. The old radio's handlers are detached
            // before its stream is closed, so its events cannot adopt a stream for the new radio.
            if (e.PropertyName == "Radio" && viewModel.Radio != _radio)
            {
                if (_radio != null)
                {
                    _radio.DAXMICAudioStreamAdded -= Radio_MICAudioStreamAdded;
                    _radio.DAXMICAudioStreamRemoved -= Radio_MICAudioStreamRemoved;
                }

                RemoveStream();
                MICAudioStream = null;

                _radio = viewModel.Radio;

                if (_radio != null)
                {
                    _radio.DAXMICAudioStreamAdded += Radio_MICAudioStreamAdded;
                    _radio.DAXMICAudioStreamRemoved += Radio_MICAudioStreamRemoved;
                }

                AdvanceState();
            }
        }


        void Radio_MICAudioStreamAdded(DAXMICAudioStream micAudioStream)
        {
            if (micAudioStream == null)
            {
                return;
            }

            // Other clients' streams on the same radio raise this event too, and only a stream
            // carrying this client's handle is taken.
            if (micAudioStream.ClientHandle != _radio?.ClientHandle)
            {
                return;
            }

            // Since the Pipe could have been deleted by the time this is called
            // Double check it here
            if (OutputStream == null || OutputStream.State != KsState.Run)
            {
                micAudioStream.Close();
                return;
            }

            // An unacknowledged stream is not adopted yet. MICAudioStream_PropertyChanged adopts
            // it once RadioAck turns true.
            if (micAudioStream.RadioAck)
            {
                MICAudioStream = micAudioStream;
            }
            else
            {
                micAudioStream.PropertyChanged += MICAudioStream_PropertyChanged;
            }

            AdvanceState();
        }

        void Radio_MICAudioStreamRemoved(DAXMICAudioStream micAudioStream)
        {
            if (micAudioStream == null)
            {
                return;
            }

            if (micAudioStream.ClientHandle != _radio?.ClientHandle)
            {
                return;
            }

            if (MICAudioStream == micAudioStream)
            {
                MICAudioStream = null;
            }

            AdvanceState();
        }

        void MICAudioStream_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DAXMICAudioStream micAudioStream = sender as DAXMICAudioStream;

            if (micAudioStream == null)
            {
                return;
            }

            if (e.PropertyName == "RadioAck")
            {
                // Unsubscribes on the first RadioAck change whatever its value, so each stream is
                // handled here at most once.
                micAudioStream.PropertyChanged -= MICAudioStream_PropertyChanged;

                if (!micAudioStream.RadioAck)
                {
                    // It disconnected instead, so do nothing
                    return;
                }

                // Since the Pipe could have been deleted by the time this is called
                // Double check it here
                if (OutputStream == null || OutputStream.State != KsState.Run)
                {
                    micAudioStream.Close();
                    return;
                }

                MICAudioStream = micAudioStream;
            }
        }

        void OutputStream_StreamStateChanged(object sender, KsState oldState)
        {
            Pipe pipe = sender as Pipe;

            if (pipe == null)
            {
                return;
            }

            // Switches on the state being left. For example, Run to Pause closes the radio stream,
            // and Pause back to Run requests a new one. Transitions not listed do nothing.
            switch (oldState)
            {
                case KsState.Pause:
                    if (pipe.State == KsState.Run && MICAudioStream == null)
                    {
                        AddStream();
                    }
                    break;

                case KsState.Run:
                    RemoveStream();
                    break;

                case KsState.Acquire:
                    if (pipe.State == KsState.Stop)
                    {
                        RemoveStream();
                    }
                    break;
            }
        }

        public void AddStream()
        {
            // Only sends the request. The stream arrives later through Radio_MICAudioStreamAdded,
            // which checks that the pipe is still running.
            _radio?.RequestDAXMICAudioStream();
        }

        public void RemoveStream()
        {
            MICAudioStream?.Close();
            MICAudioStream = null;
            AdvanceState();
        }

        public override void Close()
        {
            // The radio stream is closed before the pipe handler is detached and the pipe
            // disposed.
            RemoveStream();

            if (OutputStream != null)
            {
                OutputStream.StreamStateChanged -= OutputStream_StreamStateChanged;
            }

            OutputStream?.Dispose();

            base.Close();
        }

        /// <summary>
        /// Stored in the base DaxRxAudioStream. The getter returns null if that holds a stream of
        /// another type.
        /// </summary>
        internal Flex.Smoothlake.FlexLib.DAXMICAudioStream MICAudioStream
        {
            get { return DaxRxAudioStream as Flex.Smoothlake.FlexLib.DAXMICAudioStream; }
            set
            {

                // The rate handler moves from the old stream to the new one, so only the current
                // stream's SampleRate is applied. Clearing the stream applies a rate of 0.
                Flex.Smoothlake.FlexLib.DAXMICAudioStream oldMICAudioStream = MICAudioStream;
                if (oldMICAudioStream != null)
                {
                    oldMICAudioStream.PropertyChanged -= MICStream_RateChanged;
                }

                DaxRxAudioStream = value;
                if (value == null)
                {
                    ApplyStreamRate(0);
                }
                else
                {
                    value.PropertyChanged += MICStream_RateChanged;
                    ApplyStreamRate(value.SampleRate);
                }
            }
        }
        void MICStream_RateChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "SampleRate")
            {
                return;
            }

            DAXMICAudioStream micAudioStream = MICAudioStream;
            // The sender check ignores late rate events from a stream that has already been
            // replaced.
            if (micAudioStream != null && sender == micAudioStream)
            {
                ApplyStreamRate(micAudioStream.SampleRate);
            }
        }

        protected override uint LineId
        {
            get { return 13; }
        }

        protected override string DeviceName
        {
            get { return "DAX Mic"; }
        }

        public override void AdvanceState()
        {
            // Checks run in priority order: driver failure, then connection, then stream presence,
            // then data rate. The first match sets the state.
            if (_daxViewModel.DriverFailure)
            {
                StreamState = StreamStateEnum.DriverError;
                return;
            }

            if (!_daxViewModel.Connected)
            {
                StreamState = StreamStateEnum.NotConnected;
                return;
            }

            if (MICAudioStream == null)
            {
                StreamState = StreamStateEnum.Ready;
                return;
            }

            // The only thing left is data!
            if (BytesPerSecFromRadio < 1000)
            {
                StreamState = StreamStateEnum.NoData;
                return;
            }

            StreamState = StreamStateEnum.Streaming;
        }
    }
}
