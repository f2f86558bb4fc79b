/*
 * Gathers Windows servicing and device-driver state, renders it into dashboard panels, installs
 * pending driver updates through the Windows Update Agent, and loads release notes from a JSON
 * feed. Read-only checks run a hidden, unelevated PowerShell that prints key=value lines, and
 * those lines are parsed into a WindowsUpdateStatus. The Apply methods then clear and rebuild
 * their panels from that object on the UI thread. Slow work, such as the driver install and the
 * changelog download, runs on a BackgroundWorker whose completion handler updates the controls.
 * Elevated scripts are written to temporary .ps1 files and launched with the runas verb, so their
 * results come back through a result file or the exit code rather than redirected output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using Velopack;
using Forms = System.Windows.Forms;

namespace AegisSecurityUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills only the driver fields of a new WindowsUpdateStatus. DriverInfoAvailable is true
        /// only when the whole script ran and its output was read. Any throw, including
        /// RunPowerShell's throw on a non-zero exit, leaves it false, and values parsed before the
        /// throw stay on the object.
        /// </summary>
        private static WindowsUpdateStatus ReadDriverStatus()
        {
            var res = new WindowsUpdateStatus();
            try {
                // The script prints one ProblemCount line, then up to 10 Problem lines for present
                // devices whose status is neither OK nor Unknown. It then prints a
                // DriverUpdateCount line and up to 10 DriverUpdate titles. Pipes and line breaks
                // in names are replaced with spaces so each record stays on one line and splits
                // cleanly on '|'. A failure in the Windows Update search is caught inside the
                // script and reported as DriverSearchFailed=True, so device data still comes
                // through.
                string output = RunPowerShell("$problems = @(Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.Status -ne 'OK' -and $_.Status -ne 'Unknown' }); 'ProblemCount=' + $problems.Count; $problems | Select-Object -First 10 | ForEach-Object { 'Problem=' + (($_.FriendlyName -replace '[|\r\n]',' ')) + '|' + $_.Status + '|' + $_.Class }; try { $session = New-Object -ComObject Microsoft.Update.Session; $searcher = $session.CreateUpdateSearcher(); $result = $searcher.Search(\"IsInstalled=0 and Type='Driver'\"); 'DriverUpdateCount=' + $result.Updates.Count; $result.Updates | Select-Object -First 10 | ForEach-Object { 'DriverUpdate=' + (($_.Title -replace '[|\r\n]',' ')) } } catch { 'DriverSearchFailed=True' }");
                using (StringReader reader = new StringReader(output)) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        if (line.StartsWith("ProblemCount=", StringComparison.OrdinalIgnoreCase)) {
                            // 13 is the length of "ProblemCount=". A value that doesn't parse
                            // leaves value at 0. This count covers every problem device, while
                            // ProblemDevices holds at most the first 10.
                            int value; int.TryParse(line.Substring(13).Trim(), out value); res.ProblemDeviceCount = value;
                        } else if (line.StartsWith("Problem=", StringComparison.OrdinalIgnoreCase)) {
                            // 8 is the length of "Problem=". The record is Name|Status|Class. For
                            // example, "Problem=USB Hub|Error|USB" gives Name "USB Hub", Status
                            // "Error" and Class "USB". If fields are missing, Status and Class
                            // become empty, and a blank name becomes "Unknown device".
                            string[] parts = line.Substring(8).Split('|');
                            res.ProblemDevices.Add(new ProblemDevice {
                                Name = parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]) ? parts[0].Trim() : "Unknown device",
                                Status = parts.Length > 1 ? parts[1].Trim() : "",
                                Class = parts.Length > 2 ? parts[2].Trim() : ""
                            });
                        } else if (line.StartsWith("DriverUpdateCount=", StringComparison.OrdinalIgnoreCase)) {
                            // 18 is the length of "DriverUpdateCount=". As with ProblemCount, text
                            // that doesn't parse gives 0.
                            int value; int.TryParse(line.Substring(18).Trim(), out value); res.DriverUpdateCount = value;
                        } else if (line.StartsWith("DriverUpdate=", StringComparison.OrdinalIgnoreCase)) {
                            // 13 is the length of "DriverUpdate=". The rest of the line is the
                            // update title.
                            res.DriverUpdateTitles.Add(line.Substring(13).Trim());
                        } else if (line.StartsWith("DriverSearchFailed=", StringComparison.OrdinalIgnoreCase)) {
                            res.DriverSearchFailed = true;
                        }
                    }
                }
                // This is reached only after RunPowerShell returned and every line was read.
                res.DriverInfoAvailable = true;
            } catch { res.DriverInfoAvailable = false; }
            return res;
        }

        /// <summary>
        /// Clears and rebuilds the servicing card and the recent-updates list from status. The
        /// unavailable, restart-needed and up-to-date branches each set the headline, detail,
        /// reminder button and both badges, so switching between states leaves no stale look
        /// behind.
        /// </summary>
        private void ApplyWindowsUpdateStatus(WindowsUpdateStatus status)
        {
            RecentUpdatesPanel.Children.Clear();
            // A null status is handled like an unavailable one. The summary fields show dashes and
            // the list shows a single notice, then the method returns before anything reads
            // status.
            if (status == null || !status.Available) {
                RebootHeadlineText.Text = "Update status unavailable";
                RebootDetailText.Text = "Windows did not return servicing status.";
                LastUpdateInstalledText.Text = "—"; LastUpdateCheckText.Text = "—"; RecentUpdateCountText.Text = "—";
                RestartReminderButton.Visibility = Visibility.Collapsed;
                RebootIconBadge.Background = new SolidColorBrush(Color.FromRgb(24, 36, 54));
                RebootStatusText.Text = "UNAVAILABLE"; RebootStatusText.Foreground = new SolidColorBrush(Color.FromRgb(174, 184, 201));
                RebootStatusBadge.Background = new SolidColorBrush(Color.FromRgb(24, 36, 54));
                RecentUpdatesPanel.Children.Add(new TextBlock{Text="Update history is unavailable.", Foreground=new SolidColorBrush(Color.FromRgb(249,198,106))});
                return;
            }
            // The restart-needed state is the only one that shows RestartReminderButton.
            if (status.RebootPending) {
                RebootHeadlineText.Text = "A restart is needed"; RebootHeadlineText.Foreground = new SolidColorBrush(Color.FromRgb(249, 198, 106));
                RebootDetailText.Text = "Windows has updates waiting for a restart to finish applying. Some security fixes aren't fully active until then.";
                RestartReminderButton.Visibility = Visibility.Visible;
                RebootIconBadge.Background = new SolidColorBrush(Color.FromRgb(45, 38, 23));
                RebootStatusText.Text = "RESTART NEEDED"; RebootStatusText.Foreground = new SolidColorBrush(Color.FromRgb(249, 198, 106));
                RebootStatusBadge.Background = new SolidColorBrush(Color.FromRgb(45, 38, 23));
            } else {
                RebootHeadlineText.Text = "No restart needed"; RebootHeadlineText.Foreground = Brushes.White;
                RebootDetailText.Text = "Windows does not currently have any updates waiting on a restart.";
                RestartReminderButton.Visibility = Visibility.Collapsed;
                RebootIconBadge.Background = new SolidColorBrush(Color.FromRgb(23, 54, 47));
                RebootStatusText.Text = "UP TO DATE"; RebootStatusText.Foreground = new SolidColorBrush(Color.FromRgb(93, 225, 206));
                RebootStatusBadge.Background = new SolidColorBrush(Color.FromRgb(23, 54, 47));
            }
            // When no install time is reported, the newest history entry's InstalledOn is used as
            // is. With no history at all, the text is "Unknown".
            string lastInstalled = status.RecentUpdates.Count > 0 ? status.RecentUpdates[0].InstalledOn : "Unknown";
            // A LastInstall that can't be parsed also falls back to lastInstalled. For example,
            // LastInstall "garbage" with a first entry dated "3/4/2026" shows "3/4/2026".
            LastUpdateInstalledText.Text = string.IsNullOrEmpty(status.LastInstall) ? lastInstalled : FormatDashboardTimestamp(status.LastInstall, lastInstalled);
            LastUpdateCheckText.Text = FormatDashboardTimestamp(status.LastCheck, "Unknown");
            // Any TotalUpdates of zero or below is shown as "0".
            RecentUpdateCountText.Text = status.TotalUpdates > 0 ? status.TotalUpdates.ToString() : "0";
            if (status.RecentUpdates.Count == 0) {
                RecentUpdatesPanel.Children.Add(new TextBlock{Text="No update history was found on this PC.", Foreground=new SolidColorBrush(Color.FromRgb(155,166,186))});
                return;
            }
            foreach (InstalledUpdate update in status.RecentUpdates) {
                // Any description containing "Security", in any case, gets the SECURITY badge and
                // the warning colours. For example, "Security Update" does, while "Update" gets
                // the grey UPDATE badge.
                bool isSecurity = update.Description.IndexOf("Security", StringComparison.OrdinalIgnoreCase) >= 0;
                // Each row has three columns: the title stretches, and the badge and date take
                // their natural width. Long titles are trimmed with an ellipsis instead of pushing
                // the date out.
                Grid row = new Grid{Margin=new Thickness(0,8,0,8)};
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                StackPanel text = new StackPanel();
                // The label is the update's Id, a dash and the Description when an Id exists;
                // otherwise it is the Description alone.
                TextBlock name = new TextBlock{ Text = string.IsNullOrEmpty(update.Id) ? update.Description : update.Id + " — " + update.Description, Foreground=Brushes.White, FontWeight=FontWeights.SemiBold, TextTrimming=TextTrimming.CharacterEllipsis };
                text.Children.Add(name);
                Grid.SetColumn(text,0); row.Children.Add(text);
                Border badge = new Border { Background = new SolidColorBrush(isSecurity ? Color.FromRgb(45,38,23) : Color.FromRgb(43,48,58)), CornerRadius=new CornerRadius(6), Padding=new Thickness(8,3,8,3), VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(10,0,10,0) };
                badge.Child = new TextBlock{ Text=isSecurity?"SECURITY":"UPDATE", Foreground=new SolidColorBrush(isSecurity?Color.FromRgb(249,198,106):Color.FromRgb(148,158,174)), FontSize=9, FontWeight=FontWeights.Bold };
                Grid.SetColumn(badge,1); row.Children.Add(badge);
                TextBlock date = new TextBlock{ Text=update.InstalledOn, Foreground=new SolidColorBrush(Color.FromRgb(155,166,186)), FontSize=11, VerticalAlignment=VerticalAlignment.Center };
                Grid.SetColumn(date,2); row.Children.Add(date);
                RecentUpdatesPanel.Children.Add(row);
                // A 1-pixel border after every row serves as a separator, so the last row also has
                // one.
                RecentUpdatesPanel.Children.Add(new Border{ Height=1, Background=new SolidColorBrush(Color.FromRgb(36,45,59)), Margin=new Thickness(0,2,0,2)});
            }
        }

        /// <summary>
        /// Renders the driver card and list from the driver fields filled by ReadDriverStatus. A
        /// failed search is shown apart from a clean result, so an update count of zero is never
        /// presented as "up to date" when the search did not run.
        /// </summary>
        private void ApplyDriverStatus(WindowsUpdateStatus status)
        {
            DriverListPanel.Children.Clear();
            if (!status.DriverInfoAvailable) {
                DriverHeadlineText.Text = "Driver information unavailable";
                DriverDetailText.Text = "Windows did not return driver or device status.";
                DriverUpdateCountText.Text = "—"; ProblemDeviceCountText.Text = "—";
                DriverIconBadge.Background = new SolidColorBrush(Color.FromRgb(24, 36, 54));
                DriverListPanel.Children.Add(new TextBlock{Text="Driver status is unavailable.", Foreground=new SolidColorBrush(Color.FromRgb(249,198,106))});
                return;
            }
            // Available driver updates count toward attention only when the search succeeded.
            // Problem devices always count.
            bool hasAttention = status.ProblemDeviceCount > 0 || (!status.DriverSearchFailed && status.DriverUpdateCount > 0);
            DriverUpdateCountText.Text = status.DriverSearchFailed ? "—" : status.DriverUpdateCount.ToString();
            ProblemDeviceCountText.Text = status.ProblemDeviceCount.ToString();
            // The install button is usable only when the search succeeded and found at least one
            // update.
            InstallDriverUpdatesButton.IsEnabled = !status.DriverSearchFailed && status.DriverUpdateCount > 0;
            // For example, a count of 3 gives "Install 3 driver updates", 1 gives "Install driver
            // update", and 0 gives "No driver updates to install".
            InstallDriverUpdatesButton.Content = status.DriverUpdateCount > 1 ? "Install " + status.DriverUpdateCount + " driver updates" : (status.DriverUpdateCount == 1 ? "Install driver update" : "No driver updates to install");
            if (status.DriverSearchFailed) {
                DriverHeadlineText.Text = "Couldn't check for driver updates"; DriverHeadlineText.Foreground = new SolidColorBrush(Color.FromRgb(249,198,106));
                DriverDetailText.Text = "Windows Update's driver search didn't respond. Device problems below are still accurate."; DriverIconBadge.Background = new SolidColorBrush(Color.FromRgb(45,38,23));
            } else if (hasAttention) {
                DriverHeadlineText.Text = "Driver attention needed"; DriverHeadlineText.Foreground = new SolidColorBrush(Color.FromRgb(249,198,106));
                // Counts are pluralised separately. For example, 2 updates and 1 problem give "2
                // driver updates available, 1 device reporting a problem."
                DriverDetailText.Text = status.DriverUpdateCount + " driver update" + (status.DriverUpdateCount == 1 ? "" : "s") + " available, " + status.ProblemDeviceCount + " device" + (status.ProblemDeviceCount == 1 ? "" : "s") + " reporting a problem."; DriverIconBadge.Background = new SolidColorBrush(Color.FromRgb(45,38,23));
            } else {
                DriverHeadlineText.Text = "Drivers look up to date"; DriverHeadlineText.Foreground = Brushes.White;
                DriverDetailText.Text = "Windows Update has no pending driver updates, and no devices are reporting problems."; DriverIconBadge.Background = new SolidColorBrush(Color.FromRgb(23,54,47));
            }
            // This check uses the listed items, not the counts, so an empty list shows the notice
            // even if a count is above zero.
            if (status.ProblemDevices.Count == 0 && status.DriverUpdateTitles.Count == 0) {
                DriverListPanel.Children.Add(new TextBlock{Text="Nothing needs attention right now.", Foreground=new SolidColorBrush(Color.FromRgb(155,166,186))}); return;
            }
            // Problem devices are listed first, each with a PROBLEM badge and a "Class · Status"
            // line. Driver update titles follow.
            foreach (ProblemDevice device in status.ProblemDevices) {
                Grid row = new Grid{Margin=new Thickness(0,7,0,7)};
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                StackPanel text=new StackPanel();
                text.Children.Add(new TextBlock{Text=device.Name,Foreground=Brushes.White,FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis});
                text.Children.Add(new TextBlock{Text=device.Class + " · " + device.Status,Foreground=new SolidColorBrush(Color.FromRgb(155,166,186)),FontSize=11,Margin=new Thickness(0,2,12,0)});
                Grid.SetColumn(text,0); row.Children.Add(text);
                TextBlock badge=new TextBlock{Text="PROBLEM",Foreground=new SolidColorBrush(Color.FromRgb(249,198,106)),FontSize=9,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center};
                Grid.SetColumn(badge,1); row.Children.Add(badge);
                DriverListPanel.Children.Add(row); DriverListPanel.Children.Add(new Border{Height=1,Background=new SolidColorBrush(Color.FromRgb(36,45,59)),Margin=new Thickness(0,2,0,2)});
            }
            // Each title is one trimmed line with an UPDATE AVAILABLE badge, followed by the same
            // 1-pixel separator.
            foreach (string update in status.DriverUpdateTitles) {
                Grid row=new Grid{Margin=new Thickness(0,7,0,7)};
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                TextBlock text=new TextBlock{Text=update,Foreground=Brushes.White,TextTrimming=TextTrimming.CharacterEllipsis};
                Grid.SetColumn(text,0); row.Children.Add(text);
                TextBlock badge=new TextBlock{Text="UPDATE AVAILABLE",Foreground=new SolidColorBrush(Color.FromRgb(93,225,206)),FontSize=9,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center};
                Grid.SetColumn(badge,1); row.Children.Add(badge);
                DriverListPanel.Children.Add(row); DriverListPanel.Children.Add(new Border{Height=1,Background=new SolidColorBrush(Color.FromRgb(36,45,59)),Margin=new Thickness(0,2,0,2)});
            }
        }

        /// <summary>
        /// Asks for confirmation, then runs RunDriverInstall on a BackgroundWorker so the UI stays
        /// responsive while the elevated install runs. The button is disabled for the whole run so
        /// a second install can't start.
        /// </summary>
        private void InstallDriverUpdates_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Install all available driver updates now?\n\nAEGIS will download and install them through Windows' own Update Agent — the same mechanism Windows Update uses. Some driver updates require a restart to finish, and driver updates can occasionally cause instability. Windows will request administrator approval.", "Install driver updates", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
            InstallDriverUpdatesButton.IsEnabled = false; InstallDriverUpdatesButton.Content = "Installing driver updates…";
            BackgroundWorker worker = new BackgroundWorker();
            // RunDriverInstall waits for the elevated PowerShell to exit, so it must stay off the
            // UI thread.
            worker.DoWork += (s,args) => { args.Result = RunDriverInstall(); };
            worker.RunWorkerCompleted += (s,args) => {
                // If DoWork threw, reading args.Result would throw too, so an error gives a null
                // result, which is reported as not installed.
                DriverInstallResult result = args.Error == null ? args.Result as DriverInstallResult : null;
                InstallDriverUpdatesButton.Content = "Install driver updates";
                // An Error text from the script is shown when there is one. Otherwise the message
                // suggests the approval prompt was cancelled.
                if (result == null || !result.Success) MessageBox.Show("Driver updates were not installed." + (result != null && !string.IsNullOrEmpty(result.Error) ? "\n\n" + result.Error : "\n\nAdministrator approval may have been cancelled."), "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                else if (result.NoUpdates) ShowAppNotification("Windows Update","No driver updates were available to install.",false);
                else ShowAppNotification("Windows Update", result.RebootRequired ? "Driver updates installed. A restart is needed to finish." : "Driver updates installed.", false);
                // This runs in every outcome so the cards reflect whatever the install changed.
                RefreshWindowsUpdateStatus();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Writes a one-off script to the temp folder and runs it elevated with runas. Shell
        /// execution can't redirect output, so the script reports through a result file of
        /// key=value lines. Both temp files are deleted in every outcome.
        /// </summary>
        private static DriverInstallResult RunDriverInstall()
        {
            // One GUID names both files, so runs started at the same time don't read each other's
            // results.
            string id = Guid.NewGuid().ToString("N"), script = Path.Combine(Path.GetTempPath(), "aegis-driverinstall-" + id + ".ps1"), output = Path.Combine(Path.GetTempPath(), "aegis-driverinstall-" + id + ".result.txt");
            // The path is placed inside single-quoted PowerShell strings, where a quote is written
            // as two quotes. For example, O'Brien becomes O''Brien.
            string safeOutput = output.Replace("'", "''");
            // With ErrorActionPreference set to Stop, any COM failure jumps to the catch, which
            // writes Success=False and the message. EULAs are accepted before each update is
            // added, and Out-Null drops the index that Add returns. An empty search writes
            // NoUpdates=True and exits before downloading. Otherwise the updates are downloaded,
            // installed, and the reboot flag is recorded.
            string code = "$ErrorActionPreference = 'Stop'\r\ntry {\r\n  $session = New-Object -ComObject Microsoft.Update.Session\r\n  $searcher = $session.CreateUpdateSearcher()\r\n  $search = $searcher.Search(\"IsInstalled=0 and Type='Driver'\")\r\n  $updates = New-Object -ComObject Microsoft.Update.UpdateColl\r\n  foreach ($u in $search.Updates) { if (-not $u.EulaAccepted) { $u.AcceptEula() }; $updates.Add($u) | Out-Null }\r\n  if ($updates.Count -eq 0) { [IO.File]::WriteAllText('" + safeOutput + "', 'NoUpdates=True'); exit 0 }\r\n  $downloader = $session.CreateUpdateDownloader()\r\n  $downloader.Updates = $updates\r\n  $downloader.Download() | Out-Null\r\n  $installer = $session.CreateUpdateInstaller()\r\n  $installer.Updates = $updates\r\n  $installResult = $installer.Install()\r\n  [IO.File]::WriteAllText('" + safeOutput + "', 'Success=True' + [Environment]::NewLine + 'RebootRequired=' + [bool]$installResult.RebootRequired)\r\n} catch {\r\n  [IO.File]::WriteAllText('" + safeOutput + "', 'Success=False' + [Environment]::NewLine + 'Error=' + [string]$_.Exception.Message)\r\n}\r\n";
            File.WriteAllText(script, code, new UTF8Encoding(false));
            DriverInstallResult result = new DriverInstallResult();
            try {
                // The runas verb requires UseShellExecute to be true, which triggers the
                // administrator prompt. QuoteArgument keeps a temp path containing spaces as one
                // argument.
                ProcessStartInfo startInfo = new ProcessStartInfo { FileName="powershell.exe", Arguments="-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + QuoteArgument(script), UseShellExecute=true, Verb="runas", WindowStyle=ProcessWindowStyle.Hidden };
                // WaitForExit is needed because the result file is only complete once the script
                // ends.
                using (Process process = Process.Start(startInfo)) { if (process == null) { result.Error = "Windows could not start the elevated driver installer."; return result; } process.WaitForExit(); }
                // A missing result file means the script never ran, which is taken as cancelled
                // approval. Lines may come in any order. NoUpdates counts as success, and an Error
                // message spanning several lines keeps only its first line.
                if (File.Exists(output)) foreach (string line in File.ReadAllLines(output)) {
                    if (line.StartsWith("Success=", StringComparison.OrdinalIgnoreCase)) result.Success = line.EndsWith("True", StringComparison.OrdinalIgnoreCase);
                    else if (line.StartsWith("NoUpdates=", StringComparison.OrdinalIgnoreCase)) { result.Success = true; result.NoUpdates = true; }
                    else if (line.StartsWith("RebootRequired=", StringComparison.OrdinalIgnoreCase)) result.RebootRequired = line.EndsWith("True", StringComparison.OrdinalIgnoreCase);
                    else if (line.StartsWith("Error=", StringComparison.OrdinalIgnoreCase)) result.Error = line.Substring(6).Trim();
                } else result.Error = "Administrator approval may have been cancelled.";
            } catch (Win32Exception ex) { result.Error = ex.NativeErrorCode == 1223 ? "Administrator approval was cancelled." : ex.Message; }
            catch (Exception ex) { result.Error = ex.Message; }
            finally { try { if (File.Exists(script)) File.Delete(script); } catch {} try { if (File.Exists(output)) File.Delete(output); } catch {} }
            return result;
        }

        /// <summary>
        /// Runs a read-only script hidden and unelevated, and returns what it printed. A PowerShell
        /// that can't start or exits non-zero throws, which the readers take as unavailable.
        /// </summary>
        private static string RunPowerShell(string script)
        {
            // -EncodedCommand takes the script as Base64 of UTF-16LE, so its quotes reach
            // PowerShell untouched. Output is switched to UTF-8 to match how it is read.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("[Console]::OutputEncoding = [Text.Encoding]::UTF8\r\n" + script));
            // Standard output is redirected so the printed lines can be returned, and
            // CreateNoWindow keeps the console hidden.
            ProcessStartInfo startInfo = new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before waiting, so a full pipe buffer can't stall the
                // child while this thread waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("PowerShell exited with code " + process.ExitCode + ".");
                }
                return output;
            }
        }

        /// <summary>
        /// Runs a script elevated the way RunDriverInstall does, stopping at its first error. A
        /// cancelled approval arrives as Win32Exception; a non-zero exit throws too.
        /// </summary>
        private static void RunElevatedPowerShell(string script)
        {
            // The GUID in the name keeps concurrent calls from overwriting each other's script.
            string path = Path.Combine(Path.GetTempPath(), "aegis-elevated-" + Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(path, "$ErrorActionPreference = 'Stop'\r\n" + script, new UTF8Encoding(false));
            try
            {
                // These are the same launch settings as RunDriverInstall. The script is written
                // without a BOM and is run with -File, so an uncaught error ends it with a
                // non-zero code.
                ProcessStartInfo startInfo = new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + QuoteArgument(path), UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        throw new InvalidOperationException("Windows could not start the elevated PowerShell.");
                    }
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException("The elevated PowerShell reported an error (exit code " + process.ExitCode + ").");
                    }
                }
            }
            finally
            {
                // Deleting in finally removes the script even when Start throws because the prompt
                // was declined. A failed delete is ignored so it can't hide the real error.
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Wraps one argument in double quotes. Backslashes in front of a quote, or at the end, are
        /// doubled so they can't escape it, and each quote gets its own backslash.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Each run of backslashes before a quote is doubled and the quote is escaped. For
            // example, a\"b becomes a\\\"b, so the program receiving it reads a backslash followed
            // by a literal quote.
            string escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so the closing quote isn't escaped. For example,
            // C:\a b\ becomes "C:\a b\\".
            return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Reads a round-trip ("O") or Windows Update ("yyyy-MM-dd HH:mm:ss", UTC) time and gives
        /// "Today at 3:04 PM", "Yesterday at 3:04 PM" or "4 Mar 2026"; each still reads right with
        /// its first letter lowercased. Empty or unparsable input gives the fallback.
        /// </summary>
        private static string FormatDashboardTimestamp(string value, string fallback)
        {
            DateTime time;
            string text = (value ?? string.Empty).Trim();
            // The round-trip form is tried first. A trailing Z in it gives a UTC time, an offset
            // gives a local time, and no zone leaves the kind unspecified. The second form is
            // always read as UTC.
            if (!DateTime.TryParseExact(text, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time) &&
                !DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time))
            {
                return fallback;
            }
            // Only UTC times are shifted. For example, a UTC 20:04 read in a UTC+1 zone becomes
            // 9:04 PM. Unspecified times are shown as written.
            if (time.Kind == DateTimeKind.Utc) time = time.ToLocalTime();
            // Times are compared by calendar day in local time, and the hour and month names
            // follow the current culture.
            if (time.Date == DateTime.Today) return "Today at " + time.ToString("h:mm tt");
            if (time.Date == DateTime.Today.AddDays(-1)) return "Yesterday at " + time.ToString("h:mm tt");
            // Anything older than yesterday, and any future day, is shown as a date only.
            return time.ToString("d MMM yyyy");
        }

        private void OpenDeviceManager_Click(object sender, RoutedEventArgs e)
        {
            // Shell execution lets Windows open the .msc file with its registered console. Any
            // failure only shows a message.
            try { Process.Start(new ProcessStartInfo { FileName = "devmgmt.msc", UseShellExecute = true }); }
            catch { MessageBox.Show("Windows could not open Device Manager.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Asterisk); }
        }

        private void OpenOptionalUpdates_Click(object sender, RoutedEventArgs e)
        {
            // The ms-settings URI opens the optional-updates page of the Settings app through the
            // shell.
            try { Process.Start(new ProcessStartInfo { FileName = "ms-settings:windowsupdate-optionalupdates", UseShellExecute = true }); }
            catch { MessageBox.Show("Windows could not open optional updates.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Asterisk); }
        }

        // ----------------------------------------------------------------- release notes (changelog.json)

        private void RefreshReleaseNotes_Click(object sender, RoutedEventArgs e)
        {
            RefreshReleaseNotes();
        }

        private void RefreshReleaseNotes()
        {
            // The flag blocks overlapping fetches from repeated clicks. It is cleared only in the
            // completion handler.
            if (releaseNotesRefreshRunning) return;
            releaseNotesRefreshRunning = true;
            ReleaseNotesRefreshButton.IsEnabled = false;
            // Before notes have ever loaded, the panel shows a placeholder. Afterwards, the
            // existing notes stay visible and only the button text changes.
            if (!releaseNotesLoadedOnce) {
                ReleaseNotesPanel.Children.Clear();
                ReleaseNotesPanel.Children.Add(new TextBlock { Text = "Checking for release notes…", Style = (Style)FindResource("MutedLabel") });
            } else {
                ReleaseNotesRefreshButton.Content = "Refreshing…";
            }
            var worker = new BackgroundWorker();
            worker.DoWork += (s, args) => { args.Result = FetchReleaseNotes(); };
            worker.RunWorkerCompleted += (s, args) => {
                // The flag and button are reset whatever the outcome, so a failed fetch can be
                // retried.
                releaseNotesRefreshRunning = false;
                ReleaseNotesRefreshButton.IsEnabled = true;
                ReleaseNotesRefreshButton.Content = "Refresh";
                // A fetch that threw, or that returned null, becomes null here.
                var notes = args.Error == null ? args.Result as List<ReleaseEntry> : null;
                // Only a successful fetch counts as loaded, so after a failed first attempt the
                // next refresh shows the placeholder again.
                if (notes != null) releaseNotesLoadedOnce = true;
                ApplyReleaseNotes(notes);
            };
            worker.RunWorkerAsync();
        }

        private static List<ReleaseEntry> FetchReleaseNotes()
        {
            try {
                // The protocol setting is process-wide for HttpWebRequest. A failure to set it is
                // ignored so the request is still attempted.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch {}
                // The request gives up after 8 seconds and sends a fixed User-Agent.
                var request = (HttpWebRequest)WebRequest.Create(ChangelogUrl);
                request.Timeout = 8000; request.UserAgent = "AEGIS-Blackwall-App";
                string raw;
                using (var resp = request.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream())) raw = reader.ReadToEnd();
                // The expected shape is {"releases":[{"version":...,"date":...,"notes":[...]}]}.
                // Objects deserialize as dictionaries and arrays as enumerable collections.
                var lookup = new JavaScriptSerializer().DeserializeObject(raw) as System.Collections.Generic.Dictionary<string, object>;
                var list = new List<ReleaseEntry>();
                // A missing "releases" key gives an empty list, not null, so it differs from a
                // failed fetch.
                if (lookup != null && lookup.TryGetValue("releases", out object releases)) {
                    foreach (var r in (System.Collections.IEnumerable)releases) {
                        var rd = r as System.Collections.Generic.Dictionary<string, object>;
                        // Any entry that isn't a JSON object is skipped. A missing version or date
                        // becomes an empty string.
                        if (rd == null) continue;
                        var entry = new ReleaseEntry {
                            Version = rd.ContainsKey("version") ? Convert.ToString(rd["version"]) : "",
                            Date = rd.ContainsKey("date") ? Convert.ToString(rd["date"]) : ""
                        };
                        // Each note is converted with Convert.ToString, so a null note is added as
                        // an empty string.
                        if (rd.TryGetValue("notes", out object notes))
                            foreach (var n in (System.Collections.IEnumerable)notes) entry.Notes.Add(Convert.ToString(n));
                        list.Add(entry);
                    }
                }
                // Any network, parse or cast error thrown above makes the method return null
                // instead.
                return list;
            } catch { return null; }
        }
    }
}
