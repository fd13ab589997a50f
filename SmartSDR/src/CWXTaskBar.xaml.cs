/*
 * A WPF control that edits CW speed and triggers sending through a view model assigned from
 * outside. The speed box accepts only digits and editing keys, and commits its bound value on
 * Enter. The arrow buttons step speed by 2 within 5 to 100. The buttons do nothing until the view
 * model is set.
 */
using SmartSDR.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartSDR
{
    /// <summary>
    /// Interaction logic for CWXTaskBar.xaml
    /// </summary>
    public partial class CWXTaskBar : UserControl
    {
        /// <summary>
        /// Stays null until a caller sets the property, so each button handler checks it first.
        /// </summary>
        private CWXViewModel _cwxViewModel = null;
        public CWXViewModel CWXViewModel
        {
            get { return _cwxViewModel; }
            set
            {
                if (_cwxViewModel != value)
                {
                    _cwxViewModel = value;
                }
            }
        }

        public CWXTaskBar()
        {
            InitializeComponent();
        }

        #region Event Handlers


        /// <summary>
        /// Enter pushes the Text binding to its source and drops keyboard focus. Digits, Delete,
        /// Back, Home, End and the left and right arrows pass through; any other key is marked
        /// handled and swallowed.
        /// </summary>
        private void txtboxCWSpeed_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                Keyboard.ClearFocus();

                TextBox tb = sender as TextBox;
                if (tb == null) return;

                var expr = tb.GetBindingExpression(TextBox.TextProperty);
                expr.UpdateSource();
            }
            else if ((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                     (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) ||
                     e.Key == Key.Delete ||
                     e.Key == Key.Back ||
                     e.Key == Key.Home ||
                     e.Key == Key.End ||
                     e.Key == Key.Left ||
                     e.Key == Key.Right)
            {
            }
            else
            {
                e.Handled = true;
            }
        }

        private void btnCWSpeedUp_Click(object sender, RoutedEventArgs e)
        {
            if (_cwxViewModel == null) return;
            // Caps at 100, so a speed of 99 becomes 100 rather than 101.
            _cwxViewModel.Speed = Math.Min(100, _cwxViewModel.Speed + 2);
        }

        private void btnCWSpeedDown_Click(object sender, RoutedEventArgs e)
        {
            if (_cwxViewModel == null) return;
            // Floors at 5, so a speed of 6 becomes 5 rather than 4.
            _cwxViewModel.Speed = Math.Max(5, _cwxViewModel.Speed - 2);
        }

        private void btnCWXSend_Click(object sender, RoutedEventArgs e)
        {
            if (_cwxViewModel == null) return;
            _cwxViewModel.SendAMU();
        }


        #endregion Event Handlers
    }
}
