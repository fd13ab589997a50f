/*
 * Helpers for picking files and folders through Windows Forms dialogs, building a timestamp file
 * prefix, reading file sizes and uploading a file to a radio. UploadFile reads the whole file and
 * sends a file upload command whose reply is handled by SetUploadPort. It then polls the shared
 * static _uploadPort until that reply sets it or about ten seconds pass. Finally it streams the
 * bytes over TCP to the radio's IP on that port, trying a second fixed port if the connection
 * fails. A nonzero reply code aborts the upload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Flex.Smoothlake.FlexLib;
using SmartSDR.Properties;
using System.Net;

namespace SmartSDR.Utils.Wpf
{
    class FileOperations
    {
        private const int INVALID_PORT = -1;
        private const int UPLOAD_FAILED_PORT = 0;

        private const int DEFAULT_TCP_UPLOAD_PORT = 4995;
        private const int FALLBACK_TCP_UPLOAD_PORT = 42607;

        public static string GetFilePathFromDialog()
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            string dir = Settings.Default.ImportExportConfigPath;

            // Falls back to the Desktop when the saved import/export path is empty or no longer
            // exists; cancelling returns an empty string.
            if (dir == string.Empty || !Directory.Exists(dir))
                ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            else
                ofd.InitialDirectory = dir;

            if (System.Windows.Forms.DialogResult.OK != ofd.ShowDialog())
                return string.Empty;

            return ofd.FileName;
        }

        public static string GetDirPathFromDialog()
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            string dir = Settings.Default.ImportExportConfigPath;

            if (dir == string.Empty || !Directory.Exists(dir))
                fbd.RootFolder = Environment.SpecialFolder.Desktop;
            else
                fbd.SelectedPath = dir;

            if (System.Windows.Forms.DialogResult.OK != fbd.ShowDialog())
                return string.Empty;

            return fbd.SelectedPath;
        }

        public static string GetDateAsFilePrefix()
        {
            // Uses the current culture's short date and long time, swapping slashes, colons and
            // spaces so the result can be used in a file name.
            return DateTime.UtcNow.ToShortDateString().Replace("/", ".") + "_" + DateTime.UtcNow.ToLongTimeString().Replace(":", "_").Replace(" ", "");
        }

        public static uint GetFileSizeBytes(string path)
        {
            uint size = 0;
            try
            {
                long temp = new FileInfo(path).Length;
                // Returns 0 for an empty file and for any failure, such as a missing path.
                if (temp > 0)
                    size = (uint)temp;
            }
            catch (Exception) { }

            return size;
        }

        private static void SetUploadPort(int seq, uint resp_val, string s)
        {
            // A nonzero response code marks the upload as failed. A reply that does not parse as
            // an integer leaves _uploadPort unchanged, so the caller's wait times out and the
            // default port is used.
            if (resp_val != 0)
            {
                _uploadPort = 0;
                return;
            }

            int tmp;
            if (!Int32.TryParse(s, out tmp))
                return;

            _uploadPort = tmp;
        }

        public static bool UploadFile(Radio radio, string filePath, string fileUploadType, IEnumerable<KeyValuePair<string, string>> envVars = null)
        {
            if (radio == null)
                return false;

            if (!File.Exists(filePath))
            {
                Trace.WriteLine("Cannot upload " + filePath + ", does not exist!");
                return false;
            }

            // Optional per-upload environment variables staged on the radio before the upload command.
            if (envVars != null)
            {
                // Previously staged variables are cleared first; blank keys are skipped, keys are
                // trimmed, and null values become empty strings.
                radio.ClearWaveformEnv();
                foreach (KeyValuePair<string, string> e in envVars)
                {
                    if (!string.IsNullOrWhiteSpace(e.Key))
                        radio.StageWaveformEnv(e.Key.Trim(), e.Value ?? string.Empty);
                }
            }

            byte[] data;
            _uploadPort = INVALID_PORT;

            FileStream fs = null;
            try
            {
                fs = File.OpenRead(filePath);
                data = new Byte[fs.Length];
                fs.Read(data, 0, (int)fs.Length);
            }
            catch (Exception) { return false; }
            finally
            {
                fs?.Close();
            }

            radio.SendReplyCommand(new ReplyHandler(SetUploadPort), $"file upload {data.Length} {fileUploadType}");

            int retries = 0;

            // Polls every 100 ms for at most 100 iterations, about ten seconds in all.
            while (_uploadPort == INVALID_PORT && retries++ < 100)
                System.Threading.Thread.Sleep(100);

            if (_uploadPort == UPLOAD_FAILED_PORT)
                return false;

            if (_uploadPort == INVALID_PORT)
                _uploadPort = DEFAULT_TCP_UPLOAD_PORT;

            // retries is 0 or 1 only if the reply arrived before or during the first sleep,
            // because the short-circuit skips the increment once the port is set; those fast
            // replies get an extra 200 ms before connecting.
            if (retries < 2)
                System.Threading.Thread.Sleep(200);

            TcpClient sock = null;
            NetworkStream stream = null;
            try
            {
                sock = new TcpClient();
                sock.Connect(new IPEndPoint(radio.IP, _uploadPort));

                stream = sock.GetStream();
            }
            catch (Exception)
            {
                // If the first connection fails, one retry is made on the fallback port; a second
                // failure ends the upload with false.
                _uploadPort = FALLBACK_TCP_UPLOAD_PORT;

                sock.Close();
                sock = new TcpClient();
                try
                {
                    sock.Connect(new IPEndPoint(radio.IP, _uploadPort));
                    stream = sock.GetStream();
                }
                catch (Exception) { sock.Close(); return false; }
            }

            try
            {
                stream.Write(data, 0, data.Length);
            }
            catch (Exception) { return false; }
            finally
            {
                stream.Close();
                sock.Close();
            }

            Thread.Sleep(5000);         // sleep for 5s to guarantee the tnx is only sent after the file transfer is complete
            return true;
        }

        static int _uploadPort = INVALID_PORT;
    }
}
