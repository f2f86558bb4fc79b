/*
 * Entry point that first runs Velopack's startup handling and then allows only one running
 * instance per session. It does this with a named mutex. A launch that cannot own the mutex
 * signals a named event so that the running instance restores its window, then exits. The owner
 * creates that event, passes it to App's activation monitor before Run, and releases the mutex
 * after the application ends.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using Velopack;
using AegisSecurityUI;

namespace AegisSecurityUI {
    internal static class Program {
        private const string InstanceMutexName =
            @"Local\AEGIS.Blackwall.Desktop.SingleInstance";
        private const string ActivationEventName =
            @"Local\AEGIS.Blackwall.Desktop.Activate";

        [STAThread]
        public static void Main(string[] args) {
            // This runs first so that Velopack's startup handling happens before the instance
            // check or any UI.
            VelopackApp.Build().Run();

            // Because initiallyOwned is true, createdNewInstance reports whether this process now
            // holds the mutex.
            using (Mutex instanceMutex = new Mutex(true, InstanceMutexName, out bool createdNewInstance)) {
                bool ownsInstance = createdNewInstance;
                bool waitForInstance = args.Any(argument =>
                    string.Equals(argument, "--wait-for-instance", StringComparison.OrdinalIgnoreCase));
                // With the flag, a launch that finds the mutex held waits up to 15 seconds for it
                // instead of giving up at once.
                if (!ownsInstance && waitForInstance) {
                    try {
                        ownsInstance = instanceMutex.WaitOne(TimeSpan.FromSeconds(15), false);
                    } catch (AbandonedMutexException) {
                        ownsInstance = true;
                    }
                }
                if (!ownsInstance) {
                    SignalExistingInstance();
                    return;
                }

                try {
                    // AutoReset makes each Set wake the monitor's wait once.
                    using (EventWaitHandle activationEvent = new EventWaitHandle(
                        false,
                        EventResetMode.AutoReset,
                        ActivationEventName)) {
                        App application = new App();
                        application.InitializeComponent();
                        application.StartInstanceActivationMonitor(activationEvent);
                        application.Run();
                    }
                } finally {
                    try {
                        // ReleaseMutex throws ApplicationException when this thread does not own
                        // the mutex, and that exception is ignored.
                        instanceMutex.ReleaseMutex();
                    } catch (ApplicationException) {
                    }
                }
            }
        }

        /// <summary>
        /// If the event does not exist yet or cannot be opened, the launch exits without
        /// signalling.
        /// </summary>
        private static void SignalExistingInstance() {
            try {
                using (EventWaitHandle activationEvent = EventWaitHandle.OpenExisting(ActivationEventName)) {
                    activationEvent.Set();
                }
            } catch (WaitHandleCannotBeOpenedException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }
}
