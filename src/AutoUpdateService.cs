/*
 * Checks a Velopack update feed in the background, optionally on the preview channel chosen in a
 * local settings file. It downloads any newer release and then asks the user on the UI thread
 * whether to restart and install it. Any exception is swallowed, so a failed check leaves the
 * running application untouched.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Velopack;
using Velopack.Locators;

namespace AegisSecurityUI {
    internal static class AutoUpdateService {
        private const string UpdateSource = "https://updates.example/updates";
        private const string PreviewChannel = "preview";

        public static async Task CheckForUpdatesAsync() {
            try {
                var options = new UpdateOptions();
                if (IsPreviewChannelSelected()) {
                    options.ExplicitChannel = PreviewChannel;
                }

                var manager = new UpdateManager(UpdateSource, options);
                // Nothing is checked when the manager reports that the application is not
                // installed.
                if (!manager.IsInstalled) {
                    return;
                }

                UpdateInfo update = await manager.CheckForUpdatesAsync();
                // A null result means the feed has no newer release for this channel.
                if (update == null) {
                    return;
                }

                await manager.DownloadUpdatesAsync(update);
                Application application = Application.Current;
                // The application may have exited while the download ran, leaving no dispatcher to
                // show the prompt on.
                if (application == null) {
                    return;
                }

                // The continuation after the await may be on a thread pool thread, so the message
                // box is shown synchronously on the UI thread.
                application.Dispatcher.Invoke(() => {
                    var result = MessageBox.Show(
                        application.MainWindow,
                        "A new AEGIS Blackwall update has been downloaded. Restart now to install it?",
                        "AEGIS Blackwall update ready",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                    if (result == MessageBoxResult.Yes) {
                        // This applies the downloaded update and restarts the application.
                        manager.ApplyUpdatesAndRestart(update);
                    }
                });
            } catch {
                // The application remains usable if the update server is offline.
            }
        }

        /// <summary>
        /// Only the first line starting with the key counts, matched case-insensitively, and only a
        /// trimmed value of 1 selects preview. For example, "releasechannel= 1 " returns true,
        /// while "ReleaseChannel=0" returns false. A missing file, a missing key or a read error
        /// also gives false.
        /// </summary>
        private static bool IsPreviewChannelSelected() {
            try {
                string settingsPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AEGIS Blackwall",
                    "settings.ini");
                if (!System.IO.File.Exists(settingsPath)) {
                    return false;
                }

                foreach (string line in System.IO.File.ReadAllLines(settingsPath)) {
                    if (line.StartsWith("ReleaseChannel=", StringComparison.OrdinalIgnoreCase)) {
                        return line.Substring("ReleaseChannel=".Length).Trim() == "1";
                    }
                }
            } catch {
            }
            return false;
        }
    }
}
