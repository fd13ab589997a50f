/*
 * Shows a tutorial window that centres itself over the application's main window once laid out,
 * hides on its button, drags or toggles maximised on double-click, and mirrors its startup
 * checkbox into the AutoShowTutorial setting.
 */
using System.Windows;
using System.Windows.Input;

namespace SmartSDR
{
    public partial class TutorialWindow : Window
    {
        public TutorialWindow()
        {
            InitializeComponent();

            Loaded += TutorialWindow_Loaded;

            chkboxShowAtStartup.IsChecked = Properties.Settings.Default.AutoShowTutorial;
        }

        private void TutorialWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Window owner = Application.Current.MainWindow;

            // Centring waits for Loaded because ActualWidth and ActualHeight are only known after
            // layout; for example, an owner at Left 100 and Width 800 with a window 400 wide gives
            // Left 300.
            Left = owner.Left + (owner.Width - ActualWidth) / 2;
            Top = owner.Top + (owner.Height - ActualHeight) / 2;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            e.Handled = true;
        }

        private void ClicktoDrag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();

            if (e.ClickCount == 2)
            {
                if(WindowState == WindowState.Normal)
                    WindowState = WindowState.Maximized;
                else
                    WindowState = WindowState.Normal;
            }
        }

        private void chkboxShowAtStartup_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate state leaves the setting unchanged.
            if (chkboxShowAtStartup.IsChecked != null)
            {
                Properties.Settings.Default.AutoShowTutorial = (bool)chkboxShowAtStartup.IsChecked;
            }

        }
    }
}
