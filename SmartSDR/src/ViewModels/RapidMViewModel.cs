/*
 * Holds the RapidM modem settings edited in the UI and turns them into text commands for the
 * radio. The PSK and MIL-STD-188-110C setters only store values; ConfigurePSK or ConfigureMS110C
 * reads the stored fields into one command and records the chosen modulation. The trace modem
 * choice sends its command as soon as it changes. The messenger command sends the typed text
 * through the selected path and then clears it. Every command goes through Send, which does
 * nothing without a radio.
 */
using System.Windows.Input;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// The radio's RapidM modem: PSK and MIL-STD-188-110C waveform configuration, messenger, trace and zeroize.
    /// </summary>
    public class RapidMViewModel : ObservableObject
    {
        private readonly Radio _radio;
        private string _modulation;
        private string _currentPSKWaveform;
        private string _currentPSKRate;
        private string _currentPSKInterleaver;
        private bool _currentPSKENC;
        private bool _currentPSKISB;
        private string _currentMS110CWaveform;
        private string _currentMS110CBandwidth;
        private string _currentMS110CInterleaver;
        private string _currentMS110CConstraint;
        private int _currentMS110CTLC;
        private int _currentMS110CPreamble;
        /// <summary>
        /// "primary" is only the local starting value; no trace command is sent for it until the
        /// setter receives a different modem.
        /// </summary>
        private string _rap1ModemToUse = "primary";
        private string _messengerMessage;
        private MessengerSelection _messengerSelection;
        private ICommand _sendMessageMessengerCommand;

        public RapidMViewModel(Radio radio)
        {
            _radio = radio;
        }

        /// <summary>The configured modulation: "psk" or "ms110c".</summary>
        public string Modulation
        {
            get => _modulation;
            private set { if (_modulation != value) { _modulation = value; RaisePropertyChanged(nameof(Modulation)); } }
        }

        /// <summary>
        /// These setters store and notify on every assignment, even an unchanged one, and send
        /// nothing; the radio gets the values only when ConfigurePSK or ConfigureMS110C runs.
        /// </summary>
        public string CurrentPSKWaveform { get => _currentPSKWaveform; set { _currentPSKWaveform = value; RaisePropertyChanged(nameof(CurrentPSKWaveform)); } }
        public string CurrentPSKRate { get => _currentPSKRate; set { _currentPSKRate = value; RaisePropertyChanged(nameof(CurrentPSKRate)); } }
        public string CurrentPSKInterleaver { get => _currentPSKInterleaver; set { _currentPSKInterleaver = value; RaisePropertyChanged(nameof(CurrentPSKInterleaver)); } }
        public bool CurrentPSKENC { get => _currentPSKENC; set { _currentPSKENC = value; RaisePropertyChanged(nameof(CurrentPSKENC)); } }
        public bool CurrentPSKISB { get => _currentPSKISB; set { _currentPSKISB = value; RaisePropertyChanged(nameof(CurrentPSKISB)); } }
        public string CurrentMS110CWaveform { get => _currentMS110CWaveform; set { _currentMS110CWaveform = value; RaisePropertyChanged(nameof(CurrentMS110CWaveform)); } }
        public string CurrentMS110CBandwidth { get => _currentMS110CBandwidth; set { _currentMS110CBandwidth = value; RaisePropertyChanged(nameof(CurrentMS110CBandwidth)); } }
        public string CurrentMS110CInterleaver { get => _currentMS110CInterleaver; set { _currentMS110CInterleaver = value; RaisePropertyChanged(nameof(CurrentMS110CInterleaver)); } }
        public string CurrentMS110CConstraint { get => _currentMS110CConstraint; set { _currentMS110CConstraint = value; RaisePropertyChanged(nameof(CurrentMS110CConstraint)); } }
        public int CurrentMS110CTLC { get => _currentMS110CTLC; set { _currentMS110CTLC = value; RaisePropertyChanged(nameof(CurrentMS110CTLC)); } }
        public int CurrentMS110CPreamble { get => _currentMS110CPreamble; set { _currentMS110CPreamble = value; RaisePropertyChanged(nameof(CurrentMS110CPreamble)); } }

        public void ConfigurePSK()
        {
            // Modulation is recorded before sending, and its setter notifies only on a real
            // change, so repeating the same configure call sends the command again without a new
            // notification. The booleans go out as 1 or 0: ENC on and ISB off give "enc=1 isb=0".
            Modulation = "psk";
            Send($"rapidm psk waveform={_currentPSKWaveform} rate={_currentPSKRate} interleaver={_currentPSKInterleaver} " +
                 $"enc={(_currentPSKENC ? 1 : 0)} isb={(_currentPSKISB ? 1 : 0)}");
        }

        public void ConfigureMS110C()
        {
            Modulation = "ms110c";
            // All six MS110C values go out in one command, the integers in decimal; an unset
            // string appears as an empty value after its "=".
            Send($"rapidm ms110c waveform={_currentMS110CWaveform} bw={_currentMS110CBandwidth} interleaver={_currentMS110CInterleaver} " +
                 $"constraint={_currentMS110CConstraint} tlc={_currentMS110CTLC} preamble={_currentMS110CPreamble}");
        }

        /// <summary>Erases the modem's keys and configuration.</summary>
        public void Zeroize() => Send("rapidm zeroize");

        /// <summary>The modem whose trace is shown: "primary" or "secondary".</summary>
        public string Rap1ModemToUse
        {
            get => _rap1ModemToUse;
            set
            {
                // An unchanged modem returns early, so no duplicate trace command is sent and no
                // notification is raised.
                if (_rap1ModemToUse == value) return;
                _rap1ModemToUse = value;
                // The command is sent before listeners are notified.
                Send($"rapidm trace modem={_rap1ModemToUse}");
                RaisePropertyChanged(nameof(Rap1ModemToUse));
            }
        }

        public string MessengerMessage
        {
            get => _messengerMessage;
            set { if (_messengerMessage != value) { _messengerMessage = value; RaisePropertyChanged(nameof(MessengerMessage)); } }
        }

        public MessengerSelection MessengerSelection
        {
            get => _messengerSelection;
            set { if (_messengerSelection != value) { _messengerSelection = value; RaisePropertyChanged(nameof(MessengerSelection)); } }
        }

        /// <summary>
        /// Created on first access and reused afterwards; the command parameter is ignored.
        /// </summary>
        public ICommand SendMessageMessengerCommand => _sendMessageMessengerCommand ??= new RelayCommand<object>(param => SendMessengerMessage());

        private void SendMessengerMessage()
        {
            // When there is no text or no path is selected, nothing is sent and the text is kept.
            if (string.IsNullOrEmpty(_messengerMessage) || _messengerSelection == MessengerSelection.None) return;
            // The text goes inside a double-quoted msg value on one command line, so double quotes
            // become apostrophes and line breaks become spaces. CRLF is replaced before the lone
            // characters so that it yields one space, not two: say "hi" CRLF bye becomes say 'hi'
            // bye.
            string msg = _messengerMessage.Replace('"', '\'').Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            // The path is the selection's enum name in lower case.
            Send($"rapidm messenger send via={_messengerSelection.ToString().ToLower()} msg=\"{msg}\"");
            // Clearing goes through the property so that bindings see the empty text.
            MessengerMessage = string.Empty;
        }

        /// <summary>
        /// With no radio the command is dropped silently.
        /// </summary>
        private void Send(string command) => _radio?.SendCommandAsync(command);
    }
}
