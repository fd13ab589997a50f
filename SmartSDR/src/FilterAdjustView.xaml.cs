using System.Windows.Controls;

namespace SmartSDR
{
	/// <summary>
	/// Interaction logic for FilterAdjustView.xaml
	/// </summary>
	public partial class FilterAdjustView : UserControl
	{
		public FilterAdjustView()
		{
			// Loads the XAML layout; named elements exist only after this call.
			InitializeComponent();
		}
	}
}
