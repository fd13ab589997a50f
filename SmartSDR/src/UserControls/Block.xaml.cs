using System.Windows.Controls;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for Block.xaml
    /// </summary>
    public partial class Block : UserControl
    {
        /// <summary>
        /// Created from XAML with no arguments; all content comes from the markup.
        /// </summary>
        public Block()
        {
            // Loads the markup; this control has no other logic.
            this.InitializeComponent();
        }
    }
}
