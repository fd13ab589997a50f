using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

using Flex.Smoothlake.FlexLib;

using Flex.UiWpfFramework.Mvvm;

using AsyncAwaitBestPractices.MVVM;

using SmartSDR.Applications;

namespace SmartSDR.ViewModels
{
    public class DVKViewModel : ObservableObject
    {
        /// <summary>
        /// Every radio command from this view model goes through this instance. The DVK property
        /// setter replaces it and moves the PropertyChanged subscription with it.
        /// </summary>
        private DVK _dvk;
        private readonly Radio _radio;
        /// <summary>
        /// Used only by the DVK setter, so the unsubscribe, swap and subscribe steps run as one
        /// unit.
        /// </summary>
        private readonly object _dvkLock = new object();

        /// <summary>
        /// Flipped by FKeyToggleCommand. It raises no change notification of its own, so readers
        /// must query it; only FKeyToggleButtonLabel notifies the view.
        /// </summary>
        public bool FKeysEnabled { get; private set; } = true;
        private String _fkeyToggleButtonLabel = FKEY_TOGGLE_BUTTON_ENABLED_LABEL;

        /// <summary>
        /// The action this client has put its buttons into: Recording, Previewing, PlayingBack, or
        /// Idle when none is running. The *Activate methods set it and the *Deactivate methods
        /// reset it to Idle. SetSelectionButtons, ApplyStatus and SendStart read it to decide
        /// whether the local UI still reflects a running action.
        /// </summary>
        private DVKStatusType _activeAction = DVKStatusType.Idle;

        /// <summary>
        /// Recordings starts as an empty collection, so the Status setter called here finds no
        /// matching recording and SelectedRecording stays null.
        /// </summary>
        public DVKViewModel(Radio r, DVK dvk)
        {
            _radio = r;
            // Assigning DVK first subscribes to its PropertyChanged before any other state is set,
            // so later radio updates reach DVK_PropertyChanged.
            DVK = dvk;
            Status = dvk.Status;
            // The two fields behind these properties default to false, so file transfer stays
            // disabled on a WAN connection from the start.
            UploadButtonEnabled = !r.IsWan;
            DownloadButtonEnabled = !r.IsWan;
        }

        public DVK DVK
        {
            get => _dvk;
            // Unhooks the old instance before storing the new one, so a replaced DVK can no longer
            // push list or status changes into this view model. A null value leaves the view model
            // with no subscription.
            set
            {
                lock (_dvkLock)
                {
                    if (_dvk != null)
                        _dvk.PropertyChanged -= DVK_PropertyChanged;
                    _dvk = value;
                    if (_dvk != null)
                        _dvk.PropertyChanged += DVK_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Any property change on a recording, not only its name, sends a Naming command that
        /// carries the recording's Id and current Name. The handler is attached only to items of
        /// the current Recordings collection; see ApplyRecordings.
        /// </summary>
        private void DVKRecording_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not DVKRecording dvkRecording)
                return;
            _dvk.SendCommand(new DVKCommand(DVKCommandType.Naming, dvkRecording.Id, dvkRecording.Name));
        }

        /// <summary>
        /// This handler may run off the UI thread. It therefore only takes copies of the DVK's data
        /// and queues the real work on the application dispatcher. Property names other than
        /// Recordings and Status are ignored.
        /// </summary>
        private void DVK_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not DVK d || d == null)
                return;
            switch (e.PropertyName)
            {
                case nameof(Flex.Smoothlake.FlexLib.DVK.Recordings):
                    // Copying to a List freezes this snapshot, so later changes to d.Recordings
                    // cannot alter what the dispatcher applies.
                    List<DVKRecording> recordings = d.Recordings.ToList();
                    // Exchange stores the newest snapshot and returns the old one. A dispatch is
                    // queued only when nothing was pending, which means an apply is not already
                    // queued. For example, if three lists arrive before the dispatcher runs, the
                    // first queues ApplyPendingRecordings, the second and third only replace the
                    // pending list, and a single apply uses the third list.
                    if (Interlocked.Exchange(ref _pendingRecordings, recordings) == null)
                        Application.Current.Dispatcher.BeginInvoke(new Action(ApplyPendingRecordings));
                    break;

                case nameof(Flex.Smoothlake.FlexLib.DVK.Status):
                    // Copies type and id into a new DVKStatus now, so the queued ApplyStatus sees
                    // the values as they were at this event even if d.Status changes before the
                    // dispatcher runs.
                    DVKStatus status = new DVKStatus(d.Status.Type, d.Status.Id);
                    Application.Current.Dispatcher.BeginInvoke(() => ApplyStatus(status));
                    break;
            }
        }

        /// <summary>
        /// The radio emits the DVK list repeatedly, faster than we can turn it into ObservableObject
        /// viewmodels and build the menus. Only the newest snapshot is applied.
        /// </summary>
        private List<DVKRecording> _pendingRecordings;

        /// <summary>
        /// Runs on the dispatcher. Taking the list and resetting the field to null in one Exchange
        /// lets the next incoming snapshot queue a fresh dispatch. A null result means another run
        /// already took the snapshot.
        /// </summary>
        private void ApplyPendingRecordings()
        {
            List<DVKRecording> recordings = Interlocked.Exchange(ref _pendingRecordings, null);
            if (recordings != null)
                ApplyRecordings(recordings);
        }

