// Stand-in for FlexLib's DVK (digital voice keyer): recordings kept in memory and changed by the commands the
// programs send. No audio reaches the stand-in radio: a recording lasts as long as it was recorded (silence), or as
// long as the WAV file uploaded into it, and a preview or playback ends (Idle) once the recording's length has played.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Flex.Smoothlake.FlexLib
{
    public enum DVKStatusType { Idle, Recording, Previewing, PlayingBack }
    public enum DVKCommandType { Create, Remove, Naming, Start, Stop, StartPreview, StopPreview, StartPlay, StopPlay, Clear, Upload }

    public class DVKStatus
    {
        public DVKStatus(DVKStatusType type, uint id)
        {
            Type = type;
            Id = id;
        }

        public DVKStatusType Type { get; set; }
        public uint Id { get; set; }
    }

    public class DVKCommand
    {
        public DVKCommand(DVKCommandType type, uint id = 0, string name = null)
        {
            Type = type;
            Id = id;
            Name = name;
        }

        public DVKCommandType Type { get; }
        public uint Id { get; }
        public string Name { get; }
    }

    public class DVKRecording : ObservableModel
    {
        internal DVKRecording(uint id) => Id = id;

        // Characters a recording's name may not hold: those a file name cannot (the name becomes the WAV file's)
        public const string FORBIDDEN_NAME_CHARS = "\"\\/:*?<>|";

        public static bool IsCharForbidden(char c) => FORBIDDEN_NAME_CHARS.Contains(c) || char.IsControl(c);

        public uint Id { get; }
        public string Name { get => Get<string>(); set => Set(value); }
        public long DurationMilliseconds { get => Get<long>(); set => Set(value); }
    }

    public class DVK : ObservableModel
    {
        private readonly Radio _radio;
        private readonly List<DVKRecording> _recordings = new List<DVKRecording>();
        private DateTime _recordingStarted;
        private DVKRecording _uploadTarget;

        internal DVK(Radio radio)
        {
            _radio = radio;
            Status = new DVKStatus(DVKStatusType.Idle, 0);
        }

        public IEnumerable<DVKRecording> Recordings
        {
            get { lock (_recordings) return _recordings.ToArray(); }
        }

        public DVKStatus Status { get => Get<DVKStatus>(); private set => Set(value); }

        // A message the DVK puts up for the user: it comes as one of the radio's messages
        public void ShowWarning(MessageSeverity severity, string text) => _radio.ReportMessage(severity, text);

        public void SendCommand(DVKCommand command) => SendCommandAsync(command).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

        // The radio's answer: done, or refused (SmartSdrCommandErrorException) for a recording it does not have
        public Task SendCommandAsync(DVKCommand command)
        {
            DVKRecording rec;
            lock (_recordings)
            {
                rec = _recordings.FirstOrDefault(r => r.Id == command.Id);
                if (command.Type == DVKCommandType.Create)
                {
                    rec = new DVKRecording(_recordings.Select(r => r.Id).DefaultIfEmpty(0u).Max() + 1);
                    _recordings.Add(rec);
                }
                else if (rec == null)
                {
                    return Task.FromException(new SmartSdrCommandErrorException(SmartSdrCommandErrorException.Refused, $"DVK recording {command.Id} does not exist"));
                }
                else if (command.Type == DVKCommandType.Remove)
                {
                    _recordings.Remove(rec);
                }
            }
            _radio.SendCommandAsync($"dvk {command.Type.ToString().ToLowerInvariant()} id={command.Id}");
            lock (_recordings) switch (command.Type)
            {
                case DVKCommandType.Create:
                case DVKCommandType.Remove:
                    Raise(nameof(Recordings));
                    break;
                case DVKCommandType.Naming: rec.Name = command.Name; break;
                case DVKCommandType.Clear: rec.DurationMilliseconds = 0; break;
                case DVKCommandType.Upload: _uploadTarget = rec; break;
                case DVKCommandType.Start:
                    _recordingStarted = DateTime.UtcNow;
                    Status = new DVKStatus(DVKStatusType.Recording, rec.Id);
                    break;
                case DVKCommandType.StartPreview:
                case DVKCommandType.StartPlay:
                    DVKStatus playing = Status = new DVKStatus(command.Type == DVKCommandType.StartPlay ? DVKStatusType.PlayingBack : DVKStatusType.Previewing, rec.Id);
                    Task.Delay((int)rec.DurationMilliseconds).ContinueWith(_ => EndPlaying(playing));
                    break;
                case DVKCommandType.Stop:
                    if (Status.Type == DVKStatusType.Recording && Status.Id == rec.Id)
                        rec.DurationMilliseconds = (long)(DateTime.UtcNow - _recordingStarted).TotalMilliseconds;
                    Status = new DVKStatus(DVKStatusType.Idle, rec.Id);
                    break;
                case DVKCommandType.StopPreview:
                case DVKCommandType.StopPlay:
                    Status = new DVKStatus(DVKStatusType.Idle, rec.Id);
                    break;
            }
            return Task.CompletedTask;
        }

        // The preview or playback has played the recording's length: Idle, unless a stop or another start came first
        private void EndPlaying(DVKStatus playing)
        {
            lock (_recordings) if (Status == playing) Status = new DVKStatus(DVKStatusType.Idle, playing.Id);
        }

        // A WAV file uploaded for the recording last named by an Upload command: it lasts as long as the file's data
        internal void TakeUpload(byte[] wav)
        {
            DVKRecording rec = _uploadTarget;
            if (rec == null) return;
            using BinaryReader r = new BinaryReader(new MemoryStream(wav));
            r.ReadBytes(12);
            int bytesPerSecond = 0;
            while (r.BaseStream.Position + 8 <= wav.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                if (id == "data" && bytesPerSecond > 0)
                {
                    rec.DurationMilliseconds = Math.Min(size, wav.Length - r.BaseStream.Position) * 1000L / bytesPerSecond;
                    return;
                }
                if (id == "fmt ") bytesPerSecond = BitConverter.ToInt32(wav, (int)r.BaseStream.Position + 8);
                r.BaseStream.Position += size + (size & 1);
            }
        }

        // Writes the recording as "<name>.wav" in the folder, in the format an upload takes: 16-bit stereo PCM at 24 kHz,
        // silent for its duration
        public async Task<string> DownloadWAVFile(string path, uint id, string name)
        {
            DVKRecording rec;
            lock (_recordings) rec = _recordings.FirstOrDefault(r => r.Id == id);
            if (rec == null) throw new SmartSdrCommandErrorException(SmartSdrCommandErrorException.Refused, $"DVK recording {id} does not exist");
            const int rate = 24000;
            int dataBytes = (int)(rec.DurationMilliseconds * rate / 1000) * 4;
            using MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.ASCII, true))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataBytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataBytes); w.Write(new byte[dataBytes]);
            }
            string file = Path.Combine(path, (string.IsNullOrEmpty(name) ? "DVK" + id : name) + ".wav");
            await File.WriteAllBytesAsync(file, ms.ToArray());
            return file;
        }
    }
}
