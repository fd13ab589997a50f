/*
 * Shows one message in a bubble, marks its severity by checking one of three boxes, and removes
 * itself from its hosting BubbleWindow after ten seconds. A DispatcherTimer started in the
 * constructor drives the removal; Close only stops that timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Flex.Smoothlake.FlexLib;

namespace SmartSDR
{
	/// <summary>
	/// Interaction logic for ExceptionBubble.xaml
	/// </summary>
	public partial class ExceptionBubble : UserControl
	{
		private string _message;
		private DispatcherTimer timer;

		public ExceptionBubble(MessageSeverity severity, string msg)
		{
			InitializeComponent();

			// setup the closing timer
			timer = new DispatcherTimer();
			timer.Interval = new System.TimeSpan(0, 0, 10);	// 10 seconds
			timer.Tick += Timer_Tick;
			timer.Start();

			// setup the display
			_message = msg;

			// A severity outside these three cases leaves every box unchecked.
			switch(severity)
			{
				case MessageSeverity.Information:
					chkboxInfo.IsChecked = true;
					break;
				case MessageSeverity.Warning:
					chkboxWarning.IsChecked = true;
					break;
				case MessageSeverity.Error:
					chkboxError.IsChecked = true;
					break;
			}
			
			txtExceptionMessage.Text = _message;
		}

		private void Timer_Tick(object sender, System.EventArgs e)
		{
			BubbleWindow bubblePopup = (BubbleWindow)Window.GetWindow(this);
			// If the control has no window yet, the timer keeps running and tries again on the
			// next tick.
			if(bubblePopup == null) return;

			bubblePopup.RemoveBubble(this);
			timer.Stop();
		}

		public void Close()
		{
			timer.Stop();
		}
	}
}
