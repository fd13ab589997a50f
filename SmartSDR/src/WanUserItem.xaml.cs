using System.Windows.Controls;

namespace SmartSDR
{
    /// <summary>
    /// Interaction logic for WanUserItem.xaml
    /// </summary>
    public partial class WanUserItem : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; there is no logic here.
        /// </summary>
        public WanUserItem()
        {
            InitializeComponent();
        }
    }
}
