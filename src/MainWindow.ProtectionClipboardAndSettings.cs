/*
 * Fills several panels of the main window from live system state, keeping the slow reads off the
 * UI thread. It shows listening ports and a remote host count, turns Microsoft Defender and
 * firewall state into an alert banner and notifications, shows pending reboot and installed update
 * details from Windows Update, and runs a clipboard auto-clear guard, a crash log list and a
 * settings export and import. Slow reads run PowerShell inside BackgroundWorker DoWork handlers.
 * Their RunWorkerCompleted handlers run back on the UI thread, store the result and update the
 * controls. The alert code keeps the last known protection state between calls so it can notify
 * only when a protection goes from on to off. The clipboard handlers and settings import share the
 * preferences dictionary: the toggle and delay handlers write it, and ApplyPreferencesToControls
 * pushes it back into the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace AegisSecurityUI
{
    public partial class MainWindow : Window
    {
        #region Listening Ports

        /// <summary>
        /// Rebuilds the listening ports list on each call and sets the remote host count. The panel
        /// is cleared first so that repeated refreshes don't stack rows.
        /// </summary>
        private void ApplyListeningPorts(ConnectionsStatus status)
        {
            // Returns without drawing anything while the panel control does not exist.
            if (AegisCoreListeningPortsPanel == null)
            {
                return;
            }
            AegisCoreListeningPortsPanel.Children.Clear();
            // A missing or unavailable status shows a dash for the host count and one warning line
            // instead of rows.
            if (status == null || !status.Available)
            {
                AegisCoreRemoteHostsText.Text = "—";
                AegisCoreListeningPortsPanel.Children.Add(new TextBlock { Text = "Listening ports are unavailable.", Foreground = new SolidColorBrush(Color.FromRgb(249, 198, 106)) });
                return;
            }
            List<RawConnection> active = status.Raw
                .Where(c => c.State.Equals("Established", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(c.RemoteAddress) && c.RemoteAddress != "0.0.0.0" && c.RemoteAddress != "::")
                .ToList();
            List<RawConnection> listening = status.Raw.Where(c => c.State.Equals("Listen", StringComparison.OrdinalIgnoreCase)).ToList();
            // The host count is the number of distinct remote addresses, so three connections to
            // the same address count as one host.
            AegisCoreRemoteHostsText.Text = active.Select(c => c.RemoteAddress).Distinct().Count().ToString();
            // Keeps one row per process and port pair, so a process listening on the same port
            // more than once shows a single row. Rows are sorted by process name, ignoring case,
            // and capped at 60.
            List<RawConnection> rows = listening
                .GroupBy(c => new { Process = c.ProcessName, Port = c.LocalPort })
                .Select(g => g.First())
                .OrderBy(c => c.ProcessName, StringComparer.OrdinalIgnoreCase)
                .Take(60)
                .ToList();
            if (rows.Count == 0)
            {
                AegisCoreListeningPortsPanel.Children.Add(new TextBlock { Text = "No listening ports were found.", Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)) });
                return;
            }
            foreach (RawConnection r in rows)
            {
                // Each row is a two-column grid: the process name fills the left column and is
                // trimmed with an ellipsis, and the port sits in an auto-sized right column.
                Grid row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock { Text = r.ProcessName, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                TextBlock port = new TextBlock { Text = "Port " + r.LocalPort, Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(port, 1);
                row.Children.Add(port);
                AegisCoreListeningPortsPanel.Children.Add(row);
            }
        }

        #endregion

        #region Protection Changed Alerts

        /// <summary>
        /// Works out which protections are off, sends a notification for each one that changed from
        /// on to off since the last call, and shows or hides the banner. A local value left null
        /// means that source could not be read this time. A null value neither triggers a
        /// notification nor replaces the remembered state.
        /// </summary>
        private void EvaluateProtectionAlerts()
        {
            if (ProtectionAlertBanner == null)
            {
                return;
            }
            List<string> offIssues = new List<string>();
            bool? realtime = null, tamper = null, firewall = null;
            if (currentDefenderStatus != null && currentDefenderStatus.Available)
            {
                // Real-time protection counts as on when both Defender antivirus and its real-time
                // scanning are on, or when a third-party antivirus is active. The && binds tighter
                // than the ||.
                realtime = currentDefenderStatus.AntivirusEnabled && currentDefenderStatus.RealTimeProtectionEnabled || currentDefenderStatus.ThirdPartyAntivirusActive;
                if (!realtime.Value) { offIssues.Add("Real-time protection is off"); }
                tamper = currentDefenderStatus.TamperProtected;
                if (!tamper.Value) { offIssues.Add("Tamper protection is off"); }
            }
            // The firewall is judged only when at least one profile was counted, and it counts as
            // on only when every profile is enabled. For example, 2 enabled out of 3 gives false
            // and the issue text "2 of 3 firewall profiles are off".
            if (currentNetworkStatus != null && currentNetworkStatus.FirewallProfiles > 0)
            {
                firewall = currentNetworkStatus.FirewallEnabledProfiles == currentNetworkStatus.FirewallProfiles;
                if (!firewall.Value) { offIssues.Add(currentNetworkStatus.FirewallEnabledProfiles + " of " + currentNetworkStatus.FirewallProfiles + " firewall profiles are off"); }
            }

            // Notifications fire only on a transition: the remembered value must be true and the
            // new value false. A first reading of false, while the remembered value is still null,
            // shows the banner but sends no notification.
            if (lastRealtimeProtectionOk == true && realtime == false)
            {
                ShowAppNotification("Protection alert", "Real-time protection was turned off.", true);
            }
            if (lastTamperProtectionOk == true && tamper == false)
            {
                ShowAppNotification("Protection alert", "Tamper protection was turned off.", true);
            }
            if (lastFirewallOk == true && firewall == false)
            {
                ShowAppNotification("Protection alert", "A Windows Firewall profile was turned off.", true);
            }
            // Remembered states change only from readable sources, so an unreadable source between
            // two good reads does not hide a change.
            if (realtime.HasValue) { lastRealtimeProtectionOk = realtime; }
            if (tamper.HasValue) { lastTamperProtectionOk = tamper; }
            if (firewall.HasValue) { lastFirewallOk = firewall; }

            // With no issues, both keys are reset, so a later issue shows the banner even if it
            // matches one that was dismissed earlier.
            if (offIssues.Count == 0)
            {
                currentProtectionAlertKey = null;
                dismissedProtectionAlertKey = null;
                ProtectionAlertBanner.Visibility = Visibility.Collapsed;
                return;
            }
            // The key is the issue list itself, so the banner stays dismissed only while exactly
            // the same issues persist. Any change in the issues, including new firewall counts,
            // makes a different key and shows the banner again.
            currentProtectionAlertKey = String.Join("|", offIssues.ToArray());
            ProtectionAlertBannerText.Text = String.Join("  ·  ", offIssues.ToArray());
            ProtectionAlertBanner.Visibility = currentProtectionAlertKey == dismissedProtectionAlertKey ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Records the current issue set so that EvaluateProtectionAlerts keeps the banner hidden
        /// until that set changes.
        /// </summary>
        private void ProtectionAlertDismiss_Click(object sender, RoutedEventArgs e)
        {
            dismissedProtectionAlertKey = currentProtectionAlertKey;
            ProtectionAlertBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Goes to the dashboard by calling the navigation handler as if the dashboard button had
        /// been clicked.
        /// </summary>
        private void ProtectionAlertReview_Click(object sender, RoutedEventArgs e)
        {
            Nav_Click(DashboardNavButton, new RoutedEventArgs());
        }

        /// <summary>
        /// Reads Defender status on a worker thread and re-evaluates the alerts when it finishes.
        /// If the worker itself throws, currentDefenderStatus becomes null and the alert code skips
        /// the Defender checks.
        /// </summary>
        private void RefreshDefenderStatus()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs args) { args.Result = ReadDefenderStatus(); };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
            {
                currentDefenderStatus = args.Error == null ? args.Result as DefenderStatus : null;
                EvaluateProtectionAlerts();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs one PowerShell script that prints key=value lines and parses them into a
        /// DefenderStatus. If anything in the try block throws, the status comes back with
        /// Available false and the defaults it had so far.
        /// </summary>
        private static DefenderStatus ReadDefenderStatus()
        {
            DefenderStatus status = new DefenderStatus();
            try
            {
                // Network protection, controlled folder access and cloud protection (MAPS
                // reporting) are printed as their raw mode numbers.
                string output = RunPowerShell(
                    "$s = Get-MpComputerStatus -ErrorAction Stop; $p = Get-MpPreference -ErrorAction Stop; " +
                    "'AntivirusEnabled=' + $s.AntivirusEnabled; 'RealTimeProtectionEnabled=' + $s.RealTimeProtectionEnabled; 'BehaviorMonitorEnabled=' + $s.BehaviorMonitorEnabled; " +
                    "'TamperProtected=' + $s.IsTamperProtected; 'RunningMode=' + $s.AMRunningMode; " +
                    "'NetworkProtection=' + [int]$p.EnableNetworkProtection; 'ControlledFolderAccess=' + [int]$p.EnableControlledFolderAccess; 'CloudProtection=' + [int]$p.MAPSReporting");
                using (StringReader reader = new StringReader(output))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lines with no "=", or with "=" as their first character, are skipped,
                        // and so are blank lines.
                        int separator = line.IndexOf('=');
                        if (separator <= 0)
                        {
                            continue;
                        }
                        // Each value is read both ways: flag is true only for "True" in any case,
                        // and number stays 0 when the text is not an integer. For example,
                        // "CloudProtection=2" stores 2, while RunningMode keeps the raw text.
                        string value = line.Substring(separator + 1).Trim();
                        bool flag = value.Equals("True", StringComparison.OrdinalIgnoreCase);
                        int number;
                        int.TryParse(value, out number);
                        // Keys that are not listed fall through the switch and are ignored.
                        switch (line.Substring(0, separator))
                        {
                            case "AntivirusEnabled": status.AntivirusEnabled = flag; break;
                            case "RealTimeProtectionEnabled": status.RealTimeProtectionEnabled = flag; break;
                            case "BehaviorMonitorEnabled": status.BehaviorMonitorEnabled = flag; break;
                            case "TamperProtected": status.TamperProtected = flag; break;
                            case "RunningMode": status.RunningMode = value; break;
                            case "NetworkProtection": status.NetworkProtection = number; break;
                            case "ControlledFolderAccess": status.ControlledFolderAccess = number; break;
                            case "CloudProtection": status.CloudProtection = number; break;
                        }
                    }
                }
                status.Available = true;
            }
            catch
            {
                status.Available = false;
            }
            return status;
        }

        /// <summary>
        /// Offers the recommended Defender settings in a dialog, each marked with its current
        /// state. The chosen settings are applied through one elevated PowerShell command on a
        /// worker thread.
        /// </summary>
        private void EnableRecommended_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while an earlier change is still running. This flag and the disabled
            // button keep two elevated commands from overlapping.
            if (securityChangeRunning)
            {
                return;
            }
            // Works from a local reference, because a background refresh can replace
            // currentDefenderStatus while the dialog is open.
            DefenderStatus defender = currentDefenderStatus;
            if (defender == null || !defender.Available)
            {
                MessageBox.Show("Microsoft Defender's status has not been read yet, so recommended protection can't be offered. Try again in a moment.", "Security", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each key is the Set-MpPreference setting that turns its protection on, so the
            // selected keys make up the command.
            RecommendedProtectionDialog dialog = new RecommendedProtectionDialog(new[]
            {
                new RecommendedProtectionOption { Key = "-DisableRealtimeMonitoring $false", Title = "Real-time protection", Description = "Scans files and programs as they are opened, downloaded or run.", Enabled = defender.RealTimeProtectionEnabled },
                new RecommendedProtectionOption { Key = "-DisableBehaviorMonitoring $false", Title = "Behavior monitoring", Description = "Watches running programs for suspicious behavior.", Enabled = defender.BehaviorMonitorEnabled },
                new RecommendedProtectionOption { Key = "-MAPSReporting Advanced", Title = "Cloud-delivered protection", Description = "Asks Microsoft's cloud about new threats for faster detection.", Enabled = defender.CloudProtection > 0 },
                new RecommendedProtectionOption { Key = "-EnableNetworkProtection Enabled", Title = "Network protection", Description = "Blocks connections to dangerous websites and domains in every app.", Enabled = defender.NetworkProtection == 1 },
                new RecommendedProtectionOption { Key = "-EnableControlledFolderAccess Enabled", Title = "Controlled folder access (ransomware protection)", Description = "Stops untrusted apps from changing files in protected folders.", Enabled = defender.ControlledFolderAccess == 1 }
            }) { Owner = this };
            // Cancelling, or confirming with nothing selected, changes nothing.
            if (dialog.ShowDialog() != true || dialog.SelectedKeys.Count == 0)
            {
                return;
            }

            // The selected keys are joined with spaces. Choosing cloud and network protection, for
            // example, can give "Set-MpPreference -MAPSReporting Advanced -EnableNetworkProtection
            // Enabled".
            string script = "Set-MpPreference " + string.Join(" ", dialog.SelectedKeys);
            // The count is captured here so the completion handler can report it without going
            // back to the dialog.
            int count = dialog.SelectedKeys.Count;
            securityChangeRunning = true;
            EnableRecommendedButton.IsEnabled = false;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate { RunElevatedPowerShell(script); };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
            {
                // The flag and button are restored on both outcomes. Defender status is then read
                // again, so the banner and the dialog's next starting state follow the change.
                securityChangeRunning = false;
                EnableRecommendedButton.IsEnabled = true;
                if (args.Error == null)
                {
                    ShowAppNotification("Recommended protection", count + (count == 1 ? " protection was" : " protections were") + " enabled.", false);
                }
                else
                {
                    MessageBox.Show("The recommended protection was not enabled. Administrator approval may have been cancelled.\n\n" + args.Error.Message, "Security", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                RefreshDefenderStatus();
            };
            worker.RunWorkerAsync();
        }

        #endregion

        #region Clipboard Guard

        /// <summary>
        /// Hooks the window's message procedure and registers the window as a clipboard format
        /// listener, so each clipboard change arrives as WM_CLIPBOARDUPDATE. It then creates the
        /// auto-clear timer and loads the preferences into the controls. When no HwndSource is
        /// found, or registration throws, the guard still creates the timer and sets up the
        /// controls, but it gets no change messages.
        /// </summary>
        private void InitializeClipboardGuard()
        {
            try
            {
                clipboardHwndSource = PresentationSource.FromVisual(this) as HwndSource;
                if (clipboardHwndSource != null)
                {
                    clipboardHwndSource.AddHook(ClipboardWndProc);
                    AddClipboardFormatListener(clipboardHwndSource.Handle);
                }
            }
            catch { }
            clipboardAutoClearTimer = new System.Windows.Threading.DispatcherTimer();
            clipboardAutoClearTimer.Tick += ClipboardAutoClearTimer_Tick;
            ApplyPreferencesToControls();
        }

        /// <summary>
        /// Puts the saved preferences into the controls that read them, at start and after an
        /// import.
        /// </summary>
        private void ApplyPreferencesToControls()
        {
            // While updatingClipboardUi is set, the toggle and delay handlers raised by these
            // assignments return early instead of writing the preferences back and saving the
            // file.
            updatingClipboardUi = true;
            ClipboardAutoClearToggle.IsChecked = GetPreferenceBool("ClipboardAutoClear", false);
            // The saved delay is read with 60 as the default and 30 and 300 passed as the bounds,
            // then mapped to the lower combo entry: below 60 gives index 0, 60 to 119 gives 1, 120
            // to 299 gives 2, and 300 gives 3. A saved 90 therefore shows as 60 seconds.
            int seconds = GetPreferenceInt("ClipboardDelaySeconds", 60, 30, 300);
            ClipboardDelayComboBox.SelectedIndex = seconds < 60 ? 0 : (seconds < 120 ? 1 : (seconds < 300 ? 2 : 3));
            updatingClipboardUi = false;
            // The status text and timer are refreshed here, after the flag is cleared, because the
            // guarded handlers skipped that work.
            ApplyClipboardStatus();
            ArmClipboardAutoClearTimer();
            RefreshAegisCoreLoggingStatus();
        }

        /// <summary>
        /// Undoes InitializeClipboardGuard: it unregisters the listener, removes the hook and stops
        /// any running countdown. Errors from unregistering are swallowed.
        /// </summary>
        private void ShutdownClipboardGuard()
        {
            try
            {
                if (clipboardHwndSource != null)
                {
                    RemoveClipboardFormatListener(clipboardHwndSource.Handle);
                    clipboardHwndSource.RemoveHook(ClipboardWndProc);
                }
            }
            catch { }
            if (clipboardAutoClearTimer != null)
            {
                clipboardAutoClearTimer.Stop();
            }
        }

        /// <summary>
        /// Every clipboard change refreshes the status text and restarts the countdown, so
        /// auto-clear always counts from the latest copy. handled is left false and zero is
        /// returned, so the message still reaches other handlers.
        /// </summary>
        private IntPtr ClipboardWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_CLIPBOARDUPDATE)
            {
                ApplyClipboardStatus();
                ArmClipboardAutoClearTimer();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Maps a combo index to seconds: 0 gives 30, 2 gives 120, 3 gives 300, and any other index
        /// gives 60. Callers clamp -1 to 0 first, so having no selection means 30 seconds.
        /// </summary>
        private static int ClipboardDelaySecondsForIndex(int index)
        {
            switch (index)
            {
                case 0: return 30;
                case 2: return 120;
                case 3: return 300;
                default: return 60;
            }
        }

        /// <summary>
        /// Stops any running countdown first. A new countdown starts only when auto-clear is on and
        /// the clipboard holds content, so an empty clipboard or a turned-off toggle leaves the
        /// timer stopped.
        /// </summary>
        private void ArmClipboardAutoClearTimer()
        {
            if (clipboardAutoClearTimer == null)
            {
                return;
            }
            clipboardAutoClearTimer.Stop();
            if (ClipboardAutoClearToggle.IsChecked != true)
            {
                return;
            }
            if (!ClipboardHasContent())
            {
                return;
            }
            int seconds = ClipboardDelaySecondsForIndex(Math.Max(0, ClipboardDelayComboBox.SelectedIndex));
            clipboardAutoClearTimer.Interval = TimeSpan.FromSeconds(seconds);
            clipboardAutoClearTimer.Start();
        }

        /// <summary>
        /// The timer is stopped before clearing, so each countdown clears at most once instead of
        /// repeating every interval.
        /// </summary>
        private void ClipboardAutoClearTimer_Tick(object sender, EventArgs e)
        {
            clipboardAutoClearTimer.Stop();
            ClearClipboardNow();
        }

        /// <summary>
        /// Only text, image, file list and audio formats count as content. A clipboard holding only
        /// other formats, or one that can't be opened, counts as empty here.
        /// </summary>
        private static bool ClipboardHasContent()
        {
            try
            {
                return Clipboard.ContainsText() || Clipboard.ContainsImage() || Clipboard.ContainsFileDropList() || Clipboard.ContainsAudio();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Names the first kind found, checking files, then image, then audio, then text, and never
        /// reads the data itself. hasContent is false for an empty clipboard and for a failed
        /// check, which returns "Unknown".
        /// </summary>
        private static string DescribeClipboardContent(out bool hasContent)
        {
            hasContent = true;
            try
            {
                if (Clipboard.ContainsFileDropList()) { return "Files"; }
                if (Clipboard.ContainsImage()) { return "An image"; }
                if (Clipboard.ContainsAudio()) { return "Audio data"; }
                if (Clipboard.ContainsText()) { return "Text"; }
            }
            catch
            {
                hasContent = false;
                return "Unknown";
            }
            hasContent = false;
            return "Empty";
        }

        /// <summary>
        /// Returns early while the headline control does not exist. Otherwise it shows an empty
        /// message, or the content kind plus either the countdown length or a hint to turn
        /// auto-clear on.
        /// </summary>
        private void ApplyClipboardStatus()
        {
            if (ClipboardHeadlineText == null)
            {
                return;
            }
            bool hasContent;
            string description = DescribeClipboardContent(out hasContent);
            if (!hasContent)
            {
                ClipboardHeadlineText.Text = "Clipboard is empty";
                ClipboardDetailText.Text = "AEGIS never reads or stores what you copy — only whether the clipboard holds something.";
                return;
            }
            bool autoClearOn = ClipboardAutoClearToggle.IsChecked == true;
            ClipboardHeadlineText.Text = "Clipboard contains: " + description;
            // The countdown text uses the same index mapping as the timer, so index 2 shows "2
            // minutes".
            ClipboardDetailText.Text = autoClearOn
                ? "Will auto-clear in " + FormatClipboardDelay(ClipboardDelaySecondsForIndex(Math.Max(0, ClipboardDelayComboBox.SelectedIndex))) + " unless you copy something else first."
                : "Auto-clear is off. Turn it on below to clear this automatically.";
        }

        /// <summary>
        /// Gives whole minutes from 60 up, singular only for exactly 60: 60 gives "1 minute" and
        /// 300 gives "5 minutes". Smaller values stay in seconds, so 30 gives "30 seconds".
        /// </summary>
        private static string FormatClipboardDelay(int seconds)
        {
            if (seconds >= 60)
            {
                return (seconds / 60) + (seconds == 60 ? " minute" : " minutes");
            }
            return seconds + " seconds";
        }

        private void ClipboardClearNow_Click(object sender, RoutedEventArgs e)
        {
            ClearClipboardNow();
        }

        private void ClearClipboardNow()
        {
            // Content has to be checked before Clear runs, because afterwards the clipboard is
            // empty either way.
            bool hadContent = ClipboardHasContent();
            bool cleared = false;
            try
            {
                Clipboard.Clear();
                cleared = true;
            }
            catch
            {
                // A clipboard held open by another process is not cleared; with auto-clear on,
                // the countdown starts again so the clear is tried once more.
                if (ClipboardAutoClearToggle.IsChecked == true) clipboardAutoClearTimer.Start();
            }
            // The counter counts only clears that removed something: a clear of an already empty
            // clipboard, or one that throws, does not count.
            if (hadContent && cleared)
            {
                clipboardClearedCount++;
            }
            // The status and counter text are refreshed whether or not the clear succeeded.
            ApplyClipboardStatus();
            if (ClipboardClearedCountText != null)
            {
                ClipboardClearedCountText.Text = clipboardClearedCount.ToString();
            }
        }

        /// <summary>
        /// Saves the setting as "True" or "False" and re-arms the timer. Turning auto-clear on with
        /// something already copied starts the countdown at once, and turning it off stops it.
        /// </summary>
        private void ClipboardAutoClearToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (updatingClipboardUi)
            {
                return;
            }
            preferences["ClipboardAutoClear"] = (ClipboardAutoClearToggle.IsChecked == true).ToString();
            SavePreferencesFile();
            ApplyClipboardStatus();
            ArmClipboardAutoClearTimer();
        }

        /// <summary>
        /// Stores the delay in seconds rather than as an index, so the saved value goes back
        /// through the mapping in ApplyPreferencesToControls. Changing the delay restarts the
        /// countdown from zero instead of from the earlier copy.
        /// </summary>
        private void ClipboardDelay_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (updatingClipboardUi)
            {
                return;
            }
            preferences["ClipboardDelaySeconds"] = ClipboardDelaySecondsForIndex(Math.Max(0, ClipboardDelayComboBox.SelectedIndex)).ToString();
            SavePreferencesFile();
            ApplyClipboardStatus();
            ArmClipboardAutoClearTimer();
        }

        #endregion

        #region Crash Logs

        /// <summary>
        /// Rebuilds the list with one row per file returned by CrashLogService. Each row is labeled
        /// with the time encoded in the file name when that parses, or an empty-state message is
        /// shown when there are no logs.
        /// </summary>
        private void RefreshCrashLogList()
        {
            CrashLogListPanel.Children.Clear();
            List<string> logs = CrashLogService.ListLogs();
            if (logs.Count == 0)
            {
                CrashLogListPanel.Children.Add(new TextBlock { Text = "No crash logs — AEGIS hasn't hit an unexpected error.", Style = (Style)FindResource("MutedLabel") });
                return;
            }
            foreach (string path in logs)
            {
                Grid row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                string fileName = System.IO.Path.GetFileName(path);
                string label = fileName;
                DateTime parsedDate;
                // A name of the form crash-yyyyMMdd-HHmmss-fff.txt is shown as yyyy-MM-dd
                // HH:mm:ss, without the milliseconds. Any other name is shown unchanged. Passing a
                // null provider means the current culture is used.
                if (DateTime.TryParseExact(fileName.Replace("crash-", "").Replace(".txt", ""), "yyyyMMdd-HHmmss-fff", null, DateTimeStyles.None, out parsedDate))
                {
                    label = parsedDate.ToString("yyyy-MM-dd HH:mm:ss");
                }
                row.Children.Add(new TextBlock { Text = label, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
                // The full path is stored in the button's Tag so the shared click handler knows
                // which file to open.
                Button openButton = new Button { Content = "Open", Tag = path, Padding = new Thickness(13, 6, 13, 6), Style = TryFindResource("SecondaryButton") as Style };
                openButton.Click += OpenCrashLog_Click;
                Grid.SetColumn(openButton, 1);
                row.Children.Add(openButton);
                CrashLogListPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Checks that the file still exists before opening it in Notepad, so a log deleted since
        /// the list was built is ignored without a message.
        /// </summary>
        private void OpenCrashLog_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            string path = button == null ? null : Convert.ToString(button.Tag);
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "notepad.exe", Arguments = QuoteArgument(path), UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Windows could not open that log file.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Creates the folder first when it is missing, so opening it through the shell does not
        /// fail just because nothing has been logged yet.
        /// </summary>
        private void OpenCrashLogsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Directory.Exists(CrashLogService.LogDirectory))
                {
                    Directory.CreateDirectory(CrashLogService.LogDirectory);
                }
                Process.Start(new ProcessStartInfo { FileName = CrashLogService.LogDirectory, UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Windows could not open the logs folder.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Does nothing when there are no logs. Otherwise it asks for confirmation, deletes the
        /// logs and redraws the list.
        /// </summary>
        private void ClearCrashLogs_Click(object sender, RoutedEventArgs e)
        {
            if (CrashLogService.ListLogs().Count == 0)
            {
                return;
            }
            if (MessageBox.Show("Delete all local crash logs? This cannot be undone.", "Clear crash logs", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            CrashLogService.ClearLogs();
            RefreshCrashLogList();
        }

        #endregion

        #region Settings Backup & Restore

        /// <summary>
        /// Writes every preference as a key=value line below a "#" header line, sorted ignoring
        /// case. Line breaks are stripped from values so each setting stays on one line that
        /// ImportSettings_Click can read back.
        /// </summary>
        private void ExportSettings_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.SaveFileDialog save = new System.Windows.Forms.SaveFileDialog())
            {
                save.Title = "Export AEGIS settings";
                save.Filter = "AEGIS settings backup (*.aegisbackup)|*.aegisbackup|All files (*.*)|*.*";
                save.FileName = "AEGIS-Blackwall-settings.aegisbackup";
                if (save.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                try
                {
                    List<string> exportLines = new List<string>();
                    exportLines.Add("# AEGIS Blackwall settings backup — exported " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                    foreach (KeyValuePair<string, string> pair in preferences)
                    {
                        exportLines.Add(pair.Key + "=" + pair.Value.Replace("\r", "").Replace("\n", ""));
                    }
                    // "#" sorts ahead of digits and letters, so the header normally stays the
                    // first line. The importer skips "#" lines wherever they appear.
                    exportLines.Sort(StringComparer.OrdinalIgnoreCase);
                    File.WriteAllLines(save.FileName, exportLines.ToArray());
                    SettingsBackupStatusText.Text = "Exported " + preferences.Count + " settings to " + System.IO.Path.GetFileName(save.FileName) + ".";
                    SettingsBackupStatusText.Foreground = new SolidColorBrush(Color.FromRgb(93, 225, 206));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Settings could not be exported.\n\n" + ex.Message, "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Reads a key=value file into a case-insensitive dictionary and asks for confirmation. It
        /// then replaces all the preferences, saves them and reapplies them to the controls.
        /// </summary>
        private void ImportSettings_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog open = new System.Windows.Forms.OpenFileDialog())
            {
                open.Title = "Import AEGIS settings";
                open.Filter = "AEGIS settings backup (*.aegisbackup)|*.aegisbackup|All files (*.*)|*.*";
                if (open.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                Dictionary<string, string> imported;
                try
                {
                    imported = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string rawLine in File.ReadAllLines(open.FileName))
                    {
                        // Lines are trimmed, and blank lines and "#" lines are skipped. Each line
                        // splits at its first "=", so a value may itself contain "=". A line with
                        // an empty key such as "=x" is dropped, and a repeated key keeps its last
                        // value.
                        string line = rawLine.Trim();
                        if (line.Length == 0 || line.StartsWith("#"))
                        {
                            continue;
                        }
                        int sep = line.IndexOf('=');
                        if (sep > 0)
                        {
                            imported[line.Substring(0, sep)] = line.Substring(sep + 1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("That file could not be read as an AEGIS settings backup.\n\n" + ex.Message, "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A file with no usable lines stops here, before anything is changed.
                if (imported.Count == 0)
                {
                    MessageBox.Show("That file does not contain any recognizable AEGIS settings.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (MessageBox.Show("Replace your current AEGIS preferences and theme with the " + imported.Count + " settings in this file?", "Import settings", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                // settingsLoading is set for the whole replacement and cleared in finally, so it
                // does not stay set if saving or applying throws.
                settingsLoading = true;
                try
                {
                    // Clearing first means any preference missing from the file is removed rather
                    // than kept.
                    preferences.Clear();
                    foreach (KeyValuePair<string, string> pair in imported)
                    {
                        preferences[pair.Key] = pair.Value;
                    }
                    SavePreferencesFile();
                    ApplyPreferencesToControls();
                }
                finally
                {
                    settingsLoading = false;
                }
                SettingsBackupStatusText.Text = "Imported " + imported.Count + " settings from " + System.IO.Path.GetFileName(open.FileName) + ".";
                SettingsBackupStatusText.Foreground = new SolidColorBrush(Color.FromRgb(93, 225, 206));
            }
        }

        #endregion

        #region Windows Update

        private void RefreshWindowsUpdate_Click(object sender, RoutedEventArgs e)
        {
            RefreshWindowsUpdateStatus();
        }

        private void OpenWindowsUpdateSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The ms-settings URI is opened through the shell, which shows the Windows Update
                // page of the Settings app.
                Process.Start(new ProcessStartInfo { FileName = "ms-settings:windowsupdate-action", UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Windows could not open Update settings.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Starts two independent reads, reboot and update history in one and driver updates in the
        /// other. Each has its own running flag, so repeated clicks don't start a second copy of a
        /// read that is still in progress. Each read shows placeholder text first and fills in its
        /// card when its worker finishes.
        /// </summary>
        private void RefreshWindowsUpdateStatus()
        {
            if (!windowsUpdateRefreshRunning)
            {
                windowsUpdateRefreshRunning = true;
                RebootHeadlineText.Text = "Checking for a pending reboot";
                RebootDetailText.Text = "Reading Windows Update and servicing state…";
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate(object s, DoWorkEventArgs args) { args.Result = ReadWindowsUpdateStatus(); };
                worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
                {
                    windowsUpdateRefreshRunning = false;
                    // A worker error passes null for the reboot card. The driver card instead gets
                    // a status with DriverInfoAvailable set to false.
                    ApplyWindowsUpdateStatus(args.Error == null ? args.Result as WindowsUpdateStatus : null);
                };
                worker.RunWorkerAsync();
            }
            if (!windowsUpdateDriverRefreshRunning)
            {
                windowsUpdateDriverRefreshRunning = true;
                DriverHeadlineText.Text = "Checking for driver updates";
                DriverDetailText.Text = "Searching Windows Update for driver updates…";
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate(object s, DoWorkEventArgs args) { args.Result = ReadDriverStatus(); };
                worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
                {
                    windowsUpdateDriverRefreshRunning = false;
                    ApplyDriverStatus(args.Error == null ? args.Result as WindowsUpdateStatus : new WindowsUpdateStatus { DriverInfoAvailable = false });
                };
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// One PowerShell run prints prefixed lines. It treats any of three registry signs as a
        /// pending reboot, reads the last detect and install times when they exist, and lists the
        /// total count and the 8 newest installed hotfixes.
        /// </summary>
        private static WindowsUpdateStatus ReadWindowsUpdateStatus()
        {
            WindowsUpdateStatus status = new WindowsUpdateStatus();
            try
            {
                string output = RunPowerShell(
                    "$r1 = Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending'; " +
                    "$r2 = Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired'; " +
                    "$r3 = [bool](Get-ItemProperty 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Session Manager' -Name PendingFileRenameOperations -ErrorAction SilentlyContinue); " +
                    "'RebootPending=' + ([bool]($r1 -or $r2 -or $r3)); " +
                    "$lastCheck = (Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\Results\\Detect' -Name LastSuccessTime -ErrorAction SilentlyContinue).LastSuccessTime; if($lastCheck){'LastCheck=' + $lastCheck}; " +
                    "$lastInstall = (Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\Results\\Install' -Name LastSuccessTime -ErrorAction SilentlyContinue).LastSuccessTime; if($lastInstall){'LastInstall=' + $lastInstall}; " +
                    "$updates = @(Get-CimInstance -ClassName Win32_QuickFixEngineering -ErrorAction SilentlyContinue | Sort-Object InstalledOn -Descending); 'TotalUpdates=' + $updates.Count; " +
                    "$updates | Select-Object -First 8 | ForEach-Object { 'Update=' + $_.HotFixID + '|' + (($_.Description -replace '[|\r\n]',' ')) + '|' + $(if($_.InstalledOn){$_.InstalledOn.ToString('yyyy-MM-dd')}else{'Unknown'}) }");
                using (StringReader reader = new StringReader(output))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("RebootPending=", StringComparison.OrdinalIgnoreCase))
                        {
                            // The Substring offsets match the prefix lengths: "LastCheck=" is 10
                            // characters, "LastInstall=" is 12, "TotalUpdates=" is 13 and
                            // "Update=" is 7.
                            status.RebootPending = line.EndsWith("True", StringComparison.OrdinalIgnoreCase);
                        }
                        else if (line.StartsWith("LastCheck=", StringComparison.OrdinalIgnoreCase))
                        {
                            status.LastCheck = line.Substring(10).Trim();
                        }
                        else if (line.StartsWith("LastInstall=", StringComparison.OrdinalIgnoreCase))
                        {
                            status.LastInstall = line.Substring(12).Trim();
                        }
                        else if (line.StartsWith("TotalUpdates=", StringComparison.OrdinalIgnoreCase))
                        {
                            int total;
                            // A count that does not parse leaves TotalUpdates at 0.
                            int.TryParse(line.Substring(13).Trim(), out total);
                            status.TotalUpdates = total;
                        }
                        else if (line.StartsWith("Update=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Each update line is id|description|date. The script turns "|" and
                            // line breaks inside descriptions into spaces, so the split yields
                            // three parts. A missing or blank description becomes "Windows
                            // update", and a missing date becomes "Unknown".
                            string[] parts = line.Substring(7).Split('|');
                            status.RecentUpdates.Add(new InstalledUpdate
                            {
                                Id = parts.Length > 0 ? parts[0].Trim() : "",
                                Description = parts.Length > 1 && !String.IsNullOrWhiteSpace(parts[1]) ? parts[1].Trim() : "Windows update",
                                InstalledOn = parts.Length > 2 ? parts[2].Trim() : "Unknown"
                            });
                        }
                    }
                }
                // Available is set only after the whole output has been parsed. If anything above
                // throws, the status comes back with Available false and whatever was filled in
                // before the exception.
                status.Available = true;
            }
            catch
            {
                status.Available = false;
            }
            return status;
        }

        #endregion
    }
}
