using System.Windows;

namespace SmartSDR
{
	/// <summary>
	/// Interaction logic for FatalErrorPopup.xaml
	/// </summary>
	public partial class FatalErrorPopup : Window
	{
		public FatalErrorPopup()
		{
			// Loads the XAML layout; named elements exist only after this call.
			InitializeComponent();
		}
	}
}
