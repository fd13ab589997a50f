/*
 * Tracks the single radio whose DAX streams this view model serves. It also owns a fixed set of
 * TX, mic, receive-audio and IQ stream view models, all built in the constructor. A radio is
 * attached through ConnectDaxStreamsForRadio. It is released by DisconnectDaxStreamsForRadio when
 * it disconnects, when the API removes it, or when a new radio is chosen in the main view model.
 * While a radio is attached, its Mox and DAXOn changes are re-raised from this object.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThinAudioGateway;

namespace DAXWPF
{
	public partial class DaxViewModel : ObservableObject
	{
		// ----------------------------------------------------------------------------
		// PRIVATE PROPERTIES

		private const int MAX_NUM_AUDIO_STREAMS = 8;
		private const int MAX_NUM_IQ_STREAMS = 4;
		/// <summary>
		/// These flags make Close and SetupApi run their bodies once; any later call returns at
		/// once.
		/// </summary>
		private bool _closing = false;
		private bool _setupApi = false;

		[ObservableProperty] private Flex.Smoothlake.FlexLib.Radio _radio = null;
		[ObservableProperty] private bool _isTxStreamExpanded = false;
		[ObservableProperty] private bool _isMicStreamExpanded = false;
		[ObservableProperty] private bool _isRxStreamsExpanded = false;
		[ObservableProperty] private bool _isIqStreamsExpanded = false;
		[ObservableProperty] private bool _driverFailure = false;
		[ObservableProperty] private bool _connected = false;
		[ObservableProperty] private string _model = string.Empty;
		[ObservableProperty] private string _micAudioText = "Off";
		[ObservableProperty] private bool _controlKey = false;
		private IRelayCommand<object>? _dKeyCommand;

		public MainViewModel MainViewModel { get; }

		// ----------------------------------------------------------------------------
		// Constructor

		public DaxViewModel(MainViewModel mainViewModel)
		{
			MainViewModel = mainViewModel;

			try
			{
				// The driver singleton is read only to force its creation. A throw is recorded in
				// DriverFailure, and construction still goes on, so the stream view models exist
				// either way.
				_ = ThinAudioGateway.Driver.Instance;
			}
			catch (Exception)
			{
				DriverFailure = true;
			}

			MainViewModel.NewRadioChosen += MainViewModel_NewRadioChosen;

			DAXTXAudio = new TXAudioStreamViewModel(this);
			DAXMICAudio = new MICAudioStreamViewModel(this);
			// Stream numbers start at 1, so the eight audio streams get 1 to 8 and the four IQ
			// streams get 1 to 4.
			AudioStreamViewModels = Enumerable.Range(0, MAX_NUM_AUDIO_STREAMS)
				.Select(i => new AudioStreamViewModel(this, i + 1))
				.ToArray();

			IqStreamViewModels = Enumerable.Range(0, MAX_NUM_IQ_STREAMS)
				.Select(i => new IQStreamViewModel(this, i + 1))
				.ToArray();
		}

		// ----------------------------------------------------------------------------
		// Close

		public void Close()
		{
			if (_closing)
				return;
			_closing = true;

			// first tell each stream to cancel reading from the pipe
			DAXTXAudio.CancelPipe();
			DAXMICAudio.CancelPipe();
			foreach (var stream in AudioStreamViewModels)
				stream.CancelPipe();
			foreach (var stream in IqStreamViewModels)
				stream.CancelPipe();

			// then have the streams close their pipes
			DAXTXAudio.Close();
			DAXMICAudio.Close();
			foreach (var stream in AudioStreamViewModels)
				stream.Close();
			foreach (var stream in IqStreamViewModels)
				stream.Close();
		}

		// ----------------------------------------------------------------------------
		// API Setup

		internal void SetupApi()
		{
			if (_setupApi)
				return;
			_setupApi = true;

			// Subscribe for API events
			Flex.Smoothlake.FlexLib.API.RadioRemoved += API_RadioRemoved;

			// ProgramName is set and the RadioRemoved handler attached before Init, so both are in
			// place when the API starts.
			Flex.Smoothlake.FlexLib.API.ProgramName = "DAX";
			Flex.Smoothlake.FlexLib.API.Init();
		}

		// ------------------------------------------------------
		// PUBLIC PROPERTIES

		public MICAudioStreamViewModel DAXMICAudio { get; }
		public TXAudioStreamViewModel DAXTXAudio { get; }
		public AudioStreamViewModel[] AudioStreamViewModels { get; }
		public IQStreamViewModel[] IqStreamViewModels { get; }

		// ----------------------------------------------------------------------------
		// DATA MODEL PROPERTIES

		public string RadioIp => Radio?.IP.ToString() ?? "";
		public string RadioName => Radio?.Nickname ?? "";
		public string Callsign => Radio?.Callsign ?? "";

		// the radio's transmit state, which the DAX TX stream follows
		public bool Mox => Radio?.Mox ?? false;
		public bool DAXOn => Radio?.DAXOn ?? false;

		partial void OnRadioChanged(Flex.Smoothlake.FlexLib.Radio oldValue, Flex.Smoothlake.FlexLib.Radio newValue)
		{
			// Moves the PropertyChanged subscription from the old radio to the new one, so only
			// the held radio's changes reach Radio_PropertyChanged; a null side is skipped.
			if (oldValue != null)
				oldValue.PropertyChanged -= Radio_PropertyChanged;
			if (newValue != null)
				newValue.PropertyChanged += Radio_PropertyChanged;
		}

		private void Radio_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Names are compared as strings. This class's Mox, DAXOn and Connected properties
			// share their names with the radio's, so the radio's notification is matched and
			// forwarded under the same name.
			if (e.PropertyName is nameof(Mox) or nameof(DAXOn))
				OnPropertyChanged(e.PropertyName);
			// a radio that disconnects is let go, so that the next one chosen reaches the streams
			else if (e.PropertyName == nameof(Connected) && !(Radio?.Connected ?? false))
				DisconnectDaxStreamsForRadio(Radio);
		}

		private void API_RadioRemoved(Flex.Smoothlake.FlexLib.Radio radio)
		{
			// Removing a radio other than the held one has no effect, because of the identity
			// check in DisconnectDaxStreamsForRadio.
			DisconnectDaxStreamsForRadio(radio);
		}

		private void MainViewModel_NewRadioChosen(object? sender, EventArgs e)
		{
			DisconnectDaxStreamsForRadio(MainViewModel.RadioViewModel.Radio);
		}

		/// <summary>
		/// Connect DAX streams after connecting to a Radio
		/// </summary>
		/// <param name="radio">The MiroLix this model is connecting</param>
		public void ConnectDaxStreamsForRadio(Flex.Smoothlake.FlexLib.Radio radio)
		{
			// Only one radio is held at a time; while one is attached, further calls are ignored
			// until it is released.
			if (Radio != null)
				return;

			// if the radio doesn't have DAX, don't connect
			if (radio.Version < Flex.Util.FlexVersion.Parse("2.0.0.0"))
				return;

			Radio = radio;
			Connected = Radio.Connected;
			Model = Radio.Model;
		}

		/// <summary>
		/// Disconnect DAX streams after disconnecting from a Radio
		/// </summary>
		/// <param name="radio">The MiroLix this model is disconnecting</param>
		private void DisconnectDaxStreamsForRadio(Flex.Smoothlake.FlexLib.Radio radio)
		{
			// This is a reference check, so it acts only for the radio currently held. Setting
			// Radio to null also unhooks its handler through OnRadioChanged.
			if (Radio != radio)
				return;

			Radio = null;
			Connected = false;
		}

		public IRelayCommand<object?> DKeyCommand
		{
			// Created lazily on first get and cached until the setter replaces it. The parameter
			// is ignored; ControlKey records whether D is held at the moment the command runs.
			get => _dKeyCommand ??= new RelayCommand<object?>((_)
				=>
			{
				ControlKey = Keyboard.IsKeyDown(Key.D);
			});
			set => _dKeyCommand = value;
		}
	}
}
