using System.Windows.Controls;

namespace SmartSDR
{
	/// <summary>
	/// Interaction logic for gridTransmitDisplay.xaml
	/// </summary>
	public partial class gridTransmitDisplay : UserControl
	{
		public gridTransmitDisplay()
		{
			// Loads the XAML layout; named elements exist only after this call.
			InitializeComponent();
		}
	}
}
