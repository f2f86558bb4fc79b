/*
 * Renders release notes into a panel, reads and changes the DNS servers of the active network
 * adapter, and drives the AEGIS Core page: a periodic status refresh, a list of open-port firewall
 * rules, and counts of blocked connection attempts. Slow reads and system changes run on
 * BackgroundWorker threads. Their RunWorkerCompleted handlers run back on the UI thread, where
 * they store results in shared fields such as currentNetworkStatus and currentAegisCoreStatus and
 * rebuild the controls. A set of "running" flags keeps each kind of work from overlapping: a flag
 * is set before its worker starts and cleared first in its completion handler. DNS changes need an
 * earlier network read to have filled currentNetworkStatus.InterfaceIndex, and checking blocked
 * attempts needs a loaded currentAegisCoreStatus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;
using Forms = System.Windows.Forms;
using TextBox = System.Windows.Controls.TextBox;

namespace AegisSecurityUI
{
    public partial class MainWindow : Window
    {
        #region Release Notes

        /// <summary>
        /// Rebuilds the release-notes panel from scratch on each call, with three outcomes: a
        /// warning for null, a muted label for an empty list, or, for each entry, a header row
        /// followed by one bullet row per note.
        /// </summary>
        private void ApplyReleaseNotes(List<ReleaseEntry> releases)
        {
            // Clearing first keeps repeated calls from stacking a second copy of every entry under
            // the first.
            ReleaseNotesPanel.Children.Clear();

            if (releases == null)
            {
                // null means the release feed could not be fetched or parsed —
                // distinct from releases.Count == 0, which means "fetched fine,
                // just no entries published yet".
                ReleaseNotesPanel.Children.Add(new TextBlock
                {
                    Text = "Could not check for release notes. You may be offline.",
                    Foreground = new SolidColorBrush(Color.FromRgb(249, 198, 106)),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            if (releases.Count == 0)
            {
                ReleaseNotesPanel.Children.Add(new TextBlock
                {
                    Text = "No release notes are published yet.",
                    Style = (Style)FindResource("MutedLabel")
                });
                return;
            }

            for (int i = 0; i < releases.Count; i++)
            {
                ReleaseEntry entry = releases[i];

                // A divider goes only between entries and never above the first, so three releases
                // produce two dividers.
                if (i > 0)
                {
                    ReleaseNotesPanel.Children.Add(new Border
                    {
                        Height = 1,
                        Background = new SolidColorBrush(Color.FromRgb(36, 45, 59)),
                        Margin = new Thickness(0, 14, 0, 14),
                    });
                }

                // HEADER: version + date
                Grid headerRow = new Grid();
                // The first column is star-sized and takes the leftover width, and the second is
                // Auto. The date therefore sits at the right edge at its natural width, however
                // long the version text is.
                headerRow.ColumnDefinitions.Add(new ColumnDefinition());
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                headerRow.Children.Add(new TextBlock
                {
                    Text = "Version " + entry.Version,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13,
                });
                TextBlock dateText = new TextBlock
                {
                    Text = entry.Date,
                    Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Without this attached column setting the date would default to column 0 and draw
                // on top of the version text.
                Grid.SetColumn(dateText, 1);
                headerRow.Children.Add(dateText);

                ReleaseNotesPanel.Children.Add(headerRow);

                // NOTES
                foreach (string note in entry.Notes)
                {
                    // Each note gets its own two-column grid: an Auto column for the bullet and a
                    // star column for the text. A wrapped note therefore indents under its own
                    // text, not under the bullet.
                    Grid noteRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
                    noteRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    noteRow.ColumnDefinitions.Add(new ColumnDefinition());

                    noteRow.Children.Add(new TextBlock
                    {
                        Text = "•",
                        Foreground = new SolidColorBrush(Color.FromRgb(255, 96, 116)),
                        Margin = new Thickness(0, 0, 8, 0)
                    });
                    TextBlock noteText = new TextBlock
                    {
                        Text = note,
                        Foreground = new SolidColorBrush(Color.FromRgb(200, 208, 223)),
                        FontSize = 11.5,
                        TextWrapping = TextWrapping.Wrap
                    };
                    Grid.SetColumn(noteText, 1);
                    noteRow.Children.Add(noteText);
                    ReleaseNotesPanel.Children.Add(noteRow);
                }
            }
        }

        #endregion

        #region DNS Section

        /// <summary>
        /// Refreshes both halves of the DNS page. Each call starts its own background read, so they
        /// finish independently and in no fixed order.
        /// </summary>
        private void RefreshDnsSection_Click(object sender, RoutedEventArgs e)
        {
            RefreshNetworkStatus();
            RefreshSecureDnsStatus();
        }

        /// <summary>
        /// Runs a single background read at a time. A call made while one is pending returns at
        /// once and is not queued; the completion handler clears the flag on the UI thread.
        /// </summary>
        private void RefreshNetworkStatus()
        {
            if (networkRefreshRunning) return;
            networkRefreshRunning = true;

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                // Runs on a worker thread. ReadNetworkStatus is static and touches no controls, so
                // it can safely run off the UI thread.
                e.Result = ReadNetworkStatus();
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                networkRefreshRunning = false;
                // A failed read leaves no status; the card then shows that no adapter was found.
                currentNetworkStatus = e.Error == null ? e.Result as NetworkStatus : null;
                // The field is assigned before the card and the alerts are updated, so both work
                // from the same fresh read.
                ApplyDnsProviderCard(currentNetworkStatus ?? new NetworkStatus());
                EvaluateProtectionAlerts();
            };
            worker.RunWorkerAsync();
        }

        private static NetworkStatus ReadNetworkStatus()
        {
            // The adapter is the connected one holding the IPv4 default route. Only DNS servers set
            // by hand are read (the NameServer registry values); servers handed out by DHCP are not,
            // so an empty list means automatic DNS.
            string output = RunPowerShell(
                "$c = Get-NetIPConfiguration -ErrorAction SilentlyContinue | Where-Object { $_.IPv4DefaultGateway -and $_.NetAdapter.Status -eq 'Up' } | Select-Object -First 1; " +
                "if ($c) { 'InterfaceIndex=' + $c.InterfaceIndex; $ns = foreach ($k in 'Tcpip','Tcpip6') { (Get-ItemProperty ('HKLM:\\SYSTEM\\CurrentControlSet\\Services\\' + $k + '\\Parameters\\Interfaces\\' + $c.NetAdapter.InterfaceGuid) -Name NameServer -ErrorAction SilentlyContinue).NameServer }; 'DnsServers=' + ((@($ns) -split '[ ,]' | Where-Object { $_ }) -join ',') }; " +
                "$profiles = @(Get-NetFirewallProfile -ErrorAction SilentlyContinue); 'FirewallProfiles=' + $profiles.Count; 'FirewallEnabledProfiles=' + @($profiles | Where-Object { $_.Enabled -eq 'True' }).Count");
            NetworkStatus status = new NetworkStatus();
            using (StringReader reader = new StringReader(output))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int count;
                    if (line.StartsWith("InterfaceIndex=", StringComparison.OrdinalIgnoreCase))
                        status.InterfaceIndex = line.Substring(15).Trim();
                    else if (line.StartsWith("DnsServers=", StringComparison.OrdinalIgnoreCase))
                        status.DnsServers = line.Substring(11).Trim();
                    else if (line.StartsWith("FirewallProfiles=", StringComparison.OrdinalIgnoreCase) && int.TryParse(line.Substring(17).Trim(), out count))
                        status.FirewallProfiles = count;
                    else if (line.StartsWith("FirewallEnabledProfiles=", StringComparison.OrdinalIgnoreCase) && int.TryParse(line.Substring(24).Trim(), out count))
                        status.FirewallEnabledProfiles = count;
                }
            }
            return status;
        }

        /// <summary>
        /// Returns early while the text control does not exist yet. Without an adapter index, the
        /// card disables all four buttons, because a DNS change needs an interface to target.
        /// </summary>
        private void ApplyDnsProviderCard(NetworkStatus status)
        {
            if (DnsProviderCurrentText == null) return;

            if (string.IsNullOrEmpty(status.InterfaceIndex))
            {
                DnsProviderCurrentText.Text = "No active network adapter was detected.";
                SetDnsProviderButtonsEnabled(false);
                return;
            }

            string dnsServers = status.DnsServers ?? string.Empty;
            DnsProviderCurrentText.Text = string.IsNullOrEmpty(dnsServers)
                ? "Currently using automatic DNS from your router or network."
                : ("Currently using: " + dnsServers);

            // Snapshots the action flag, so a refresh that lands while a DNS change is still
            // running leaves every button disabled.
            bool inFlight = dnsProviderActionRunning;

            UpdateDnsPresetButton(DnsCloudflareButton, dnsServers, "1.1.1.1", inFlight);
            UpdateDnsPresetButton(DnsMullvadButton, dnsServers, "194.242.2.4", inFlight);
            UpdateDnsPresetButton(DnsAdGuardButton, dnsServers, "94.140.14.14", inFlight);

            if (DnsAutomaticButton != null)
            {
                // The reader reports only hand-set servers, so an empty list means automatic DNS.
                // In that case the Automatic button shows Active and is disabled.
                bool isAutomatic = string.IsNullOrEmpty(dnsServers);
                DnsAutomaticButton.Content = isAutomatic ? "Active" : "Use this";
                DnsAutomaticButton.Style = TryFindResource(isAutomatic ? "PrimaryButton" : "SecondaryButton") as Style;
                DnsAutomaticButton.IsEnabled = !inFlight && !isAutomatic;
            }
        }

        private void UpdateDnsPresetButton(System.Windows.Controls.Button button, string currentDns, string presetPrimaryIp, bool actionInFlight)
        {
            if (button == null) return;
            bool isActive = !string.IsNullOrEmpty(currentDns) &&
                            currentDns.Split(',').Contains(presetPrimaryIp, StringComparer.OrdinalIgnoreCase);
            button.Content = isActive ? "Active" : "Use this";
            button.Style = TryFindResource(isActive ? "PrimaryButton" : "SecondaryButton") as Style;
            button.IsEnabled = !actionInFlight && !isActive;
        }

        /// <summary>
        /// In this file it is called only with false, to lock the buttons during an action or when
        /// no adapter exists. The buttons are re-enabled through ApplyDnsProviderCard after the
        /// next read.
        /// </summary>
        private void SetDnsProviderButtonsEnabled(bool enabled)
        {
            if (DnsCloudflareButton != null) DnsCloudflareButton.IsEnabled = enabled;
            if (DnsMullvadButton != null) DnsMullvadButton.IsEnabled = enabled;
            if (DnsAdGuardButton != null) DnsAdGuardButton.IsEnabled = enabled;
            if (DnsAutomaticButton != null) DnsAutomaticButton.IsEnabled = enabled;
        }

        private void ApplyDnsPreset_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
            // Repeats the in-flight check, because the button may have been clicked before the UI
            // disabled it.
            if (button == null || dnsProviderActionRunning) return;

            string tag = Convert.ToString(button.Tag);
            string[] parts = tag.Split('|');
            if (parts.Length < 2) return;

            string label = parts[0];
            List<string> addresses = new List<string>();
            addresses.AddRange(parts[1].Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
            if (parts.Length > 2)
            {
                addresses.AddRange(parts[2].Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
            }

            ApplyDnsAddresses(label, addresses);
        }

        /// <summary>
        /// The primary address is required. The secondary is optional, but if it is given it must
        /// also parse as an IPv4 or IPv6 address.
        /// </summary>
        private void ApplyDnsCustom_Click(object sender, RoutedEventArgs e)
        {
            if (dnsProviderActionRunning) return;

            string primary = (DnsCustomPrimaryBox.Text ?? string.Empty).Trim();
            string secondary = (DnsCustomSecondaryBox.Text ?? string.Empty).Trim();

            IPAddress parsedPrimary;
            if (string.IsNullOrEmpty(primary) || !IPAddress.TryParse(primary, out parsedPrimary))
            {
                System.Windows.MessageBox.Show("Enter a valid primary DNS address.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The trimmed text the user typed is passed on, not the parsed IPAddress, so the
            // address reaches the command exactly as entered.
            List<string> addresses = new List<string> { primary };
            if (!string.IsNullOrEmpty(secondary))
            {
                IPAddress parsedSecondary;
                if (!IPAddress.TryParse(secondary, out parsedSecondary))
                {
                    System.Windows.MessageBox.Show("The secondary DNS address is not valid.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                addresses.Add(secondary);
            }

            ApplyDnsAddresses("Custom", addresses);
        }

        /// <summary>
        /// Needs the adapter index from the last successful network read, and does nothing unless
        /// the user answers Yes.
        /// </summary>
        private void ApplyDnsAddresses(string label, List<string> addresses)
        {
            if (currentNetworkStatus == null || string.IsNullOrEmpty(currentNetworkStatus.InterfaceIndex))
            {
                System.Windows.MessageBox.Show("No active network adapter was detected.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (System.Windows.MessageBox.Show(
                this,
                "Set this device's DNS server to " + label + "?\n\n" + string.Join(", ", addresses) + "\n\nThis changes DNS for your active network adapter only. Windows will request administrator approval.",
                "Change DNS server",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // The index is copied into a local before the worker starts, so the command targets
            // the adapter the user confirmed even if a refresh replaces currentNetworkStatus in
            // the meantime.
            string interfaceIndex = currentNetworkStatus.InterfaceIndex;
            // The flag is set and the buttons are disabled before the worker starts, so a second
            // click in that gap is rejected by the guards.
            dnsProviderActionRunning = true;
            SetDnsProviderButtonsEnabled(false);
            DnsProviderCurrentText.Text = "Applying " + label + "…";

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                string quotedAddresses = string.Join(",", addresses.Select(a => "'" + a.Replace("'", "''") + "'"));
                string command = "Set-DnsClientServerAddress -InterfaceIndex " + interfaceIndex +
                    " -ServerAddresses @(" + quotedAddresses + ") -ErrorAction Stop";
                RunElevatedPowerShell(command);
            };
            worker.RunWorkerCompleted += (s2, e2) =>
            {
                // An exception thrown in DoWork arrives here as e2.Error. The flag is cleared
                // before the refreshes so the redrawn card can enable the buttons again. Both
                // reads run whether the change succeeded or failed, so the card shows whatever the
                // adapter now holds.
                dnsProviderActionRunning = false;
                if (e2.Error != null)
                {
                    System.Windows.MessageBox.Show(
                        "The DNS server was not changed.\n\n" + e2.Error.Message,
                        "AEGIS Blackwall",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                RefreshNetworkStatus();
                RefreshSecureDnsStatus();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Follows the same confirm, lock, run and refresh flow as ApplyDnsAddresses.
        /// -ResetServerAddresses removes the hand-set servers, which the next read reports as an
        /// empty list, so the Automatic button then shows Active.
        /// </summary>
        private void ResetDnsAutomatic_Click(object sender, RoutedEventArgs e)
        {
            if (dnsProviderActionRunning) return;
            if (currentNetworkStatus == null || string.IsNullOrEmpty(currentNetworkStatus.InterfaceIndex))
            {
                System.Windows.MessageBox.Show("No active network adapter was detected.", "AEGIS Blackwall", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (System.Windows.MessageBox.Show(
                this,
                "Restore automatic DNS, assigned by your router or network?\n\nWindows will request administrator approval.",
                "Restore automatic DNS",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            string interfaceIndex = currentNetworkStatus.InterfaceIndex;
            dnsProviderActionRunning = true;
            SetDnsProviderButtonsEnabled(false);
            DnsProviderCurrentText.Text = "Restoring automatic DNS…";

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, args) =>
            {
                string command = "Set-DnsClientServerAddress -InterfaceIndex " + interfaceIndex +
                    " -ResetServerAddresses -ErrorAction Stop";
                RunElevatedPowerShell(command);
            };
            worker.RunWorkerCompleted += (s2, e2) =>
            {
                dnsProviderActionRunning = false;
                if (e2.Error != null)
                {
                    System.Windows.MessageBox.Show(
                        "Automatic DNS was not restored.\n\n" + e2.Error.Message,
                        "AEGIS Blackwall",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                RefreshNetworkStatus();
                RefreshSecureDnsStatus();
            };
            worker.RunWorkerAsync();
        }

        #endregion

        #region AEGIS Core Section

        private void RefreshAegisCore_Click(object sender, RoutedEventArgs e)
        {
            // A manual refresh goes through the same guard as the timer, so clicking during a
            // pending read does nothing.
            RefreshAegisCoreStatus();
        }

        private void GoToAegisCore_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the existing Nav_Click pipeline instead of duplicating its logic.
            Nav_Click(AegisCoreNavButton, new RoutedEventArgs());
        }

        /// <summary>
        /// The timer and its Tick handler are created only once. Later calls just restart the same
        /// timer, so handlers never stack. DispatcherTimer ticks on the UI thread, which makes
        /// reading the flags here safe.
        /// </summary>
        private void StartAegisCoreAutoRefresh()
        {
            if (aegisCoreAutoRefreshTimer == null)
            {
                aegisCoreAutoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                aegisCoreAutoRefreshTimer.Tick += (s, e) =>
                    {
                        // Don't kick off an overlapping refresh while a manual
                        // action is in flight.
                        if (!aegisCoreActionRunning && !aegisCoreLoggingActionRunning)
                        {
                            RefreshAegisCoreStatus();
                            RefreshListeningPorts();
                        }
                        // Open ports are gated by their own flag, so editing a port rule pauses
                        // only the port list while the status keeps refreshing. Each refresh
                        // method also has its own running guard, so a read that spans several
                        // 6-second ticks is not started twice.
                        if (!aegisCorePortActionRunning)
                        {
                            RefreshOpenPorts();
                        }
                    };
            }
            aegisCoreAutoRefreshTimer.Start();
        }

        /// <summary>
        /// Reads the rules on a worker thread, then rebuilds the list panel on completion. A null
        /// result (an error) and an empty list get different messages and colours.
        /// </summary>
        private void RefreshOpenPorts()
        {
            if (openPortsRefreshRunning) return;
            openPortsRefreshRunning = true;

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                e.Result = ReadOpenPortRules();
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                openPortsRefreshRunning = false;
                List<OpenPortRule> rules = e.Error == null ? e.Result as List<OpenPortRule> : null;
                AegisCorePortsListPanel.Children.Clear();
                if (rules == null || rules.Count == 0)
                {
                    AegisCorePortsListPanel.Children.Add(new TextBlock
                    {
                        Text = rules == null ? "Open-port rules could not be read." : "No ports are opened by your rules.",
                        Foreground = new SolidColorBrush(rules == null ? Color.FromRgb(249, 198, 106) : Color.FromRgb(155, 166, 186))
                    });
                    return;
                }

                foreach (OpenPortRule rule in rules)
                {
                    Grid row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    // The left column shows, for example, "Port 443 · TCP". The rule name sits on
                    // the right at its natural width and is cut with an ellipsis when space runs
                    // short.
                    row.Children.Add(new TextBlock { Text = "Port " + rule.Port + " · " + rule.Protocol, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
                    TextBlock name = new TextBlock { Text = rule.RuleName, Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)), FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                    Grid.SetColumn(name, 1);
                    row.Children.Add(name);
                    AegisCorePortsListPanel.Children.Add(row);
                }
            };
            worker.RunWorkerAsync();
        }

        private static List<OpenPortRule> ReadOpenPortRules()
        {
            // One Rule= line per firewall rule named with the port-rule prefix: name, protocol and
            // local port(s).
            string output = RunPowerShell("Get-NetFirewallRule -ErrorAction Stop | Where-Object { $_.DisplayName.StartsWith('" + EscapePowerShellSingleQuoted(AegisCorePortRulePrefix) + "') } | ForEach-Object { $f = $_ | Get-NetFirewallPortFilter; 'Rule=' + ($_.DisplayName -replace '[|\r\n]',' ') + '|' + $f.Protocol + '|' + (@($f.LocalPort) -join ',') }");
            List<OpenPortRule> rules = new List<OpenPortRule>();
            using (StringReader reader = new StringReader(output))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // "Rule=Name|TCP|80,443" gives RuleName "Name", Protocol "TCP" and Port
                    // "80,443". Lines without the prefix, or with fewer than three fields, are
                    // skipped.
                    string[] parts = line.StartsWith("Rule=", StringComparison.OrdinalIgnoreCase) ? line.Substring(5).Split('|') : new string[0];
                    if (parts.Length >= 3)
                        rules.Add(new OpenPortRule { RuleName = parts[0].Trim(), Protocol = parts[1].Trim(), Port = parts[2].Trim() });
                }
            }
            return rules;
        }

        /// <summary>
        /// Only stops the timer and keeps it, so a later Start reuses the same instance. The timer
        /// is null if auto-refresh was never started.
        /// </summary>
        private void StopAegisCoreAutoRefresh()
        {
            if (aegisCoreAutoRefreshTimer != null)
            {
                aegisCoreAutoRefreshTimer.Stop();
            }
        }

        /// <summary>
        /// The placeholder text is set at once on the UI thread. The stored logging state is
        /// re-read only when a new read actually starts, because a call blocked by the guard
        /// returns before reaching it.
        /// </summary>
        private void RefreshAegisCoreStatus()
        {
            if (aegisCoreRefreshRunning) return;
            aegisCoreRefreshRunning = true;

            AegisCoreHeadlineText.Text = "Reading network-active apps";
            AegisCoreDetailText.Text = "Checking active connections and listening ports…";

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                e.Result = ReadAegisCoreStatus();
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                aegisCoreRefreshRunning = false;
                // A failed read gives a null status. It is still stored and applied, and the
                // carry-over below is skipped.
                AegisCoreStatus status = e.Error == null ? e.Result as AegisCoreStatus : null;

                // Carry the blocked-attempt counts from any still-valid previous
                // check over to the freshly-read status, instead of wiping them
                // every time this page is opened.
                if (status != null && currentAegisCoreStatus != null)
                {
                    // Indexes the previous apps by executable path, case-insensitively, keeping
                    // the first app for each duplicate path. Every new app with a matching path
                    // receives that app's count and recent list. So if chrome.exe previously had 3
                    // attempts, each new chrome.exe entry shows 3. Apps without a path always
                    // start from their default.
                    Dictionary<string, AegisCoreApp> previousByPath = currentAegisCoreStatus.Apps
                        .Where(a => !string.IsNullOrEmpty(a.ExecutablePath))
                        .GroupBy(a => a.ExecutablePath, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                    foreach (AegisCoreApp app in status.Apps)
                    {
                        AegisCoreApp previous;
                        if (!string.IsNullOrEmpty(app.ExecutablePath) && previousByPath.TryGetValue(app.ExecutablePath, out previous))
                        {
                            app.BlockedAttempts24h = previous.BlockedAttempts24h;
                            // Appends to whatever list the new app already holds, not replacing
                            // it.
                            app.RecentBlockedAttempts.AddRange(previous.RecentBlockedAttempts);
                        }
                    }
                }

                currentAegisCoreStatus = status;
                ApplyAegisCoreStatus(currentAegisCoreStatus);
                // Runs after the field is assigned. It draws nothing until a blocked-attempt check
                // has made the results panel visible.
                RenderBlockedAttemptsSummary();
            };
            worker.RunWorkerAsync();

            RefreshAegisCoreLoggingStatus();
        }

        private void RefreshAegisCoreLoggingStatus()
        {
            // Takes the state from the stored preference, defaulting to false, not from Windows'
            // live audit policy. The preference is written only after a successful enable.
            aegisCoreLoggingEnabled = GetPreferenceBool("AegisCoreLoggingEnabled", false);
            ApplyAegisCoreLoggingStatus();
        }

        /// <summary>
        /// Maps three states to the controls. Unknown gives a grey dot and the Enable button,
        /// enabled gives a teal dot and the Check button, and off gives an amber dot and the Enable
        /// button. Whichever button is visible stays disabled while a logging action runs.
        /// </summary>
        private void ApplyAegisCoreLoggingStatus()
        {
            if (AegisCoreLoggingStatusText == null) return;

            if (!aegisCoreLoggingEnabled.HasValue)
            {
                AegisCoreLoggingStatusText.Text = "Could not read Windows' audit policy for blocked-connection logging.";
                AegisCoreEnableLoggingButton.Visibility = Visibility.Visible;
                AegisCoreEnableLoggingButton.Content = "Enable logging";
                AegisCoreCheckAttemptsButton.Visibility = Visibility.Collapsed;
                if (AegisCoreLoggingStatusDot != null) AegisCoreLoggingStatusDot.Fill = new SolidColorBrush(Color.FromRgb(85, 97, 122));
            }
            else if (aegisCoreLoggingEnabled.Value)
            {
                AegisCoreLoggingStatusText.Text = "Enabled. Check for real blocked connection attempts per app below.";
                AegisCoreEnableLoggingButton.Visibility = Visibility.Collapsed;
                AegisCoreCheckAttemptsButton.Visibility = Visibility.Visible;
                if (AegisCoreLoggingStatusDot != null) AegisCoreLoggingStatusDot.Fill = new SolidColorBrush(Color.FromRgb(77, 224, 189));
            }
            else
            {
                AegisCoreLoggingStatusText.Text = "Off by default. Turn this on to see real blocked connection attempts per app, not just a rule count.";
                AegisCoreEnableLoggingButton.Visibility = Visibility.Visible;
                AegisCoreEnableLoggingButton.Content = "Enable logging";
                AegisCoreCheckAttemptsButton.Visibility = Visibility.Collapsed;
                if (AegisCoreLoggingStatusDot != null) AegisCoreLoggingStatusDot.Fill = new SolidColorBrush(Color.FromRgb(249, 198, 106));
            }

            AegisCoreEnableLoggingButton.IsEnabled = !aegisCoreLoggingActionRunning;
            AegisCoreCheckAttemptsButton.IsEnabled = !aegisCoreLoggingActionRunning;
        }

        private void EnableAegisCoreLogging_Click(object sender, RoutedEventArgs e)
        {
            if (aegisCoreLoggingActionRunning) return;
            if (!ConfirmDialog.Show(this,
                "Enable blocked-attempt logging?",
                "Turns on Windows' Filtering Platform connection auditing. This records when a connection is blocked — by AEGIS Core or Windows Firewall generally — to the Windows Security event log, including which app and destination. It only records blocks, never allowed traffic content.",
                "Enable logging",
                "Windows will request administrator approval.",
                false,
                true)) return;

            // Calling Apply right after setting the flag disables the visible button before the
            // worker starts.
            aegisCoreLoggingActionRunning = true;
            ApplyAegisCoreLoggingStatus();

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s2, e2) =>
            {
                // Turns on failure auditing for the Filtering Platform Connection subcategory,
                // which records connections the platform blocks in the Security log.
                RunElevatedPowerShell("auditpol /set /subcategory:\"Filtering Platform Connection\" /failure:enable");
            };
            worker.RunWorkerCompleted += (s2, e2) =>
            {
                aegisCoreLoggingActionRunning = false;
                if (e2.Error != null)
                {
                    ConfirmDialog.Show(this, "Blocked-attempt logging was not enabled", e2.Error.Message, "OK", null, true, false);
                }
                else
                {
                    // The preference is saved only on success, so a refused or failed elevation
                    // leaves the page reporting logging as off.
                    preferences["AegisCoreLoggingEnabled"] = "True";
                    SavePreferencesFile();
                }
                RefreshAegisCoreLoggingStatus();
            };
            worker.RunWorkerAsync();
        }

        private void CheckBlockedAttempts_Click(object sender, RoutedEventArgs e)
        {
            // Matching needs a loaded app list, so without one the click returns silently.
            if (aegisCoreLoggingActionRunning || currentAegisCoreStatus == null) return;
            if (!ConfirmDialog.Show(this,
                "Check blocked attempts?",
                "Reads the last 24 hours of blocked-connection attempts from the Windows Security event log.",
                "Check now",
                "Windows will request administrator approval to read this log.",
                false,
                true)) return;

            aegisCoreLoggingActionRunning = true;
            ApplyAegisCoreLoggingStatus();
            // Set after Apply, which would otherwise replace this text with the generic status.
            AegisCoreLoggingStatusText.Text = "Reading the Security event log…";

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s2, e2) =>
            {
                e2.Result = ReadBlockedAttemptsElevated();
            };
            worker.RunWorkerCompleted += (s2, e2) =>
            {
                aegisCoreLoggingActionRunning = false;
                // The result is null both on an exception and on a result of the wrong type. The
                // dialog shows "Unknown error." only in the second case.
                var attempts = e2.Error == null ? e2.Result as List<BlockedAttempt> : null;
                if (attempts == null)
                {
                    ConfirmDialog.Show(this, "Blocked attempts could not be read",
                        e2.Error != null ? e2.Error.Message : "Unknown error.", "OK", null, true, false);
                    ApplyAegisCoreLoggingStatus();
                }
                else
                {
                    ApplyBlockedAttempts(attempts);
                    ApplyAegisCoreLoggingStatus();
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Does nothing without a loaded app list. Every count is cleared, then each attempt whose
        /// path matches an app (case-insensitively) is tallied; unmatched attempts still count
        /// toward the total. With 10 events, 7 for app A, 1 for app B and 2 unmatched, A shows 7
        /// with 6 recent lines, B shows 1, and the text reads "8 of 10 blocked events…". Apps
        /// sharing a path credit only the first of them.
        /// </summary>
        private void ApplyBlockedAttempts(List<BlockedAttempt> attempts)
        {
            if (currentAegisCoreStatus == null) return;

            Dictionary<string, AegisCoreApp> byPath = currentAegisCoreStatus.Apps
                .Where(a => !string.IsNullOrEmpty(a.ExecutablePath))
                .GroupBy(a => a.ExecutablePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Reset any previous check's results before applying this one
            foreach (AegisCoreApp app in currentAegisCoreStatus.Apps)
            {
                // Because of this reset, a second check replaces the earlier numbers instead of
                // adding to them.
                app.BlockedAttempts24h = 0;
                app.RecentBlockedAttempts.Clear();
            }

            int matched = 0;
            foreach (BlockedAttempt attempt in attempts)
            {
                if (string.IsNullOrEmpty(attempt.ApplicationPath) || !byPath.TryGetValue(attempt.ApplicationPath, out AegisCoreApp app))
                    continue;

                app.BlockedAttempts24h++;
                matched++;
                // Keeps at most six recent lines per app, in the order the attempts arrive.
                if (app.RecentBlockedAttempts.Count < 6)
                {
                    app.RecentBlockedAttempts.Add(attempt.Timestamp.ToLocalTime().ToString("h:mm tt") + " · " + attempt.DestAddress + ":" + attempt.DestPort);
                }
            }

            AegisCoreLoggingStatusText.Text = attempts.Count == 0
                ? "No blocked connections recorded in the last 24 hours."
                : matched + " of " + attempts.Count + " blocked events in the last 24 hours matched an app below.";

            // Rows are redrawn through the current filter so it stays applied. The results panel
            // is made visible before the summary is rendered, because the summary draws nothing
            // while the panel is hidden.
            RenderAegisCoreRows(FilterAegisCoreApps(currentAegisCoreStatus.Apps));
            AegisCoreBlockedAttemptsCheckedAtText.Text = "CHECKED " + DateTime.Now.ToString("h:mm tt").ToUpperInvariant();
            AegisCoreBlockedAttemptsResultsPanel.Visibility = Visibility.Visible;
            RenderBlockedAttemptsSummary();
        }

        /// <summary>
        /// Lists up to six apps with at least one blocked attempt, highest count first.
        /// OrderByDescending is stable, so tied apps keep their order from the list. With no
        /// flagged app, a single message row is shown instead.
        /// </summary>
        private void RenderBlockedAttemptsSummary()
        {
            if (AegisCoreBlockedAttemptsListPanel == null || currentAegisCoreStatus == null) return;
            if (AegisCoreBlockedAttemptsResultsPanel.Visibility != Visibility.Visible) return;

            AegisCoreBlockedAttemptsListPanel.Children.Clear();

            List<AegisCoreApp> flagged = currentAegisCoreStatus.Apps
                .Where(a => a.BlockedAttempts24h > 0)
                .OrderByDescending(a => a.BlockedAttempts24h)
                .Take(6)
                .ToList();

            if (flagged.Count == 0)
            {
                AegisCoreBlockedAttemptsListPanel.Children.Add(new TextBlock
                {
                    Text = "No blocked connection attempts in the last 24 hours.",
                    Foreground = new SolidColorBrush(Color.FromRgb(155, 166, 186)),
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            foreach (AegisCoreApp app in flagged)
            {
                Grid row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                row.Children.Add(new TextBlock
                {
                    Text = app.ProcessName,
                    Foreground = Brushes.White,
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                });

                Border countBadge = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(45, 15, 24)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(122, 35, 56)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 1, 6, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = app.BlockedAttempts24h.ToString("N0"),
                        Foreground = new SolidColorBrush(Color.FromRgb(255, 93, 117)),
                        FontSize = 10,
                        FontWeight = FontWeights.Bold
                    }
                };
                Grid.SetColumn(countBadge, 1);
                row.Children.Add(countBadge);

                AegisCoreBlockedAttemptsListPanel.Children.Add(row);
            }
        }

        #endregion
    }
}
