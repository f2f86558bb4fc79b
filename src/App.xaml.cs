/*
 * Configures the WPF application at startup and tears down its background wait at exit. Startup
 * sets the process's explicit taskbar identity, routes unhandled exceptions from the AppDomain,
 * the dispatcher and unobserved tasks to CrashLogService, and queues an update check for when the
 * UI is idle. A thread-pool wait on the activation event passed in by the caller restores the main
 * window each time the event is signalled, and OnExit unregisters that wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace AegisSecurityUI {
    public partial class App : Application {
        private RegisteredWaitHandle activationRegistration;

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string appId);

        protected override void OnStartup(StartupEventArgs e) {
            try {
                // Failures in this shell call are swallowed so that startup goes on even if the
                // identity cannot be set.
                SetCurrentProcessExplicitAppUserModelID("AEGIS.Blackwall.Desktop");
            } catch {
            }
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                CrashLogService.WriteLog("AppDomain.UnhandledException", args.ExceptionObject as Exception);
            DispatcherUnhandledException += (sender, args) => {
                CrashLogService.WriteLog("Dispatcher.UnhandledException", args.Exception);
                // Marking the exception handled keeps the dispatcher running, so UI-thread
                // exceptions are logged without ending the application.
                args.Handled = true;
            };
            TaskScheduler.UnobservedTaskException += (sender, args) => {
                CrashLogService.WriteLog("TaskScheduler.UnobservedTaskException", args.Exception);
                args.SetObserved();
            };

            base.OnStartup(e);
            // ApplicationIdle defers the check until pending startup and rendering work has been
            // processed; the async lambda is fire-and-forget.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () =>
                await AutoUpdateService.CheckForUpdatesAsync()));
        }

        internal void StartInstanceActivationMonitor(EventWaitHandle activationEvent) {
            // The callback runs on a thread pool thread after every signal, because
            // executeOnlyOnce is false; Timeout.Infinite means it never fires on a timeout.
            activationRegistration = ThreadPool.RegisterWaitForSingleObject(activationEvent, (_, __) => {
                Dispatcher.BeginInvoke(new Action(() => {
                    // The window may be missing during shutdown or before it is created, so the
                    // restore is skipped then.
                    MainWindow window = Current == null
                        ? null
                        : Current.MainWindow as MainWindow;
                    if (window != null) {
                        window.RestoreFromTray();
                    }
                }));
            }, null, Timeout.Infinite, false);
        }

        protected override void OnExit(ExitEventArgs e) {
            if (activationRegistration != null) {
                // Unregister(null) stops further callbacks without signalling any handle.
                activationRegistration.Unregister(null);
                activationRegistration = null;
            }
            base.OnExit(e);
        }
    }
}
