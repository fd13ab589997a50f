/*
 * A window for managing the radio's waveforms, bound to the main view model. It installs,
 * uninstalls and restarts waveforms by calling the radio view model. Install takes one of two
 * paths: a container image uploaded on a background task, or a .ssdr_waveform file sent straight
 * to the radio. Closing the window only hides it and saves its placement, so the same instance can
 * be shown again.
 */
using Flex.UiWpfFramework.Utils;
using System.Windows;
using System;
using System.ComponentModel;
using System.Diagnostics;
using Flex.Smoothlake.FlexLib;
using SmartSDR.Utils.Wpf;
using SmartSDR.ViewModels;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SmartSDR
{
    public partial class WaveformManager : Window
    {

        #region Private Members
        /// <summary>
        /// This is also the DataContext. Each handler reads RadioViewModel from it on every click
        /// and returns if that is null.
        /// </summary>
        private MainViewModel _mainViewModel;
        #endregion

        #region Constructor
        public WaveformManager(MainViewModel mainViewModel)
        {
            InitializeComponent();

            Closing += WaveformsManager_Closing;
            // The saved placement is applied once the window's native handle exists, before the
            // window is shown.
            SourceInitialized += WaveformsManager_SourceInitialized;

            _mainViewModel = mainViewModel;
            DataContext = _mainViewModel;

        }

        private void WaveformsManager_SourceInitialized(object sender, EventArgs e)
        {
            WindowPlacement.SetPlacement(this, Properties.Settings.Default.WaveformWindowPlacement);
        }

        /// <summary>
        /// The placement is saved before the close is cancelled, so the window object stays alive
        /// and keeps its position for the next time it is shown.
        /// </summary>
        private void WaveformsManager_Closing(object sender, CancelEventArgs e)
        {
            Visibility = Visibility.Collapsed;
            Properties.Settings.Default.WaveformWindowPlacement = WindowPlacement.GetPlacement(this);
            Properties.Settings.Default.Save();

            // Let's just hide for now.
            e.Cancel = true;
        }
        #endregion

        #region Event Handlers
        private void btnUninstall_Click(object sender, RoutedEventArgs e)
        {
            var rvm = _mainViewModel.RadioViewModel;
            if (rvm == null) { return; }

            // Returns when nothing is selected or the selected item is not a Waveform.
            if (!(listboxWaveform.SelectedItem is Waveform wfp)) { return; }

            string filename = wfp.Name;
            bool isDocker = wfp.IsContainer;

            // Uninstall state is started before the removal request. The container flag tells the
            // view model which kind of waveform to remove.
            rvm.StartUninstallingWaveform(filename);

            rvm.UninstallWaveform(filename, isDocker);
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            var rvm = _mainViewModel.RadioViewModel;
            if (rvm == null) { return; }

            var radio = rvm.Radio;
            if (radio == null) { return; }


            // SmartLink (WAN) connections are refused before any file dialog opens.
            if (rvm.IsWan)
            {
                MessageBox.Show("Waveform installations with SmartLink are not supported at this time.", "Waveform WAN installation not supported", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }


            // When the container radio button is checked, the image-upload path is used. Otherwise
            // the method goes on to the .ssdr_waveform path.
            if (rbDocker.IsChecked == true)
            {

                string waveformFilePath = FileOperations.GetFilePathFromDialog();

                if (string.IsNullOrEmpty(waveformFilePath))
                {
                    Trace.WriteLine("Invalid file path for docker waveform file");
                    return;
                }

                rvm.StartInstallingWaveform();

                // The environment pairs are copied into a list on the UI thread, so the background
                // task works with a fixed snapshot.
                var envPairs = rvm.WaveformEnvPairs().ToList();

                // The upload runs off the UI thread. An exception leaves result false. A failure
                // marshals CancelWaveformInstall back onto the UI dispatcher, while success ends
                // nothing here.
                Task.Run(() =>
                {
                    bool result = false;
                    try
                    {
                        result = FileOperations.UploadFile(radio, waveformFilePath, "waveform_docker_image", envPairs);
                    }
                    catch (Exception ex)
                    {
                    }

                    if (!result) // Upload failed.
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            rvm.CancelWaveformInstall();
                        });
                    }

                });

                // Returning here keeps the container path from also opening the .ssdr_waveform
                // dialog.
                return;
            }

            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "SSDR Waveform Files (*.ssdr_waveform)|*.ssdr_waveform";
                dlg.FilterIndex = 1;

                // The folder under roaming application data is created if missing, so the dialog
                // can open there.
                string ssdrWaveformsPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\MiroLix Systems\\Waveforms\\";
                if (!(Directory.Exists(ssdrWaveformsPath)))
                {
                    Directory.CreateDirectory(ssdrWaveformsPath);
                }

                dlg.InitialDirectory = ssdrWaveformsPath;

                bool? result = dlg.ShowDialog();
                if (result == false) { return; }

                // Any exception from the dialog or the send is swallowed, so the method fails
                // silently.
                radio.SendSSDRWaveformFile(dlg.FileName);
            }
            catch (Exception ex)
            {

            }
        }

        private void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            var rvm = _mainViewModel.RadioViewModel;
            if (rvm == null) { return; }

            if (!(listboxWaveform.SelectedItem is Waveform wfp)) { return; }
            // Only container waveforms can be restarted. A selected non-container waveform does
            // nothing.
            if (!(wfp.IsContainer)) { return;  }

            rvm.RecreateDockerWaveform(wfp.Name);
        }
        #endregion

    }
}
