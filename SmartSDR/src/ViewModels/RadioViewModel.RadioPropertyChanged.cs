/*
 * Mirrors state changes reported by a FlexLib Radio into the RadioViewModel so that WPF bindings
 * see them. Radio_PropertyChanged gets a property name and copies the matching Radio value into
 * the view model in one of several ways. Some cases go through the view model's public property,
 * some write a backing field and raise the notification by hand, some only raise a notification,
 * and others pass the value to an update method that derives further state. A few cases share
 * state across events: the front speaker mute value is held back until the radio reports
 * persistence loaded. The ping handler also keeps a running maximum, and the waveform list handler
 * ends pending install and uninstall operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;

using Flex.UiWpfFramework.Interfaces;
using Flex.UiWpfFramework.Mvvm;
using Flex.UiWpfFramework.Controls.Panadapter;
using Flex.UiWpfFramework.Controls.Xvtr;
using Flex.Smoothlake.FlexLib;
using Flex.Util;
using FlexCW;
using Util.SimpleXml;

namespace SmartSDR.ViewModels
{
    public partial class RadioViewModel : ObservableObject, IRadioViewModelMinimum
    {
        #region Radio Property Changed
        /// <summary>
        /// Handles the radio's PropertyChanged event. Each case reads the current value back from
        /// the radio instead of taking it from the event args, since the args carry only the name.
        /// Names with no case fall through the switch and are ignored, so a new Radio property
        /// needs its own case before the view model reflects it.
        /// </summary>
        private void Radio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The radio is copied into a local before the null check. The deferred dispatcher
            // lambdas in the profile list cases capture this local, so they read from the radio
            // that was current when the event arrived even if _radio is later replaced or cleared.
            Radio radio = _radio;
            if (radio == null)
                return;

            // Property names are matched as exact, case-sensitive strings. A Radio property
            // renamed without updating its case here would be silently ignored.
            switch (e.PropertyName)
            {
                // Most cases follow this pattern: assign the backing field, then raise the
                // notification by hand. This refreshes bindings without running the view model's
                // public setter for that property.
                case "ACCOn":
                    _accOn = _radio.ACCOn;
                    RaisePropertyChanged("ACCOn");
                    break;
                case "ActiveAmplifier":
                    // The amplifier object itself is handed on, and the view model that wraps it
                    // is chosen or rebuilt inside UpdateActiveAmplifierViewModel. The tuner case
                    // below works the same way.
                    UpdateActiveAmplifierViewModel(_radio.ActiveAmplifier);
                    break;
                case "ActiveTuner":
                    UpdateActiveTunerViewModel(_radio.ActiveTuner);
                    break;
                case "AMCarrierLevel":
                    _amCarrierLevel = _radio.AMCarrierLevel;
                    RaisePropertyChanged("AMCarrierLevel");
                    break;
                case "APFGain":
                    _apfGain = _radio.APFGain;
                    RaisePropertyChanged("APFGain");
                    break;
                case "APFMode":
                    _apfMode = _radio.APFMode;
                    RaisePropertyChanged("APFMode");
                    break;
                case "APFQFactor":
                    _apfQFactor = _radio.APFQFactor;
                    RaisePropertyChanged("APFQFactor");
                    break;
                case "ATUPresent":
                    _atuPresent = _radio.ATUPresent;
                    // The TX tooltips are recomputed before bindings are told of the change.
                    // ATUPresent, ATUEnabled, ShouldUseExternalTuner and TXAllowed all call
                    // UpdateTXTooltips, so a change to any of them refreshes the tooltip text.
                    UpdateTXTooltips();
                    RaisePropertyChanged("ATUPresent");
                    break;
                case "CWDecodeAvailable":
                    // Nothing is stored for CWDecodeAvailable. The three AutoDX properties are
                    // re-announced so that bindings re-read them and pick up whatever value their
                    // getters produce at that time.
                    RaisePropertyChanged("AutoDXAvailableReported");
                    RaisePropertyChanged("AutoDXAvailable");
                    RaisePropertyChanged("AutoDXVisibility");
                    break;
                case "ATUEnabled":
                    _atuEnabled = _radio.ATUEnabled;
                    UpdateTXTooltips();
                    RaisePropertyChanged("ATUEnabled");
                    break;
                case "ATUMemoriesEnabled":
                    _atuMemoriesEnabled = _radio.ATUMemoriesEnabled;
                    RaisePropertyChanged("ATUMemoriesEnabled");
                    break;
                case "ATUUsingMemory":
                    _atuUsingMemory = _radio.ATUUsingMemory;
                    RaisePropertyChanged("ATUUsingMemory");
                    break;
                case "ATUTuneStatus":
                    // Assigned through the public property, so any notification comes from its
                    // setter rather than from this handler.
                    ATUTuneStatus = _radio.ATUTuneStatus;
                    break;
                    
                case "ShouldUseExternalTuner":
                    RaisePropertyChanged("ShouldUseExternalTuner");
                    // ATUEnabled is re-announced here without touching _atuEnabled, so bindings
                    // re-read it after the external tuner choice changes.
                    RaisePropertyChanged("ATUEnabled");
                    UpdateTXTooltips();
                    break;
                case "AvgRXCommandkbps":
                    // The bandwidth statistics below are all assigned through public properties.
                    // Only AvgRXCommandkbps also raises a notification explicitly in this handler.
                    AvgRXCommandkbps = _radio.AvgRXCommandkbps;
                    RaisePropertyChanged("AvgRXCommandkbps");
                    break;
                case "AvgTXCommandkbps":
                    AvgTXCommandkbps = _radio.AvgTXCommandkbps;
                    break;
                case "AvgMeterkbps":
                    AvgMeterkbps = _radio.AvgMeterkbps;
                    break;
                case "AvgRXOpuskbps":
                    AvgRXOpuskbps = _radio.AvgRXOpuskbps;
                    break;
                case "AvgTXOpuskbps":
                    AvgTXOpuskbps = _radio.AvgTXOpuskbps;
                    break;
                case "AvgTXNetCWkbps":
                    AvgTXNetCWkbps = _radio.AvgTXNetCWkbps;
                    break;
                case "AvgWaterfallkbps":
                    AvgWaterfallkbps = _radio.AvgWaterfallkbps;
                    break;
                case "AvgDAXkbps":
                    AvgDAXkbps = _radio.AvgDAXkbps;
                    break;
                case "AvgFFTkbps":
                    AvgFFTkbps = _radio.AvgFFTkbps;
                    break;
                case "AvgRXTotalkbps":
                    AvgRXTotalkbps = _radio.AvgRXTotalkbps;
                    break;
                case "AvgTXTotalkbps":
                    AvgTXTotalkbps = _radio.AvgTXTotalkbps;
                    break;
                case "CalFreq":
                    // CalFreq is set through its property and then announced explicitly as well.
                    CalFreq = _radio.CalFreq;
                    RaisePropertyChanged("CalFreq");
                    break;
                case "Callsign":
                    Callsign = _radio.Callsign;
                    break;
                
                case "CompanderLevel":
                    _companderLevel = _radio.CompanderLevel;
                    RaisePropertyChanged("CompanderLevel");
                    break;
                case "CompanderOn":
                    _companderOn = _radio.CompanderOn;
                    RaisePropertyChanged("CompanderOn");
                    break;
                case "Connected":
                    _connected = _radio.Connected;
                    // Meter network statistics are reset on every change of Connected, on connect
                    // and on disconnect alike, before bindings are notified.
                    ResetMeterNetworkStatistics();
                    RaisePropertyChanged("Connected");
                    break;
                case "ConnectedState":
                    // The notification is raised before UpdateConnectInfo runs, so the connect
                    // information is rebuilt after listeners have seen the new state.
                    _connectedState = _radio.ConnectedState;
                    RaisePropertyChanged("ConnectedState");
                    UpdateConnectInfo();
                    break;
                case "CWBreakIn":
                    _cwBreakIn = _radio.CWBreakIn;
                    RaisePropertyChanged("CWBreakIn");
                    break;
                case "CWDelay":
                    _cwDelay = _radio.CWDelay;
                    RaisePropertyChanged("CWDelay");
                    break;
                case "CWIambic":
                    _cwIambic = _radio.CWIambic;
                    RaisePropertyChanged("CWIambic");
                    break;
                case "CWIambicModeA":
                    // Iambic mode A and mode B are separate radio properties, each copied through
                    // its own view model property.
                    CWIambicModeA = _radio.CWIambicModeA;
                    break;
                case "CWIambicModeB":
                    CWIambicModeB = _radio.CWIambicModeB;
                    break;
                case "CWL_Enabled":
                    // CWL and CWU are kept as complements: _cwu is always set to the inverse of
                    // the radio's CWL flag, and both names are raised so that both bindings
                    // refresh.
                    _cwl = _radio.CWL_Enabled;
                    _cwu = !_cwl;
                    RaisePropertyChanged("CWL");
                    RaisePropertyChanged("CWU");
                    break;
                case "CWPitch":
                    // The new pitch is announced to bindings first and then pushed into the
                    // sidetone synthesizer.
                    _cwPitch = _radio.CWPitch;
                    RaisePropertyChanged("CWPitch");
                    //Keeps the CW sidetone pitch in sync
                    FlexCW.CWSynth.Pitch = _cwPitch;
                    break;
                case "CWSidetone":
                    _cwSidetone = _radio.CWSidetone;
                    RaisePropertyChanged("CWSidetone");
                    break;
                case "CWSpeed":
                    _cwSpeed = _radio.CWSpeed;
                    RaisePropertyChanged("CWSpeed");
                    break;
                case "CWSwapPaddles":
                    _cwSwapPaddles = _radio.CWSwapPaddles;
                    RaisePropertyChanged("CWSwapPaddles");
                    break;
                case "DatabaseExportException":
                    // The export exception is stored as the radio reports it, and the completion
                    // flags for export and import are copied separately through their properties.
                    _databaseExportException = _radio.DatabaseExportException;
                    RaisePropertyChanged("DatabaseExportException");
                    break;
                case "DatabaseExportComplete":
                    DatabaseExportComplete = _radio.DatabaseExportComplete;
                    break;
                case "DatabaseImportComplete":
                    DatabaseImportComplete = _radio.DatabaseImportComplete;
                    break;
                case "DAXOn":
                    _daxOn = _radio.DAXOn;
                    RaisePropertyChanged("DAXOn");
                    break;
                case "DiscoveryProtocolVersion":
                    // The radio's discovery protocol version is handed to
                    // UpdateDiscoveryHasWanConnected, which derives the WAN-connected state from
                    // it. The version itself is not stored here.
                    UpdateDiscoveryHasWanConnected(_radio.DiscoveryProtocolVersion);
                    break;
                case "DelayTX":
                    _delayTX = _radio.DelayTX;
                    RaisePropertyChanged("DelayTX");
                    break;
                case "EinterlockAmplifierHandlesCsv":
                    // The interlock amplifier handles arrive as one comma-separated string and are
                    // copied unchanged.
                    EinterlockAmplifierHandlesCsv = _radio.EinterlockAmplifierHandlesCsv;
                    break;
                case "EnforcePrivateIPConnections":
                    _enforcePrivateIPConnections = _radio.EnforcePrivateIPConnections;
                    RaisePropertyChanged("EnforcePrivateIPConnections");
                    break;
                case "ExternalPortLink":
                    ExternalPortLink = _radio.ExternalPortLink;
                    break;
                case "ExternalPaAllowed":
                    ExternalPaAllowed = _radio.ExternalPaAllowed;
                    break;
                case "FilterSharpnessVoice":
                    _filterSharpnessVoice = _radio.FilterSharpnessVoice;
                    RaisePropertyChanged("FilterSharpnessVoice");
                    break;
                case "FilterSharpnessVoiceAuto":
                    _filterSharpnessVoiceAuto = _radio.FilterSharpnessVoiceAuto;
                    RaisePropertyChanged("FilterSharpnessVoiceAuto");
                    break;
                case "FilterSharpnessCW":
                    _filterSharpnessCW = _radio.FilterSharpnessCW;
                    RaisePropertyChanged("FilterSharpnessCW");
                    break;
                case "FilterSharpnessCWAuto":
                    _filterSharpnessCWAuto = _radio.FilterSharpnessCWAuto;
                    RaisePropertyChanged("FilterSharpnessCWAuto");
                    break;
                case "FilterSharpnessDigital":
                    _filterSharpnessDigital = _radio.FilterSharpnessDigital;
                    RaisePropertyChanged("FilterSharpnessDigital");
                    break;
                case "FilterSharpnessDigitalAuto":
                    _filterSharpnessDigitalAuto = _radio.FilterSharpnessDigitalAuto;
                    RaisePropertyChanged("FilterSharpnessDigitalAuto");
                    break;
                case "FreqErrorPPB":
                    FreqErrorPPB = _radio.FreqErrorPPB;
                    RaisePropertyChanged("FreqErrorPPB");
                    break;
                case "FullDuplexEnabled":
                    _fullDuplexEnabled = _radio.FullDuplexEnabled;
                    RaisePropertyChanged("FullDuplexEnabled");
                    break;
                case "GPSAltitude":
                    // The GPS values are each copied through their public properties. Only
                    // GPSStatus also feeds UpdateGPSOscillatorIsReady, which the GNSS presence
                    // case below calls as well.
                    GPSAltitude = _radio.GPSAltitude;
                    break;
                case "GPSFreqError":
                    GPSFreqError = _radio.GPSFreqError;
                    break;
                case "GPSGrid":
                    GPSGrid = _radio.GPSGrid;
                    break;
                case "GPSInstalled":
                    GPSInstalled = _radio.GPSInstalled;
                    break;
                case "GPSLatitude":
                    GPSLatitude = _radio.GPSLatitude;
                    break;
                case "GPSLongitude":
                    GPSLongitude = _radio.GPSLongitude;
                    break;
                case "GPSSatellitesTracked":
                    GPSSatellitesTracked = _radio.GPSSatellitesTracked;
                    break;
                case "GPSSatellitesVisible":
                    GPSSatellitesVisible = _radio.GPSSatellitesVisible;
                    break;
                case "GPSSpeed":
                    GPSSpeed = _radio.GPSSpeed;
                    break;
                case "GPSStatus":
                    GPSStatus = _radio.GPSStatus;
                    UpdateGPSOscillatorIsReady();
                    break;
                case "GPSUtcTime":
                    GPSUtcTime = _radio.GPSUtcTime;
                    break;
                case "GUIClientID":
                    GUIClientID = _radio.GUIClientID;
                    break;
                case "HeadphoneGain":
                    _headphoneGain = _radio.HeadphoneGain;
                    RaisePropertyChanged("HeadphoneGain");
                    break;
                case "HeadphoneMute":
                    _headphoneMute = _radio.HeadphoneMute;
                    RaisePropertyChanged("HeadphoneMute");
                    break;
                case "FrontSpeakerMute":
                    // Before the radio reports persistence loaded, the client's own
                    // _frontSpeakerMute wins: a different value from the radio is overwritten by
                    // writing the local value back. After that, the radio's value is adopted into
                    // the view model. The inequality check means a value the radio echoes back
                    // unchanged causes no further write.
                    if (_persistenceLoaded)
                        FrontSpeakerMute = _radio.FrontSpeakerMute;
                    else if (_radio.FrontSpeakerMute != _frontSpeakerMute)
                        _radio.FrontSpeakerMute = _frontSpeakerMute;
                    break;
                case "HasUnknownRadioLicense":
                    _hasUnknownRadioLicense = _radio.HasUnknownRadioLicense;
                    RaisePropertyChanged("HasUnknownRadioLicense");
                    UpdateConnectInfo();
                    break;
                case "HWAlcEnabled":
                    _hwalcEnabled = _radio.HWAlcEnabled;
                    // The TX view's meter visual state depends on hardware ALC, so it is updated
                    // before the notification goes out.
                    UpdateTXViewVisualStateMeter();
                    RaisePropertyChanged("HWAlcEnabled");
                    break;

                case "InterlockReason":
                    InterlockReason = _radio.InterlockReason;
                    break;
                case "InterlockState":
                    InterlockState = _radio.InterlockState;
                    break;

                case "InterlockTimeout":
                    // The radio's timeout is divided by 60000 before it is stored. For example, a
                    // radio value of 120000 is stored as 2.
                    _interlockTimeout = _radio.InterlockTimeout / 60000;
                    RaisePropertyChanged("InterlockTimeout");
                    break;

                case "IsSystemModel":
                    _isSystemModel = _radio.IsSystemModel;
                    RaisePropertyChanged("IsSystemModel");
                    break;
                case "GuiClientHosts":
                    // The GUI client host and station lists are stored as the radio's CSV strings
                    // and re-exposed as InUseHostsCsv and InUseStationsCsv. Both also rebuild the
                    // connect information.
                    _inUseHostsCsv = _radio.GuiClientHosts;
                    RaisePropertyChanged("InUseHostsCsv");
                    UpdateConnectInfo();
                    break;
                case "GuiClientStations":
                    _inUseStationsCsv = _radio.GuiClientStations;
                    RaisePropertyChanged("InUseStationsCsv");
                    UpdateConnectInfo();
                    break;
                case "GuiClientIPs":
                    InUseIPsCsv = _radio.GuiClientIPs;
                    break;
                case "IsAlphaLicensed":
                    IsAlphaLicensed = _radio.IsAlphaLicensed;
                    RaisePropertyChanged("IsAlphaLicensed");
                    break;
                case "IP":
                    IP = _radio.IP;
                    break;
                case "IsExternalOscillatorPresent":
                    // External reference presence is passed to SetIsReadyForOscillator with its
                    // oscillator value, which records whether that choice is ready. The TCXO case
                    // below does the same for its oscillator.
                    SetIsReadyForOscillator(Oscillator.ExternalReference, _radio.IsExternalOscillatorPresent);
                    break;
                case "IsGpsdoPresent":
                // Both names share one handler, and each reads IsGnssPresent whichever name fired.
                // Presence changes both whether the GPS oscillator is ready and its friendly name.
                case "IsGnssPresent":
                    IsGnssPresent = _radio.IsGnssPresent;
                    UpdateGPSOscillatorIsReady();
                    UpdateGPSOscillatorFriendlyName();
                    break;
                case "IsInternetConnected":
                    IsInternetConnected = _radio.IsInternetConnected;
                    break;
                case "IsOscillatorLocked":
                    IsOscillatorLocked = _radio.IsOscillatorLocked;
                    break;
                case "IsTcxoPresent":
                    SetIsReadyForOscillator(Oscillator.TempCompControlledXtal, _radio.IsTcxoPresent);
                    break;
                case "IsPortForwardOn":
                    IsPortForwardOn = _radio.IsPortForwardOn;
                    break;
                case "IsWfpPowered":
                    // The WFP properties are only re-announced, so bindings re-read them from
                    // their getters.
                    RaisePropertyChanged("IsWfpPowered");
                    break;
                case "IsWfpReady":
                    RaisePropertyChanged("IsWfpReady");
                    break;
                case "WfpIPAddress":
                    RaisePropertyChanged("WfpIPAddress");
                    break;
                case "LineoutGain":
                    _lineoutGain = _radio.LineoutGain;
                    RaisePropertyChanged("LineoutGain");
                    break;
                case "LineoutMute":
                    _lineoutMute = _radio.LineoutMute;
                    RaisePropertyChanged("LineoutMute");
                    break;
                case "LogModules":
                    _logModules = _radio.LogModules;
                    RaisePropertyChanged("LogModules");
                    break;
                case "LowLatencyDigitalModes":
                    _lowLatencyDigitalModes = _radio.LowLatencyDigitalModes;
                    RaisePropertyChanged("LowLatencyDigitalModes");
                    break;
                case "LicensedClients":
                    // Licensed client counts are not stored here; they only trigger a rebuild of
                    // the connect information.
                    UpdateConnectInfo();
                    break;
                case "MaxLicensedVersion":
                    _maxLicensedVersion = _radio.MaxLicensedVersion;
                    RaisePropertyChanged("MaxLicensedVersion");
                    // The MultiFlex licensing check runs after the new maximum licensed version
                    // has been stored. The Version case also runs it after updating the version,
                    // because it depends on both values.
                    UpdateIsLicensedForMultiFlex();
                    break;
                case "MeterPacketTotalCount":
                    // The meter packet counters are stored silently, without raising any change
                    // notification.
                    _meterPacketTotalCount = _radio.MeterPacketTotalCount;
                    break;
                case "MeterPacketErrorCount":
                    _meterPacketErrorCount = _radio.MeterPacketErrorCount;
                    break;
                case "MetInRX":
                    MetInRX = _radio.MetInRX;
                    break;
                case "MicBias":
                    _micBias = _radio.MicBias;
                    RaisePropertyChanged("MicBias");
                    break;
                case "MicBoost":
                    _micBoost = _radio.MicBoost;
                    RaisePropertyChanged("MicBoost");
                    break;
                case "MicInput":
                    _micInput = _radio.MicInput;
                    // A mic input the radio reports that is missing from the current input list is
                    // replaced with PC_INPUT_STRING. The check uses whatever list the MicInputList
                    // case last stored, so it depends on the order in which the two properties
                    // arrive.
                    if (!_micInputList.SafeContains(_micInput))
                        _micInput = PC_INPUT_STRING;
                    RaisePropertyChanged("MicInput");
                    UpdateMicInputTooltip();
                    UpdateRadioMicOverride();
                    break;
                case "MicInputList":
                    // The radio's list is copied into a new collection that replaces the old one
                    // as a whole, so bindings only see it through the notification raised at the
                    // end. The remote TX list and the mic override are updated from the new list
                    // before that.
                    _micInputList = new SafeObservableCollection<string>(_radio.MicInputList);
                    UpdateMicInputListForRemoteTx();
                    UpdateRadioMicOverride();
                    RaisePropertyChanged("MicInputList");
                    break;
                case "MicLevel":
                    _micLevel = _radio.MicLevel;
                    RaisePropertyChanged("MicLevel");
                    break;
                case "Model":
                    Model = _radio.Model;
                    RaisePropertyChanged("Model");
                    break;
                case "Mox":
                    _mox = _radio.Mox;
                    // The mic override is recomputed on every MOX change. The compression and mic
                    // meter update flags are then re-announced, because their values follow MOX.
                    UpdateRadioMicOverride();
                    RaisePropertyChanged("Mox");
                    RaisePropertyChanged("CompMeterAllowUpdates");
                    RaisePropertyChanged("MicMeterAllowUpdates");
                    break;
                case "IsMuteLocalAudioWhenRemoteOn":
                    _isMuteLocalAudioWhenRemoteOn = _radio.IsMuteLocalAudioWhenRemoteOn;
                    RaisePropertyChanged("IsMuteLocalAudioWhenRemoteOn");
                    break;
                // The ping value is turned into display text, and the branches are checked in
                // order. For example, 0 gives "< 1", 12000 gives ">9999", -1 gives "--" and 25
                // gives "25".
                case "NetworkPing":
                    _networkPing = _radio.NetworkPing;

                    if (_networkPing == 0)
                    {
                        _networkPingString = "< 1";
                    }
                    else if (_networkPing > 9999)
                    {
                        _networkPingString = ">9999";
                    }
                    else if (_networkPing == -1)
                    {
                        _networkPingString = "--";
                    }
                    else
                    {
                        _networkPingString = _networkPing.ToString();
                    }

                    // The maximum is a high-water mark that this handler only ever raises. For
                    // example, pings of 5, 40 and 12 leave it at 40.
                    if (_networkPing > _networkPingMax)
                    {
                        _networkPingMax = _networkPing;
                    }

                    // The maximum's text has the same "< 1" and ">9999" limits as the current ping
                    // but no "--" branch.
                    if (_networkPingMax == 0)
                    {
                        _networkPingMaxString = "< 1";
                    }
                    else if (_networkPingMax > 9999)
                    {
                        _networkPingMaxString = ">9999";
                    }
                    else
                    {
                        _networkPingMaxString = _networkPingMax.ToString();
                    }

                    // For a ping of 25 this yields "Latency (RTT):  25 ms", with two spaces after
                    // the colon. LatencyString is set through its property, while the two string
                    // fields above need explicit notifications.
                    LatencyString = "Latency (RTT):  " + _networkPingString + " ms";

                    RaisePropertyChanged("NetworkPingString");
                    RaisePropertyChanged("NetworkPingMaxString");
                    break;
                case "Nickname":
                    Nickname = _radio.Nickname;
                    break;
                case "OscillatorState":
                    // The radio's oscillator state is converted to a friendly name before it is
                    // stored.
                    OscillatorState = GetFriendlyNameFromRadioOscillatorState(_radio.OscillatorState);
                    break;
                case "PanadaptersRemaining":
                    PanadaptersRemaining = _radio.PanadaptersRemaining;
                    break;
                case "PersistenceLoaded":
                    // Only a true value has an effect. The client's saved front speaker mute is
                    // pushed to the radio once, and the flag is then set so that the
                    // FrontSpeakerMute case starts adopting the radio's value. Nothing in this
                    // handler clears the flag again.
                    if (_radio.PersistenceLoaded)
                    {
                        _radio.FrontSpeakerMute = _frontSpeakerMute;
                        _persistenceLoaded = true;
                    }
                    break;
                case "ProfileAutoSave":
                    _profileAutoSave = _radio.ProfileAutoSave;
                    RaisePropertyChanged("ProfileAutoSave");
                    break;
                case "UnsavedProfileChangesTX":
                    _unsavedProfileChangesTX = _radio.UnsavedProfileChangesTX;
                    RaisePropertyChanged("UnsavedProfileChangesTX");
                    break;
                case "UnsavedProfileChangesMIC":
                    _unsavedProfileChangesMIC = _radio.UnsavedProfileChangesMIC;
                    RaisePropertyChanged("UnsavedProfileChangesMIC");
                    break;
                case "UnsavedProfileChangesCW":
                    _unsavedProfileChangesCW = _radio.UnsavedProfileChangesCW;
                    RaisePropertyChanged("UnsavedProfileChangesCW");
                    break;
                case "ProfileDisplayList":
                    _profileDisplayList = _radio.ProfileDisplayList;
                    RaisePropertyChanged("ProfileDisplayList");
                    break;
                case "ProfileDisplaySelection":
                    _profileDisplaySelection = _radio.ProfileDisplaySelection;
                    RaisePropertyChanged("ProfileDisplaySelection");
                    break;
                case "ProfileGlobalList":
                    // The global profile list is copied and replaced, then mirrored into the
                    // export list and the main profiles menu before bindings are told.
                    _profileGlobalList = new SafeObservableCollection<string>(_radio.ProfileGlobalList);
                    _syncExportGlobalList();
                    updateMainProfilesMenuList();
                    RaisePropertyChanged("ProfileGlobalList");
                    break;
                case "ProfileGlobalSelection":
                    _profileGlobalSelection = _radio.ProfileGlobalSelection;
                    RaisePropertyChanged("ProfileGlobalSelection");
                    break;
                case "ProfileMICList":
                    _profileMICList = new SafeObservableCollection<string>(_radio.ProfileMICList);
                    _syncExportMICProfileList();
                    _generateProfileMICManagerList();
                    RaisePropertyChanged("ProfileMICList");
                    // The selection is read and announced in a queued dispatcher callback, so its
                    // notification follows the list change and any dispatcher work already queued.
                    // It reads the radio's selection as it stands when the callback runs. The CW
                    // and TX profile lists below do the same, while the global list has no such
                    // step.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _profileMICSelection = radio.ProfileMICSelection;
                            RaisePropertyChanged("ProfileMICSelection");
                        }));
                    break;
                case "ProfileMICSelection":
                    _profileMICSelection = _radio.ProfileMICSelection;
                    RaisePropertyChanged("ProfileMICSelection");
                    break;
                case "ProfileCWList":
                    _profileCWList = new SafeObservableCollection<string>(_radio.ProfileCWList);
                    _syncExportCWProfileList();
                    _generateProfileCWManagerList();
                    RaisePropertyChanged("ProfileCWList");
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _profileCWSelection = radio.ProfileCWSelection;
                        RaisePropertyChanged("ProfileCWSelection");
                    }));
                    break;
                case "ProfileCWSelection":
                    _profileCWSelection = _radio.ProfileCWSelection;
                    RaisePropertyChanged("ProfileCWSelection");
                    break;
                case "ProfileTXList":
                    _profileTXList = new SafeObservableCollection<string>(_radio.ProfileTXList);
                    _syncExportTXProfileList();
                    _generateProfileTXManagerList();
                    RaisePropertyChanged("ProfileTXList");
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _profileTXSelection = radio.ProfileTXSelection;
                        RaisePropertyChanged("ProfileTXSelection");
                    }));
                    break;
                case "ProfileTXSelection":
                    _profileTXSelection = _radio.ProfileTXSelection;
                    RaisePropertyChanged("ProfileTXSelection");
                    break;
                case "PTTMicOverride":
                    _pttMicOverride = _radio.PTTMicOverride;
                    RaisePropertyChanged("PTTMicOverride");
                    // The PTT mic override flag is one input to UpdateRadioMicOverride, alongside
                    // MicInput, MicInputList and Mox, so a change to any of them recomputes it.
                    UpdateRadioMicOverride();
                    break;
                case "PTTSource":
                    PTTSource = _radio.PTTSource;
                    break;
                case "PublicUdpPort":
                    PublicUdpPort = _radio.PublicUdpPort;
                    break;
                case "PublicTlsPort":
                    PublicTlsPort = _radio.PublicTlsPort;
                    break;
                case "RadioLicenseId":
                    _radioLicenseId = _radio.RadioLicenseId;
                    RaisePropertyChanged("RadioLicenseId");
                    break;
                case "RadioOptions":
                    _radioOptions = _radio.RadioOptions;
                    RaisePropertyChanged("RadioOptions");
                    break;
                case "RFPower":
                    _rfPower = _radio.RFPower;
                    RaisePropertyChanged("RFPower");
                    break;
                case "RegionCode":
                    RegionCode = _radio.RegionCode;
                    break;
                case "RemoteNetworkQuality":
                    _remoteNetworkQuality = _radio.RemoteNetworkQuality;

                    // The quality value is stored without its own notification.
                    // UpdateRemoteNetworkBars turns it into the bar display.
                    UpdateRemoteNetworkBars();

                    break;
                case "RemoteOnEnabled":
                    _remoteOnEnabled = _radio.RemoteOnEnabled;
                    RaisePropertyChanged("RemoteOnEnabled");
                    break;
                case "RequiresHolePunch":
                    // The radio flag is inverted and exposed as HolePunchNotRequired, so a radio
                    // needing hole punching shows false.
                    _holePunchNotRequired = !_radio.RequiresHolePunch;
                    RaisePropertyChanged("HolePunchNotRequired");
                    break;
                case "LowBandwidthConnect":
                    _lowBandwidthConnect = _radio.LowBandwidthConnect;
                    RaisePropertyChanged("LowBandwidthConnect");
                    break;
                case "RTTYMarkDefault":
                    _rttyMarkDefault = _radio.RTTYMarkDefault;
                    RaisePropertyChanged("RTTYMarkDefault");
                    break;
                case "SelectedOscillator":
                    // The view model for the selected oscillator is found by matching its Name to
                    // the enum value's name, ignoring case, in a copy of OscillatorList. If no
                    // entry matches, _selectedOscillatorVM becomes null.
                    _selectedOscillatorVM = OscillatorList.SafeGetCopy().FirstOrDefault(x => string.Equals(x.Name, _radio.SelectedOscillator.ToString(), StringComparison.OrdinalIgnoreCase));
                    RaisePropertyChanged("SelectedOscillatorVM");
                    break;
                case "Screensaver":
                    _screensaver = _radio.Screensaver;
                    RaisePropertyChanged("Screensaver");
                    break;
                case "Serial":
                    _serial = _radio.Serial;
                    RaisePropertyChanged("Serial");
                    break;
                case "ShowTxInWaterfall":
                    _showTxInWaterfall = _radio.ShowTxInWaterfall;
                    RaisePropertyChanged("ShowTxInWaterfall");
                    break;
                case "SimpleVOXDelay":
                    _simpleVOXDelay = _radio.SimpleVOXDelay;
                    RaisePropertyChanged("SimpleVOXDelay");
                    break;
                case "SimpleVOXEnable":
                    _simpleVOXEnable = _radio.SimpleVOXEnable;
                    RaisePropertyChanged("SimpleVOXEnable");
                    break;
                case "TX1Enabled":
                    _tx1Enabled = _radio.TX1Enabled;
                    RaisePropertyChanged("TX1Enabled");
                    break;
                case "TX2Enabled":
                    _tx2Enabled = _radio.TX2Enabled;
                    RaisePropertyChanged("TX2Enabled");
                    break;
                case "TX3Enabled":
                    _tx3Enabled = _radio.TX3Enabled;
                    RaisePropertyChanged("TX3Enabled");
                    break;
                case "SimpleVOXLevel":
                    _simpleVOXLevel = _radio.SimpleVOXLevel;
                    RaisePropertyChanged("SimpleVOXLevel");
                    break;
                case "StaticIP":
                    // A null address from the radio is stored as an empty string. Each of the
                    // three static address parts then re-evaluates UpdateHasStaticIP, so it sees
                    // every part as it arrives.
                    _staticIP = _radio.StaticIP != null ? _radio.StaticIP.ToString() : "";
                    UpdateHasStaticIP();
                    RaisePropertyChanged("StaticIP");
                    break;
                case "StaticGateway":
                    _staticGateway = _radio.StaticGateway != null ? _radio.StaticGateway.ToString() : "";
                    UpdateHasStaticIP();
                    RaisePropertyChanged("StaticGateway");
                    break;
                case "StaticNetmask":
                    _staticNetmask = _radio.StaticNetmask != null ? _radio.StaticNetmask.ToString() : "";
                    UpdateHasStaticIP();
                    RaisePropertyChanged("StaticNetmask");
                    break;
                case "Backlight":
                    _backlight = _radio.Backlight;
                    RaisePropertyChanged("Backlight");
                    break;
                case "BinauralRX":
                    _binauralRX = _radio.BinauralRX;
                    RaisePropertyChanged("BinauralRX");
                    break;
                case "SpeechProcessorEnable":
                    _speechProcessorEnable = _radio.SpeechProcessorEnable;
                    RaisePropertyChanged("SpeechProcessorEnable");
                    break;
                case "SpeechProcessorLevel":
                    _speechProcessorLevel = _radio.SpeechProcessorLevel;
                    RaisePropertyChanged("SpeechProcessorLevel");
                    break;
                case "StartOffsetEnabled":
                    StartOffsetEnabled = _radio.StartOffsetEnabled;
                    RaisePropertyChanged("StartOffsetEnabled");
                    break;
                case "Status":
                    _status = _radio.Status;
                    UpdateConnectInfo();
                    RaisePropertyChanged("Status");
                    break;
                case "SubnetMask":
                    SubnetMask = _radio.SubnetMask;
                    RaisePropertyChanged("SubnetMask");
                    break;
                case "SyncCWX":
                    _syncCWX = _radio.SyncCWX;
                    RaisePropertyChanged("SyncCWX");
                    break;
                case "TNFEnabled":
                    TNFEnabled = _radio.TNFEnabled;
                    RaisePropertyChanged("TNFEnabled");
                    break;
                case "TunePower":
                    _tunePower = _radio.TunePower;
                    RaisePropertyChanged("TunePower");
                    break;
                case "MaxInternalPaPowerWatts":
                    MaxInternalPaPowerWatts = _radio.MaxInternalPaPowerWatts;
                    break;
                case "TransmitSlice":
                    TransmitSlice = _radio.TransmitSlice;
                    RaisePropertyChanged("TransmitSlice");
                    break;
                case "MaxPowerLevel":
                    _maxPowerLevel = _radio.MaxPowerLevel;
                    RaisePropertyChanged("MaxPowerLevel");
                    break;
                case "TuneMode":
                    _tuneMode = _radio.TuneMode;
                    RaisePropertyChanged("TuneMode");
                    break;
                case "TXAllowed":
                    _txAllowed = _radio.TXAllowed;
                    UpdateTXTooltips();
                    RaisePropertyChanged("TXAllowed");
                    break;
                case "TXClientHandle":
                    // The TX client handle is not stored here. UpdateOtherTxStationProperties uses
                    // it to refresh the properties describing the transmitting station.
                    UpdateOtherTxStationProperties(_radio.TXClientHandle);
                    break;
                case "TX1Delay":
                    _tx1Delay = _radio.TX1Delay;
                    RaisePropertyChanged("TX1Delay");
                    break;
                case "TX2Delay":
                    _tx2Delay = _radio.TX2Delay;
                    RaisePropertyChanged("TX2Delay");
                    break;
                case "TX3Delay":
                    _tx3Delay = _radio.TX3Delay;
                    RaisePropertyChanged("TX3Delay");
                    break;
                case "TXACCDelay":
                    _txACCDelay = _radio.TXACCDelay;
                    RaisePropertyChanged("TXACCDelay");
                    break;
                case "TXFilterChangesAllowed":
                    _txFilterChangesAllowed = _radio.TXFilterChangesAllowed;
                    RaisePropertyChanged("TXFilterChangesAllowed");
                    break;
                case "TXFilterHigh":
                    _txFilterHigh = _radio.TXFilterHigh;
                    RaisePropertyChanged("TXFilterHigh");
                    break;
                case "TXFilterLow":
                    _txFilterLow = _radio.TXFilterLow;
                    RaisePropertyChanged("TXFilterLow");
                    break;
                case "TXCWMonitorGain":
                    TXCWMonitorGain = _radio.TXCWMonitorGain;
                    RaisePropertyChanged("TXCWMonitorGain");
                    break;
                case "TXCWMonitorPan":
                    _txCWMonitorPan = _radio.TXCWMonitorPan;
                    RaisePropertyChanged("TXCWMonitorPan");
                    break;
                case "TxMonAvailable":
                    _txMonAvailable = _radio.TxMonAvailable;
                    RaisePropertyChanged("TxMonAvailable");
                    break;
                case "TXMonitor":
                    _txMonitor = _radio.TXMonitor;
                    RaisePropertyChanged("TXMonitor");
                    break;
                case "TXReqACCPolarity":
                    // The polarity flags are turned into display text: true becomes "Active High"
                    // and false becomes "Active Low". The RCA case follows the same mapping.
                    _txreqACCPolarity = _radio.TXReqACCPolarity ? "Active High" : "Active Low";
                    RaisePropertyChanged("TXReqACCPolarity");
                    break;
                case "TXReqRCAPolarity":
                    _txReqRCAPolarity = _radio.TXReqRCAPolarity ? "Active High" : "Active Low";
                    RaisePropertyChanged("TXReqRCAPolarity");
                    break;
                case "TXRFPowerChangesAllowed":
                    _txRFPowerChangesAllowed = _radio.TXRFPowerChangesAllowed;
                    RaisePropertyChanged("TXRFPowerChangesAllowed");
                    break;
                case "TXSBMonitorGain":
                    _txSBMonitorGain = _radio.TXSBMonitorGain;
                    RaisePropertyChanged("TXSBMonitorGain");
                    break;
                case "TXSBMonitorPan":
                    _txSBMonitorPan = _radio.TXSBMonitorPan;
                    RaisePropertyChanged("TXSBMonitorPan");
                    break;
                case "TXTune":
                    _txTune = _radio.TXTune;
                    RaisePropertyChanged("TXTune");
                    break;
                case "Version":
                    // The version is stored through UpdateVersion before the MultiFlex licensing
                    // check, which reads it.
                    UpdateVersion(_radio.Version);
                    UpdateIsLicensedForMultiFlex();
                    break;
                case "WaveformsInstalledList":
                    // The list is snapshotted before it is replaced, and a null earlier list
                    // counts as empty. The snapshot is needed to tell whether an install added a
                    // new entry.
                    var previousList = _waveformsInstalledList?.ToList() ?? new List<Waveform>();
                    _waveformsInstalledList = new SafeObservableCollection<Waveform>(_radio.WaveformsInstalledList);
                    // If the active waveform no longer appears by name (ignoring case) after the
                    // UI list is rebuilt, the view switches to new install mode.
                    RebuildWaveformListForUi();
                    if (!string.IsNullOrEmpty(_activeWaveformName) &&
                        !_waveformsInstalledList.Any(w => string.Equals(w.Name, _activeWaveformName, StringComparison.OrdinalIgnoreCase)))
                    {
                        SwitchToNewInstallMode();
                    }
                    // An install counts as done when any installed entry has a name and version
                    // pair absent from the snapshot, compared case-sensitively. For example, going
                    // from A 1.0 to A 1.1 counts, while an unchanged list does not. Its timeout is
                    // then cancelled.
                    if (IsInstallingWaveform && _waveformsInstalledList.Any(w => !previousList.Any(p => p.Name == w.Name && p.Version == w.Version)))
                    {
                        _installTimeoutCts?.Cancel();
                        IsInstallingWaveform = false;
                    }
                    // An uninstall counts as done once the named waveform is gone, compared
                    // ignoring case. The timeout is cancelled and the flag and name are cleared
                    // together. The list notification is raised last, after all of this state has
                    // changed.
                    if (IsUninstallingWaveform && !string.IsNullOrEmpty(_uninstallingWaveformName) &&
                        !_waveformsInstalledList.Any(w => string.Equals(w.Name, _uninstallingWaveformName, StringComparison.OrdinalIgnoreCase)))
                    {
                        _uninstallTimeoutCts?.Cancel();
                        IsUninstallingWaveform = false;
                        _uninstallingWaveformName = null;
                    }
                    RaisePropertyChanged("WaveformsInstalledList");
                    break;
                case "ChristmasTreeMode":
                    // Copied through the public property, so any notification comes from its
                    // setter.
                    ChristmasTreeMode = _radio.ChristmasTreeMode;
                    break;
            }
        }
        #endregion
    }
}
