namespace SmartSDR;

/// <summary>
/// Interaction logic for SliderMarker.xaml
/// </summary>
public partial class SliderMarker
{
	public SliderMarker()
	{
		// Builds the visual tree declared in SliderMarker.xaml.
		InitializeComponent();
	}
}
