/*
 * Hosts an AutoDXView in its own window, which restores and saves its screen placement through the
 * application settings. The placement is applied in OnSourceInitialized and captured in Closing.
 * Closing is cancelled and the window is collapsed instead, so the same window and view can be
 * shown again; Dismissed then tells listeners. On first load the window sets its minimum height
 * from the measured content plus the window's own chrome. A left-button press anywhere drags the
 * window, and maximizing is reverted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flex.UiWpfFramework.Utils;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for PopOutWindowAutoDX.xaml
    /// </summary>
    public partial class PopOutWindowAutoDX : Window
    {        
        /// <summary>
        /// Raised from the Closing handler after the close has been turned into a hide.
        /// </summary>
        public event EventHandler Dismissed;

        public PopOutWindowAutoDX(AutoDXView autoDXView)
        {
            InitializeComponent();

            this.AddAutoDXView(autoDXView);

            Closing += PopOutWindowAutoDX_Closing;
            Loaded += new RoutedEventHandler(PopOutWindowAutoDX_Loaded);
        }

        internal void AddAutoDXView(AutoDXView autoDXView)
        {
            // The Contains check means a repeated add of the same view does nothing.
            if (!LayoutRoot.Children.Contains(autoDXView)) LayoutRoot.Children.Add(autoDXView);
        }

        internal void RemoveAutoDXView(AutoDXView autoDXView)
        {
            LayoutRoot.Children.Remove(autoDXView);
        }

        protected override void OnSourceInitialized(EventArgs e) 
        { 
            base.OnSourceInitialized(e);

            WindowPlacement.SetPlacement(this, Properties.Settings.Default.AutoDXPopoutWindowPlacement);
        } 

        private void PopOutWindowAutoDX_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so the height calculation runs on the first load only.
            this.Loaded -= PopOutWindowAutoDX_Loaded;

            FrameworkElement contentFE = this.Content as FrameworkElement;
            // Skips the sizing when the content is not a laid-out FrameworkElement, since its zero
            // height would make the chrome calculation meaningless.
            if (contentFE == null || contentFE.ActualHeight <= 0) return;

            // Determine how much height the main rows need.
            LayoutRoot.Measure(new Size(contentFE.ActualWidth, double.PositiveInfinity));
            // Measuring with infinite height yields the content's natural height at the current
            // width.
            double desiredHeight = LayoutRoot.DesiredSize.Height;
            LayoutRoot.InvalidateMeasure(); // Reset back to not measured.

            // Add the window's height that's not attributed to the content.
            MinHeight = desiredHeight + (ActualHeight - contentFE.ActualHeight);

            // Grows the window only when it is shorter than the new minimum; a taller window keeps
            // its height.
            if (ActualHeight < MinHeight) Height = MinHeight;
        }
     
        private void PopOutWindowAutoDX_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {  
            // Placement is read while the window is still visible, before it is collapsed.
            Properties.Settings.Default.AutoDXPopoutWindowPlacement = WindowPlacement.GetPlacement(this);

            this.Visibility = Visibility.Collapsed;
            // Cancelling keeps the window object alive so it can be made visible again later.
            e.Cancel = true;

            if (Dismissed != null) Dismissed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Makes Window Draggable by Wider Overlay Layer
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Any maximize is undone at once, so the window stays in its normal state.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
        }        
    }
}
