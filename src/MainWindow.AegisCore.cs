/*
 * Gathers per-application network state on Windows by running PowerShell scripts and turning their
 * text output into AegisCoreApp records for a searchable list in the window. ReadAegisCoreStatus
 * runs one script that prints tagged lines (App=, Endpoint=, Blocked=, Sig=), parses them into a
 * path-keyed dictionary, adds firewall-blocked paths and gives each app a trust tier through
 * ClassifyTrust. ApplyAegisCoreStatus writes the headline and counters, then FilterAegisCoreApps
 * sorts and filters the apps and RenderAegisCoreRows builds one grid row per app. The search box
 * handler repeats those last two steps against currentAegisCoreStatus. ReadBlockedAttemptsElevated
 * separately runs an elevated script that writes recent Security-log events to a temp file and
 * reads them back as BlockedAttempt records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace AegisSecurityUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Results travel through a temp file: the elevated script writes one pipe-separated line
        /// per event from the Security log for the last 24 hours, at most 500 events, and this
        /// method reads that file and then deletes it.
        /// </summary>
        private static List<BlockedAttempt> ReadBlockedAttemptsElevated()
        {
            // A fresh GUID in the name keeps separate runs from reading or deleting each other's
            // output file.
            string outFile = Path.Combine(Path.GetTempPath(), "aegis-blocked-" + Guid.NewGuid().ToString("N") + ".csv");
            // The path is placed inside a single-quoted PowerShell literal at the end of the
            // script, so it is escaped for that context first.
            string outPath = EscapePowerShellSingleQuoted(outFile);
            // The script compiles a small QueryDosDevice wrapper and maps the device name of each
            // drive letter A to Z back to its letter. Event Application paths that begin with a
            // mapped device name are rewritten into drive-letter form, so if C: maps to
            // \Device\HarddiskVolume3 then \Device\HarddiskVolume3\app.exe becomes C:\app.exe.
            // Each event becomes 'timestamp|path|address|port', with the timestamp in round-trip
            // 'o' format.
            string script =
                "Add-Type -TypeDefinition @'\r\n" +
                "using System;\r\n" +
                "using System.Runtime.InteropServices;\r\n" +
                "using System.Text;\r\n" +
                "public class AegisDos {\r\n" +
                "  [DllImport(\"kernel32.dll\", CharSet = CharSet.Auto)]\r\n" +
                "  public static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);\r\n" +
                "}\r\n" +
                "'@\r\n" +
                "$driveMap = @{}\r\n" +
                "foreach ($letter in 65..90) {\r\n" +
                "  $drive = [char]$letter + ':'\r\n" +
                "  $sb = New-Object System.Text.StringBuilder 260\r\n" +
                "  $len = [AegisDos]::QueryDosDevice($drive, $sb, 260)\r\n" +
                "  if ($len -gt 0) { $driveMap[$sb.ToString()] = $drive }\r\n" +
                "}\r\n" +
                "function Resolve-AegisDevicePath($p) {\r\n" +
                "  foreach ($dev in $driveMap.Keys) { if ($p -like ($dev + '\\*')) { return $p -replace [regex]::Escape($dev), $driveMap[$dev] } }\r\n" +
                "  return $p\r\n" +
                "}\r\n" +
                "$cutoff = (Get-Date).AddHours(-24)\r\n" +
                "$events = Get-WinEvent -FilterHashtable @{LogName='Security'; Id=5157; StartTime=$cutoff} -MaxEvents 500 -ErrorAction SilentlyContinue\r\n" +
                "$lines = @(foreach ($evt in $events) {\r\n" +
                "  $xml = [xml]$evt.ToXml()\r\n" +
                "  $data = @{}\r\n" +
                "  foreach ($d in $xml.Event.EventData.Data) { $data[$d.Name] = $d.'#text' }\r\n" +
                "  $appPath = Resolve-AegisDevicePath $data['Application']\r\n" +
                "  ($evt.TimeCreated.ToString('o')) + '|' + $appPath + '|' + $data['DestAddress'] + '|' + $data['DestPort']\r\n" +
                "})\r\n" +
                "[IO.File]::WriteAllLines('" + outPath + "', [string[]]$lines)";
            // The file is read only after this call returns; if the script wrote no file, the
            // method returns an empty list.
            RunElevatedPowerShell(script);
            var results = new List<BlockedAttempt>();
            try
            {
                if (File.Exists(outFile))
                {
                    foreach (string line in File.ReadAllLines(outFile))
                    {
                        // Four fields are expected. Lines with fewer fields are skipped, and any
                        // fields after the fourth are ignored.
                        string[] parts = line.Split('|');
                        if (parts.Length >= 4)
                        {
                            DateTime ts;
                            // RoundtripKind keeps the kind and offset from the 'o' format. If
                            // parsing fails, ts stays default(DateTime) and the record is still
                            // added.
                            DateTime.TryParse(parts[0], null,
                                System.Globalization.DateTimeStyles.RoundtripKind, out ts);
                            results.Add(new BlockedAttempt
                            {
                                Timestamp = ts,
                                ApplicationPath = parts[1],
                                DestAddress = parts[2],
                                DestPort = parts[3]
                            });
                        }
                    }
                }
            }
            finally
            {
                // Deletion runs even when reading throws, and its own errors are swallowed so
                // cleanup cannot replace the result or the original exception.
                try { if (File.Exists(outFile)) File.Delete(outFile); } catch { }
            }
            return results;
        }

        /// <summary>
        /// Any exception before the end leaves Available false with an empty Apps list, which
        /// ApplyAegisCoreStatus shows as the unavailable state.
        /// </summary>
        private static AegisCoreStatus ReadAegisCoreStatus()
        {
            AegisCoreStatus status = new AegisCoreStatus();
            try
            {
                // The script builds a PID-to-path table from Win32_Process and fills gaps through
                // a compiled QueryFullProcessImageName wrapper. A non-loopback Established TCP
                // connection marks a path Established and records up to 6 remote 'address:port'
                // endpoints, skipping unspecified addresses. Non-loopback TCP listeners and UDP
                // endpoints mark a path as listening. It then prints App= lines with
                // Both/Established/Listening/Idle, Endpoint= lines, Blocked= lines for programs in
                // rules named 'AEGIS Block:*', and Sig= lines with Authenticode status and the
                // signer's CN.
                string script = "$procs=@{}; Get-CimInstance Win32_Process -ErrorAction SilentlyContinue | %{ if($_.ExecutablePath){ $procs[[int]$_.ProcessId] = $_.ExecutablePath } }; " +
                    "Add-Type -TypeDefinition 'using System;using System.Runtime.InteropServices;using System.Text;public class AegisProcPath{[DllImport(\"kernel32.dll\")]public static extern IntPtr OpenProcess(uint a,bool b,int p);[DllImport(\"kernel32.dll\")]public static extern bool QueryFullProcessImageName(IntPtr h,uint f,StringBuilder s,ref uint z);[DllImport(\"kernel32.dll\")]public static extern bool CloseHandle(IntPtr h);public static string Get(int p){IntPtr h=OpenProcess(0x1000,false,p);if(h==IntPtr.Zero)return null;var sb=new StringBuilder(1024);uint z=1024;bool ok=QueryFullProcessImageName(h,0,sb,ref z);CloseHandle(h);return ok?sb.ToString():null;}}' -ErrorAction SilentlyContinue; " +
                    "Get-Process -ErrorAction SilentlyContinue | %{ if(-not $procs.ContainsKey([int]$_.Id)){ $fp = [AegisProcPath]::Get([int]$_.Id); if($fp){ $procs[[int]$_.Id] = $fp } } }; " +
                    "$estab=@{}; $listen=@{}; $endpoints=@{}; " +
                    "Get-NetTCPConnection -ErrorAction SilentlyContinue | %{ $path = $procs[[int]$_.OwningProcess]; if($path){ if($_.State -eq 'Established' -and $_.RemoteAddress -ne '127.0.0.1' -and $_.RemoteAddress -ne '::1'){ $estab[$path]=$true; if(-not $endpoints.ContainsKey($path)){$endpoints[$path]=@()}; if($endpoints[$path].Count -lt 6 -and $_.RemoteAddress -and $_.RemoteAddress -ne '0.0.0.0' -and $_.RemoteAddress -ne '::'){ $endpoints[$path]=$endpoints[$path]+($_.RemoteAddress+':'+$_.RemotePort) } } elseif($_.State -eq 'Listen' -and $_.LocalAddress -ne '127.0.0.1' -and $_.LocalAddress -ne '::1'){ $listen[$path]=$true } } }; " +
                    "Get-NetUDPEndpoint -ErrorAction SilentlyContinue | %{ $path = $procs[[int]$_.OwningProcess]; if($path -and $_.LocalAddress -ne '127.0.0.1' -and $_.LocalAddress -ne '::1'){ $listen[$path]=$true } }; " +
                    "$allPaths = @($procs.Values) | Select-Object -Unique; " +
                    "foreach($p in $allPaths){ $st = if($estab.ContainsKey($p) -and $listen.ContainsKey($p)){'Both'} elseif($estab.ContainsKey($p)){'Established'} elseif($listen.ContainsKey($p)){'Listening'} else {'Idle'}; 'App=' + $p + '|' + $st }; " +
                    "foreach($p in $endpoints.Keys){ foreach($e in $endpoints[$p]){ 'Endpoint=' + $p + '|' + $e } }; " +
                    "Get-NetFirewallRule -ErrorAction SilentlyContinue | ?{$_.DisplayName -like 'AEGIS Block:*'} | Get-NetFirewallApplicationFilter -ErrorAction SilentlyContinue | %{ if($_.Program -and $_.Program -ne 'Any'){ 'Blocked=' + $_.Program } }; " +
                    "foreach($p in $allPaths){ try{ $sig = Get-AuthenticodeSignature -LiteralPath $p -ErrorAction SilentlyContinue; $pub=''; if($sig.Status -eq 'Valid' -and $sig.SignerCertificate){ $cn = ($sig.SignerCertificate.Subject -split ',') | Where-Object { $_.Trim().StartsWith('CN=') } | Select-Object -First 1; if($cn){ $pub = $cn.Trim().Substring(3) } }; 'Sig=' + $p + '|' + $sig.Status + '|' + $pub } catch{} }";
                string output = RunPowerShell(script);
                // Both collections ignore case, so paths that differ only in letter case merge
                // into one entry.
                HashSet<string> blockedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, AegisCoreApp> byPath = new Dictionary<string, AegisCoreApp>(StringComparer.OrdinalIgnoreCase);
                using (StringReader reader = new StringReader(output))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The prefix checks are exclusive, and lines that match no prefix are
                        // ignored.
                        if (line.StartsWith("App=", StringComparison.OrdinalIgnoreCase))
                        {
                            // 'App=C:\x.exe|Both' gives path 'C:\x.exe' and state 'Both', which
                            // sets both flags below.
                            string[] parts = line.Substring(4).Split('|');
                            if (parts.Length >= 2)
                            {
                                string path = parts[0].Trim();
                                string state = parts[1].Trim();
                                if (path.Length == 0) continue;
                                AegisCoreApp app;
                                // A repeated path updates the existing entry, and its flags are
                                // only ever set to true.
                                if (!byPath.TryGetValue(path, out app))
                                {
                                    app = new AegisCoreApp { ExecutablePath = path, ProcessName = Path.GetFileName(path) };
                                    byPath[path] = app;
                                }
                                if (state == "Established" || state == "Both") app.IsEstablished = true;
                                if (state == "Listening" || state == "Both") app.IsListening = true;
                            }
                        }
                        else if (line.StartsWith("Endpoint=", StringComparison.OrdinalIgnoreCase))
                        {
                            // The split limit of 2 keeps the endpoint text whole. An endpoint is
                            // attached only to a path already added by an App= line, which the
                            // script prints first, and at most 6 endpoints are kept, matching the
                            // script's cap.
                            string[] parts = line.Substring(9).Split(new[] { '|' }, 2);
                            AegisCoreApp app;
                            if (parts.Length >= 2 && byPath.TryGetValue(parts[0].Trim(), out app) && app.RecentEndpoints.Count < 6)
                                app.RecentEndpoints.Add(parts[1].Trim());
                        }
                        else if (line.StartsWith("Blocked=", StringComparison.OrdinalIgnoreCase))
                        {
                            blockedPaths.Add(line.Substring(8).Trim());
                        }
                        else if (line.StartsWith("Sig=", StringComparison.OrdinalIgnoreCase))
                        {
                            // The split limit of 3 keeps a publisher name that contains '|' whole.
                            // If the publisher field is missing, the publisher becomes empty.
                            string[] parts = line.Substring(4).Split(new[] { '|' }, 3);
                            AegisCoreApp app;
                            if (parts.Length >= 2 && byPath.TryGetValue(parts[0].Trim(), out app))
                            {
                                app.SignatureStatus = parts[1].Trim();
                                app.Publisher = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                            }
                        }
                    }
                }
                // A blocked program may not be running, so a path with no App= line is added as a
                // new entry with no state flags and no signature status.
                foreach (string path in blockedPaths)
                {
                    AegisCoreApp app;
                    if (!byPath.TryGetValue(path, out app))
                    {
                        app = new AegisCoreApp { ExecutablePath = path, ProcessName = Path.GetFileName(path) };
                        byPath[path] = app;
                    }
                    app.IsBlocked = true;
                }
                // Tiers are assigned only after all Sig= lines are applied, because ClassifyTrust
                // reads SignatureStatus.
                foreach (AegisCoreApp app in byPath.Values) ClassifyTrust(app);
                status.Apps.AddRange(byPath.Values);
                status.Available = true;
            }
            catch
            {
                status.Available = false;
            }
            return status;
        }

        /// <summary>
        /// Checks run in priority order. Anything under WindowsDirectory is System whatever its
        /// signature. Otherwise a Valid signature gives Verified. Anything else is Watch when its
        /// path contains \Temp\ or \Downloads\, and Unsigned otherwise. For example,
        /// C:\Users\a\Downloads\tool.exe with status NotSigned becomes Watch.
        /// </summary>
        private static void ClassifyTrust(AegisCoreApp app)
        {
            // A null path is treated as empty, so it skips the folder checks and ends as Verified
            // or Unsigned.
            string path = app.ExecutablePath ?? string.Empty;
            if (path.StartsWith(WindowsDirectory, StringComparison.OrdinalIgnoreCase))
            {
                app.WatchTier = "System";
                return;
            }
            if (string.Equals(app.SignatureStatus, "Valid", StringComparison.OrdinalIgnoreCase))
            {
                app.WatchTier = "Verified";
                return;
            }
            bool unusualLocation = path.IndexOf("\\Temp\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("\\Downloads\\", StringComparison.OrdinalIgnoreCase) >= 0;
            app.WatchTier = unusualLocation ? "Watch" : "Unsigned";
        }

        /// <summary>
        /// A null or unavailable status replaces the list with one warning line, shows dashes in
        /// both counters and returns before any filtering.
        /// </summary>
        private void ApplyAegisCoreStatus(AegisCoreStatus status)
        {
            if (status == null || !status.Available)
            {
                AegisCoreHeadlineText.Text = "App network data unavailable";
                AegisCoreDetailText.Text = "Windows did not return active connection or firewall rule data.";
                AegisCoreBlockedCountText.Text = "—";
                AegisCoreMonitoredCountText.Text = "—";
                AegisCoreListPanel.Children.Clear();
                AegisCoreListPanel.Children.Add(new TextBlock
                {
                    Text = "Network-active apps are unavailable.",
                    Foreground = new SolidColorBrush(Color.FromRgb(249, 198, 106))
                });
                return;
            }

            int blocked = status.Apps.Count(a => a.IsBlocked);
            // With 3 apps of which 1 is blocked, the headline reads '3 applications under live
            // watch' and the detail reads '1 application is denied network access by your rules'.
            AegisCoreHeadlineText.Text = status.Apps.Count == 0
                ? "No applications found"
                : status.Apps.Count + " application" + (status.Apps.Count == 1 ? "" : "s") + " under live watch";
            AegisCoreDetailText.Text = blocked == 0
                ? "Default policy: allow all. Nothing is blocked right now — every rule below is yours to set."
                : blocked + " application" + (blocked == 1 ? " is" : "s are") + " denied network access by your rules.";
            AegisCoreBlockedCountText.Text = blocked.ToString();
            AegisCoreMonitoredCountText.Text = status.Apps.Count.ToString();
            // The hint shows only while the search box is empty, and this is skipped when the hint
            // element is null.
            if (AegisCoreSearchHint != null)
            {
                AegisCoreSearchHint.Visibility = string.IsNullOrEmpty(AegisCoreSearchBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            RenderAegisCoreRows(FilterAegisCoreApps(status.Apps));
        }

        /// <summary>
        /// Each keystroke re-renders from the cached status without running PowerShell again. When
        /// the cached status is missing or unavailable, nothing is rendered, so the unavailable
        /// message stays in place.
        /// </summary>
        private void AegisCoreSearch_Changed(object sender, TextChangedEventArgs e)
        {
            if (AegisCoreSearchHint != null)
            {
                AegisCoreSearchHint.Visibility = string.IsNullOrEmpty(AegisCoreSearchBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            if (currentAegisCoreStatus == null || !currentAegisCoreStatus.Available) return;
            RenderAegisCoreRows(FilterAegisCoreApps(currentAegisCoreStatus.Apps));
        }

        /// <summary>
        /// Sorts by how many history checks in the last day saw the process, then puts active
        /// (established or listening) apps first, then orders by name. Search is a case-insensitive
        /// substring match on name or path.
        /// </summary>
        private List<AegisCoreApp> FilterAegisCoreApps(List<AegisCoreApp> apps)
        {
            int unusedCount;
            // History is keyed by process name without extension, so 'chrome.exe' looks up
            // 'chrome'. Processes outside the top 200 count as 0 checks.
            Dictionary<string, int> history = ConnectionHistoryService.GetTopProcesses(TimeSpan.FromDays(1), 200, out unusedCount)
                .ToDictionary(p => p.ProcessName, p => p.ChecksSeen, StringComparer.OrdinalIgnoreCase);
            Func<AegisCoreApp, int> checks = a =>
            {
                int c; history.TryGetValue(Path.GetFileNameWithoutExtension(a.ProcessName), out c); return c;
            };
            var sorted = apps
                .OrderByDescending(checks)
                .ThenByDescending(a => a.IsEstablished || a.IsListening)
                .ThenBy(a => a.ProcessName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The text is trimmed, so a whitespace-only search returns the full sorted list.
            string search = AegisCoreSearchBox == null ? string.Empty : (AegisCoreSearchBox.Text ?? string.Empty).Trim();
            if (search.Length == 0) return sorted;
            return sorted.Where(a =>
                a.ProcessName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                a.ExecutablePath.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>
        /// Rebuilds the panel from scratch on each call. Each app gets a two-column grid row with
        /// its details on the left and a state label on the right, followed by a 1-pixel separator.
        /// </summary>
        private void RenderAegisCoreRows(List<AegisCoreApp> apps)
        {
            AegisCoreListPanel.Children.Clear();
            if (apps.Count == 0)
            {
                AegisCoreListPanel.Children.Add(new TextBlock { Text = "No app matches your search.", Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)) });
                return;
            }

            // totalChecks is the denominator for the 'Seen in N of M checks' line.
            int totalChecks;
            // Keyed by process name without extension, as in FilterAegisCoreApps.
            Dictionary<string, ConnectionHistoryService.ProcessActivity> history = ConnectionHistoryService.GetTopProcesses(TimeSpan.FromDays(1), 200, out totalChecks)
                .ToDictionary(p => p.ProcessName, StringComparer.OrdinalIgnoreCase);
            foreach (AegisCoreApp app in apps)
            {
                Grid row = new Grid { Margin = new Thickness(0, 7, 0, 7) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Verified, Unsigned and Watch each get their own colour, and System or any other
                // tier falls to the grey default.
                Color tierColor = app.WatchTier == "Verified" ? Color.FromRgb(93, 225, 206)
                    : app.WatchTier == "Unsigned" ? Color.FromRgb(249, 198, 106)
                    : app.WatchTier == "Watch" ? Color.FromRgb(255, 93, 117)
                    : Color.FromRgb(148, 158, 174);
                StackPanel title = new StackPanel { Orientation = Orientation.Horizontal };
                title.Children.Add(new TextBlock { Text = app.ProcessName, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold });
                // The badge uses the tier colour at alpha 40 as its background, and a null tier is
                // shown as UNSIGNED.
                title.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(40, tierColor.R, tierColor.G, tierColor.B)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = (app.WatchTier ?? "Unsigned").ToUpperInvariant(), Foreground = new SolidColorBrush(tierColor), FontSize = 9, FontWeight = FontWeights.Bold }
                });

                // The first detail line is the path, followed by the publisher when one is known.
                List<string> lines = new List<string> { app.ExecutablePath + (string.IsNullOrEmpty(app.Publisher) ? "" : "  ·  " + app.Publisher) };
                if (app.RecentEndpoints.Count > 0) lines.Add("Recent: " + string.Join(", ", app.RecentEndpoints));
                ConnectionHistoryService.ProcessActivity activity;
                // An app with a history entry and a LastSeen value gets a line such as 'Seen in 12
                // of 48 checks in the last day, last 5m ago'.
                lines.Add(history.TryGetValue(Path.GetFileNameWithoutExtension(app.ProcessName), out activity) && activity.LastSeen.HasValue
                    ? "Seen in " + activity.ChecksSeen + " of " + totalChecks + " checks in the last day, last " + FormatRelativeTime(activity.LastSeen.Value)
                    : "Not seen in the last day's checks");
                StackPanel text = new StackPanel();
                text.Children.Add(title);
                foreach (string line in lines)
                    text.Children.Add(new TextBlock { Text = line, Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)), FontSize = 10.5, Margin = new Thickness(0, 3, 10, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                // This red line appears only when BlockedAttempts24h is positive.
                if (app.BlockedAttempts24h > 0)
                    text.Children.Add(new TextBlock { Text = app.BlockedAttempts24h + " blocked attempts (24h): " + string.Join(", ", app.RecentBlockedAttempts), Foreground = new SolidColorBrush(Color.FromRgb(255, 93, 117)), FontSize = 10.5, Margin = new Thickness(0, 3, 10, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(text);

                // BLOCKED takes precedence over connection state, and CONNECTED over LISTENING, so
                // a blocked app that is still connected shows BLOCKED.
                TextBlock state = new TextBlock
                {
                    Text = app.IsBlocked ? "BLOCKED" : app.IsEstablished ? "CONNECTED" : app.IsListening ? "LISTENING" : "IDLE",
                    Foreground = new SolidColorBrush(app.IsBlocked ? Color.FromRgb(255, 93, 117) : app.IsEstablished || app.IsListening ? Color.FromRgb(93, 225, 206) : Color.FromRgb(148, 158, 174)),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(state, 1);
                row.Children.Add(state);
                AegisCoreListPanel.Children.Add(row);
                AegisCoreListPanel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(36, 45, 59)) });
            }
        }

        /// <summary>
        /// Truncates to whole units against DateTime.Now: 90 seconds gives '1m ago', 59.9 minutes
        /// gives '59m ago' and 25 hours gives '1d ago'. A future value gives a negative span and
        /// shows 'just now'.
        /// </summary>
        private static string FormatRelativeTime(DateTime value)
        {
            TimeSpan span = DateTime.Now - value;
            if (span.TotalMinutes < 1) return "just now";
            if (span.TotalMinutes < 60) return (int)span.TotalMinutes + "m ago";
            if (span.TotalHours < 24) return (int)span.TotalHours + "h ago";
            return (int)span.TotalDays + "d ago";
        }
    }
}
