/*
 * Code-behind for a DSP panel that switches between a simple and an advanced view and keeps the
 * advanced tab control on a visible tab. The MainViewModel property supplies the DataContext. It
 * must be set before any slider is hovered, because the slider enter and leave handlers toggle its
 * IgnoreMouseWheel flag without a null check. Visibility handlers are attached to each TabItem on
 * load and detached on unload.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for DSPControlPanel.xaml
    /// </summary>
    public partial class DSPControlPanel : UserControl
    {
        private MainViewModel _mainViewModel;

        public DSPControlPanel()
        {
            InitializeComponent();

            // Loaded and Unloaded can each fire more than once, so subscribing in one and
            // unsubscribing in the other stops tab handlers from piling up across load cycles.
            Loaded += DSPControlPanel_Loaded;
            Unloaded += DSPControlPanel_Unloaded;
        }

        private void DSPControlPanel_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (var tab in AdvancedTabControl.Items.OfType<TabItem>())
                tab.IsVisibleChanged += AdvancedTab_IsVisibleChanged;
        }

        private void DSPControlPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            foreach (var tab in AdvancedTabControl.Items.OfType<TabItem>())
                tab.IsVisibleChanged -= AdvancedTab_IsVisibleChanged;
        }

        private void AdvancedTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // e.NewValue is the tab's new IsVisible value, and only the change from visible to
            // hidden needs handling.
            if ((bool)e.NewValue) return; // became visible – nothing to do

            // A tab just became hidden. If it was showing content, switch to the first visible tab.
            if (sender is TabItem hiddenTab && hiddenTab.IsSelected)
            {
                // The replacement is the first tab in item order whose Visibility is Visible. If
                // none qualifies, the selection stays on the hidden tab.
                var firstVisible = AdvancedTabControl.Items.OfType<TabItem>()
                    .FirstOrDefault(t => t.Visibility == System.Windows.Visibility.Visible);
                if (firstVisible != null)
                    AdvancedTabControl.SelectedItem = firstVisible;
            }
        }

        /// <summary>
        ///  Gets/Sets the MainViewModel for this control
        /// </summary>
        public MainViewModel MainViewModel
        {
            get { return _mainViewModel; }
            set
            {
                // A null assignment is ignored, so the previous view model and DataContext stay in
                // place.
                if (value == null) return;
                _mainViewModel = value;
                DataContext = _mainViewModel;
            }
        }

        private void AdvancedMenu_Click(object sender, RoutedEventArgs e)
        {
            // The title only changes when the control is hosted in a PopOutWindowDSPPanel. In any
            // other window the cast yields null and the call is skipped.
            SimpleView.Visibility = System.Windows.Visibility.Collapsed;
            AdvancedView.Visibility = System.Windows.Visibility.Visible;
            (Window.GetWindow(this) as PopOutWindowDSPPanel)?.SetTitle("DSP Controls — Advanced");
        }

        private void AdvancedBack_Click(object sender, RoutedEventArgs e)
        {
            AdvancedView.Visibility = System.Windows.Visibility.Collapsed;
            SimpleView.Visibility = System.Windows.Visibility.Visible;
            (Window.GetWindow(this) as PopOutWindowDSPPanel)?.SetTitle("DSP Controls");
        }

        // Allow mouse wheel to increment/decrement slider value
        private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var slider = (Slider)sender;
            // Only the sign of the wheel delta is used, so each event moves the value by exactly 1
            // whatever its size. Marking the event handled stops the wheel from also scrolling
            // enclosing elements.
            slider.Value += System.Math.Sign(e.Delta);
            e.Handled = true;
        }

        // Disable mouse wheel changing main slice frequency
        private void Slider_MouseEnter(object sender, MouseEventArgs e)
        {
            // While the pointer is over a slider the flag stays set, so the wheel adjusts only the
            // slider until MouseLeave clears it.
            _mainViewModel.IgnoreMouseWheel = true;
        }

        // Re-enable mouse wheel changing main slice frequency
        private void Slider_MouseLeave(object sender, MouseEventArgs e)
        {
            _mainViewModel.IgnoreMouseWheel = false;
        }
    }
}
