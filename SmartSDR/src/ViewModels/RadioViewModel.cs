/*
 * Keeps this view model's audio UI state in step with the Opus remote-audio stream view model and
 * the feature license view model. Stream property changes are routed by name to update methods for
 * line-out visibility, the Downward Expander enable flag, the CW sidetone player and the mic input
 * list. The mic list swaps an enabled and a disabled "PC" entry as remote TX becomes allowed or
 * not, switching the selection to MIC with a warning when "PC" was chosen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Debug;
using Flex.UiWpfFramework.Mvvm;
using Flex.UiWpfFramework.Mvvm.Views;
using Microsoft.Win32;
using Newtonsoft.Json;
using SmartSDR.ViewModels;

namespace SmartSDR.ViewModels {
    public partial class RadioViewModel : ObservableObject, IRadioViewModelMinimum {
        #region Calibration screen binding

        private void OpusStreamViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from any other sender are ignored, since the names below only apply to the
            // stream view model.
            if (!(sender is OpusStreamViewModel)) return;

            // Property names not listed here cause no update.
            switch (e.PropertyName)
            {
                case nameof(OpusStreamViewModel.RemoteAudioControlsVisibility):
                    UpdateLineoutControlVisibility();
                    break;
                case nameof(OpusStreamViewModel.RemoteRxOn):
                    UpdateCwSidetonePlayer();
                    break;
                case nameof(OpusStreamViewModel.RemoteTxOn):
                    UpdateDownwardExpanderEnabled();
                    break;
                case nameof(OpusStreamViewModel.RemoteTxAllowed):
                    UpdateMicInputListForRemoteTx();
                    break;
            }
        }

        /// <summary>
        /// Disables Downward Expander controls when Remote TX is active since
        /// those controls only work for the local microphone.
        /// </summary>
        private void UpdateDownwardExpanderEnabled()
        {
            if (_opusStreamViewModel == null) return;

            // Both conditions must hold: with RemoteTxOn true the controls are disabled even when
            // _eqCompEnable is true.
            DEXPEnabled = !_opusStreamViewModel.RemoteTxOn && _eqCompEnable;
        }

        
        /// <summary>
        /// Disables "PC" input device when Remote TX is active since the device is already
        /// being used to capture the Remote TX source using WASAPI.
        /// </summary>
        private void UpdateMicInputListForRemoteTx()
        {
            // Line-out visibility is refreshed on every call, whichever branch runs below.
            UpdateLineoutControlVisibility();

            if (_opusStreamViewModel != null && _opusStreamViewModel.RemoteTxAllowed)
            {
                // Remove returns true only when the disabled entry was present, so the swap and
                // notification happen once and repeated calls leave the list as is. The new entry
                // is appended at the end of the list.
                if (_micInputList.Remove(PC_DISABLED_INPUT_STRING))
                {
                    _micInputList.Add(PC_INPUT_STRING);
                    RaisePropertyChanged(nameof(MicInputList));
                }
            }
            else
            {
                // Reached when the stream view model is null or remote TX is not allowed.
                if (_micInput == PC_INPUT_STRING)
                {
                    MicInput = "MIC";

                    // If the "PC" input device is selected and it gets disabled,
                    // the user must be alerted since the new default input device will
                    // be their microphone which will affect their TX audio.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The text is built when the queued callback runs, and the
                        // null-conditional accesses leave the device name blank instead of
                        // throwing.
                        MessageBox.Show($"The default PC audio input device has changed to an invalid device for Remote TX audio:" +
                                $"\n\n\t{_opusStreamViewModel?.DefaultAudioInputDevice?.FriendlyName}\n\n" +
                                "To continue using the PC audio input device, please change the default device and try again.",
                                "Invalid Audio Input Device", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }));
                }

                if (_micInputList.Remove(PC_INPUT_STRING))
                {
                    _micInputList.Add(PC_DISABLED_INPUT_STRING);
                    RaisePropertyChanged(nameof(MicInputList));
                }
            }
        }

        private void UpdateLineoutControlVisibility()
        {
            // Queued to the UI dispatcher without waiting, so the visibility property is set on
            // the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Line-out controls are shown only while the remote audio controls are collapsed;
                // a null stream view model leaves them collapsed.
                if (_opusStreamViewModel != null && _opusStreamViewModel.RemoteAudioControlsVisibility == Visibility.Collapsed)
                {
                    LineoutAudioControlsVisibility = Visibility.Visible;
                    return;
                }

                LineoutAudioControlsVisibility = Visibility.Collapsed;
            }));
        }

        #endregion

        private void FeatureLicenseViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the panadapter visuals license changes ShowTxFilter; other license properties
            // are ignored.
            if (e.PropertyName == nameof(FeatureLicenseViewModel.LicenseFeatPanadapterVisuals))
            {
                RaisePropertyChanged(nameof(ShowTxFilter));
            }
        }
    }
}
