/*
 * Settings window for assigning functions to the FlexControl's left, middle and right buttons and
 * its knob through four combo boxes. UpdateFlexControlPanelState sets the panel on load and
 * whenever the view model reports FlexControlNotDetectedVisibility; that notice is first posted to
 * the window's dispatcher, so the update runs on the UI thread whatever thread raised it. Closing
 * a drop-down sends the chosen text to FlexControlInterface.Singleton. Closing the window hides
 * it, saves the device's current assignments and the placement to user settings and cancels the
 * close, so the panel update later reads back the last session.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flex.UiWpfFramework.Utils;
using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for FlexControlWindow.xaml
    /// </summary>
    public partial class FlexControlWindow : Window
    {
        /// <summary>
        /// Kept both as the DataContext and as the source of the PropertyChanged notices that drive
        /// the panel update.
        /// </summary>
        private MainViewModel _mainViewModel;

        public FlexControlWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            Closing += FlexControlWindow_Closing;
            SourceInitialized += FlexControlWindow_SourceInitialized;

            _mainViewModel = mainViewModel;
            DataContext = _mainViewModel;

            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;
        }

        private void _mainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FlexControlNotDetectedVisibility")
            {
                // BeginInvoke queues the call and returns, so the raiser does not wait for the
                // panel update.
                this.Dispatcher.BeginInvoke(new Action(() => MainViewModel_PropertyChanged(e.PropertyName)));
            }
        }

        private void MainViewModel_PropertyChanged(string propertyName)
        {
            if (propertyName == "FlexControlNotDetectedVisibility")
            {
                UpdateFlexControlPanelState();
            }
        }

        private void FlexControlWindow_SourceInitialized(object sender, EventArgs e)
        {
            WindowPlacement.SetPlacement(this, Properties.Settings.Default.FlexControlPlacement);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateFlexControlPanelState();
        }

        private void CloseFlexControl_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left mouse button is down, which this handler
            // guarantees.
            DragMove();                    
        }

        private void comboBox_DropDownClosed(object sender, EventArgs e)
        {
            // With no Singleton the choice is not sent anywhere and stays only in the combo box.
            if (FlexControlInterface.Singleton == null)
            {
                return;
            }

            // Text is the shown item, a string from KnobFunctionList, passed as the left button's
            // function name.
            FlexControlInterface.Singleton.SetButtonFunction(Flex.Control.FlexControl.Button.Left, comboBox.Text);
        }

        private void comboBox1_DropDownClosed(object sender, EventArgs e)
        {
            if (FlexControlInterface.Singleton == null)
            {
                return;
            }

            FlexControlInterface.Singleton.SetButtonFunction(Flex.Control.FlexControl.Button.Middle, comboBox1.Text);
        }

        private void comboBox2_DropDownClosed(object sender, EventArgs e)
        {
            if (FlexControlInterface.Singleton == null)
            {
                return;
            }

            FlexControlInterface.Singleton.SetButtonFunction(Flex.Control.FlexControl.Button.Right, comboBox2.Text);
        }

        private void comboBox3_DropDownClosed(object sender, EventArgs e)
        {
            if (FlexControlInterface.Singleton == null)
            {
                return;
            }

            FlexControlInterface.Singleton.SetButtonFunction(Flex.Control.FlexControl.Button.Knob, comboBox3.Text);
        }

        private void FlexControlWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The window is collapsed first; the close itself is cancelled at the end.
            this.Visibility = Visibility.Collapsed;

            // Present gates every Singleton read here; without a device, the previously saved
            // functions are left as they were.
            if (FlexControlInterface.Present)
            {
                Properties.Settings.Default.LastButtonPressed = FlexControlInterface.Singleton.LastButtonPressed.ToString();
                // KnobFunction2String turns each assigned function into the string form that
                // UpdateFlexControlPanelState later sets as SelectedItem.
                Properties.Settings.Default.ButtonLeftFunction = FlexControlInterface.Singleton.KnobFunction2String(FlexControlInterface.Singleton.ButtonLeftFunction);
                Properties.Settings.Default.ButtonMiddleFunction = FlexControlInterface.Singleton.KnobFunction2String(FlexControlInterface.Singleton.ButtonMiddleFunction);
                Properties.Settings.Default.ButtonRightFunction = FlexControlInterface.Singleton.KnobFunction2String(FlexControlInterface.Singleton.ButtonRightFunction);
                Properties.Settings.Default.PrimaryKnobFunction = FlexControlInterface.Singleton.KnobFunction2String(FlexControlInterface.Singleton.PrimaryKnobFunction);
            }

            Properties.Settings.Default.FlexControlPlacement = WindowPlacement.GetPlacement(this);

            Properties.Settings.Default.Save();

            // Cancelling keeps this instance alive, so the window can be shown again with its
            // bindings and subscription intact.
            e.Cancel = true;
        }

        public void UpdateFlexControlPanelState()
        {
            if (FlexControlInterface.Present)
            {
                comboBox.IsEnabled = true;
                comboBox1.IsEnabled = true;
                comboBox2.IsEnabled = true;
                comboBox3.IsEnabled = true;

                // Items are assigned before SelectedItem because a selector keeps a selection only
                // if the item is in its list; a saved string missing from KnobFunctionList leaves
                // the box empty.
                comboBox.ItemsSource = FlexControlInterface.KnobFunctionList;
                comboBox1.ItemsSource = FlexControlInterface.KnobFunctionList;
                comboBox2.ItemsSource = FlexControlInterface.KnobFunctionList;
                comboBox3.ItemsSource = FlexControlInterface.KnobFunctionList;

                comboBox.SelectedItem = Properties.Settings.Default.ButtonLeftFunction;
                comboBox1.SelectedItem = Properties.Settings.Default.ButtonMiddleFunction;
                comboBox2.SelectedItem = Properties.Settings.Default.ButtonRightFunction;
                comboBox3.SelectedItem = Properties.Settings.Default.PrimaryKnobFunction;

                var tooltip = "Select the function for this button.";
                comboBox.ToolTip = tooltip;
                comboBox1.ToolTip = tooltip;
                comboBox2.ToolTip = tooltip;
                comboBox3.ToolTip = tooltip;
            }
            else
            {
                // Items and selections from an earlier present state stay in the boxes, which are
                // only disabled.
                comboBox.IsEnabled = false;
                comboBox1.IsEnabled = false;
                comboBox2.IsEnabled = false;
                comboBox3.IsEnabled = false;

                var tooltip = "FlexControl not detected.  Connect a FlexControl to set button functions.";
                comboBox.ToolTip = tooltip;
                comboBox1.ToolTip = tooltip;
                comboBox2.ToolTip = tooltip;
                comboBox3.ToolTip = tooltip;
            }
        }
    }
}
