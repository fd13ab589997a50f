/*
 * Runs the WPF application's startup and shutdown. The constructor first claims a named
 * system-wide mutex so that only one copy runs; a second copy brings the running window forward
 * and exits. It then checks for a driver DLL and a Windows service, and exits with a message if
 * either is missing. Next it hooks the dispatcher, AppDomain, Flex.Util and task-scheduler
 * exception handlers. The Exit event releases the mutex that OpenAppMutex claimed.
 */
using CatWPF;
using CatWPF.Properties;
using CatWPF.ViewModels;
using Flex.UiWpfFramework.Mvvm;
using Flex.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Flex.Smoothlake.FlexLib;

namespace SmartSDR.Applications
{
    public partial class App : Application
    {
        /// <summary>
        /// Named system-wide, so every process that uses this string shares one mutex.
        /// </summary>
        private const string APP_MUTEX_NAME = "MiroLix.SmartSDRCAT";
        private Mutex _instanceMutex;

        public static App Me
        {
            get { return (App)Current; }
        }

        public IDialogService DialogService { get; } = new DialogService();

        /// <summary>
        /// Falls back to an empty string when the assembly has no version, so error messages show
        /// "(v)".
        /// </summary>
        private readonly string _version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;

        private bool _appMutexExists;
        public App()
        {
            // Runs before the requirement checks, so a second copy exits without showing their
            // message boxes.
            OpenAppMutex();
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            // check for system requirements
            if (!VspDriverIsPresent())
            {
                MessageBox.Show("SmartSDR CAT requires the MiroLix Systems FlexVSP driver to be installed.  Please " +
                    "reinstall SmartSDR to install this driver.",
                    "MiroLix Systems SmartSDR CAT Warning", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);

                // Exits with code 0 even though startup failed.
                System.Environment.Exit(0);
            }

            if (!VspServiceIsRunning())
            {
                MessageBox.Show("SmartSDR CAT requires the MiroLix Systems FlexVSP service to be installed and " +
                    "running. Please submit a HelpDesk support ticket for assistance in resolving this error.",
                    "MiroLix Systems SmartSDR CAT Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);

                System.Environment.Exit(0);
            }

            // hook handlers
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // The handler receives SuppressBenignSerialPortRace as a predicate, so only exceptions
            // it accepts are kept from ending the process.
            ExceptionHandling.SetUnhandledExceptionHandler(SuppressBenignSerialPortRace);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            Exit += App_Exit;
        }

        private void App_Exit(object? sender, ExitEventArgs e)
        {
            CloseAppMutex();
        }

        private static bool VspDriverIsPresent()
        {
            return File.Exists(
                Path.Combine(
                    System.Environment.ExpandEnvironmentVariables("%windir%"),
                    "System32",
                    "ftvspkapi.dll"));
        }

        private static bool VspServiceIsRunning()
        {
            bool is_running = false;

            // Looking up a service that does not exist throws InvalidOperationException on Refresh
            // or Status, which returns false at once.
            using (ServiceController sc = new ServiceController("Virtual Serial Port Kit service"))
            {
                // The i++ < 60 test allows 60 polls with 1 s sleeps between them, so startup can
                // block for about a minute while the service starts.
                for (int i = 0; (!is_running) && (i++ < 60); )
                {
                    try
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running)
                            is_running = true;
                        else
                            System.Threading.Thread.Sleep(1000);
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                }
                return is_running;
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var ex = e.Exception;
            if (ex == null)
                return;

            // e.Handled is left false, so after the box closes the dispatcher still treats the
            // exception as unhandled.
            MessageBox.Show(GenerateMessageFromException(ex), "Unhandled Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not derive from Exception; anything else shows no message.
            var ex = e.ExceptionObject as Exception;
            if (ex == null)
                return;

            MessageBox.Show(GenerateMessageFromException(ex), "Unhandled Error (Non-UI Thread)", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // An ObjectDisposedException raised from the serial port's event loop is treated as
        // benign and only traced. Returning true keeps the process running, which returning
        // from the AppDomain handler cannot do.
        private static bool SuppressBenignSerialPortRace(Exception ex)
        {
            if (!IsBenignSerialPortRace(ex)) return false;
            Trace.WriteLine("Suppressed SerialPort EventLoopRunner race: " + ex);
            return true;
        }

        private static bool IsBenignSerialPortRace(Exception ex)
        {
            if (ex is not ObjectDisposedException) return false;
            // If StackTrace is null, the lifted comparison null < 0 is false, so control reaches
            // the next check, where null >= 0 is also false and the result is false.
            if (ex.StackTrace?.IndexOf("DangerousAddRef", StringComparison.Ordinal) < 0) return false;
            // Both substrings must appear, so an ObjectDisposedException thrown elsewhere still
            // goes on to the other handlers.
            return ex.StackTrace?.IndexOf("System.IO.Ports.SerialStream", StringComparison.Ordinal) >= 0;
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            var ex = e.Exception;
            if (ex == null)
                return;
            // Marking the exception observed stops the task scheduler from escalating it; the
            // exception is only traced.
            e.SetObserved();
            System.Diagnostics.Trace.WriteLine($"TaskScheduler_UnobservedTaskException: {ex}");
        }

        private string GenerateMessageFromException(Exception ex)
        {
            string reply;

            reply = "SmartSDR CAT (v" + _version + "): An unhandled error has occurred: " + ex.Message;

            // When there is an inner exception, its message and stack trace are shown and the
            // outer stack trace is left out. For example, a wrapper around an IOException shows
            // the wrapper's message, then the IOException's message and stack.
            if (ex.InnerException != null)
            {
                reply += "\n\nInner Exception: " + ex.InnerException.Message;
                reply += "\n\n" + ex.InnerException.StackTrace;
            }
            else
                reply += "\n\n" + ex.StackTrace;


            return reply;
        }

        private static void FocusOtherProcess()
        {
            // Searches by window title so the copy that is already running can be brought to the
            // front.
            nint ptr = WindowHelper.SearchForWindow("", "SmartSDR CAT");
            if (ptr != IntPtr.Zero)
                Win32.SetForegroundWindow(ptr);
        }

        /// <summary>
        /// Check to see if this is the only instance of the app.
        /// </summary>
        private void OpenAppMutex()
        {
            try
            {
                // Opening succeeds only if another process created the mutex; _appMutexExists then
                // keeps its default of false, so this copy exits.
                _instanceMutex = Mutex.OpenExisting(APP_MUTEX_NAME);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // This process asks to own the mutex, and _appMutexExists becomes true only if
                // this call created it. It is false if another process created it between
                // OpenExisting and this call.
                _instanceMutex = new Mutex(true, APP_MUTEX_NAME, out _appMutexExists);
            }

            if (!_appMutexExists)
            {
                FocusOtherProcess();
                _instanceMutex = null;
                Environment.Exit(0);
            }
        }

        private void CloseAppMutex()
        {
            // if we don't own the mutex any more, letting go of it causes an exception.
            if (!_appMutexExists)
                return;

            try
            {
                // Any exception from the release is swallowed, so shutdown continues.
                _instanceMutex.ReleaseMutex();
            }
            catch (Exception)
            {
                // the mutex is already released or it's in the process of being released to another thread.
                // In any event, we don't need to do anything.
            }
        }
    }
}
