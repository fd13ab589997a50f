/*
 * Shows spots in collapsed form and sets the shared MainViewModel's IgnoreMouseWheel flag while
 * the mouse is over the expanded spots list, clearing it when the mouse leaves.
 */
using SmartSDR.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for CollapsedSpotView.xaml
    /// </summary>
    public partial class CollapsedSpotView : UserControl
    {
        private MainViewModel _mainViewModel;

        /// <summary>
        /// The view model passed in is used by both mouse handlers, so a null here fails on the
        /// first mouse enter or leave.
        /// </summary>
        public CollapsedSpotView(MainViewModel mainViewModel)
        {
            this.InitializeComponent();
            _mainViewModel = mainViewModel;
        }

        private void expandedSpotsList_MouseEnter(object sender, MouseEventArgs e)
        {
            _mainViewModel.IgnoreMouseWheel = true;
        }

        private void expandedSpotsList_MouseLeave(object sender, MouseEventArgs e)
        {
            _mainViewModel.IgnoreMouseWheel = false;
        }

    }
}