        /// <summary>
        /// Replaces the whole collection rather than editing it. It tries to keep the user's
        /// selection across the swap by Id, because the new DVKRecording objects are not the ones
        /// that were selected.
        /// </summary>
        private void ApplyRecordings(List<DVKRecording> recordings)
        {
            // Captured before the swap. The old SelectedRecording object will not be in the new
            // collection, so only its Id can be used to find the match.
            uint? lastSelectedRecording = SelectedRecording?.Id;
            if (Recordings != null)
            {
                // Detaching from the outgoing items stops later changes on stale objects from
                // sending Naming commands.
                foreach (DVKRecording rec in Recordings)
                    rec.PropertyChanged -= DVKRecording_PropertyChanged;
            }

            // Ignore selection changes from the binding while the collection is replaced;
            // the previous selection is restored afterwards
            if (lastSelectedRecording != null)
                _suppressSelectionUpdatesFromBinding = true;

            // Goes through the Recordings setter, which also rebuilds RecordingsSortedById. While
            // the suppression flag is set, selection changes pushed by the binding during this
            // rebuild are dropped.
            Recordings = new ObservableCollection<DVKRecording>(recordings);
            foreach (DVKRecording rec in Recordings)
                rec.PropertyChanged += DVKRecording_PropertyChanged;

            // Enables the selection buttons only if the previously selected Id still exists. When
            // there was no previous selection, lastSelectedRecording is null, no Id matches, and
            // the buttons are disabled. The call has no effect while a local action is running.
            SetSelectionButtons(Recordings.Any(x => x.Id == lastSelectedRecording));

            // ContextIdle runs after the binding work at higher priority has settled. Only then
            // does it clear the flag and set the selection, so the restored value is not
            // overwritten by the rebuild.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                if (lastSelectedRecording != null)
                {
                    _suppressSelectionUpdatesFromBinding = false;
                    // If the recording was removed, FirstOrDefault returns null and the selection
                    // is cleared.
                    SelectedRecording = Recordings.FirstOrDefault(r => r.Id == lastSelectedRecording);
                }
            });
        }

        /// <summary>
        /// Applies a status copied by DVK_PropertyChanged. It assigns _status directly instead of
        /// going through the Status setter, so it neither reselects a recording nor raises
        /// CurrentActionId.
        /// </summary>
        private void ApplyStatus(DVKStatus status)
        {
            DVKStatusType oldState = Status.Type;

            // Something else - another client, hardware - changed the radio's state underneath us
            if (oldState != status.Type)
            {
                // Calls StateToggle on the old state without sending a command. Since Status.Type
                // still equals the old state, this takes StateToggle's stop branch and resets that
                // action's buttons locally. If the old state was Idle, StateToggle hits its
                // default case and does nothing. It also does nothing when no recording is
                // selected.
                StateToggle(_status.Type, false);

                // A local action the radio never accepted, or that another client displaced
                if (_activeAction != DVKStatusType.Idle && _activeAction == oldState)
                    EndLocalAction();
            }

            // When the radio reports Idle, the previous Id is kept. For example, Recording on id 3
            // followed by Idle with no id leaves Status.Id at 3.
            uint? id = Status.Id;
            _status = status;
            if (status.Type == DVKStatusType.Idle && id != null)
                _status.Id = id.Value;

            RaisePropertyChanged(nameof(Status));
            // Only PlayingBack shows the playback indicator. The setter raises a notification only
            // when the value actually changes.
            ShowDVKPlaybackActive = _status.Type == DVKStatusType.PlayingBack;
        }

        /// <summary>
        /// An external assignment replaces the status and selects the recording whose Id matches
        /// it; if none matches, the selection is set to null. This setter is used by the
        /// constructor, not by the radio update path.
        /// </summary>
        public DVKStatus Status
        {
            get => _status;
            set
            {
                if (value == _status)
                    return;
                _status = value;
                RaisePropertyChanged(nameof(Status));
                SelectedRecording = Recordings.FirstOrDefault(r => r.Id == _status.Id);
                RaisePropertyChanged(nameof(CurrentActionId));
                RaisePropertyChanged(nameof(ShowDVKPlaybackActive));
            }
        }

        /// <summary>
        /// Shows "(ID 5)" for selected recording 5, or "(ID ?)" when nothing is selected.
        /// </summary>
        public string CurrentActionId => $"(ID {SelectedRecording?.Id.ToString() ?? "?"})";

        private DVKStatus _status;

        /// <summary>
        /// Toggles one action on the selected recording. When Status is Idle it starts onState,
        /// when Status already equals onState it stops it, and any other state is only logged. With
        /// sendCommand false, only the local buttons change; ApplyStatus uses this to mirror a
        /// change the radio reported.
        /// </summary>
        private void StateToggle(DVKStatusType onState, bool sendCommand = true)
        {
            if (SelectedRecording == null)
                return;

            DVKStatusType offState;
            DVKCommandType startCommand, stopCommand;
            Action onAction, offAction;
            bool actionValid = false;
            string invalidMsg = "DVK error.";

            switch (onState)
            {
                case DVKStatusType.Recording:
                    offState = DVKStatusType.Idle;
                    startCommand = DVKCommandType.Start;
                    stopCommand = DVKCommandType.Stop;
                    onAction = RecordButtonActivate;
                    offAction = RecordButtonDeactivate;
                    actionValid = true;
                    break;
                case DVKStatusType.Previewing:
                    offState = DVKStatusType.Idle;
                    startCommand = DVKCommandType.StartPreview;
                    stopCommand = DVKCommandType.StopPreview;
                    onAction = PreviewButtonActivate;
                    offAction = PreviewButtonDeactivate;
                    // Preview needs recorded audio. A DurationMilliseconds of 0 marks the
                    // recording as empty.
                    actionValid = SelectedRecording.DurationMilliseconds != 0;
                    invalidMsg = $"Recording {SelectedRecording.Id} is empty.";
                    break;
                case DVKStatusType.PlayingBack:
                    offState = DVKStatusType.Idle;
                    startCommand = DVKCommandType.StartPlay;
                    stopCommand = DVKCommandType.StopPlay;
                    onAction = PlaybackButtonActivate;
                    offAction = PlaybackButtonDeactivate;
                    bool transmitSliceExists;
                    // The slice list is enumerated while its lock is held. Playback is valid only
                    // if some slice is the transmit slice and the recording is not empty.
                    lock (_radio.SliceList)
                        transmitSliceExists = _radio.SliceList.Any(slice => slice.IsTransmitSlice);
                    actionValid = SelectedRecording.DurationMilliseconds != 0 && transmitSliceExists;
                    // Picks the warning that explains the failure. For example, 0 ms gives
                    // "Recording 4 is empty.", while 1200 ms with no transmit slice gives "DVK
                    // needs a transmit slice".
                    invalidMsg = SelectedRecording.DurationMilliseconds > 0 ? "DVK needs a transmit slice"
                        : $"Recording {SelectedRecording.Id} is empty.";
                    break;
                default:
                    // Idle and any other value end here, with no button or command change.
                    System.Diagnostics.Trace.WriteLine($"Status {onState} is invalid");
                    return;
            }

            // The check uses the view model's last known radio status, not _activeAction.
            if (Status.Type == offState)
            {
                if (!actionValid)
                {
                    _dvk.ShowWarning(MessageSeverity.Warning, invalidMsg);
                    return;
                }
                // The buttons switch before the start is sent, so _activeAction already holds
                // onState when SendStart's failure continuation compares against it.
                onAction();
                if (sendCommand) 
                    SendStart(startCommand, SelectedRecording.Id, onState);
            }
            else if (Status.Type == onState)
            {
                // Stopping updates the buttons at once and does not wait for the radio to report
                // Idle; the status that arrives later runs ApplyStatus.
                if (sendCommand)
                    _dvk.SendCommand(new DVKCommand(stopCommand, SelectedRecording.Id));
                offAction();
            }
            else
            {
                System.Diagnostics.Trace.WriteLine($"Can't change state from {Status} to {offState}/{onState}");
            }
        }

        private bool _showDVKPlaybackActive;
        /// <summary>
        /// Set only from ApplyStatus, based on whether the radio's status is PlayingBack.
        /// </summary>
        public bool ShowDVKPlaybackActive
        {
            get => _showDVKPlaybackActive;
            set
            {
                if (value == _showDVKPlaybackActive)
                    return;
                _showDVKPlaybackActive = value;
                RaisePropertyChanged(nameof(ShowDVKPlaybackActive));
            }
        }

        private ICommand _createCommand;
        public ICommand CreateCommand
        {
            get
            {
                // Each command is built on first read and then cached. The public setter lets a
                // caller replace it. Create sends no recording id.
                _createCommand ??= new RelayCommand<object>(delegate
                {
                    _dvk.SendCommand(new DVKCommand(DVKCommandType.Create));
                });
                return _createCommand;
            }
            set => _createCommand = value;
        }

        private ICommand _removeCommand;
        public ICommand RemoveCommand
        {
            get
            {
                // Remove and Clear do nothing without a selection. Otherwise they send the command
                // for the selected Id and leave list updates to later radio events.
                _removeCommand ??= new RelayCommand<object>(delegate
                {
                    if (SelectedRecording == null)
                        return;
                    _dvk.SendCommand(new DVKCommand(DVKCommandType.Remove, SelectedRecording.Id));
                });
                return _removeCommand;
            }
            set => _removeCommand = value;
        }

        private ICommand _recordCommand;
        public ICommand RecordCommand
        {
            get
            {
                _recordCommand ??= new RelayCommand<object>(delegate
                {
                    StateToggle(DVKStatusType.Recording);
                });
                return _recordCommand;
            }
            set => _recordCommand = value;
        }

        private ICommand _previewCommand;
        public ICommand PreviewCommand
        {
            get
            {
                _previewCommand ??= new RelayCommand<object>(delegate
                {
                    StateToggle(DVKStatusType.Previewing);
                });
                return _previewCommand;
            }
            set => _previewCommand = value;
        }

        private ICommand _playbackCommand;
        public ICommand PlaybackCommand
        {
            get
            {
                _playbackCommand ??= new RelayCommand<object>(delegate
                {
                    StateToggle(DVKStatusType.PlayingBack);
                });
                return _playbackCommand;
            }
            set => _playbackCommand = value;
        }

        private ICommand _clearCommand;
        public ICommand ClearCommand
        {
            get
            {
                _clearCommand ??= new RelayCommand<object>(delegate
                {
                    if (SelectedRecording == null)
                        return;
                    _dvk.SendCommand(new DVKCommand(DVKCommandType.Clear, SelectedRecording.Id));
                });
                return _clearCommand;
            }
            set => _clearCommand = value;
        }

        private ICommand _downloadCommand;
        public ICommand DownloadCommand
        {
            get
            {
                // Checks, in order: a selection exists, the connection is not WAN, and the
                // recording is not empty. Only then does it lock the buttons and ask for a folder.
                _downloadCommand ??= new AsyncCommand<object>(async delegate
                {
                    if (SelectedRecording == null)
                        return;
                    if (_radio.IsWan)
                    {
                        _dvk.ShowWarning(MessageSeverity.Error, DOWNLOAD_DISABLED_OVER_SL);
                        return;
                    }
                    if (SelectedRecording.DurationMilliseconds <= 0)
                    {
                        _dvk.ShowWarning(MessageSeverity.Warning, $"Recording {SelectedRecording.Id} is empty.");
                        return;
                    }
                    // All buttons except Record are disabled while the folder dialog and the
                    // transfer run, so no other action starts meanwhile.
                    AllButtonsDeactivate();
                    string path = Utils.Wpf.FileOperations.GetDirPathFromDialog();
                    if (String.IsNullOrEmpty(path))
                    {
                        // An empty path means the dialog returned no folder. The buttons are
                        // restored and nothing is sent.
                        AllButtonsActivate();
                        return;
                    }
                    // Saves into the chosen folder using the recording's Id and Name, and reports
                    // the file path that DownloadWAVFile returns.
                    string file = await _dvk.DownloadWAVFile(path, SelectedRecording.Id, SelectedRecording.Name);
                    _dvk.ShowWarning(MessageSeverity.Success, "Downloaded to " + file + ".");
                    AllButtonsActivate();
                });
                return _downloadCommand;
            }
            set => _downloadCommand = value;
        }

        /// <summary>
        /// Walks the RIFF structure of a WAV file and checks its format before an upload. It
        /// returns true only when all checks pass. On most failures it writes a message to error
        /// for display; an empty path returns false and leaves error unchanged.
        /// </summary>
        private static bool isWavFileFormatCorrect(string path, ref String error)
        {
            if(String.IsNullOrEmpty(path))
                return false;

            try
            {
            // The reader and file stream are disposed when the block exits, whether it returns
            // early or ends normally.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                //Start reading the WAV file
                // Valid 2-channel 16-bit samples with a sample rate of 24KHz 
                var chunkID = new string(reader.ReadChars(4)); //Should read "RIFF"
                if (chunkID != "RIFF")
                {
                    error = "This WAV file (" + path + ") does not contain a valid RIFF header. It may be corrupted.";
                    return false;
                }

                // The RIFF length is read only to move past it; chunk lengths are used instead.
                var riffChunkLengthInBytes = reader.ReadInt32(); //Ignore this value
                var format = new string(reader.ReadChars(4));
                if (format != "WAVE")
                {
                    error = "This WAV file (" + path + ") does not contain a valid WAVE header. It may be corrupted.";
                    return false;
                }

                // Chunks other than "fmt " are skipped by reading their 4-byte length and seeking
                // past their bodies. A negative length is rejected, because seeking by it would
                // move the stream backwards. Running off the end raises EndOfStreamException,
                // which the catch below reports.
                string chunk = new string(reader.ReadChars(4));
                while (chunk != "fmt ")
                {
                    var skipSize = reader.ReadInt32();
                    if (skipSize < 0)
                    {
                        error = "This WAV file (" + path + ") contains an invalid chunk size. It may be corrupted.";
                        return false;
                    }
                    reader.BaseStream.Seek(skipSize, SeekOrigin.Current);
                    chunk = new string(reader.ReadChars(4));
                }

                //Read format chunk
                int formatChunkLengthInBytes = reader.ReadInt32();
                // The fmt chunk is read in field order: format tag, channels, sample rate, byte
                // rate, block align, bits per sample. Together these make its 16 standard bytes.
                var audioFormat = reader.ReadInt16(); //Ignore this value
                var numChannels = reader.ReadInt16();
                int sampleRate = reader.ReadInt32();

                reader.ReadInt32(); //Skip byte rate
                reader.ReadInt16(); //Skip block align
                // If the declared fmt length is larger than 16, the extra bytes are skipped so the
                // next read starts at the following chunk header.
                short bitsPerSample = reader.ReadInt16();

                //Skip over extended wav file properties, if there are any
                if (formatChunkLengthInBytes > 16)
                    reader.BaseStream.Seek(formatChunkLengthInBytes - 16, SeekOrigin.Current);

                //Read until we find the data chunk
                string dataChunk = new string(reader.ReadChars(4));
                // This uses the same skip loop as the fmt search and stops at the "data" header.
                while (dataChunk != "data")
                {
                    //Skip the size and the chunk
                    var skipSize = reader.ReadInt32();
                    if (skipSize < 0)
                    {
                        error = "This WAV file (" + path + ") contains an invalid chunk size. It may be corrupted.";
                        return false;
                    }
                    reader.BaseStream.Seek(skipSize, SeekOrigin.Current);
                    dataChunk = new string(reader.ReadChars(4));
                }
                // The data length is read but not checked afterwards.
                var dataChunkLengthInBytes = reader.ReadInt32();

                //Check the format is right
                if (numChannels != 2 && bitsPerSample == 16)
                {
                    error = $"This WAV file ({path}) has {numChannels} channel{(numChannels == 1 ? "" : "s")} of audio. Valid WAV format is 2-channel 16-bit samples, with a sample rate of 24ksps.";
                    return false;
                }

                // The sample rate must be exactly 24000.
                if (sampleRate != 24000)
                {
                    // Integer division drops the fraction. For example, 48000 gives "48ksps",
                    // 22050 gives "22ksps", and 800 gives "800sps".
                    string ksps = sampleRate > 1000 ? $"{sampleRate / 1000}ksps" : $"{sampleRate}sps";
                    error = $"This WAV file ({path}) has a sample rate of {ksps}. Valid WAV format is 2-channel 16-bit samples, with a sample rate of 24ksps.";
                    return false;
                }

                if (bitsPerSample != 16)
                {
                    error = $"This WAV file ({path}) has {bitsPerSample} bits per sample. Valid WAV format is 2-channel 16-bit samples, with a sample rate of 24ksps.";
                    return false;
                }             
            }
            }
            catch (EndOfStreamException)
            {
                // A file too short for any of the reads above ends here and is reported as
                // possibly corrupted.
                error = "This WAV file (" + path + ") ended unexpectedly. It may be corrupted.";
                return false;
            }

            return true;
        }

        private ICommand _uploadCommand;
        public ICommand UploadCommand
        {
            get
            {
                // Runs its steps in order: selection, not WAV over WAN, file dialog, WAV format
                // check, size check, then the upload. Each failure restores the buttons and
                // returns.
                _uploadCommand ??= new RelayCommand<object>(delegate
                {
                    if (SelectedRecording == null)
                        return;
                    if (_radio.IsWan)
                    {                        
                        _dvk.ShowWarning(MessageSeverity.Error, UPLOAD_DISABLED_OVER_SL);
                        return;
                    }
                    // All buttons except Record are disabled from the dialog until the upload
                    // finishes or a check fails.
                    AllButtonsDeactivate();
                    var path = Utils.Wpf.FileOperations.GetFilePathFromDialog();
                    if (String.IsNullOrEmpty(path))
                    {
                        System.Diagnostics.Trace.WriteLine("Failed to get path for file upload");
                        AllButtonsActivate();
                        return;
                    }
                    var error = string.Empty;
                    // error starts empty and is filled in only by a failed check. Format errors
                    // are shown in a modal dialog, not a DVK warning.
                    if (!isWavFileFormatCorrect(path, ref error))
                    {
                        System.Diagnostics.Trace.WriteLine(error);
                        App.Me.DialogService.ShowMessageBox(error, "Invalid WAV File", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                        AllButtonsActivate();
                        return;
                    }

                    System.Diagnostics.Trace.WriteLine("Beginning Upload Command - path = " + path);
                    var fileSize = Utils.Wpf.FileOperations.GetFileSizeBytes(path);
                    // A zero-byte file is always rejected. Files above 5,000,000 bytes are
                    // rejected unless Radio.SmoothlakeDevFileExists() returns true.
                    const double MAX_WAV_FILE_SIZE_BYTES = 5.0 * 1000.0 * 1000.0;                    
                    if ((fileSize == 0) || ((!Radio.SmoothlakeDevFileExists()) && (fileSize > MAX_WAV_FILE_SIZE_BYTES)))
                    {
                        System.Diagnostics.Trace.WriteLine($"Upload failed because WAV file ({path}) is an invalid size - ({fileSize}B)");
                        if (fileSize == 0)
                        {
                            _dvk.ShowWarning(MessageSeverity.Error, "WAV file " + path + " is empty.");
                        }
                        else
                        {
                            // Formats the limit as megabytes, so the message reads "Maximum WAV
                            // file size is 5.00MB".
                            var maxFileSize = (MAX_WAV_FILE_SIZE_BYTES / 1000000.0).ToString("F2");
                            _dvk.ShowWarning(MessageSeverity.Error, "Maximum WAV file size is " + maxFileSize + "MB");
                        }

                        AllButtonsActivate();
                        return;
                    }                            
                    {
                        // The Upload command names the target recording before the file transfer
                        // begins. The file itself is sent by UploadFile under the name
                        // "dvk_recording".
                        _dvk.SendCommand(new DVKCommand(DVKCommandType.Upload, SelectedRecording.Id));
                        if (!Utils.Wpf.FileOperations.UploadFile(_radio, path, "dvk_recording"))
                        {
                            System.Diagnostics.Trace.WriteLine("Failed to upload DVK recording.");
                            _dvk.ShowWarning(MessageSeverity.Error, "Failed to upload " + Path.GetFileName(path) + ". The radio rejected the upload.");
                            AllButtonsActivate();
                            return;
                        }
                        _dvk.ShowWarning(MessageSeverity.Success, "Uploaded " + path + ".");
                        AllButtonsActivate();
                    }
                });
                return _uploadCommand;
            }
            set => _uploadCommand = value;
        }

        /// <summary>
        /// Notifies the view only when the text actually changes.
        /// </summary>
        public String FKeyToggleButtonLabel
        {
            get => _fkeyToggleButtonLabel;
            set
            {
                if (value == _fkeyToggleButtonLabel)
                    return;
                _fkeyToggleButtonLabel = value;
                RaisePropertyChanged(nameof(FKeyToggleButtonLabel));
            }
        }

        private ICommand _fkeyToggleCommand;
        private const String FKEY_TOGGLE_BUTTON_ENABLED_LABEL = "Shortcuts Enabled";
        private const String FKEY_TOGGLE_BUTTON_DISABLED_LABEL = "Shortcuts Disabled";

        public ICommand FKeyToggleCommand
        {
            get
            {
                // Each run flips FKeysEnabled and picks the matching label from the two constants
                // below.
                _fkeyToggleCommand ??= new RelayCommand<object>(delegate
                {
                    FKeysEnabled = !FKeysEnabled;
                    FKeyToggleButtonLabel = FKeysEnabled ? FKEY_TOGGLE_BUTTON_ENABLED_LABEL : FKEY_TOGGLE_BUTTON_DISABLED_LABEL;
                });
                return _fkeyToggleCommand;
            }
            set => _fkeyToggleCommand = value;
        }

//===============buttonenables===================
        private void AllButtonsActivate()
        {
            // Neither this method nor AllButtonsDeactivate touches RecordButtonEnabled. Buttons
            // are re-enabled whether or not a recording is selected.
            PreviewButtonEnabled = true;
            CreateButtonEnabled = true;
            RemoveButtonEnabled = true;
            PlaybackButtonEnabled = true;
            ClearButtonEnabled = true;
            // SmartLink has no file transfer
            UploadButtonEnabled = !_radio.IsWan;
            // On a WAN connection, upload and download stay off even after other actions finish.
            DownloadButtonEnabled = !_radio.IsWan;
        }

        private void AllButtonsDeactivate()
        {
            PreviewButtonEnabled = false;
            CreateButtonEnabled = false;
            RemoveButtonEnabled = false;
            PlaybackButtonEnabled = false;
            ClearButtonEnabled = false;
            UploadButtonEnabled = false;
            DownloadButtonEnabled = false;
        }

        /// <summary>
        /// Public so other code can show the same text. They are used here for the WAN warnings and
        /// tooltips.
        /// </summary>
        public const string DOWNLOAD_DISABLED_OVER_SL = "Cannot download WAV file over SmartLink";
        public const string UPLOAD_DISABLED_OVER_SL = "Cannot upload WAV file over SmartLink";

//============UI BUTTON STATES======================
        private const uint SL_NO_TRANSMITTER = 0x50000043;

        /// <summary> Number of start commands sent since startup, used to spot a stale rejection. </summary>
        private int _startCount;

        /// <summary>
        /// Sends a start command asynchronously. The continuation runs only if the send task
        /// faults, that is, when the radio refuses the start. A successful start changes nothing
        /// here; the radio's status update drives the UI.
        /// </summary>
        private void SendStart(DVKCommandType command, uint id, DVKStatusType action)
        {
            // Each start gets a sequence number, so a late refusal can tell whether a newer start
            // has been sent since.
            int start = ++_startCount;
            _dvk.SendCommandAsync(new DVKCommand(command, id)).ContinueWith(t =>
            {
                // The response code is taken only from a SmartSdrCommandErrorException; any other
                // failure leaves code null.
                uint? code = (t.Exception?.InnerException as SmartSdrCommandErrorException)?.responseValue;
                System.Diagnostics.Trace.WriteLine($"DVK {command} id={id} refused by the radio: 0x{code:X8}");
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    // The radio rejected the start, so no status transition will come behind it
                    if (code != SL_NO_TRANSMITTER)
                        _dvk.ShowWarning(MessageSeverity.Warning, $"The radio refused to {ActionVerb(action)} DVK recording {id} (0x{code:X8})");
                    // The local action is undone only if no newer start was sent, the UI is still
                    // in this action, and the radio has not reported it running. For example, if
                    // record start 4 is refused after preview start 5 was sent, _startCount is 5,
                    // so the preview buttons are left alone.
                    if (start == _startCount && _activeAction == action && Status.Type != action)
                        EndLocalAction();
                });
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Gives the verb used in refusal warnings, e.g. PlayingBack becomes "play back". Other
        /// values fall back to the enum name.
        /// </summary>
        private static string ActionVerb(DVKStatusType action) => action switch
        {
            DVKStatusType.Recording => "record",
            DVKStatusType.Previewing => "preview",
            DVKStatusType.PlayingBack => "play back",
            _ => action.ToString(),
        };

        /// <summary>
        /// Resets the buttons of whatever action is active. It then re-applies the selection-based
        /// enables, because the *Deactivate methods turn every button on regardless of selection.
        /// </summary>
        private void EndLocalAction()
        {
            switch (_activeAction)
            {
                case DVKStatusType.Recording:
                    RecordButtonDeactivate();
                    break;
                case DVKStatusType.Previewing:
                    PreviewButtonDeactivate();
                    break;
                case DVKStatusType.PlayingBack:
                    PlaybackButtonDeactivate();
                    break;
            }
            // By now the deactivate call has set _activeAction to Idle, so SetSelectionButtons is
            // not blocked by its guard.
            SetSelectionButtons(SelectedRecording != null);
        }

        /// <summary>
        /// Recording turns the Record button into "Stop" and disables all other actions, leaving
        /// only Stop available.
        /// </summary>
        private void RecordButtonActivate()
        {
            _activeAction = DVKStatusType.Recording;
            RecordButtonLabel = "Stop";
            PreviewButtonEnabled = false;
            CreateButtonEnabled = false;
            RemoveButtonEnabled = false;
            PlaybackButtonEnabled = false;
            ClearButtonEnabled = false;
            UploadButtonEnabled = false;
            DownloadButtonEnabled = false;
            // A recording counts toward a fixed 10-second maximum, not toward a stored duration.
            StartDurationCounter(MAX_DURATION_RECORDING);
        }

        /// <summary>
        /// Enables every other button, including upload and download, then stops and clears the
        /// counter.
        /// </summary>
        private void RecordButtonDeactivate()
        {
            _activeAction = DVKStatusType.Idle;
            RecordButtonLabel = "Record";
            PreviewButtonEnabled = true;
            CreateButtonEnabled = true;
            RemoveButtonEnabled = true;
            PlaybackButtonEnabled = true;
            ClearButtonEnabled = true;
            UploadButtonEnabled = true;
            DownloadButtonEnabled = true;
            StopDurationCounter();
        }

        /// <summary>
        /// Preview turns its own button into "Stop" and disables all other actions. The counter
        /// maximum is the selected recording's length in seconds.
        /// </summary>
        private void PreviewButtonActivate()
        {
            _activeAction = DVKStatusType.Previewing;
            PreviewButtonLabel = "Stop";
            RecordButtonEnabled = false;
            CreateButtonEnabled = false;
            RemoveButtonEnabled = false;
            PlaybackButtonEnabled = false;
            ClearButtonEnabled = false;
            UploadButtonEnabled = false;
            DownloadButtonEnabled = false;
            StartDurationCounter(CurrentSelectedRecordingMaxDuration);
        }

        private void PreviewButtonDeactivate()
        {
            _activeAction = DVKStatusType.Idle;
            PreviewButtonLabel = "Preview";
            RecordButtonEnabled = true;
            CreateButtonEnabled = true;
            RemoveButtonEnabled = true;
            PlaybackButtonEnabled = true;
            ClearButtonEnabled = true;
            UploadButtonEnabled = true;
            DownloadButtonEnabled = true;
            StopDurationCounter();
        }

        /// <summary>
        /// Playback keeps its own button enabled and leaves its label unchanged, so a second press
        /// reaches StateToggle's stop branch.
        /// </summary>
        private void PlaybackButtonActivate()
        {
            _activeAction = DVKStatusType.PlayingBack;
            RecordButtonEnabled = false;
            PreviewButtonEnabled = false;
            CreateButtonEnabled = false;
            RemoveButtonEnabled = false;
            ClearButtonEnabled = false;
            UploadButtonEnabled = false;
            DownloadButtonEnabled = false;
            StartDurationCounter(CurrentSelectedRecordingMaxDuration);
        }

        /// <summary>
        /// Mirrors PlaybackButtonActivate and stops the counter.
        /// </summary>
        private void PlaybackButtonDeactivate()
        {
            _activeAction = DVKStatusType.Idle;
            RecordButtonEnabled = true;
            PreviewButtonEnabled = true;
            CreateButtonEnabled = true;
            RemoveButtonEnabled = true;
            ClearButtonEnabled = true;
            UploadButtonEnabled = true;
            DownloadButtonEnabled = true;
            StopDurationCounter();
        }

        //Button Enables
        private bool _createButtonEnabled = true;
        /// <summary>
        /// This and the matching properties below raise PropertyChanged only when the value
        /// actually changes.
        /// </summary>
        public bool CreateButtonEnabled
        {
            get => _createButtonEnabled;
            set
            {
                if (value == _createButtonEnabled)
                    return;
                _createButtonEnabled = value;
                RaisePropertyChanged(nameof(CreateButtonEnabled));
            }
        }

        private string _recordButtonLabel = "Record";
        public string RecordButtonLabel
        {
            get => _recordButtonLabel;
            set
            {
                if (value == _recordButtonLabel)
                    return;
                _recordButtonLabel = value;
                RaisePropertyChanged(nameof(RecordButtonLabel));
            }
        }
        private bool _recordButtonEnabled = true;
        public bool RecordButtonEnabled
        {
            get => _recordButtonEnabled;
            set
            {
                if (value == _recordButtonEnabled)
                    return;
                _recordButtonEnabled = value;
                RaisePropertyChanged(nameof(RecordButtonEnabled));
            }
        }

        private string _previewButtonLabel = "Preview";
        public string PreviewButtonLabel
        {
            get => _previewButtonLabel;
            set
            {
                if (value == _previewButtonLabel)
                    return;
                _previewButtonLabel = value;
                RaisePropertyChanged(nameof(PreviewButtonLabel));
            }
        }
        private bool _previewButtonEnabled = true;
        public bool PreviewButtonEnabled
        {
            get => _previewButtonEnabled;
            set
            {
                if (value == _previewButtonEnabled)
                    return;
                _previewButtonEnabled = value;
                RaisePropertyChanged(nameof(PreviewButtonEnabled));
            }
        }

        private bool _removeButtonEnabled = true;
        public bool RemoveButtonEnabled
        {
            get => _removeButtonEnabled;
            set
            {
                if (value == _removeButtonEnabled)
                    return;
                _removeButtonEnabled = value;
                RaisePropertyChanged(nameof(RemoveButtonEnabled));
            }
        }

        private bool _playbackButtonEnabled = true;
        public bool PlaybackButtonEnabled
        {
            get => _playbackButtonEnabled;
            set
            {
                if (value == _playbackButtonEnabled)
                    return;
                _playbackButtonEnabled = value;
                RaisePropertyChanged(nameof(PlaybackButtonEnabled));
            }
        }

        private bool _clearButtonEnabled = true;
        public bool ClearButtonEnabled
        {
            get => _clearButtonEnabled;
            set
            {
                if (value == _clearButtonEnabled)
                    return;
                _clearButtonEnabled = value;
                RaisePropertyChanged(nameof(ClearButtonEnabled));
            }
        }

        /// <summary>
        /// Starts false; the constructor enables it unless the connection is WAN.
        /// </summary>
        private bool _uploadButtonEnabled;

        public bool UploadButtonEnabled
        {
            get => _uploadButtonEnabled;
            set
            {
                if (value == _uploadButtonEnabled)
                    return;
                _uploadButtonEnabled = value;
                RaisePropertyChanged(nameof(UploadButtonEnabled));
                // The tooltip is derived from this flag, so it is refreshed whenever the flag
                // changes.
                RaisePropertyChanged(nameof(UploadButtonToolTip));
            }
        }

        /// <summary>
        /// Gives one of three texts: the action hint when enabled, the SmartLink message when
        /// disabled on WAN, otherwise a generic disabled message. A null _radio counts as not WAN.
        /// </summary>
        public string UploadButtonToolTip => UploadButtonEnabled ?
            "Upload WAV file to this recording" : (_radio?.IsWan ?? false) ? UPLOAD_DISABLED_OVER_SL : "Upload currently disabled";

        private bool _downloadButtonEnabled;

        public bool DownloadButtonEnabled
        {
            get => _downloadButtonEnabled;
            set
            {
                if (value == _downloadButtonEnabled)
                    return;
                _downloadButtonEnabled = value;
                RaisePropertyChanged(nameof(DownloadButtonEnabled));
                RaisePropertyChanged(nameof(DownloadButtonToolTip));
            }
        }

        public string DownloadButtonToolTip => DownloadButtonEnabled ?
            "Download WAV file of this recording" : (_radio?.IsWan ?? false) ? DOWNLOAD_DISABLED_OVER_SL : "Download currently disabled";

        #region DVK Counter
        /// <summary>
        /// The counter advances 0.5 s on each 500 ms tick.
        /// </summary>
        const uint TIMER_INTERVAL_MS = 500;
        const double MAX_DURATION_RECORDING = 10.0; // seconds
        /// <summary>
        /// Converts milliseconds to seconds, e.g. 1200 ms gives 1.2. With no selection it is 0.
        /// </summary>
        private double CurrentSelectedRecordingMaxDuration => (SelectedRecording?.DurationMilliseconds ?? 0) / 1000.0;

        private double? _durationCounter;
        private double _durationMax;
        /// <summary>
        /// Shown as "2.5 / 10.0s" while an action runs. It is empty once StopDurationCounter sets
        /// the counter to null.
        /// </summary>
        public string CurrentActionDuration => _durationCounter != null ? $"{_durationCounter.Value:F1} / {_durationMax:F1}s" : String.Empty;

        /// <summary>
        /// Resets the counter to 0 and sets the new maximum before the timer runs, so the first
        /// tick counts from zero.
        /// </summary>
        private void StartDurationCounter(double max)
        {
            _durationMax = max;
            _durationCounter = 0;
            RaisePropertyChanged(nameof(CurrentActionDuration));
            // This DispatcherTimer constructor starts the timer at once, and its ticks run on the
            // UI dispatcher.
            if (durationTimer == null)
                durationTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(TIMER_INTERVAL_MS), DispatcherPriority.Normal, DurationTimerTaskFunction, Application.Current.Dispatcher);
            else
            {
                // Stop followed by Start restarts the interval, so an earlier action's partial
                // interval does not carry over.
                durationTimer.Stop();
                durationTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing if no timer was ever created; the counter display is then already empty.
        /// </summary>
        private void StopDurationCounter()
        {
            if (durationTimer != null)
            {
                durationTimer.Stop();
                _durationCounter = null;
                RaisePropertyChanged(nameof(CurrentActionDuration));
            }
        }

        /// <summary>
        /// Update the times shown to the user.
        /// </summary>
        private void DurationTimerTaskFunction(object sender, EventArgs e)
        {
            // Stops the timer when it has no counter or has reached the maximum. For example, with
            // a 1.2 s maximum the ticks show 0.5, then 1.0, and the third tick clamps the value to
            // 1.2 and stops. With a maximum of 0, the first tick stops the timer and the display
            // stays at "0.0 / 0.0s".
            var end = _durationMax;
            if (_durationCounter == null || _durationCounter >= end)
            {
                durationTimer.Stop();
            }
            else
            {
                var interval = TIMER_INTERVAL_MS / 1000.0; // in Seconds
                if (_durationCounter + interval >= end)
                {
                    _durationCounter = end;
                    RaisePropertyChanged(nameof(CurrentActionDuration));
                    durationTimer.Stop();
                }
                else
                {
                    _durationCounter += interval;
                    // CurrentActionId is refreshed on each step, along with the duration.
                    RaisePropertyChanged(nameof(CurrentActionId));
                    RaisePropertyChanged(nameof(CurrentActionDuration));
                }
            }
        }

        private System.Windows.Threading.DispatcherTimer durationTimer;

        #endregion

        /// <summary>
        /// Returns false when no recording has the id. It also returns false when the setter
        /// ignored the change because suppression was on, unless that recording was already
        /// selected.
        /// </summary>
        public bool SelectRecording(uint id)
        {
            DVKRecording x = Recordings.FirstOrDefault(r => r.Id == id);
            if (x == null)
                return false;
            SelectedRecording = x;
            return SelectedRecording?.Id == x.Id;
        }

        public DVKRecording SelectedRecording
        {
            get => _selectedRecording;
            set
            {
                // While ApplyRecordings is replacing the collection, every assignment is ignored,
                // including ones from the binding. The ContextIdle callback clears the flag and
                // restores the selection.
                if (_suppressSelectionUpdatesFromBinding)
                    return;
                if (value == _selectedRecording)
                    return;
                _selectedRecording = value;
                RaisePropertyChanged(nameof(SelectedRecording));
                // Selecting or clearing a recording enables or disables the buttons that act on
                // it, unless a local action is running.
                SetSelectionButtons(_selectedRecording != null);
                RaisePropertyChanged(nameof(CurrentActionId));
            }
        }

        /// <summary>
        /// Enables the buttons that act on the selected recording.
        /// Leaves them unchanged while a local action is running.
        /// </summary>
        private void SetSelectionButtons(bool hasSelection)
        {
            // Create, Upload and Download are not changed here.
            if (_activeAction != DVKStatusType.Idle)
                return;
            PlaybackButtonEnabled = hasSelection;
            RecordButtonEnabled = hasSelection;
            RemoveButtonEnabled = hasSelection;
            PreviewButtonEnabled = hasSelection;
            ClearButtonEnabled = hasSelection;
        }

        /// <summary>
        /// Set only by ApplyRecordings, and only when a recording was selected before the swap.
        /// </summary>
        private bool _suppressSelectionUpdatesFromBinding = false;

        private DVKRecording _selectedRecording;

        /// <summary>
        /// Each new collection gets a new sorted view. Its order comes from DVKRecordingComparer,
        /// so the view reflects items of the current collection only.
        /// </summary>
        public ObservableCollection<DVKRecording> Recordings
        {
            get => _recordings;
            set
            {
                if (value == _recordings)
                    return;
                _recordings = value;
                RaisePropertyChanged(nameof(Recordings));
                RecordingsSortedById = new ListCollectionView(_recordings) { CustomSort = new DVKRecordingComparer() };
                RaisePropertyChanged(nameof(RecordingsSortedById));
            }
        }

        /// <summary>
        /// Null until Recordings is first assigned a new collection, because the initial empty
        /// collection below is set directly on the field.
        /// </summary>
        public ICollectionView RecordingsSortedById { get; private set; }

        /// <summary>
        /// Starting with an empty collection lets the Status setter and SelectRecording search it
        /// before the radio sends any list.
        /// </summary>
        private ObservableCollection<DVKRecording> _recordings = new ObservableCollection<DVKRecording>();

    }
}
