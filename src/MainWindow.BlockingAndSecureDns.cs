/*
 * Manages hosts-file tracker blocking, the Windows DNS activity log, encrypted-DNS status and
 * periodic connection sampling for the main window. Blocking changes run as generated PowerShell
 * under elevation: it strips marker-delimited sections from the hosts file and can append a fresh
 * one. Status is read back on a BackgroundWorker by parsing those same markers, and the toggles
 * are then reset from what was read. The flags updatingBlockingUi, blockingChangeRunning and the
 * *RefreshRunning fields are shared by handlers and worker callbacks to stop re-entrant change
 * events and overlapping refreshes. Secure DNS, lookup counts and connection data come from
 * PowerShell probes whose tagged output lines are split on '|'.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace AegisSecurityUI
{
    public partial class MainWindow : Window
    {
        private void DnsLogging_Click(object sender, RoutedEventArgs e)
        {
            // The current channel state decides the direction: when it reads as on, the command
            // sends /e:false, otherwise /e:true, so the button flips whatever state was read.
            bool enabled = IsDnsLoggingEnabled();
            string message = enabled
                ? "Turn off the Windows DNS activity log?\n\nAEGIS will no longer be able to count blocked lookups. Windows will request administrator approval."
                : "Turn on the Windows DNS activity log?\n\nWindows will keep a small rolling log of DNS lookups on this PC (a few megabytes) so AEGIS can count how many were stopped by your blocklist. Windows will request administrator approval.";
            if (MessageBox.Show(message, "DNS activity log", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Any exception from the elevated run, including a declined approval prompt, lands
                // in the catch below; the channel is then left as it was.
                RunElevatedPowerShell("wevtutil.exe sl 'Microsoft-Windows-DNS-Client/Operational' /e:" + (enabled ? "false" : "true"));
                ShowAppNotification("Tracker blocking", "DNS activity logging " + (enabled ? "disabled." : "enabled."), false);
            }
            catch
            {
                MessageBox.Show("The DNS activity log was not changed. Administrator approval may have been cancelled.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Runs whether or not the change succeeded, so the button label and the note match the
            // channel state read afterwards.
            RefreshBlockingStatus();
        }

        private void BlockingToggle_Changed(object sender, RoutedEventArgs e)
        {
            // updatingBlockingUi is raised while code sets IsChecked itself, in
            // RevertBlockingToggle and the status refresh, so those changes do not start another
            // hosts-file write. Events raised before initialization are ignored the same way.
            if (updatingBlockingUi || !IsInitialized)
            {
                return;
            }

            CheckBox toggle = sender as CheckBox;
            if (toggle == null)
            {
                return;
            }

            // Tag holds the category key, e.g. "Ads". The script and the status reader both build
            // marker lines from it, and the refresh looks it up in the counts, so it must be one
            // of BlockingCategoryKeys.
            string category = Convert.ToString(toggle.Tag);
            bool enabled = toggle.IsChecked == true;

            // A change that arrives while another is in flight is undone in the UI instead of
            // queued. The box is set back to !enabled, its value before the click.
            if (blockingChangeRunning)
            {
                RevertBlockingToggle(toggle, !enabled);
                return;
            }

            blockingChangeRunning = true;
            try
            {
                // The intent is stored only after the elevated script returns without throwing, so
                // a cancelled prompt leaves it unchanged. enabled.ToString() gives "True" or
                // "False", the same spelling RemoveAllBlocking_Click writes.
                RunElevatedPowerShell(BuildBlockingScript(category, enabled));
                preferences["BlockingIntent_" + category] = enabled.ToString();
                SavePreferencesFile();
                ShowAppNotification("Tracker blocking", (enabled ? "Enabled " : "Disabled ") + DescribeBlockingCategory(category) + " blocking.", false);
            }
            catch
            {
                RevertBlockingToggle(toggle, !enabled);
                MessageBox.Show("The hosts file was not changed. Administrator approval may have been cancelled.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Cleared in finally so that a failed change cannot leave every later toggle being
                // reverted.
                blockingChangeRunning = false;
            }

            // The refresh re-reads the hosts file and resets all three toggles from the section
            // counts, so the checkboxes end up matching the file.
            RefreshBlockingStatus();
        }

        private void RevertBlockingToggle(CheckBox toggle, bool value)
        {
            // Raising the flag around the assignment makes BlockingToggle_Changed return at once
            // for the Checked or Unchecked event that this raises. finally lowers the flag even if
            // the assignment throws.
            updatingBlockingUi = true;
            try
            {
                toggle.IsChecked = value;
            }
            finally
            {
                updatingBlockingUi = false;
            }
        }

        private static string DescribeBlockingCategory(string category)
        {
            // Keys outside the three known ones fall through unchanged, so the notification still
            // names the category.
            if (category == "Ads") { return "advertising"; }
            if (category == "Trackers") { return "tracker & analytics"; }
            if (category == "Telemetry") { return "Windows telemetry"; }
            return category;
        }

        // Builds the elevated PowerShell that removes any existing AEGIS block for the given
        // category from the hosts file and, when enabling, writes a fresh one.
        private static string BuildBlockingScript(string category, bool enable)
        {
            // The fragments share PowerShell variables. $hosts must be defined first, and $keep is
            // created by the removal fragment, so the add lines and WriteAllLines work only after
            // it.
            StringBuilder script = new StringBuilder();
            script.AppendLine("$hosts = Join-Path $env:SystemRoot 'System32\\drivers\\etc\\hosts'");
            script.AppendLine(BuildRemoveSectionScript(category));
            if (enable)
            {
                // Removing before adding means that enabling an already enabled category replaces
                // its section instead of duplicating it. The fresh section lands at the end of the
                // file, after every kept line.
                script.AppendLine("$keep.Add('" + BlockingBeginMarker(category) + "') | Out-Null");
                foreach (string domain in GetBlockingDomains(category))
                {
                    script.AppendLine("$keep.Add('0.0.0.0 " + domain + "') | Out-Null");
                    if (domain.IndexOf('.') == domain.LastIndexOf('.'))
                    {
                        script.AppendLine("$keep.Add('0.0.0.0 www." + domain + "') | Out-Null");
                    }
                }
                script.AppendLine("$keep.Add('" + BlockingEndMarker(category) + "') | Out-Null");
            }
            // WriteAllLines rewrites the whole file from $keep, so lines outside the removed
            // section survive in their original order. When disabling, the file becomes just the
            // kept lines.
            script.AppendLine("[System.IO.File]::WriteAllLines($hosts, $keep)");
            // Flushing the resolver cache makes names cached before the change be resolved again
            // against the updated hosts file.
            script.AppendLine("ipconfig /flushdns | Out-Null");
            return script.ToString();
        }

        private static string BuildRemoveSectionScript(string category)
        {
            // A null category builds arrays holding all three begin and end markers, which is how
            // RemoveAllBlocking_Click strips every section in one pass. Otherwise each array holds
            // one marker.
            string begins = category == null
                ? "@('" + BlockingBeginMarker("Ads") + "','" + BlockingBeginMarker("Trackers") + "','" + BlockingBeginMarker("Telemetry") + "')"
                : "@('" + BlockingBeginMarker(category) + "')";
            string ends = category == null
                ? "@('" + BlockingEndMarker("Ads") + "','" + BlockingEndMarker("Trackers") + "','" + BlockingEndMarker("Telemetry") + "')"
                : "@('" + BlockingEndMarker(category) + "')";

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("$begins = " + begins);
            builder.AppendLine("$ends = " + ends);
            // A missing hosts file reads as no lines, so $keep starts empty and the later write
            // creates the file.
            builder.AppendLine("$lines = @(); if (Test-Path $hosts) { $lines = @(Get-Content $hosts) }");
            builder.AppendLine("$keep = New-Object System.Collections.Generic.List[string]");
            builder.AppendLine("$inside = $false");
            builder.AppendLine("foreach ($line in $lines) {");
            // -contains compares case-insensitively against the trimmed line, so indented markers
            // still match. A begin marker with no matching end leaves $inside true, so every line
            // after it is dropped.
            builder.AppendLine("  if (-not $inside -and $begins -contains $line.Trim()) { $inside = $true; continue }");
            builder.AppendLine("  if ($inside -and $ends -contains $line.Trim()) { $inside = $false; continue }");
            // Both marker lines are skipped by the continue statements above, so neither marker is
            // copied into $keep.
            builder.AppendLine("  if (-not $inside) { $keep.Add($line) | Out-Null }");
            builder.AppendLine("}");
            return builder.ToString();
        }

        private void RemoveAllBlocking_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Remove every AEGIS blocking entry from the hosts file?\n\nAll three categories will be turned off and the hosts file returns to its previous state. Windows will request administrator approval.", "Remove all blocking", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Uses the same fragment order as BuildBlockingScript without the add step: define
                // $hosts, strip the sections, write back, flush.
                StringBuilder script = new StringBuilder();
                script.AppendLine("$hosts = Join-Path $env:SystemRoot 'System32\\drivers\\etc\\hosts'");
                script.AppendLine(BuildRemoveSectionScript(null));
                script.AppendLine("[System.IO.File]::WriteAllLines($hosts, $keep)");
                script.AppendLine("ipconfig /flushdns | Out-Null");
                RunElevatedPowerShell(script.ToString());
                // Each category's intent is stored as "False" only after the script returned
                // without throwing.
                foreach (string category in BlockingCategoryKeys)
                {
                    preferences["BlockingIntent_" + category] = "False";
                }
                SavePreferencesFile();
                ShowAppNotification("Tracker blocking", "All AEGIS blocking entries were removed from the hosts file.", false);
            }
            catch
            {
                MessageBox.Show("The hosts file was not changed. Administrator approval may have been cancelled.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            RefreshBlockingStatus();
        }

        private void RefreshDashboardBlockingCard()
        {
            // Each call starts its own worker. The completed callback runs on the UI thread and
            // writes only the two dashboard text blocks.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs args) { args.Result = ReadBlockingStatus(); };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
            {
                // Anything ReadBlockingStatus threw, such as a read failure on the hosts file,
                // arrives as args.Error and is shown as a dash with "Hosts file unavailable".
                BlockingStatusResult result = args.Error == null ? args.Result as BlockingStatusResult : null;
                if (result == null)
                {
                    DashBlockingCountText.Text = "—";
                    DashBlockingDetailText.Text = "Hosts file unavailable";
                    return;
                }

                int blocked = 0;
                int active = 0;
                // blocked sums the entries across all categories, and active counts the categories
                // holding at least one entry. For example, Ads 40, Trackers 0 and Telemetry 12
                // give 52 and 2.
                foreach (string key in BlockingCategoryKeys)
                {
                    blocked += result.Counts[key];
                    if (result.Counts[key] > 0) { active++; }
                }
                DashBlockingCountText.Text = blocked.ToString();
                // The detail text is chosen in this order. It reads off when no category has
                // entries. It shows the 24-hour lookup count when logging is on and the count was
                // read, since -1 means unknown. Otherwise it shows the active category count, e.g.
                // "2 categories active".
                if (active == 0)
                {
                    DashBlockingDetailText.Text = "Blocking is off";
                }
                else if (result.LoggingEnabled && result.BlockedLookups >= 0)
                {
                    DashBlockingDetailText.Text = result.BlockedLookups + " lookups stopped (24h)";
                }
                else
                {
                    DashBlockingDetailText.Text = active + (active == 1 ? " category active" : " categories active");
                }
            };
            worker.RunWorkerAsync();
        }

        private void RefreshBlockingStatus()
        {
            // Requests that arrive while a refresh runs are dropped, not queued. The flag is
            // cleared first thing in the completed callback, which runs on the UI thread.
            if (blockingRefreshRunning)
            {
                return;
            }

            blockingRefreshRunning = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs args) { args.Result = ReadBlockingStatus(); };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
            {
                blockingRefreshRunning = false;
                BlockingStatusResult result = args.Error == null ? args.Result as BlockingStatusResult : null;
                if (result == null)
                {
                    BlockingHeadlineText.Text = "Hosts file unavailable";
                    // args.Error carries whatever ReadBlockingStatus threw, and its message is
                    // appended below the explanation.
                    BlockingDetailText.Text = "The hosts file could not be read, so the blocking state is unknown." + (args.Error != null ? "\n\n" + args.Error.Message : "");
                    BlockedDomainCountText.Text = "—";
                    BlockedTodayCountText.Text = "—";
                    return;
                }

                // The toggles are set under updatingBlockingUi so that BlockingToggle_Changed
                // ignores these changes instead of writing the hosts file again.
                updatingBlockingUi = true;
                try
                {
                    foreach (CheckBox toggle in new[] { BlockAdsToggle, BlockTrackersToggle, BlockTelemetryToggle })
                    {
                        // A toggle is on exactly when its category's section holds at least one
                        // entry line.
                        toggle.IsChecked = result.Counts[Convert.ToString(toggle.Tag)] > 0;
                    }
                }
                finally
                {
                    updatingBlockingUi = false;
                }

                // Names come out in BlockingCategoryKeys order. For example, Ads and Telemetry
                // active gives "Blocking advertising, Windows telemetry".
                List<string> active = BlockingCategoryKeys.Where(key => result.Counts[key] > 0).Select(DescribeBlockingCategory).ToList();
                int total = BlockingCategoryKeys.Sum(key => result.Counts[key]);
                BlockedDomainCountText.Text = total.ToString();
                BlockedTodayCountText.Text = result.LoggingEnabled && result.BlockedLookups >= 0 ? result.BlockedLookups.ToString() : "—";
                BlockingHeadlineText.Text = active.Count == 0 ? "Tracker blocking is off" : "Blocking " + string.Join(", ", active);
                BlockingDetailText.Text = active.Count == 0
                    ? "Turn on a category below to stop its domains for every app and browser on this PC."
                    : total + " hosts file entries send these domains nowhere, for every app and browser on this PC.";
                DnsLoggingButton.Content = result.LoggingEnabled ? "Turn off DNS activity log" : "Turn on DNS activity log";
                DnsLoggingNoteText.Text = result.LoggingEnabled
                    ? "Windows is logging DNS lookups, so lookups stopped by your blocklist in the last 24 hours are counted."
                    : "Turn on the Windows DNS activity log to count how many lookups your blocklist stops.";
                HostsHealthText.Text = (result.HostsReadOnly ? "The hosts file is read-only, so blocking changes can't be written. " : "") +
                    (result.ForeignEntryCount == 0 ? "No other entries are in the hosts file." : result.ForeignEntryCount + (result.ForeignEntryCount == 1 ? " entry in the hosts file was" : " entries in the hosts file were") + " added by something else.");
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Counts the entries between each category's markers and those outside every section. A
        /// missing hosts file reads as empty; one that can't be read throws.
        /// </summary>
        private static BlockingStatusResult ReadBlockingStatus()
        {
            // Every category starts at zero, so a category with no section reads as 0 and the
            // lookups by key in the refresh callbacks find a value.
            BlockingStatusResult result = new BlockingStatusResult();
            foreach (string key in BlockingCategoryKeys)
            {
                result.Counts[key] = 0;
            }

            string[] lines = new string[0];
            if (File.Exists(HostsFilePath))
            {
                lines = File.ReadAllLines(HostsFilePath);
                // The read-only check runs only when the file exists, so a missing file reads as
                // writable.
                result.HostsReadOnly = (File.GetAttributes(HostsFilePath) & FileAttributes.ReadOnly) != 0;
            }

            HashSet<string> blockedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // section holds the key of the open section, or null outside one. Only the end marker
            // for that same key closes it.
            string section = null;
            foreach (string rawLine in lines)
            {
                // Markers are compared after Trim, as the removal script does.
                string line = rawLine.Trim();
                string begins = BlockingCategoryKeys.FirstOrDefault(key => line == BlockingBeginMarker(key));
                // A begin marker seen while a section is open does not start a new one. It falls
                // through and is skipped as a comment. If the file ends inside a section, every
                // remaining entry counts toward that category.
                if (section == null && begins != null)
                {
                    section = begins;
                    continue;
                }
                if (section != null && line == BlockingEndMarker(section))
                {
                    section = null;
                    continue;
                }
                // Blank and comment lines count nowhere, and that includes other categories'
                // markers met inside a section.
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (section == null)
                {
                    result.ForeignEntryCount++;
                    continue;
                }
                result.Counts[section]++;
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 1)
                {
                    blockedDomains.Add(fields[1]);
                }
            }

            result.LoggingEnabled = IsDnsLoggingEnabled();
            // -1 marks the lookup count as unknown. It stays -1 when logging is off or when the
            // event query throws, and the UI then shows a dash.
            result.BlockedLookups = -1;
            if (result.LoggingEnabled)
            {
                try
                {
                    // Event 3006 is a DNS query; its first property is the name asked for. Each
                    // name comes once, with how often it was asked in the last 24 hours.
                    string output = RunPowerShell("$events = @(Get-WinEvent -FilterHashtable @{LogName='Microsoft-Windows-DNS-Client/Operational'; Id=3006; StartTime=(Get-Date).AddHours(-24)} -ErrorAction SilentlyContinue); $events | ForEach-Object { [string]$_.Properties[0].Value } | Group-Object | ForEach-Object { 'Query=' + $_.Name + '|' + $_.Count }");
                    int blockedLookups = 0;
                    using (StringReader reader = new StringReader(output))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Each output line looks like "Query=example.com|12". A name that
                            // contains '|' splits into more than two parts and is skipped.
                            string[] parts = line.StartsWith("Query=", StringComparison.OrdinalIgnoreCase) ? line.Substring(6).Split('|') : new string[0];
                            int count;
                            // The trailing dot is trimmed, so a fully qualified "example.com."
                            // matches the hosts entry "example.com". Counts for all matching names
                            // are added together.
                            if (parts.Length == 2 && blockedDomains.Contains(parts[0].Trim().TrimEnd('.')) && int.TryParse(parts[1], out count))
                            {
                                blockedLookups += count;
                            }
                        }
                    }
                    result.BlockedLookups = blockedLookups;
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Reads whether the DNS-Client operational channel is on. A channel that can't be read
        /// counts as off.
        /// </summary>
        private static bool IsDnsLoggingEnabled()
        {
            try
            {
                // Only output that trims to "Enabled=True" reads as on. "Enabled=False", empty
                // output or anything else reads as off.
                string output = RunPowerShell("'Enabled=' + (Get-WinEvent -ListLog 'Microsoft-Windows-DNS-Client/Operational' -ErrorAction Stop).IsEnabled");
                return output.Trim().Equals("Enabled=True", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static string HostsFilePath
        {
            // Built under WindowsDirectory for reading, while the scripts join the same relative
            // path under $env:SystemRoot when they write.
            get { return Path.Combine(WindowsDirectory, "System32", "drivers", "etc", "hosts"); }
        }

        /// <summary>
        /// The bundled list of a category; any other key has none.
        /// </summary>
        private static string[] GetBlockingDomains(string category)
        {
            if (category == "Ads") { return AdsBlockList; }
            if (category == "Trackers") { return TrackersBlockList; }
            if (category == "Telemetry") { return TelemetryBlockList; }
            return new string[0];
        }

        // The markers stand inside PowerShell single-quoted strings, so they hold no single quote.
        private static string BlockingBeginMarker(string category)
        {
            // For example, "Ads" gives "# >>> Security tracker blocking: Ads (begin)". The leading
            // '#' keeps it a hosts-file comment, which is also why ReadBlockingStatus skips other
            // categories' markers as comments.
            return "# >>> Security tracker blocking: " + category + " (begin)";
        }

        private static string BlockingEndMarker(string category)
        {
            return "# <<< Security tracker blocking: " + category + " (end)";
        }

        private static string EscapePowerShellSingleQuoted(string value)
        {
            // Doubles each single quote, which is the escape inside PowerShell single-quoted
            // strings: "a'b" becomes "a''b". null becomes an empty string.
            return (value ?? string.Empty).Replace("'", "''");
        }

        private void OpenHostsFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure to start the editor is caught and reported in a message box instead
                // of being thrown.
                Process.Start(new ProcessStartInfo { FileName = "notepad.exe", Arguments = QuoteArgument(HostsFilePath), UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Windows could not open the hosts file.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void GoToSecureDns_Click(object sender, RoutedEventArgs e)
        {
            Nav_Click(NetworkNavButton, new RoutedEventArgs());
        }

        private void RefreshSecureDnsStatus()
        {
            // Uses the same drop-while-running guard as RefreshBlockingStatus, and the flag is
            // cleared in the completed callback.
            if (secureDnsRefreshRunning)
            {
                return;
            }

            secureDnsRefreshRunning = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs args)
            {
                args.Result = ReadSecureDnsStatus();
            };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
            {
                secureDnsRefreshRunning = false;
                // A worker error passes null, which ApplySecureDnsStatus shows as unavailable
                // Windows status with undetected browsers.
                ApplySecureDnsStatus(args.Error == null ? (SecureDnsStatus)args.Result : null);
            };
            worker.RunWorkerAsync();
        }

        private static SecureDnsStatus ReadSecureDnsStatus()
        {
            SecureDnsStatus status = new SecureDnsStatus();
            try
            {
                // One read: which DNS server addresses are active and whether each is a
                // known Windows-managed secure resolver, then the per-server auto-upgrade flag.
                string probe = RunPowerShell("$servers=@(Get-DnsClientServerAddress -AddressFamily IPv4 -ErrorAction SilentlyContinue | %{$_.ServerAddresses} | ?{$_} | Select-Object -Unique); $doh=@(Get-DnsClientDohServerAddress -ErrorAction SilentlyContinue); if($servers.Count -eq 0){'Unsupported=False'} foreach($s in $servers){ $m = $doh | ?{$_.ServerAddress -eq $s} | Select-Object -First 1; if($m){'Server=' + $s + '|' + [bool]$m.AutoUpgrade + '|' + $m.DohTemplate} else {'Server=' + $s + '|False|'} }");
                using (StringReader reader = new StringReader(probe))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("Server=", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] parts = line.Substring(7).Split('|');
                            // KnownDohCapable rests only on a non-blank third field, the template.
                            // AutoUpgrade is true only for the literal text True, compared without
                            // case.
                            status.WindowsServers.Add(new SecureDnsServer
                            {
                                Address = parts.Length > 0 ? parts[0].Trim() : "",
                                AutoUpgrade = parts.Length > 1 && parts[1].Trim().Equals("True", StringComparison.OrdinalIgnoreCase),
                                KnownDohCapable = parts.Length > 2 && !string.IsNullOrWhiteSpace(parts[2])
                            });
                        }
                    }
                }
                // Reached whenever the probe returns without throwing, even with no servers;
                // ApplySecureDnsStatus reports that case as no active servers.
                status.WindowsAvailable = true;
            }
            catch
            {
                status.WindowsAvailable = false;
            }

            // The browser files are read whatever the Windows probe's outcome, each from the
            // current user's profile folders.
            status.Chrome = ReadChromiumDoh(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Local State"));
            status.Edge = ReadChromiumDoh(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data", "Local State"));
            status.Firefox = ReadFirefoxDoh();
            return status;
        }

        private static BrowserDohState ReadChromiumDoh(string localStatePath)
        {
            // With no Local State file the browser is reported as not installed.
            if (!File.Exists(localStatePath))
            {
                return new BrowserDohState { Installed = false };
            }

            try
            {
                string json = File.ReadAllText(localStatePath);
                Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object dohObject;
                // Without a dns_over_https object the mode defaults to "automatic". A mode that is
                // missing, empty or under a non-object value also becomes "automatic", while any
                // other string passes through as-is.
                if (root == null || !root.TryGetValue("dns_over_https", out dohObject))
                {
                    return new BrowserDohState { Installed = true, Mode = "automatic" };
                }

                Dictionary<string, object> doh = dohObject as Dictionary<string, object>;
                string mode = doh != null && doh.ContainsKey("mode") ? Convert.ToString(doh["mode"]) : "automatic";
                return new BrowserDohState { Installed = true, Mode = string.IsNullOrEmpty(mode) ? "automatic" : mode };
            }
            catch
            {
                // An unreadable or malformed file still counts as installed, with mode "unknown".
                return new BrowserDohState { Installed = true, Mode = "unknown" };
            }
        }

        private static BrowserDohState ReadFirefoxDoh()
        {
            try
            {
                string profilesFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "profiles.ini");
                if (!File.Exists(profilesFile))
                {
                    return new BrowserDohState { Installed = false };
                }

                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox");
                string profilePath = null;
                // Every Path= and Default= line overwrites profilePath in file order, so the last
                // one in the file wins. A Default= line followed later by a Path= line selects the
                // Path= value.
                foreach (string line in File.ReadAllLines(profilesFile))
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("Path=", StringComparison.OrdinalIgnoreCase))
                    {
                        profilePath = trimmed.Substring(5).Trim();
                    }
                    if (trimmed.StartsWith("Default=", StringComparison.OrdinalIgnoreCase))
                    {
                        profilePath = trimmed.Substring(8).Trim();
                    }
                }

                if (string.IsNullOrEmpty(profilePath))
                {
                    return new BrowserDohState { Installed = true, Mode = "unknown" };
                }

                // Path.Combine drops baseDir when profilePath is rooted, so both relative and
                // absolute profile paths resolve.
                string prefsFile = Path.Combine(baseDir, profilePath, "prefs.js");
                if (!File.Exists(prefsFile))
                {
                    return new BrowserDohState { Installed = true, Mode = "off" };
                }

                int trrMode = 0;
                // Looks for a line such as user_pref("network.trr.mode", 3); and takes the text
                // between the first comma and the first ')' after the name, here " 3". A later
                // matching line overrides an earlier one, and a failed parse sets trrMode to 0.
                foreach (string line in File.ReadAllLines(prefsFile))
                {
                    int idx = line.IndexOf("network.trr.mode", StringComparison.Ordinal);
                    if (idx < 0)
                    {
                        continue;
                    }
                    int comma = line.IndexOf(',', idx);
                    int closeParen = line.IndexOf(')', idx);
                    if (comma >= 0 && closeParen >= 0 && closeParen > comma)
                    {
                        int.TryParse(line.Substring(comma + 1, closeParen - comma - 1).Trim(), out trrMode);
                    }
                }

                // Only 2 and 3 map to "secure". A missing pref stays 0 and, like every other
                // value, maps to "off".
                string mode = (trrMode == 2 || trrMode == 3) ? "secure" : "off";
                return new BrowserDohState { Installed = true, Mode = mode };
            }
            catch
            {
                return new BrowserDohState { Installed = true, Mode = "unknown" };
            }
        }

        private void ApplySecureDnsStatus(SecureDnsStatus status)
        {
            // Both panels are rebuilt from scratch on each refresh, so rows and their toggles
            // never outlive the status they show.
            SecureDnsWindowsPanel.Children.Clear();
            SecureDnsBrowserPanel.Children.Clear();

            // A null status from a worker error and a failed Windows probe share the unavailable
            // message. The browser rows are still added below.
            if (status == null || !status.WindowsAvailable)
            {
                SecureDnsWindowsPanel.Children.Add(new TextBlock { Text = "Windows DNS-over-HTTPS status is unavailable on this system.", Foreground = new SolidColorBrush(MediaColor.FromRgb(155, 166, 186)), TextWrapping = TextWrapping.Wrap });
            }
            else if (status.WindowsServers.Count == 0)
            {
                SecureDnsWindowsPanel.Children.Add(new TextBlock { Text = "No active DNS servers were detected.", Foreground = new SolidColorBrush(MediaColor.FromRgb(155, 166, 186)) });
            }
            else
            {
                foreach (SecureDnsServer server in status.WindowsServers)
                {
                    Grid row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    StackPanel labels = new StackPanel();
                    labels.Children.Add(new TextBlock { Text = server.Address, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold });
                    labels.Children.Add(new TextBlock { Text = server.KnownDohCapable ? "Known encrypted resolver" : "Not a known encrypted resolver", Foreground = new SolidColorBrush(MediaColor.FromRgb(155, 166, 186)), FontSize = 10, Margin = new Thickness(0, 2, 0, 0) });
                    Grid.SetColumn(labels, 0);
                    row.Children.Add(labels);

                    if (server.KnownDohCapable)
                    {
                        // IsChecked is set in the initializer before the handlers are attached, so
                        // building the row does not fire SecureDnsToggle_Changed. Tag carries the
                        // server address that the handler sends to PowerShell.
                        CheckBox toggle = new CheckBox
                        {
                            IsChecked = server.AutoUpgrade,
                            Tag = server.Address,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        toggle.Checked += SecureDnsToggle_Changed;
                        toggle.Unchecked += SecureDnsToggle_Changed;
                        Grid.SetColumn(toggle, 1);
                        row.Children.Add(toggle);
                    }
                    else
                    {
                        // Servers without a known template get a note instead of a toggle, so
                        // auto-upgrade can be changed only for known resolvers.
                        TextBlock note = new TextBlock { Text = "N/A", Foreground = new SolidColorBrush(MediaColor.FromRgb(110, 121, 143)), FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
                        Grid.SetColumn(note, 1);
                        row.Children.Add(note);
                    }

                    SecureDnsWindowsPanel.Children.Add(row);
                }
            }

            AddBrowserRow(SecureDnsBrowserPanel, "Google Chrome", status == null ? null : status.Chrome);
            AddBrowserRow(SecureDnsBrowserPanel, "Microsoft Edge", status == null ? null : status.Edge);
            AddBrowserRow(SecureDnsBrowserPanel, "Mozilla Firefox", status == null ? null : status.Firefox);
        }

        private static void AddBrowserRow(Panel panel, string name, BrowserDohState state)
        {
            Grid row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new TextBlock { Text = name, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });

            string label;
            MediaColor color;
            // Mode comparisons are exact and case-sensitive. A null state or a browser that is not
            // installed shows NOT DETECTED. Any mode not listed here, such as "off", falls through
            // to OFF.
            if (state == null || !state.Installed)
            {
                label = "NOT DETECTED";
                color = MediaColor.FromRgb(110, 121, 143);
            }
            else if (state.Mode == "secure")
            {
                label = "SECURE DNS ON";
                color = MediaColor.FromRgb(249, 198, 106);
            }
            else if (state.Mode == "automatic")
            {
                label = "AUTOMATIC";
                color = MediaColor.FromRgb(93, 225, 206);
            }
            else if (state.Mode == "unknown")
            {
                label = "UNKNOWN";
                color = MediaColor.FromRgb(110, 121, 143);
            }
            else
            {
                label = "OFF";
                color = MediaColor.FromRgb(93, 225, 206);
            }

            TextBlock badge = new TextBlock { Text = label, Foreground = new SolidColorBrush(color), FontSize = 9, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(badge, 1);
            row.Children.Add(badge);

            panel.Children.Add(row);
        }

        private void SecureDnsToggle_Changed(object sender, RoutedEventArgs e)
        {
            CheckBox toggle = sender as CheckBox;
            if (toggle == null)
            {
                return;
            }

            // The address comes from the row's Tag and is escaped before it is placed inside
            // single quotes in the command.
            string server = Convert.ToString(toggle.Tag);
            bool enabled = toggle.IsChecked == true;
            try
            {
                // AutoUpgrade is set to $true or $false from the checkbox, and UDP fallback is
                // allowed in both cases.
                string script = "Set-DnsClientDohServerAddress -ServerAddress '" + EscapePowerShellSingleQuoted(server) + "' -AutoUpgrade $" + (enabled ? "true" : "false") + " -AllowFallbackToUdp $true -ErrorAction Stop";
                RunElevatedPowerShell(script);
                ShowAppNotification("Secure DNS", (enabled ? "Enabled" : "Disabled") + " encrypted DNS for " + server + ".", false);
            }
            catch
            {
                MessageBox.Show("The DNS setting was not changed. Administrator approval may have been cancelled.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // The checkbox is not reverted on failure here. The refresh rebuilds the rows from
            // what Windows reports, unless a refresh is already running and this call is dropped.
            RefreshSecureDnsStatus();
        }

        private void OpenChromeDohSettings_Click(object sender, RoutedEventArgs e)
        {
            LaunchBrowserUrl("chrome.exe", "chrome://settings/security");
        }

        private void OpenEdgeDohSettings_Click(object sender, RoutedEventArgs e)
        {
            LaunchBrowserUrl("msedge.exe", "edge://settings/privacy");
        }

        private void OpenFirefoxDohSettings_Click(object sender, RoutedEventArgs e)
        {
            LaunchBrowserUrl("firefox.exe", "about:preferences#privacy");
        }

        private static void LaunchBrowserUrl(string executable, string url)
        {
            try
            {
                // UseShellExecute lets Windows resolve the executable by name. Any failure, such
                // as the browser not being found, is caught and reported in a message box.
                Process.Start(new ProcessStartInfo { FileName = executable, Arguments = url, UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("That browser could not be found on this PC.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void InitializeConnectionSampling()
        {
            // Samples every 15 minutes, and takes one at once so that history does not wait for
            // the first tick. Ticks run on the UI thread, but the read itself runs on a worker.
            connectionSamplingTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
            connectionSamplingTimer.Tick += delegate { SampleConnectionsInBackground(); };
            connectionSamplingTimer.Start();
            SampleConnectionsInBackground();
        }

        private void SampleConnectionsInBackground()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs args) { args.Result = ReadConnectionsStatus(); };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
            {
                ConnectionsStatus status = args.Error == null ? args.Result as ConnectionsStatus : null;
                // Only a probe that succeeded is recorded; failed probes are dropped without
                // notice.
                if (status != null && status.Available)
                {
                    RecordConnectionHistorySample(status);
                }
            };
            worker.RunWorkerAsync();
        }

        private void RecordConnectionHistorySample(ConnectionsStatus status)
        {
            // Samples within 5 minutes of the last recorded one are ignored. The timestamp is set
            // before counting, so even an empty sample starts a new 5-minute window.
            if ((DateTime.Now - lastConnectionSampleRecordedAt).TotalMinutes < 5)
            {
                return;
            }

            lastConnectionSampleRecordedAt = DateTime.Now;
            Dictionary<string, int> sample = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (RawConnection connection in status.Raw)
            {
                if (!connection.State.Equals("Established", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(connection.RemoteAddress) || connection.RemoteAddress == "0.0.0.0" || connection.RemoteAddress == "::")
                {
                    continue;
                }
                // Counts per process name without regard to case: three established connections
                // owned by processes named "app" give {"app": 3}.
                sample[connection.ProcessName] = sample.ContainsKey(connection.ProcessName) ? sample[connection.ProcessName] + 1 : 1;
            }
            ConnectionHistoryService.RecordSample(sample);
        }

        private void RefreshListeningPorts()
        {
            // Uses the same drop-while-running guard, and ApplyListeningPorts receives null on a
            // worker error.
            if (connectionsRefreshRunning)
            {
                return;
            }

            connectionsRefreshRunning = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs args)
            {
                args.Result = ReadConnectionsStatus();
            };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
            {
                connectionsRefreshRunning = false;
                ApplyListeningPorts(args.Error == null ? (ConnectionsStatus)args.Result : null);
            };
            worker.RunWorkerAsync();
        }

        private static ConnectionsStatus ReadConnectionsStatus()
        {
            ConnectionsStatus status = new ConnectionsStatus();
            try
            {
                // One pass over each TCP listener and active connection, resolving the owning
                // process, shared by both the listening-ports list and the connection counts.
                string probe = RunPowerShell("$procs=@{}; Get-Process -ErrorAction SilentlyContinue | %{ $procs[[int]$_.Id] = $_.ProcessName }; Get-NetTCPConnection -ErrorAction Stop | ?{$_.State -eq 'Established' -or $_.State -eq 'Listen'} | %{ $name = if($procs.ContainsKey([int]$_.OwningProcess)){$procs[[int]$_.OwningProcess]}else{'Unknown'}; 'Conn=' + $_.State + '|' + $_.LocalAddress + '|' + $_.LocalPort + '|' + $_.RemoteAddress + '|' + $_.RemotePort + '|' + $_.OwningProcess + '|' + $name }");
                using (StringReader reader = new StringReader(probe))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("Conn=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Each line is
                            // "Conn=State|LocalAddress|LocalPort|RemoteAddress|RemotePort|PID|Name".
                            // Lines with fewer than seven fields are skipped, and all values are
                            // kept as strings.
                            string[] parts = line.Substring(5).Split('|');
                            if (parts.Length >= 7)
                            {
                                // The probe names an owning PID missing from its process map
                                // "Unknown", and a blank name is also replaced with "Unknown"
                                // here.
                                status.Raw.Add(new RawConnection
                                {
                                    State = parts[0],
                                    LocalAddress = parts[1],
                                    LocalPort = parts[2],
                                    RemoteAddress = parts[3],
                                    RemotePort = parts[4],
                                    ProcessId = parts[5],
                                    ProcessName = string.IsNullOrWhiteSpace(parts[6]) ? "Unknown" : parts[6]
                                });
                            }
                        }
                    }
                }

                // Available is true only when no exception reached the catch, and
                // RecordConnectionHistorySample is reached only when it is true.
                status.Available = true;
            }
            catch
            {
                status.Available = false;
            }

            return status;
        }
    }
}
