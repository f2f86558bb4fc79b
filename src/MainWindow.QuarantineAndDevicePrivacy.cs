/*
 * Backs the window's threat, quarantine and camera/microphone privacy pages. Threat data comes
 * from a PowerShell query of Microsoft Defender and, for elevated callers only, from MpCmdRun's
 * quarantine listing, both read on a BackgroundWorker and then drawn into panels on the UI thread.
 * Restore and remove actions start Defender commands and then run the quarantine refresh again.
 * Privacy data is read from the current user's consent-store registry keys, merged and sorted per
 * app, and drawn the same way. Toggles write only each device's root Allow/Deny value and then
 * re-read the store. Two running flags keep a second refresh of the same page from starting while
 * one is in progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Velopack;

namespace AegisSecurityUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps a Defender threat name to a badge label and colours by the text before its first
        /// colon; for example "Trojan:Win32/X" gives "TROJAN" and so HIGH. A null name becomes an
        /// empty family, matches neither list and falls through to LOW.
        /// </summary>
        private static ThreatSeverity GetThreatSeverity(string threatName)
        {
            // The part of a Defender threat name before the colon names the threat type.
            string threatFamily = (threatName ?? string.Empty).Split(':')[0].Trim().ToUpperInvariant();
            // Families are compared whole and case-insensitively once uppercased, so
            // "TROJANDOWNLOADER" would not match "TROJAN" and would be rated LOW.
            string[] dangerous = { "TROJAN", "RANSOM", "BACKDOOR", "ROOTKIT", "WORM", "EXPLOIT", "VIRUS" };
            string[] elevated = { "ADWARE", "SPYWARE", "PUA", "PWS", "HACKTOOL" };

            // The HIGH list is checked before the MEDIUM list; the two lists share no entries, so
            // the order only sets which branch runs first.
            if (dangerous.Contains(threatFamily))
                return new ThreatSeverity
                {
                    Label = "HIGH",
                    Color = Color.FromRgb(255, 93, 117),
                    BackgroundColor = Color.FromRgb(45, 15, 24),
                    BorderColor = Color.FromRgb(122, 35, 56)
                };
            if (elevated.Contains(threatFamily))
                return new ThreatSeverity
                {
                    Label = "MEDIUM",
                    Color = Color.FromRgb(249, 198, 106),
                    BackgroundColor = Color.FromRgb(45, 34, 15),
                    BorderColor = Color.FromRgb(122, 92, 35)
                };

            // Any family in neither list, including an empty one, gets the LOW badge.
            return new ThreatSeverity
            {
                Label = "LOW",
                Color = Color.FromRgb(143, 164, 255),
                BackgroundColor = Color.FromRgb(20, 26, 45),
                BorderColor = Color.FromRgb(45, 58, 82)
            };
        }

        /// <summary>
        /// Rebuilds the quarantine list from a ThreatStatus produced by ReadThreatStatus. The
        /// checks run in a fixed order: elevation first, because QuarantineAvailable is only ever
        /// set for an elevated caller; then readability; then emptiness. Only after all three does
        /// it draw one row per file.
        /// </summary>
        private void RenderQuarantineFiles(ThreatStatus status)
        {
            // Clearing first means each call replaces the whole list rather than adding to it.
            QuarantineFilesPanel.Children.Clear();

            // Without elevation the quarantine was never queried, so an explanation and a restart
            // button are shown in place of any file rows.
            if (!status.Elevated)
            {
                QuarantineFilesPanel.Children.Add(new TextBlock
                {
                    Text = "Administrator access required",
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold
                });
                QuarantineFilesPanel.Children.Add(new TextBlock
                {
                    Text = "Microsoft Defender only reveals quarantined files to an elevated application.",
                    Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)),
                    FontSize = 11,
                    Margin = new Thickness(0, 5, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });

                // The style is looked up with TryFindResource, so if "SecondaryButton" is missing
                // the button keeps the default style instead of throwing.
                Button adminButton = new Button
                {
                    Content = "Restart as administrator",
                    Style = TryFindResource("SecondaryButton") as Style,
                    Margin = new Thickness(0, 12, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // RestartAsAdministrator_Click relaunches the app elevated and closes this window
                // when the launch succeeds.
                adminButton.Click += RestartAsAdministrator_Click;
                QuarantineFilesPanel.Children.Add(adminButton);
                return;
            }

            // Set false when MpCmdRun was not found, threw, or exited non-zero. Files parsed
            // before that point are not shown.
            if (!status.QuarantineAvailable)
            {
                QuarantineFilesPanel.Children.Add(new TextBlock
                {
                    Text = "The Microsoft Defender quarantine could not be read.",
                    Foreground = new SolidColorBrush(Color.FromRgb(249, 198, 106)),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            // Reached only when the listing succeeded and contained no "file:" lines.
            if (status.QuarantineFiles.Count == 0)
            {
                QuarantineFilesPanel.Children.Add(new TextBlock
                {
                    Text = "No files are currently in quarantine.",
                    Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186))
                });
                return;
            }

            // Each row is a two-column grid: the star column holds the name and details and can be
            // trimmed, and the auto column holds the Restore button.
            foreach (QuarantineFile item in status.QuarantineFiles)
            {
                Grid row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackPanel details = new StackPanel();
                details.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(item.Path),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                details.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(item.ThreatName) ? item.Path : item.ThreatName + "  ·  " + item.Path,
                    Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)),
                    FontSize = 10,
                    Margin = new Thickness(0, 3, 10, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                // Tag carries the full quarantined path; RestoreQuarantineFile_Click reads it back
                // from the sender, so one handler serves every row.
                Button restore = new Button
                {
                    Content = "Restore",
                    Tag = item.Path,
                    Padding = new Thickness(13, 6, 13, 6),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(249, 198, 106)),
                    Background = new SolidColorBrush(Color.FromRgb(37, 29, 25)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(91, 72, 34)),
                    BorderThickness = new Thickness(1)
                };
                restore.Click += RestoreQuarantineFile_Click;

                Grid.SetColumn(restore, 1);
                row.Children.Add(details);
                row.Children.Add(restore);
                QuarantineFilesPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Asks for confirmation, then runs MpCmdRun "-Restore -FilePath" on a worker thread. On
        /// completion it reports success or failure and runs the quarantine refresh again, whatever
        /// the outcome.
        /// </summary>
        private void RestoreQuarantineFile_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // A sender that is not a Button, or a Button with an empty Tag, gives a blank path and
            // the handler returns without asking.
            string path = button == null ? null : Convert.ToString(button.Tag);
            if (string.IsNullOrWhiteSpace(path))
                return;

            // The full path is shown in the prompt so the user can see exactly which file would
            // come back.
            MessageBoxResult result = MessageBox.Show(
                "Restore this file from quarantine?\n\n" + path + "\n\nOnly restore files you are certain are safe. Microsoft Defender may re-detect the file on the next scan.",
                "Restore from quarantine",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
                return;

            // The restore can take a while, so it runs off the UI thread. The worker is created on
            // the UI thread, so RunWorkerCompleted runs back on it and may touch controls.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object workerSender, DoWorkEventArgs workerArgs)
            {
                string mpCmdRun = FindDefenderCommand();
                if (mpCmdRun == null)
                    throw new InvalidOperationException("Microsoft Defender command-line tool was not found.");
                // A missing tool throws inside DoWork; BackgroundWorker captures that exception in
                // workerArgs.Error rather than crashing the app.
                workerArgs.Result = RunDefenderCommand(mpCmdRun, "-Restore -FilePath " + QuoteArgument(path));
            };
            worker.RunWorkerCompleted += delegate(object workerSender, RunWorkerCompletedEventArgs workerArgs)
            {
                // The result counts as success only if there was no exception, the result is an
                // OperationResult, and ExitCode is 0. For example, exit code 2 shows the failure
                // box without an error message.
                OperationResult operationResult = workerArgs.Error == null ? workerArgs.Result as OperationResult : null;
                if (workerArgs.Error != null || operationResult == null || operationResult.ExitCode != 0)
                {
                    MessageBox.Show(
                        "The file was not restored." + (workerArgs.Error != null ? "\n\n" + workerArgs.Error.Message : ""),
                        "AEGIS Blackwall",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    ShowAppNotification("Quarantine", "File restored: " + Path.GetFileName(path), false);
                }

                // The list is refreshed on both outcomes. If a quarantine refresh is already
                // running, this call is dropped by its running flag.
                RefreshQuarantineStatus();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Asks Defender through an elevated PowerShell call to remediate every active threat.
        /// Success is assumed if the call returns without throwing.
        /// </summary>
        private void RemoveAllThreats_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show(
                "Remove all active threats now?\n\nMicrosoft Defender will apply its recommended remediation to every active threat. Windows will request administrator approval.",
                "Remove active threats",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // Any exception, including a declined elevation prompt, lands in the catch below
                // and shows the same message.
                RunElevatedPowerShell("Remove-MpThreat -ErrorAction Stop");
                ShowAppNotification("Threat center", "Microsoft Defender was asked to remediate all active threats.", false);
            }
            catch
            {
                MessageBox.Show(
                    "The threats were not removed. Administrator approval may have been cancelled.",
                    "AEGIS Blackwall",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Counts are re-read on both paths, so the page reflects whatever Defender actually
            // did.
            RefreshQuarantineStatus();
        }

        /// <summary>
        /// Reads ThreatStatus on a worker, then fills the counters, the detection list and the
        /// quarantine list on the UI thread. The detection list is built here, and the quarantine
        /// list is handed to RenderQuarantineFiles.
        /// </summary>
        private void RefreshQuarantineStatus()
        {
            // A call made while a refresh is running is dropped, not queued, so its result may lag
            // behind an action that just finished.
            if (quarantineRefreshRunning)
                return;

            quarantineRefreshRunning = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object workerSender, DoWorkEventArgs workerArgs) { workerArgs.Result = ReadThreatStatus(); };
            worker.RunWorkerCompleted += delegate(object workerSender, RunWorkerCompletedEventArgs workerArgs)
            {
                quarantineRefreshRunning = false;
                // An exception in ReadThreatStatus is replaced by a fresh ThreatStatus, which
                // makes the page show dashes and the "could not be read" text.
                ThreatStatus status = (workerArgs.Error == null ? workerArgs.Result as ThreatStatus : null) ?? new ThreatStatus();
                ActiveThreatCountText.Text = status.Available ? status.Active.ToString() : "—";
                QuarantinedFileCountText.Text = status.QuarantineAvailable ? status.QuarantineFiles.Count.ToString() : "—";
                LastDetectionText.Text = FormatDashboardTimestamp(status.LastDetection, "Never");
                // The remove button is enabled only when detections were readable and at least one
                // threat is active.
                RemoveAllThreatsButton.IsEnabled = status.Available && status.Active > 0;
                QuarantineItemsPanel.Children.Clear();
                // A single message row is shown either when detections could not be read or when
                // the read succeeded with none on record. The colour tells the two cases apart.
                if (!status.Available || status.Detections.Count == 0)
                {
                    QuarantineItemsPanel.Children.Add(new TextBlock
                    {
                        Text = status.Available ? "Microsoft Defender has no detections on record." : "Microsoft Defender's detections could not be read.",
                        Foreground = new SolidColorBrush(status.Available ? Color.FromRgb(155, 166, 186) : Color.FromRgb(249, 198, 106)),
                        TextWrapping = TextWrapping.Wrap
                    });
                }

                // At most 20 entries arrive here, newest first, as limited by the PowerShell
                // query.
                foreach (DetectionItem item in status.Detections)
                {
                    ThreatSeverity severity = GetThreatSeverity(item.Name);
                    Grid row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    StackPanel details = new StackPanel();
                    details.Children.Add(new TextBlock { Text = item.Name, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                    // The file is shown when present and otherwise the process name. The raw time
                    // string is passed as the second argument to FormatDashboardTimestamp, in the
                    // same position as "Never" in the last-detection call above.
                    details.Children.Add(new TextBlock
                    {
                        Text = (string.IsNullOrEmpty(item.File) ? item.Process : item.File) + "  ·  " + FormatDashboardTimestamp(item.Time, item.Time) + "  ·  " + item.StatusText,
                        Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)),
                        FontSize = 10,
                        Margin = new Thickness(0, 3, 10, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                    Border badge = new Border
                    {
                        Background = new SolidColorBrush(severity.BackgroundColor),
                        BorderBrush = new SolidColorBrush(severity.BorderColor),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(6, 1, 6, 1),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = severity.Label, Foreground = new SolidColorBrush(severity.Color), FontSize = 10, FontWeight = FontWeights.Bold }
                    };

                    Grid.SetColumn(badge, 1);
                    row.Children.Add(details);
                    row.Children.Add(badge);
                    QuarantineItemsPanel.Children.Add(row);
                }

                RenderQuarantineFiles(status);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Builds a ThreatStatus from two independent sources, a PowerShell query for detections
        /// and MpCmdRun for quarantine. A failure in one does not stop the other. Runs on a worker
        /// thread and touches no controls.
        /// </summary>
        private static ThreatStatus ReadThreatStatus()
        {
            ThreatStatus status = new ThreatStatus();
            // Elevation is checked through the Administrators role on the current token. It
            // decides both whether quarantine is read and which message RenderQuarantineFiles
            // shows.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                status.Elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);

            try
            {
                // One Detection= line per detection, newest first and at most 20: time, threat
                // name, status, the first file it named (without its "file:_" prefix) and the
                // process. Pipes and line breaks are removed so each line splits cleanly on '|'.
                string output = RunPowerShell(
                    "$names = @{}; $active = 0; foreach ($t in @(Get-MpThreat -ErrorAction Stop)) { $names[[string]$t.ThreatID] = $t.ThreatName; if ($t.IsActive) { $active++ } }; " +
                    "$detections = @(Get-MpThreatDetection -ErrorAction Stop | Sort-Object InitialDetectionTime -Descending); " +
                    "$states = @{1='Detected'; 2='Cleaned'; 3='Quarantined'; 4='Removed'; 5='Allowed'; 6='Blocked'; 102='Quarantine failed'; 103='Removal failed'; 104='Allow failed'; 105='Abandoned'; 107='Block failed'}; " +
                    "'Total=' + $detections.Count; 'Active=' + $active; if ($detections.Count -gt 0) { 'LastDetection=' + $detections[0].InitialDetectionTime.ToString('o') }; " +
                    "$detections | Select-Object -First 20 | ForEach-Object { 'Detection=' + $_.InitialDetectionTime.ToString('o') + '|' + ([string]$names[[string]$_.ThreatID] -replace '[|\r\n]',' ') + '|' + $states[[int]$_.ThreatStatusID] + '|' + ((@($_.Resources) | Select-Object -First 1) -replace '^[a-z]+:_','' -replace '[|\r\n]',' ') + '|' + ([string]$_.ProcessName -replace '[|\r\n]',' ') }");
                // Output is read line by line. Each key is matched by prefix, and Substring skips
                // exactly that prefix's length: 6 for "Total=", 7 for "Active=", 14 for
                // "LastDetection=" and 10 for "Detection=".
                using (StringReader reader = new StringReader(output))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int value;
                        // A count that fails to parse is ignored and leaves the field at its
                        // default instead of failing the whole read.
                        if (line.StartsWith("Total=", StringComparison.OrdinalIgnoreCase) && int.TryParse(line.Substring(6).Trim(), out value))
                            status.Total = value;
                        else if (line.StartsWith("Active=", StringComparison.OrdinalIgnoreCase) && int.TryParse(line.Substring(7).Trim(), out value))
                            status.Active = value;
                        else if (line.StartsWith("LastDetection=", StringComparison.OrdinalIgnoreCase))
                            status.LastDetection = line.Substring(14).Trim();
                        else if (line.StartsWith("Detection=", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] parts = line.Substring(10).Split('|');
                            // A line that splits into fewer than five fields is skipped. Because
                            // pipes were stripped from each field in the script, a full line
                            // splits into exactly five, for example
                            // "time|name|Quarantined|C:\a.exe|proc".
                            if (parts.Length >= 5)
                                status.Detections.Add(new DetectionItem
                                {
                                    Time = parts[0].Trim(),
                                    Name = string.IsNullOrWhiteSpace(parts[1]) ? "Unknown threat" : parts[1].Trim(),
                                    StatusText = parts[2].Trim(),
                                    File = parts[3].Trim(),
                                    Process = parts[4].Trim()
                                });
                        }
                    }
                }
                // Reached only if the PowerShell call returned without throwing. Any exception
                // switches the detection side to unavailable.
                status.Available = true;
            }
            catch
            {
                status.Available = false;
            }

            // Defender lists its quarantine only to an elevated caller.
            if (status.Elevated)
            {
                try
                {
                    // If FindDefenderCommand returns null, starting the process fails. The catch
                    // below then marks quarantine unavailable.
                    OperationResult result = RunDefenderCommand(FindDefenderCommand(), "-Restore -ListAll");
                    // The listing names a threat on a "ThreatName = ..." line, then each of its
                    // files on a "file:<path> quarantined at <time>" line.
                    string threatName = null;
                    using (StringReader reader = new StringReader(result.Message ?? string.Empty))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string trimmed = line.Trim();
                            // A ThreatName line sets the name for every file line after it, until
                            // the next ThreatName line; the text after the first '=' is kept.
                            if (trimmed.StartsWith("ThreatName", StringComparison.OrdinalIgnoreCase) && trimmed.Contains("="))
                                threatName = trimmed.Substring(trimmed.IndexOf('=') + 1).Trim();
                            else if (trimmed.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                            {
                                // Drops the 5-character "file:" prefix, keeping the rest as the
                                // path text.
                                string path = trimmed.Substring(5);
                                // LastIndexOf cuts at the final " quarantined at ", so a path
                                // containing that phrase keeps it. For example "C:\a b\x.exe
                                // quarantined at T" gives "C:\a b\x.exe".
                                int quarantinedAt = path.LastIndexOf(" quarantined at ", StringComparison.OrdinalIgnoreCase);
                                status.QuarantineFiles.Add(new QuarantineFile { ThreatName = threatName, Path = (quarantinedAt >= 0 ? path.Substring(0, quarantinedAt) : path).Trim() });
                            }
                        }
                    }
                    // Files are collected before the exit code is checked. A non-zero exit still
                    // leaves them in the list, but RenderQuarantineFiles shows only the "could not
                    // be read" message.
                    status.QuarantineAvailable = result.ExitCode == 0;
                }
                catch
                {
                    status.QuarantineAvailable = false;
                }
            }
            return status;
        }

        /// <summary>
        /// MpCmdRun.exe of the newest platform folder, else the one under Program Files, else null.
        /// </summary>
        private static string FindDefenderCommand()
        {
            string platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender", "Platform");
            if (Directory.Exists(platform))
            {
                // Platform folder names are sorted by the version before the first '-', for
                // example "4.18.1-0" gives 4.18.1. A name that does not parse sorts as 0.0 and so
                // comes last. Only folders that actually contain MpCmdRun.exe are considered.
                string newest = Directory.GetDirectories(platform)
                    .Where(folder => File.Exists(Path.Combine(folder, "MpCmdRun.exe")))
                    .OrderByDescending(folder => { Version version; return Version.TryParse(Path.GetFileName(folder).Split('-')[0], out version) ? version : new Version(); })
                    .FirstOrDefault();
                if (newest != null)
                    return Path.Combine(newest, "MpCmdRun.exe");
            }
            string programFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
            return File.Exists(programFiles) ? programFiles : null;
        }

        /// <summary>
        /// Starts the executable hidden with standard output captured. It blocks until the process
        /// exits and returns the exit code and the full output.
        /// </summary>
        private static OperationResult RunDefenderCommand(string executable, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo { FileName = executable, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, so a child that fills the pipe
                // buffer cannot block while this thread waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new OperationResult { ExitCode = process.ExitCode, Message = output };
            }
        }

        /// <summary>
        /// Relaunches this executable through the elevation prompt with "--wait-for-instance", and
        /// closes this window only if the launch call returned.
        /// </summary>
        private void RestartAsAdministrator_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The new copy waits for this one to exit instead of only signalling it.
                Process.Start(new ProcessStartInfo { FileName = Process.GetCurrentProcess().MainModule.FileName, Arguments = "--wait-for-instance", UseShellExecute = true, Verb = "runas" });
            }
            catch (Exception error)
            {
                // Declining the prompt makes Process.Start throw. The message is shown, and the
                // window stays open because the return skips the close.
                MessageBox.Show(
                    "Security was not restarted as administrator. Administrator approval may have been cancelled.\n\n" + error.Message,
                    "Security",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // The flag is set before Close so that it already holds when closing begins.
            allowApplicationExit = true;
            Close();
        }

        /// <summary>
        /// Hands a target such as an ms-settings: URI to the Windows shell. UseShellExecute is what
        /// lets a URI rather than an executable path be opened.
        /// </summary>
        private void OpenShellTarget(string target)
        {
            try
            {
                // Any failure to open is reported with the same generic message, and the exception
                // text is not shown.
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Windows could not open that settings page.", "Security", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RefreshDevicePrivacy_Click(object sender, RoutedEventArgs e)
        {
            RefreshDevicePrivacyStatus();
        }

        private void OpenCameraSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenShellTarget("ms-settings:privacy-webcam");
        }

        private void OpenMicSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenShellTarget("ms-settings:privacy-microphone");
        }

        /// <summary>
        /// Flips camera access for every app based on the last loaded consent state;
        /// SetConsentRootAccess asks for confirmation before writing.
        /// </summary>
        private void CameraMasterToggle_Click(object sender, RoutedEventArgs e)
        {
            // Before any state has loaded, consent is null and is treated as allowed, so the first
            // click offers to disable. For example, GlobalAllowed true gives disable true and
            // passes allow false.
            bool disable = currentCameraConsent == null || currentCameraConsent.GlobalAllowed;
            SetConsentRootAccess("Camera", "webcam", !disable);
        }

        private void MicMasterToggle_Click(object sender, RoutedEventArgs e)
        {
            bool disable = currentMicConsent == null || currentMicConsent.GlobalAllowed;
            SetConsentRootAccess("Microphone", "microphone", !disable);
        }

        /// <summary>
        /// Denies both devices after one confirmation. The two writes are separate registry writes,
        /// not a single all-or-nothing step.
        /// </summary>
        private void DisableBothAccess_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult confirmation = MessageBox.Show(
                this,
                "Disable camera and microphone access for every app on this account?\n\nYou can turn either back on here or in Windows Settings at any time.",
                "Disable camera and microphone",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirmation != MessageBoxResult.Yes)
                return;

            try
            {
                // The webcam root is written first. If the microphone write then fails, the camera
                // stays denied, and the page is refreshed to show it.
                WriteConsentRootValue("webcam", false);
                WriteConsentRootValue("microphone", false);
                RefreshDevicePrivacyStatus();
            }
            catch (Exception error)
            {
                RefreshDevicePrivacyStatus();
                MessageBox.Show(
                    "Camera and microphone access could not both be turned off. The page shows what is in place now.\n\n" + error.Message,
                    "AEGIS Blackwall",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Confirms the change with wording for the chosen direction, writes the device's root
        /// value, then refreshes. The label is used only for text and the device name only for the
        /// key.
        /// </summary>
        private void SetConsentRootAccess(string label, string device, bool allow)
        {
            // Disabling gets a Warning icon and mentions how to undo it; enabling only asks a
            // Question.
            string message = allow
                ? "Turn " + label.ToLowerInvariant() + " access back on for every app?"
                : "Disable " + label.ToLowerInvariant() + " access for every app on this account?\n\nYou can turn it back on here or in Windows Settings at any time.";
            MessageBoxResult confirmation = MessageBox.Show(
                this,
                message,
                (allow ? "Enable " : "Disable ") + label.ToLowerInvariant(),
                MessageBoxButton.YesNo,
                allow ? MessageBoxImage.Question : MessageBoxImage.Warning);
            if (confirmation != MessageBoxResult.Yes)
                return;

            try
            {
                WriteConsentRootValue(device, allow);
                RefreshDevicePrivacyStatus();
            }
            catch (Exception error)
            {
                MessageBox.Show(
                    label + " access was not changed.\n\n" + error.Message,
                    "AEGIS Blackwall",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        // Only the root value is written. Per-app values remain intact, so turning access back on
        // restores exactly which apps were allowed rather than resetting them all to one choice.
        private static void WriteConsentRootValue(string device, bool allow)
        {
            // CreateSubKey opens the key, or creates it if it is missing, so writing works even on
            // an account with no entry for this device yet.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConsentStoreRoot + device))
            {
                if (key == null)
                    throw new InvalidOperationException("Windows did not return the consent store key.");
                // The value is stored as the string "Allow" or "Deny", which is what
                // ReadConsentStore compares against.
                key.SetValue("Value", allow ? "Allow" : "Deny", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Reads both devices' consent state on a worker and applies it on the UI thread. A call
        /// made while one is running is dropped.
        /// </summary>
        private void RefreshDevicePrivacyStatus()
        {
            if (devicePrivacyRefreshRunning)
                return;

            devicePrivacyRefreshRunning = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                // The order matters: index 0 is the camera and index 1 is the microphone, as the
                // completion handler passes them to ApplyDevicePrivacyStatus.
                e.Result = new ConsentStoreStatus[]
                {
                    ReadConsentStore("webcam"),
                    ReadConsentStore("microphone")
                };
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                devicePrivacyRefreshRunning = false;
                // On an exception only the headline and detail text change. Counts, buttons and
                // the stored consent keep their previous values.
                ConsentStoreStatus[] consent = e.Error == null ? e.Result as ConsentStoreStatus[] : null;
                if (consent == null)
                {
                    DevicePrivacyHeadlineText.Text = "Camera and microphone status unavailable";
                    DevicePrivacyDetailText.Text = "The Windows app-permission consent store could not be read.";
                    return;
                }

                ApplyDevicePrivacyStatus(consent[0], consent[1]);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns the device's root setting and one entry per app name, merged and sorted. A
        /// missing device key returns a status whose Available flag was never set to true.
        /// </summary>
        private static ConsentStoreStatus ReadConsentStore(string device)
        {
            ConsentStoreStatus status = new ConsentStoreStatus { Device = device };
            try
            {
                // Every key is opened read-only under the current user, so only this account's
                // choices are seen.
                using (RegistryKey deviceKey = Registry.CurrentUser.OpenSubKey(ConsentStoreRoot + device))
                {
                    if (deviceKey == null)
                        return status;

                    status.Available = true;
                    // A missing root "Value" is read as "Allow"; only a case-insensitive "Deny"
                    // counts as off.
                    status.GlobalAllowed = !string.Equals(Convert.ToString(deviceKey.GetValue("Value", "Allow")), "Deny", StringComparison.OrdinalIgnoreCase);

                    // Each subkey other than NonPackaged is read as a packaged app; the
                    // NonPackaged subkey holds desktop apps one level deeper.
                    foreach (string name in deviceKey.GetSubKeyNames())
                    {
                        if (string.Equals(name, "NonPackaged", StringComparison.OrdinalIgnoreCase))
                        {
                            // Desktop apps are kept one level down. Each entry's name is the app's
                            // path with backslashes written as '#'.
                            using (RegistryKey nonPackaged = deviceKey.OpenSubKey(name))
                            {
                                if (nonPackaged == null) continue;
                                foreach (string rawName in nonPackaged.GetSubKeyNames())
                                {
                                    using (RegistryKey appKey = nonPackaged.OpenSubKey(rawName))
                                        AddConsentApp(status, appKey, device + @"\NonPackaged\" + rawName, rawName, false);
                                }
                            }
                            // Skips the packaged-app handling below, so NonPackaged itself is
                            // never added as an app.
                            continue;
                        }

                        using (RegistryKey appKey = deviceKey.OpenSubKey(name))
                            AddConsentApp(status, appKey, device + @"\" + name, name, true);
                    }
                }
            }
            catch { }

            // Entries that reduce to the same friendly name are collapsed into one row: access wins if
            // any entry allows it, and the most recently seen use wins.
            Dictionary<string, DeviceConsentApp> merged = new Dictionary<string, DeviceConsentApp>(StringComparer.OrdinalIgnoreCase);
            // The first entry for a name is stored as is, and later duplicates fold into it. For
            // example, two "Camera" entries, one allowed and one denied, merge into one allowed
            // row that keeps both key paths.
            foreach (DeviceConsentApp app in status.Apps)
            {
                DeviceConsentApp existing;
                if (!merged.TryGetValue(app.Name, out existing))
                {
                    merged[app.Name] = app;
                    continue;
                }
                // KeyPaths keeps every source key, so a merged row still records each registry
                // location it came from.
                existing.KeyPaths.AddRange(app.KeyPaths);
                existing.Allowed = existing.Allowed || app.Allowed;
                existing.InUse = existing.InUse || app.InUse;
                existing.Installed = existing.Installed || app.Installed;
                if (app.LastUsed > existing.LastUsed)
                    existing.LastUsed = app.LastUsed;
            }
            status.Apps.Clear();
            status.Apps.AddRange(merged.Values);

            // Sort order: in-use apps first, then installed, then allowed, then most recently
            // used, then by name. For example, an installed but idle app sorts above an
            // uninstalled one that was used more recently.
            status.Apps.Sort(delegate(DeviceConsentApp left, DeviceConsentApp right)
            {
                if (left.InUse != right.InUse)
                    return left.InUse ? -1 : 1;
                if (left.Installed != right.Installed)
                    return left.Installed ? -1 : 1;
                if (left.Allowed != right.Allowed)
                    return left.Allowed ? -1 : 1;
                int usedComparison = right.LastUsed.CompareTo(left.LastUsed);
                return usedComparison != 0 ? usedComparison : string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            });
            return status;
        }

        /// <summary>
        /// Builds one DeviceConsentApp from an app key and adds it to the status. A null key is
        /// skipped, and a missing "Value" counts as allowed, as at the root.
        /// </summary>
        private static void AddConsentApp(ConsentStoreStatus status, RegistryKey appKey, string relativePath, string rawName, bool packaged)
        {
            if (appKey == null)
                return;

            // Packaged apps count as installed without a check; only desktop entries are checked
            // against the file system below.
            DeviceConsentApp app = new DeviceConsentApp
            {
                Name = FriendlyConsentAppName(rawName, packaged),
                Allowed = !string.Equals(Convert.ToString(appKey.GetValue("Value", "Allow")), "Deny", StringComparison.OrdinalIgnoreCase),
                Installed = true
            };
            app.KeyPaths.Add(relativePath);

            if (!packaged)
            {
                // A desktop entry whose executable no longer exists is not counted as installed.
                string executable = rawName.Replace('#', '\\');
                try { app.Installed = File.Exists(executable); }
                catch { app.Installed = false; }
            }

            // Both timestamps are FILETIME values; a missing or unreadable value reads as 0.
            long started = ReadFileTimeValue(appKey, "LastUsedTimeStart");
            long stopped = ReadFileTimeValue(appKey, "LastUsedTimeStop");

            // A start timestamp with no stop timestamp means the app still holds the device.
            app.InUse = app.Installed && started > 0 && stopped == 0;

            // The later of the two stamps becomes LastUsed. If both are 0, LastUsed is left as it
            // was.
            long latest = Math.Max(started, stopped);
            if (latest > 0)
            {
                // DateTime.FromFileTime throws for values outside its range; such a value is
                // ignored and LastUsed stays unchanged.
                try { app.LastUsed = DateTime.FromFileTime(latest); }
                catch { }
            }

            status.Apps.Add(app);
        }

        /// <summary>
        /// Returns the named value as a long, or 0 if it is missing or cannot be converted.
        /// </summary>
        private static long ReadFileTimeValue(RegistryKey key, string name)
        {
            try { return Convert.ToInt64(key.GetValue(name, 0L)); }
            catch { return 0L; }
        }

        // Reduces a raw consent-store name to something a person recognises, derived from the name
        // Windows already stores. A package full name becomes its split package name
        // ("Microsoft.WindowsCamera_..." -> "Windows Camera"); a desktop executable path becomes its
        // file name without extension ("C:#...#Camera.exe" -> "Camera").
        private static string FriendlyConsentAppName(string rawName, bool packaged)
        {
            string name = rawName ?? string.Empty;

            if (packaged)
            {
                // Package full name: Name_Version_Architecture_ResourceId_PackageFamilyHash, so everything
                // before the first underscore is the package name.
                int underscore = name.IndexOf('_');
                // An underscore at index 0 or no underscore leaves the name whole.
                if (underscore > 0)
                    name = name.Substring(0, underscore);
                int dot = name.LastIndexOf('.');
                // The dot check skips a trailing dot, so "Contoso." keeps its full text instead of
                // becoming empty.
                if (dot >= 0 && dot < name.Length - 1)
                    name = name.Substring(dot + 1);  // "Microsoft.WindowsCamera" -> "WindowsCamera"

                // "WindowsCamera" -> "Windows Camera"; a capital letter starting a new word gets a space.
                name = SplitCamelCase(name);
            }
            else
            {
                // Executable path: keep the file name minus its extension, then break any camelCase run
                // apart and uppercase the leading letter ("camera" -> "Camera").
                string[] segments = name.Split('#');
                // Split always returns at least one element, so the last segment is the file name.
                // For example "C:#Tools#camera.exe" gives "camera.exe", which is trimmed to
                // "camera" and then capitalised to "Camera".
                string file = segments.Length > 0 ? segments[segments.Length - 1] : name;
                if (file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    file = file.Substring(0, file.Length - 4);
                name = SplitCamelCase(file);
                if (name.Length > 0)
                    name = char.ToUpperInvariant(name[0]) + name.Substring(1);
            }

            // A name that reduced to nothing or to whitespace falls back to the raw registry name,
            // so a row never shows blank.
            return string.IsNullOrWhiteSpace(name) ? rawName : name.Trim();
        }

        private static string LowercaseFirst(string value)
        {
            return string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);
        }

        // "AutoLaunch" -> "Auto Launch": an uppercase letter that begins a new word gets a space.
        // Word boundaries are lowercase-to-uppercase ("autoLaunch") and the end of an acronym
        // ("HTMLParser" -> "HTML Parser"), so existing spacing is left alone.
        private static string SplitCamelCase(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder result = new StringBuilder(value.Length + 8);
            // A space is inserted only before an uppercase letter that is not first. For example
            // "Win10App" becomes "Win10 App" because 'A' follows a digit.
            for (int i = 0; i < value.Length; i++)
            {
                char character = value[i];
                if (i > 0 && char.IsUpper(character))
                {
                    bool afterWord = char.IsLower(value[i - 1]) || char.IsDigit(value[i - 1]);
                    // In "HTMLParser", 'P' follows uppercase 'L' and precedes lowercase 'a', so
                    // the space goes before 'P', giving "HTML Parser".
                    bool endsAcronym = char.IsUpper(value[i - 1]) && i + 1 < value.Length && char.IsLower(value[i + 1]);
                    if (afterWord || endsAcronym)
                        result.Append(' ');
                }
                result.Append(character);
            }
            return result.ToString();
        }

        /// <summary>
        /// Stores both statuses for the toggle handlers, then fills counts, button labels and
        /// styles, the in-use headline, and both app lists.
        /// </summary>
        private void ApplyDevicePrivacyStatus(ConsentStoreStatus camera, ConsentStoreStatus microphone)
        {
            currentCameraConsent = camera;
            currentMicConsent = microphone;
            // Only apps that are both allowed and installed are counted. For example, 3 listed
            // apps, 2 of them allowed and 1 of those uninstalled, show "1 of 3 listed apps
            // allowed".
            int cameraAllowed = camera.Apps.Count(app => app.Allowed && app.Installed);
            int micAllowed = microphone.Apps.Count(app => app.Allowed && app.Installed);

            CameraAllowedCountText.Text = camera.Available ? cameraAllowed.ToString() : "—";
            MicAllowedCountText.Text = microphone.Available ? micAllowed.ToString() : "—";
            CameraGlobalText.Text = !camera.Available
                ? "Status unavailable"
                : camera.GlobalAllowed ? cameraAllowed + " of " + camera.Apps.Count + " listed apps allowed" : "Access is off for your account";
            MicGlobalText.Text = !microphone.Available
                ? "Status unavailable"
                : microphone.GlobalAllowed ? micAllowed + " of " + microphone.Apps.Count + " listed apps allowed" : "Access is off for your account";

            // Buttons follow GlobalAllowed even when a store is unavailable, so an unreadable
            // device shows "Enable" and the primary style.
            CameraMasterButton.Content = camera.GlobalAllowed ? "Disable camera" : "Enable camera";
            CameraMasterButton.Style = TryFindResource(camera.GlobalAllowed ? "SecondaryButton" : "PrimaryButton") as Style;
            MicMasterButton.Content = microphone.GlobalAllowed ? "Disable microphone" : "Enable microphone";
            MicMasterButton.Style = TryFindResource(microphone.GlobalAllowed ? "SecondaryButton" : "PrimaryButton") as Style;
            DisableBothButton.Content = !camera.GlobalAllowed && !microphone.GlobalAllowed ? "Both disabled" : "Disable both";
            // "Disable both" stays enabled while either device is still on.
            DisableBothButton.IsEnabled = camera.GlobalAllowed || microphone.GlobalAllowed;

            List<DeviceConsentApp> cameraInUse = camera.Apps.Where(app => app.InUse).ToList();
            List<DeviceConsentApp> micInUse = microphone.Apps.Where(app => app.InUse).ToList();
            // InUse is true only for installed apps with a start stamp and no stop stamp, so the
            // headline reports apps that appear to hold the device right now.
            if (cameraInUse.Count > 0 || micInUse.Count > 0)
            {
                List<string> parts = new List<string>();
                if (cameraInUse.Count > 0)
                    parts.Add(SummarizeAppNames(cameraInUse) + (cameraInUse.Count == 1 ? " is" : " are") + " using your camera");
                if (micInUse.Count > 0)
                    parts.Add(SummarizeAppNames(micInUse) + (micInUse.Count == 1 ? " is" : " are") + " using your microphone");

                DevicePrivacyHeadlineText.Text = string.Join(" · ", parts);
                DevicePrivacyDetailText.Text = "Windows reports this access as happening right now. Close the app or block it below if you don't recognize it.";
                DevicePrivacyHeroBadge.Background = new SolidColorBrush(Color.FromRgb(45, 38, 23));
            }
            else
            {
                DevicePrivacyHeadlineText.Text = "No app is using your camera or microphone right now";
                DevicePrivacyDetailText.Text = camera.Apps.Count + " apps have requested camera access and " + microphone.Apps.Count + " have requested microphone access on this account.";
                DevicePrivacyHeroBadge.Background = new SolidColorBrush(Color.FromRgb(25, 54, 49));
            }

            RenderConsentApps(CameraAppsPanel, camera, "camera");
            RenderConsentApps(MicAppsPanel, microphone, "microphone");
        }

        /// <summary>
        /// Joins up to two names with "and" and shortens longer lists. Called only with at least
        /// one app, so the list is never empty here.
        /// </summary>
        private static string SummarizeAppNames(List<DeviceConsentApp> apps)
        {
            List<string> names = apps.Select(app => app.Name).ToList();
            if (names.Count <= 2)
                return string.Join(" and ", names);
            // For example, four apps A, B, C and D give "A, B and 2 more".
            return names[0] + ", " + names[1] + " and " + (names.Count - 2) + " more";
        }
    }
}
