/*
 * Starts the WPF application. A named mutex keeps only one instance running. Hidden command-line
 * switches set the SmartLink host and port and can force software rendering. Unhandled exceptions
 * from the UI thread, other threads and unobserved tasks become error dialogs. The constructor
 * checks the mutex before parsing options, then attaches the exception and exit handlers. On exit,
 * settings are saved and the mutex is released only by the instance that created it.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Flex.Util;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommandLine;

namespace SmartSDR.Applications
{
    /// <summary>
    /// Hidden switches bound by the CommandLine parser. Unset values stay null or false, so the App
    /// defaults stay in place.
    /// </summary>
    public class Options
    {
        [Option("smartlink-host", Required = false, Hidden = true)]
        public string SmartlinkHost { get; set; }

        /// <summary>
        /// Nullable so that a missing switch can be told apart from a given value; Init rejects
        /// values outside 1 to 65535.
        /// </summary>
        [Option("smartlink-port", Required = false, Hidden = true)]
        public int? SmartlinkPort { get; set; }

        [Option("software-rendering", Hidden = true, Required = false, Default = false)]
        public bool SoftwareRendering { get; set; }
    }

    public partial class App : System.Windows.Application
    {
        private Mutex _instanceMutex;
        private const string APP_MUTEX_NAME = "MiroLix.SmartSDR";
        /// <summary>
        /// True only when this process created the named mutex. If OpenExisting succeeds, it stays
        /// false, which marks this process as a second instance.
        /// </summary>
        private bool _appMutexExists;

        public static new App Me => (App)Application.Current;

        public IDialogService DialogService { get; } = new DialogService();
        /// <summary>
        /// The assembly version shown in error messages, or empty when there is no version.
        /// </summary>
        private readonly string _version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;

        /// <summary>
        /// Defaults used unless Init overrides them from --smartlink-host or --smartlink-port.
        /// </summary>
        public string SmartlinkHost { get; private set; } = "smartlink.example";
        public int SmartlinkPort { get; private set; } = 443;

        public App()
        {
            // The single-instance check runs before Init parses options.
            OpenAppMutex();
            Init();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // The application ends when the main window closes, even if other windows are still
            // open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            Exit += App_Exit;
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            // keep what the windows wrote without saving (placements, layouts) as they closed
            Settings.Default.Save();
            // CloseAppMutex does nothing in an instance that did not create the mutex.
            CloseAppMutex();
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            if (ex is null) return;
            // Handled is left unset, so the dispatcher's default handling still follows once the
            // box is closed.
            MessageBox.Show(GenerateMessageFromException(ex), "Unhandled Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Thrown objects that are not Exceptions have no message or stack trace to show, so
            // they are ignored.
            if (e.ExceptionObject is not Exception ex)
            {
                return;
            }

            if (IsBenignSerialPortRace(ex))
            {
                Trace.WriteLine("Suppressed SerialPort EventLoopRunner race: " + ex?.ToString());
                return;
            }

            ShowFatalError("Unhandled Error (Non-UI Thread)", GenerateMessageFromException(ex));
        }

        // The program ends after this error: it is shown, on the UI thread, before it does
        private void ShowFatalError(string header, string description) => Dispatcher.Invoke(() =>
        {
            // Dispatcher.Invoke holds the calling thread until ShowDialog returns.
            var popup = new FatalErrorPopup { Title = header };
            popup.lblHeader.Text = header;
            popup.lblDesc.Text = description;
            popup.ShowDialog();
        });

        // Detects the race in SerialStream's background event loop, where DangerousAddRef
        // hits an already-disposed serial port handle after the port has been closed.
        private static bool IsBenignSerialPortRace(Exception ex)
        {
            // Both substrings must appear in the stack trace. A null StackTrace makes each lifted
            // comparison false. Example: an ObjectDisposedException thrown from DangerousAddRef
            // inside System.IO.Ports.SerialStream returns true.
            return ex is ObjectDisposedException
                && ex.StackTrace?.IndexOf("DangerousAddRef", StringComparison.Ordinal) >= 0
                && ex.StackTrace?.IndexOf("System.IO.Ports.SerialStream", StringComparison.Ordinal) >= 0;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            AggregateException ex = e.Exception;
            if (ex is null) return;
            // The detail shown comes from the AggregateException's first inner exception, through
            // GenerateMessageFromException.
            MessageBox.Show(GenerateMessageFromException(ex), "Unhandled Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private string GenerateMessageFromException(Exception ex)
        {
            string message = $"SmartSDR (v{_version}): An unhandled error has occurred: " + ex.Message;
            // When there is an inner exception, its message and stack trace replace the outer
            // stack trace. For example, an AggregateException wrapping an IOException shows the
            // IOException's trace.
            if (ex.InnerException is not null)
            {
                message += "\n\nInner Exception: " + ex.InnerException.Message;
                message += "\n\n" + ex.InnerException.StackTrace;
            }
            else
            {
                message += "\n\n" + ex.StackTrace;
            }

            return message;
        }

        private void Init()
        {
            // If parsing fails, for example on a malformed value, shutdown is requested.
            Parser.Default.ParseArguments<Options>(Environment.GetCommandLineArgs())
                .WithParsed((o) =>
                {
                    if (!string.IsNullOrEmpty(o.SmartlinkHost))
                        SmartlinkHost = o.SmartlinkHost;

                    if (o.SmartlinkPort.HasValue)
                    {
                        // Example: --smartlink-port 70000 fails this check, prints a message and
                        // requests shutdown, leaving SmartlinkPort at 443.
                        if (o.SmartlinkPort is < 1 or > 65535)
                        {
                            Console.WriteLine("Invalid smartlink port");
                            Shutdown();
                            return;
                        }
                        SmartlinkPort = o.SmartlinkPort ?? 443;
                    }

                    // Applies to the whole process and is set before any window is created.
                    if (o.SoftwareRendering)
                        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                })
                .WithNotParsed((_) =>
                {
                    Shutdown();
                });

            // Sets the default desired frame rate of every Timeline to 20 frames per second,
            // unless an animation sets its own.
            Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = 20 });
        }

        private static void FocusOtherProcess()
        {
            // A result of IntPtr.Zero means no window matched, and nothing is brought forward.
            nint hWnd = WindowHelper.SearchForWindow("", "SmartSDR-Win");
            if (hWnd != IntPtr.Zero)
            {
                Win32.SetForegroundWindow(hWnd);
            }
        }

        private void OpenAppMutex()
        {
            try
            {
                // Opening succeeds only when the name already exists, which leaves _appMutexExists
                // false.
                _instanceMutex = Mutex.OpenExisting(APP_MUTEX_NAME);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Creates the mutex and owns it from the start; the out flag is true when this
                // call created it.
                _instanceMutex = new Mutex(true, APP_MUTEX_NAME, out _appMutexExists);
            }

            if (!_appMutexExists)
            {
                FocusOtherProcess();
                _instanceMutex = null;
                Current.Shutdown();
            }
        }

        private void CloseAppMutex()
        {
            if (!_appMutexExists) return;
            try
            {
                // ReleaseMutex throws if the calling thread does not own the mutex. Any exception
                // is ignored so that exit can continue.
                _instanceMutex.ReleaseMutex();
            }
            catch (Exception) { }
        }
    }
}
