/*
 * Code-behind for a spot user control; it only loads the XAML layout and holds no logic of its
 * own.
 */
using System.Windows.Controls;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for SpotView.xaml
    /// </summary>
    public partial class SpotView : UserControl
    {
        public SpotView()
        {
            InitializeComponent();
        }

        #region Event Handlers
        #endregion Event Handlers
    }
}
