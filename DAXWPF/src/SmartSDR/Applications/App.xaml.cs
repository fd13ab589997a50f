/*
 * Runs the WPF application as a single instance. The constructor first claims a named mutex; if
 * another instance holds it, it brings that instance's window forward and exits the process. It
 * then hooks the dispatcher, AppDomain and task-scheduler exception events, and each shows a
 * message box built by GenerateMessageFromException. The application shuts down when its main
 * window closes, and the Exit handler releases the mutex only if this instance created it.
 */
using System;
using System.Windows;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using System.Threading.Tasks;
using Flex.Util;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.Applications
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
		/// <summary>
		/// The cast succeeds only while this App is the current application.
		/// </summary>
		public static App Me => (App)Application.Current;
		private Mutex _instanceMutex;
        private const string AppMutexName = "MiroLix.DAX";
		/// <summary>
		/// True only when this process created the mutex. OpenAppMutex uses it to decide whether to
		/// exit, and CloseAppMutex uses it to decide whether to release.
		/// </summary>
		private bool _appMutexExists;
		/// <summary>
		/// Falls back to an empty string when the assembly has no version.
		/// </summary>
		private readonly string _version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;

		public App()
		{
			// The check runs first, so a second instance exits before any handler is registered or
			// any window is shown.
			OpenAppMutex();

			System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			DispatcherUnhandledException += App_DispatcherUnhandledException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

			ShutdownMode = ShutdownMode.OnMainWindowClose;
			Exit += App_Exit;
		}

		private void App_Exit(object sender, ExitEventArgs e)
		{
			CloseAppMutex();
		}

		#region Exception Handling

		private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			Exception? ex = e.Exception;
			if (ex is null)
				return;

			MessageBox.Show(GenerateMessageFromException(ex), "Unhandled Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Exception? ex = e.ExceptionObject as Exception;
			if (ex is null)
				return;

			MessageBox.Show(GenerateMessageFromException(ex), "Unhandled Error (Non-UI Thread)", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
		{
			Exception? ex = e.Exception;
			if (ex is null)
				return;

			MessageBox.Show(GenerateMessageFromException(ex), "Unhandled Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private string GenerateMessageFromException(Exception ex)
		{
			// Example: an outer exception wrapping an inner one yields the outer message, then the
			// inner message and the inner stack trace. The outer stack trace is omitted in that
			// case.
			string errorMessage = $"DAX (v{_version}): An unhandled error has occurred: {(ex.Message)}";

			if (ex.InnerException is not null)
			{
				errorMessage += $"\n\nInner Exception: {ex.InnerException.Message}";
				errorMessage += $"\n\n{ex.InnerException.StackTrace}";
            }
			else
			{
                errorMessage += $"\n\n{ex.StackTrace}";
            }
			
			return errorMessage;
        }
		#endregion

		public IDialogService DialogService { get; } = new DialogService();

		private static void FocusOtherProcess()
		{
			// The title is built from this assembly's full version, so only a window showing the
			// same version is found.
			IntPtr ptr = WindowHelper.SearchForWindow("", $"SmartSDR DAX v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
			if (ptr != IntPtr.Zero)
				_ = Win32.SetForegroundWindow(ptr);
		}

		#region Mutex Code

		private void OpenAppMutex()
		{
			try
			{
				// If the mutex already exists, _appMutexExists stays false and the process exits
				// below.
				_instanceMutex = Mutex.OpenExisting(AppMutexName);
			}
			catch (WaitHandleCannotBeOpenedException)
			{
				// The new mutex is owned from creation, and the out flag is true when the name was
				// newly created.
				_instanceMutex = new Mutex(true, AppMutexName, out _appMutexExists);
			}

			if (_appMutexExists)
				return;

			FocusOtherProcess();
			_instanceMutex = null;
			// Environment.Exit ends the process without raising Exit, so CloseAppMutex does not
			// run on this path.
			Environment.Exit(0);
		}

		private void CloseAppMutex()
		{
			if (!_appMutexExists)
				return;

			try
			{
				// ReleaseMutex throws unless the calling thread owns the mutex, so failures are
				// swallowed during shutdown.
				_instanceMutex.ReleaseMutex();
			}
			catch (Exception)
			{
				// Just trying to clean up
			}
		}
		#endregion
	}
}
