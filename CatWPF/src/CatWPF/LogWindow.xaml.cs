/*
 * Shows a live, timestamped log of what one port receives and replies, and lets the user send it a
 * test command. The constructor subscribes to the port's DataReceived and ReplySent events and
 * builds the title. Closing unsubscribes, saves the window placement and asks the main view model
 * to remove this window. Port events may arrive off the UI thread, so UpdateTextBox marshals them
 * to the dispatcher and drops them once closing has begun.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using CatWPF.Ports;
using CatWPF.Properties;
using Flex.UiWpfFramework.Utils;
using CatWPF.ViewModels;

namespace CatWPF
{
	/// <summary>
	/// Interaction logic for LogWindow.xaml
	/// </summary>
    public partial class LogWindow : Window
    {
		private MainViewModel _mainViewModel = null;
		private PortViewModel _portViewModel = null;
		private IPort _port = null;
		private bool _closing = false;

        public LogWindow(MainViewModel mainViewModel, PortViewModel pvm)
        {
            InitializeComponent();

			this.DataContext = this;

			_mainViewModel = mainViewModel;
			_portViewModel = pvm;

			if (_portViewModel != null)
			{
				_port = _portViewModel.Port;
			}

			if (_port != null)
			{
				_port.DataReceived += new DataReceivedEventHandler(_port_DataReceived);
				_port.ReplySent += new ReplySentEventHandler(_port_ReplySent);
			}

			string portType = "";
			string portInfo = "";
			if (_port != null)
			{
				// The class name with "Port" removed, so WinkeyerPort becomes "Winkeyer".
				portType = _port.GetType().UnderlyingSystemType.Name.Replace("Port", "");
				if (_port.PortComm != null)
				{
					// portInfo stays empty for connection types not listed here, and for serial
					// types other than these two.
					switch (_port.PortComm.PortCommType)
					{
						case PortCommunicationType.Serial:
							switch (_port.PortComm.SerialPortType)
							{
								case SerialPortType.Existing:
									portInfo = _port.PortComm.ExistingSerialPortName;
									break;
								case SerialPortType.FlexVSP:
									portInfo = _port.PortComm.ClientSerialPortName;
									break;
							}
							break;
						case PortCommunicationType.TCP:
							portInfo = "TCP Port " + _port.PortComm.TCPPortNumber.ToString();
							break;
						case PortCommunicationType.UDP:
							portInfo = "UDP Port " + _port.PortComm.UDPPortNumber.ToString();
							break;
					}
				}
			}

			// A TCP connection on port 5000 gives "Log for <type> TCP Port 5000".
			this.Title = "Log for " + portType + " " + portInfo;
			this.Closing += new System.ComponentModel.CancelEventHandler(LogWindow_Closing);
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			WindowPlacement.SetPlacement(this, CatWPF.Properties.Settings.Default.LogWindowPlacement);
		}

		private void LogWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Set first, so updates dispatched after this point are dropped instead of writing to
			// a closing window.
			_closing = true;

			if (_port != null)
			{
				// Removing a fresh delegate works because delegates with the same target and
				// method compare equal.
				_port.DataReceived -= new DataReceivedEventHandler(_port_DataReceived);
				_port.ReplySent -= new ReplySentEventHandler(_port_ReplySent);
			}

			CatWPF.Properties.Settings.Default.LogWindowPlacement = WindowPlacement.GetPlacement(this);
			CatWPF.Properties.Settings.Default.Save();
			
			if (_mainViewModel != null)
			{
				_mainViewModel.RemoveLogWindow(_portViewModel);
			}
		}

		private void _port_DataReceived(string data)
		{
			AddString(data);
		}

		private void _port_ReplySent(string reply)
		{
			AddString(reply);
		}

		private void AddString(string s)
		{
			string d = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
			// Trims surrounding whitespace, including any line ending from the port, then adds
			// exactly one "\n".
			UpdateTextBox(d + " " + s.Trim() + "\n");
		}

		private void UpdateTextBox(string s)
		{
			if (!(this.Dispatcher.CheckAccess()))
			{
				// Invoke blocks the port's thread until the text has been appended.
				this.Dispatcher.Invoke(() =>
				{
					// Checked inside the dispatched call, because the window may start closing
					// between posting and running.
					if (!_closing)
					{
						try
						{
							private_UpdateTextBox(s);
						}
						catch (Exception)
						{
						}
					}
				});
			}
			else
			{
				if (!_closing)
				{
					try
					{
						private_UpdateTextBox(s);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		private void private_UpdateTextBox(string s)
		{
			// Auto-scrolls only if the last line was visible before the append, so a user who has
			// scrolled up keeps their place.
			bool scroll = (txtLog.GetLastVisibleLineIndex() == txtLog.LineCount - 1);
			txtLog.AppendText(s);
			if (scroll)
				txtLog.ScrollToLine(txtLog.LineCount - 1);
		}

		private void btnTest_Click(object sender, RoutedEventArgs e)
		{
			// Runs on the thread pool, so a slow TestCommand does not freeze the UI.
			System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(ExecuteTest), txtTestInput.Text);
		}

		private void ExecuteTest(object state)
		{
			string input = state as string;
			if (input == null || input == "")
				return;

			// For every port class except WinkeyerPort, input ending in ";" has all its semicolons
			// removed, so "AB;CD;" becomes "ABCD".
			if ((_port.GetType().UnderlyingSystemType.Name != "WinkeyerPort") && (input.EndsWith(";")))
			{
				input = input.Replace(";", "");
			}

			string testreply = _port.TestCommand(input);

			if (!(this.Dispatcher.CheckAccess()))
			{
				this.Dispatcher.Invoke(() =>
				{
					txtTestReply.Text = testreply;
				});
			}
			else
			{
				txtTestReply.Text = testreply;
			}
		}

		private void txtTestInput_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Enter does the same as the test button, and the text is read on the UI thread
				// before being queued.
				System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(ExecuteTest), txtTestInput.Text);
			}
		}
	}
}
