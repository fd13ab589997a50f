using System.Windows.Controls;

namespace SmartSDR
{
    /// <summary>
    /// Interaction logic for UsbCableUserControl.xaml
    /// </summary>
    public partial class UsbCableUserControl : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; there is no logic here.
        /// </summary>
        public UsbCableUserControl()
        {
            InitializeComponent();
        }
    }
}
