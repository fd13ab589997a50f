using System;
using System.ComponentModel;
using Flex.Smoothlake.FlexLib;

namespace DAXWPF
{
    // DAX TX: what Windows programs play into the DAX TX device goes to the radio's DAX TX stream
    public class TXAudioStreamViewModel : DaxInputStreamViewModel
    {
        private Radio _radio;

        public TXAudioStreamViewModel(DaxViewModel model)
            : base(model)
        {
            // 128-frame packets at 24 kHz, one meter update per 40 ms
            PacketsPerUpdate = Math.Max(1, (int)Math.Floor(TimeSpan.FromMilliseconds(40) / TimeSpan.FromSeconds(128.0 / 24000)));
        }

        protected override void DAXViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.DAXViewModel_PropertyChanged(sender, e);

            DaxViewModel viewModel = sender as DaxViewModel;
            // Acts only when Radio changes to another object; the old radio's stream events are
            // dropped and its stream cleared.
            if (viewModel == null || e.PropertyName != "Radio" || viewModel.Radio == _radio)
                return;

            if (_radio != null)
            {
                _radio.DAXTXAudioStreamAdded -= Radio_TXAudioStreamAdded;
                _radio.DAXTXAudioStreamRemoved -= Radio_TXAudioStreamRemoved;
            }

            DaxTxAudioStream = null;
            _radio = viewModel.Radio;

            if (_radio != null)
            {
                _radio.DAXTXAudioStreamAdded += Radio_TXAudioStreamAdded;
                _radio.DAXTXAudioStreamRemoved += Radio_TXAudioStreamRemoved;
            }

            AdvanceState();
        }

        // the stream asked for by RequestTX: it carries this station's transmit audio
        void Radio_TXAudioStreamAdded(DAXTXAudioStream txAudioStream)
        {
            // Streams belonging to other clients are ignored.
            if (txAudioStream == null || txAudioStream.ClientHandle != _radio?.ClientHandle)
                return;

            DaxTxAudioStream = txAudioStream;
            Transmit = true;
            AdvanceState();
        }

        void Radio_TXAudioStreamRemoved(DAXTXAudioStream txAudioStream)
        {
            // Only the stream this view model holds is released.
            if (txAudioStream == null || txAudioStream != DaxTxAudioStream)
                return;

            DaxTxAudioStream = null;
            AdvanceState();
        }

        // TX checkbox: get a TX stream from the radio, or take / give back transmit on the one there is
        public void RequestTX()
        {
            // With no radio, nothing is requested.
            if (DaxTxAudioStream == null)
                _radio?.RequestDAXTXAudioStream();
            else
                Transmit = !Transmit;
        }

        public override void Close()
        {
            (DaxTxAudioStream as DAXTXAudioStream)?.Close();
            base.Close();
        }

        protected override uint LineId
        {
            get { return 14; }
        }

        protected override string DeviceName
        {
            get { return "DAX TX"; }
        }
    }
}
