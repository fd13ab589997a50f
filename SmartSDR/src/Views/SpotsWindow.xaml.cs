/*
 * Code-behind for a window bound to the main view model's panafall manager. It restores and saves
 * its screen placement through application settings, and it hides instead of closing so the same
 * instance can be shown again. All three slider mouse-wheel handlers share one routine that moves
 * a slider by whole wheel notches.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Flex.UiWpfFramework.Utils;

using SmartSDR.Properties;
using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for SpotsWindow.xaml
    /// </summary>
    public partial class SpotsWindow : Window
    {
        #region Constructor(s)

        public SpotsWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            DataContext = mainViewModel.PanafallManager;

            Closing += SpotsWindow_Closing;
            SourceInitialized += SpotsWindow_SourceInitialized;
        }
        #endregion // Constructor(s)
        #region Event Handlers

        private void SpotsWindow_SourceInitialized(object sender, System.EventArgs e)
        {
            // The saved placement is applied on SourceInitialized, before the window is first
            // shown.
            WindowPlacement.SetPlacement(this, global::SmartSDR.Properties.Settings.Default.SpotsWindowPlacement);
        }

        private void SpotsWindow_Closing(object sender, CancelEventArgs e)
        {
            Visibility = Visibility.Hidden;
            Settings.Default.SpotsWindowPlacement = WindowPlacement.GetPlacement(this);
            Settings.Default.Save();
            // Cancelling the close keeps the window object alive, and its placement is saved each
            // time it is hidden.
            e.Cancel = true;
        }

        private void sliderLevel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Slider slider = sender as Slider;
            ApplySliderDelta(e, slider);
        }
        private void sliderFontSize_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Slider slider = sender as Slider;
            ApplySliderDelta(e, slider);
        }
        private void Slider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Slider slider = sender as Slider;
            ApplySliderDelta(e, slider);
        }

        private void ApplySliderDelta(MouseWheelEventArgs e, Slider slider)
        {
            // One notch of 120 gives a step of 1; a Delta of 240 gives 2, -120 gives -1, and a
            // partial Delta such as 60 gives 0 through integer division.
            int step = e.Delta / 120;
            // A step that would leave the Minimum to Maximum range is skipped entirely rather than
            // clamped, and the event is marked handled so it does not route on to parent elements.
            if(slider.Value + step >= slider.Minimum && slider.Value + step <= slider.Maximum) slider.Value += step;
            e.Handled = true;
        }
        #endregion // Event Handlers
    }
}
