using System.Windows.Controls;

namespace SmartSDR
{
	/// <summary>
	/// Interaction logic for listboxitemImportExport.xaml
	/// </summary>
	public partial class listboxitemImportExport : UserControl
	{
		public listboxitemImportExport()
		{
			// Loads the XAML layout; named elements exist only after this call.
			InitializeComponent();
		}
	}
}
