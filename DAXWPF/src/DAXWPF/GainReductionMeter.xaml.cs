/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using System.CodeDom.Compiler;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DAXWPF
{
	public partial class GainReductionMeter : UserControl
	{
		public GainReductionMeter()
		{
			InitializeComponent();
		}
	}
}
