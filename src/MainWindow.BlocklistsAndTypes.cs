/*
 * Holds the compiled-in domain blocklists for the Ads, Trackers and Telemetry categories, so
 * blocking works without a network. It also holds a shared icon cache and the plain data classes
 * that carry status readings between the window's methods: blocking, secure DNS, connections,
 * updates and drivers, Defender, network, privacy, startup, VPN, threats, events and device
 * consent. Most classes that hold lists create them in the constructor and expose them through
 * private setters. The list object is therefore fixed for the life of the instance, and callers
 * fill its contents instead of replacing it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Interop;
using Velopack;
using Velopack.Sources;

namespace AegisSecurityUI
{
    public partial class MainWindow : Window
    {
        // ---------------- Bundled blocklists (core; runs without network) ----------------
        private static readonly string[] BlockingCategoryKeys = { "Ads", "Trackers", "Telemetry" };

        /// <summary>
        /// Ad-serving hosts for the "Ads" key in BlockingCategoryKeys. Subdomains such as
        /// ad.doubleclick.net appear as their own entries next to their parent domain, so each host
        /// name is a separate string in the array.
        /// </summary>
        private static readonly string[] AdsBlockList = {
            "doubleclick.net", "ad.doubleclick.net", "static.doubleclick.net", "googleadservices.com",
            "googlesyndication.com", "pagead2.googlesyndication.com", "tpc.googlesyndication.com",
            "adservice.google.com", "ads.yahoo.com", "adnxs.com", "secure.adnxs.com", "adsrvr.org",
            "insight.adsrvr.org", "criteo.com", "criteo.net", "static.criteo.net", "taboola.com",
            "cdn.taboola.com", "trc.taboola.com", "outbrain.com", "widgets.outbrain.com", "pubmatic.com",
            "ads.pubmatic.com", "rubiconproject.com", "pixel.rubiconproject.com", "openx.net", "u.openx.net",
            "casalemedia.com", "adform.net", "track.adform.net", "smartadserver.com", "zedo.com",
            "2mdn.net", "moatads.com", "z.moatads.com", "adcolony.com", "applovin.com",
            "amazon-adsystem.com", "aax.amazon-adsystem.com"
        };

        /// <summary>
        /// Analytics and tracking hosts for the "Trackers" category. They are laid out the same
        /// way, with parent domains and their known subdomains listed one by one.
        /// </summary>
        private static readonly string[] TrackersBlockList = {
            "google-analytics.com", "www.google-analytics.com", "ssl.google-analytics.com",
            "googletagmanager.com", "www.googletagmanager.com", "scorecardresearch.com", "b.scorecardresearch.com",
            "sb.scorecardresearch.com", "quantserve.com", "pixel.quantserve.com", "secure.quantserve.com",
            "mixpanel.com", "api.mixpanel.com", "cdn.mxpnl.com", "segment.io", "api.segment.io",
            "cdn.segment.com", "amplitude.com", "api.amplitude.com", "cdn.amplitude.com", "hotjar.com",
            "static.hotjar.com", "script.hotjar.com", "mouseflow.com", "cdn.mouseflow.com", "crazyegg.com",
            "script.crazyegg.com", "clarity.ms", "www.clarity.ms", "c.clarity.ms", "chartbeat.com",
            "static.chartbeat.com", "ping.chartbeat.com", "app-measurement.com", "branch.io", "api2.branch.io",
            "adjust.com", "app.adjust.com", "appsflyer.com", "t.appsflyer.com", "kochava.com",
            "control.kochava.com", "bluekai.com", "tags.bluekai.com", "demdex.net", "dpm.demdex.net", "everesttech.net"
        };

        /// <summary>
        /// Telemetry and error-report hosts for the "Telemetry" category. Every entry is a
        /// subdomain of microsoft.com, bing.net or msn.com, and no bare parent domain is listed.
        /// </summary>
        private static readonly string[] TelemetryBlockList = {
            "vortex.data.microsoft.com", "vortex-win.data.microsoft.com", "v10.events.data.microsoft.com",
            "v10.vortex-win.data.microsoft.com", "v20.events.data.microsoft.com", "watson.telemetry.microsoft.com",
            "watson.events.data.microsoft.com", "umwatson.events.data.microsoft.com",
            "telecommand.telemetry.microsoft.com", "oca.telemetry.microsoft.com", "sqm.telemetry.microsoft.com",
            "df.telemetry.microsoft.com", "reports.wes.df.telemetry.microsoft.com",
            "services.wes.df.telemetry.microsoft.com", "sqm.df.telemetry.microsoft.com",
            "telemetry.appex.bing.net", "browser.events.data.msn.com", "self.events.data.microsoft.com"
        };

        /// <summary>
        /// Static, so cached icons are shared by every MainWindow instance for the life of the
        /// process. Keys compare without regard to case, so two keys that differ only in letter
        /// case hit the same entry.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> aegisCoreIconCache =
            new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolved once, when the class is first initialised, from the Windows special folder
        /// instead of a hard-coded drive path.
        /// </summary>
        private static readonly string WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        /// <summary>
        /// Snapshot of the blocking state. Counts is keyed by category name without regard to case,
        /// so "ads" and "Ads" read and write the same entry.
        /// </summary>
        private sealed class BlockingStatusResult
        {
            public BlockingStatusResult()
            {
                Counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// The private setter keeps the dictionary made in the constructor, so it is never null
            /// and callers can only add to it.
            /// </summary>
            public Dictionary<string, int> Counts { get; private set; }
            public bool LoggingEnabled { get; set; }
            public int BlockedLookups { get; set; }
            public int ForeignEntryCount { get; set; }
            public bool HostsReadOnly { get; set; }
        }

        /// <summary>
        /// Secure DNS readings for Windows and three browsers. WindowsServers is always created,
        /// but Chrome, Edge and Firefox stay null until something assigns them, so readers must
        /// check for null.
        /// </summary>
        private sealed class SecureDnsStatus
        {
            public SecureDnsStatus()
            {
                WindowsServers = new List<SecureDnsServer>();
            }

            public bool WindowsAvailable { get; set; }
            public List<SecureDnsServer> WindowsServers { get; private set; }
            public BrowserDohState Chrome { get; set; }
            public BrowserDohState Edge { get; set; }
            public BrowserDohState Firefox { get; set; }
        }

        private sealed class SecureDnsServer
        {
            public string Address { get; set; }
            public bool AutoUpgrade { get; set; }
            /// <summary>
            /// AutoUpgrade and KnownDohCapable are independent flags on each server entry.
            /// </summary>
            public bool KnownDohCapable { get; set; }
        }

        private sealed class BrowserDohState
        {
            public bool Installed { get; set; }
            public string Mode { get; set; }
        }

        /// <summary>
        /// Available distinguishes a failed read from a successful read that found no connections;
        /// in both cases Raw is an empty list, never null.
        /// </summary>
        private sealed class ConnectionsStatus
        {
            public ConnectionsStatus()
            {
                Raw = new List<RawConnection>();
            }

            public bool Available { get; set; }
            public List<RawConnection> Raw { get; private set; }
        }

        /// <summary>
        /// Every field is a string, ports and process ID included, so any numeric comparison or
        /// sorting on them needs parsing first.
        /// </summary>
        private sealed class RawConnection
        {
            public string State { get; set; }
            public string LocalAddress { get; set; }
            public string LocalPort { get; set; }
            public string RemoteAddress { get; set; }
            public string RemotePort { get; set; }
            public string ProcessId { get; set; }
            public string ProcessName { get; set; }
        }

        /// <summary>
        /// Success, NoUpdates and RebootRequired are separate booleans, so one result can report
        /// several of them at once. Error holds text and is null unless set.
        /// </summary>
        private sealed class DriverInstallResult
        {
            public bool Success { get; set; }
            public bool NoUpdates { get; set; }
            public bool RebootRequired { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// All three lists are created up front, so consumers can enumerate them even when
        /// Available or DriverInfoAvailable is false.
        /// </summary>
        private sealed class WindowsUpdateStatus
        {
            public WindowsUpdateStatus()
            {
                RecentUpdates = new List<InstalledUpdate>();
                ProblemDevices = new List<ProblemDevice>();
                DriverUpdateTitles = new List<string>();
            }

            public bool Available { get; set; }
            public bool RebootPending { get; set; }
            public string LastCheck { get; set; }
            public string LastInstall { get; set; }
            public int TotalUpdates { get; set; }
            public List<InstalledUpdate> RecentUpdates { get; private set; }

            // Driver scan results
            public bool DriverInfoAvailable { get; set; }
            /// <summary>
            /// Kept apart from DriverInfoAvailable, so a failed driver search can be reported
            /// separately from driver data being absent.
            /// </summary>
            public bool DriverSearchFailed { get; set; }
            public int ProblemDeviceCount { get; set; }
            public List<ProblemDevice> ProblemDevices { get; private set; }
            /// <summary>
            /// A separate integer from DriverUpdateTitles, so nothing in this class keeps it equal
            /// to the list's Count.
            /// </summary>
            public int DriverUpdateCount { get; set; }
            public List<string> DriverUpdateTitles { get; private set; }
        }

        private sealed class InstalledUpdate
        {
            public string Id { get; set; }
            public string Description { get; set; }
            public string InstalledOn { get; set; }
        }

        private sealed class ProblemDevice
        {
            public string Name { get; set; }
            public string Status { get; set; }
            public string Class { get; set; }
        }

        /// <summary>
        /// Notes starts as an empty list, and Version and Date are plain text with no parsing
        /// applied.
        /// </summary>
        private sealed class ReleaseEntry
        {
            public ReleaseEntry()
            {
                Notes = new List<string>();
            }

            public string Version { get; set; }
            public string Date { get; set; }
            public List<string> Notes { get; private set; }
        }

        /// <summary>
        /// Port and Protocol are stored as text, not as numbers or enums.
        /// </summary>
        private sealed class OpenPortRule
        {
            public string RuleName { get; set; }
            public string Protocol { get; set; }
            public string Port { get; set; }
        }

        /// <summary>
        /// Apps is created empty, so an unavailable status still has an enumerable list.
        /// </summary>
        private sealed class AegisCoreStatus
        {
            public AegisCoreStatus()
            {
                Apps = new List<AegisCoreApp>();
            }

            public bool Available { get; set; }
            public List<AegisCoreApp> Apps { get; private set; }
        }

        /// <summary>
        /// IsBlocked, IsEstablished and IsListening are independent booleans, so one app can be
        /// listening and established at the same time. Both endpoint lists start empty.
        /// </summary>
        private sealed class AegisCoreApp
        {
            public AegisCoreApp()
            {
                RecentEndpoints = new List<string>();
                RecentBlockedAttempts = new List<string>();
            }

            public string ProcessName { get; set; }
            public string ExecutablePath { get; set; }
            public bool IsBlocked { get; set; }
            public bool IsEstablished { get; set; }
            public bool IsListening { get; set; }
            public string SignatureStatus { get; set; }
            public string Publisher { get; set; }
            public string WatchTier { get; set; }
            public List<string> RecentEndpoints { get; private set; }

            // Blocked-attempt log.
            public int BlockedAttempts24h { get; set; }
            /// <summary>
            /// Holds text entries, unlike the typed BlockedAttempt records. BlockedAttempts24h is a
            /// separate count, so nothing here ties it to this list's length.
            /// </summary>
            public List<string> RecentBlockedAttempts { get; private set; }
        }

        // One blocked outbound connection attempt of an application.
        private sealed class BlockedAttempt
        {
            /// <summary>
            /// Timestamp is a real DateTime, so it can be compared and sorted, while the
            /// destination port stays text.
            /// </summary>
            public DateTime Timestamp { get; set; }
            public string ApplicationPath { get; set; }
            public string DestAddress { get; set; }
            public string DestPort { get; set; }
        }

        // A group of recurring Windows housekeeping alerts rolled down to one
        // representative event plus a count and time span.
        private sealed class RoutineEventGroup
        {
            /// <summary>
            /// Public fields rather than properties, so a group is changed in place; Count, Newest
            /// and Oldest are updated directly as further events join.
            /// </summary>
            public SecurityEvent Representative;
            public int Count;
            public DateTime Newest;
            public DateTime Oldest;
        }

        private sealed class ThreatSeverity
        {
            /// <summary>
            /// Colors use the WPF System.Windows.Media type, fully qualified, for the text,
            /// background and border of a severity badge.
            /// </summary>
            public string Label;
            public System.Windows.Media.Color Color;
            public System.Windows.Media.Color BackgroundColor;
            public System.Windows.Media.Color BorderColor;
        }

        private sealed class OperationResult
        {
            /// <summary>
            /// Pairs a process-style exit code with a message. ExitCode defaults to 0 when it is
            /// never set.
            /// </summary>
            public int ExitCode { get; set; }
            public string Message { get; set; }
        }

        // Gives each in-flight scan enumeration its own stop signal.
        private sealed class ScanEnumerationToken
        {
            /// <summary>
            /// volatile makes a write from one thread visible to a loop reading it on another
            /// thread, without a lock.
            /// </summary>
            public volatile bool Stopped;
        }

        private sealed class SecurityChangeResult
        {
            /// <summary>
            /// Error is null unless set, so Success is the field to test.
            /// </summary>
            public bool Success { get; set; }
            public string Error { get; set; }
        }

        private sealed class DefenderStatus
        {
            public bool Available { get; set; }
            public bool AntivirusEnabled { get; set; }
            public bool RealTimeProtectionEnabled { get; set; }
            public bool AntispywareEnabled { get; set; }
            public bool BehaviorMonitorEnabled { get; set; }
            public bool NetworkInspectionEnabled { get; set; }
            public bool TamperProtected { get; set; }
            /// <summary>
            /// NetworkProtection, ControlledFolderAccess and CloudProtection are integers rather
            /// than booleans, so they can hold more than on/off states.
            /// </summary>
            public int NetworkProtection { get; set; }
            public int ControlledFolderAccess { get; set; }
            public int CloudProtection { get; set; }
            public string SignatureVersion { get; set; }
            public string SignatureUpdated { get; set; }
            public string QuickScanEnd { get; set; }
            public string FullScanEnd { get; set; }
            /// <summary>
            /// Two integers rather than one flag, so partial coverage, such as some but not all
            /// profiles enabled, can be represented.
            /// </summary>
            public int FirewallEnabled { get; set; }
            public int FirewallTotal { get; set; }
            public string RunningMode { get; set; }
            /// <summary>
            /// True only when RunningMode is non-empty and not "Normal", ignoring case. For
            /// example, "Passive" gives true, while "normal", "" or null give false.
            /// </summary>
            public bool ThirdPartyAntivirusActive
            {
                get
                {
                    return !string.IsNullOrEmpty(RunningMode) &&
                        !RunningMode.Equals("Normal", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Neighbors is created empty, and every other property defaults to null, 0 or false until
        /// filled.
        /// </summary>
        private sealed class NetworkStatus
        {
            public NetworkStatus()
            {
                Neighbors = new List<NetworkNeighbor>();
            }

            public string AdapterName { get; set; }
            public string AdapterDescription { get; set; }
            public string IpAddress { get; set; }
            public string GatewayAddress { get; set; }
            public string DnsServers { get; set; }
            public string AdapterDnsServers { get; set; }
            public string NetworkProfileName { get; set; }
            public string NetworkProfileCategory { get; set; }
            public string InterfaceIndex { get; set; }
            public int ActiveAdapters { get; set; }
            public int FirewallProfiles { get; set; }
            public int FirewallEnabledProfiles { get; set; }
            public bool PublicFirewallEnabled { get; set; }
            public bool GatewayReachable { get; set; }
            /// <summary>
            /// Latencies are long millisecond values and stay 0 when unset, so a 0 alone does not
            /// show that a probe succeeded.
            /// </summary>
            public long GatewayLatencyMs { get; set; }
            public bool InternetReachable { get; set; }
            public long InternetLatencyMs { get; set; }
            public bool DnsWorks { get; set; }
            public List<NetworkNeighbor> Neighbors { get; private set; }
        }

        /// <summary>
        /// Every flag defaults to false, so any setting that is never read shows as not blocked or
        /// not disabled.
        /// </summary>
        private sealed class PrivacyStatus
        {
            public bool Available { get; set; }
            public bool NetworkProfileAvailable { get; set; }
            public bool PublicNetwork { get; set; }
            public string NetworkName { get; set; }
            public bool NetworkDiscoveryAvailable { get; set; }
            /// <summary>
            /// Paired with NetworkDiscoveryAvailable, so a reading that could not be taken is not
            /// mistaken for discovery being allowed.
            /// </summary>
            public bool NetworkDiscoveryBlocked { get; set; }
            public bool AdvertisingIdBlocked { get; set; }
            public bool TailoredExperiencesDisabled { get; set; }
            public bool ActivityHistoryDisabled { get; set; }
            public bool ClipboardHistoryDisabled { get; set; }
            public bool LocationBlocked { get; set; }
            public bool DiagnosticsLimited { get; set; }
            public bool AppLaunchTrackingDisabled { get; set; }
            public bool RecentDocumentsDisabled { get; set; }
            public bool FeedbackPromptsDisabled { get; set; }
            public bool TypingPersonalizationDisabled { get; set; }
            public bool CameraBlocked { get; set; }
            public bool MicrophoneBlocked { get; set; }
            public bool ContactsBlocked { get; set; }
            public bool CalendarBlocked { get; set; }
            public bool CallHistoryBlocked { get; set; }
            public bool MessagingBlocked { get; set; }
            public bool AccountInfoBlocked { get; set; }
            public bool BingSearchDisabled { get; set; }
            public bool StartSuggestionsDisabled { get; set; }
            public bool WindowsSpotlightDisabled { get; set; }
            public bool SettingsSuggestionsDisabled { get; set; }
        }

        private sealed class NetworkNeighbor
        {
            public string IpAddress { get; set; }
            public string MacAddress { get; set; }
            public string Kind { get; set; }
        }

        /// <summary>
        /// Kind, Key and BackupName are free text. Enabled and RequiresElevation default to false.
        /// </summary>
        private sealed class StartupItem
        {
            public string Name { get; set; }
            public string Command { get; set; }
            public string Source { get; set; }
            public string Kind { get; set; }
            public string Key { get; set; }
            public bool Enabled { get; set; }
            public bool RequiresElevation { get; set; }
            public string BackupName { get; set; }
        }

        /// <summary>
        /// AccessDenied lets an empty Items list be told apart from a read that was refused.
        /// </summary>
        private sealed class ExclusionReadResult
        {
            public ExclusionReadResult()
            {
                Items = new List<string>();
            }

            public List<string> Items { get; private set; }
            public bool AccessDenied { get; set; }
        }

        /// <summary>
        /// Unlike most result classes here, Items has a public setter and no constructor, so it is
        /// null until assigned.
        /// </summary>
        private sealed class StartupReadResult
        {
            public List<StartupItem> Items { get; set; }
            public BootPerformance Boot { get; set; }
        }

        private sealed class BootPerformance
        {
            public long DurationMilliseconds { get; set; }
            public long TotalMilliseconds { get; set; }
            /// <summary>
            /// Nullable, so a missing timestamp is null instead of DateTime.MinValue.
            /// </summary>
            public DateTime? RecordedAt { get; set; }
            /// <summary>
            /// IsWindowsBootDuration and IsFirmwareFallback are independent flags describing which
            /// measurement the durations came from.
            /// </summary>
            public bool IsWindowsBootDuration { get; set; }
            public bool IsFirmwareFallback { get; set; }
        }

        private sealed class BrowserLaunchOption
        {
            /// <summary>
            /// Values are set only here; the private setters make an option immutable after
            /// construction.
            /// </summary>
            public BrowserLaunchOption(string name, string executablePath, string downloadUrl)
            {
                Name = name;
                ExecutablePath = executablePath;
                DownloadUrl = downloadUrl;
            }

            public string Name { get; private set; }
            public string ExecutablePath { get; private set; }
            public string DownloadUrl { get; private set; }
            /// <summary>
            /// Checked against the file system on every read, so the answer follows installs or
            /// removals without rebuilding the object. A null or empty path returns false without
            /// touching the disk.
            /// </summary>
            public bool IsInstalled { get { return !string.IsNullOrEmpty(ExecutablePath) && File.Exists(ExecutablePath); } }
        }

        /// <summary>
        /// Providers starts empty. PublicIp is null until assigned.
        /// </summary>
        private sealed class VpnStatus
        {
            public VpnStatus()
            {
                Providers = new List<VpnProviderStatus>();
            }

            public List<VpnProviderStatus> Providers { get; private set; }
            public string PublicIp { get; set; }
        }

        private sealed class VpnProviderStatus
        {
            public string Key { get; set; }
            public string Name { get; set; }
            public string ExecutablePath { get; set; }
            /// <summary>
            /// Installed, Running and Connected are independent flags, so nothing here stops
            /// Connected being true while Running is false.
            /// </summary>
            public bool Installed { get; set; }
            public bool Running { get; set; }
            public bool Connected { get; set; }
            public string AdapterName { get; set; }
            public string ConnectionDetail { get; set; }
        }

        /// <summary>
        /// The application (Installed, Running) and its service (ServicePresent, ServiceRunning)
        /// are tracked separately. ServiceState and StartMode are kept as text.
        /// </summary>
        private sealed class PortmasterStatus
        {
            public bool Installed { get; set; }
            public bool Running { get; set; }
            public bool ServicePresent { get; set; }
            public bool ServiceRunning { get; set; }
            public string ServiceState { get; set; }
            public string StartMode { get; set; }
            public string ServicePath { get; set; }
            public string ExecutablePath { get; set; }
            public string Version { get; set; }
        }

        /// <summary>
        /// Both lists are created empty. Total and Active are separate counts, so neither is tied
        /// to Detections.Count.
        /// </summary>
        private sealed class ThreatStatus
        {
            public ThreatStatus()
            {
                Detections = new List<DetectionItem>();
                QuarantineFiles = new List<QuarantineFile>();
            }

            public bool Available { get; set; }
            public bool Elevated { get; set; }
            public bool QuarantineAvailable { get; set; }
            public int Total { get; set; }
            public int Active { get; set; }
            public string LastDetection { get; set; }
            public List<DetectionItem> Detections { get; private set; }
            public List<QuarantineFile> QuarantineFiles { get; private set; }
        }

        private sealed class DetectionItem
        {
            public string Time { get; set; }
            public string Name { get; set; }
            public string StatusText { get; set; }
            public string File { get; set; }
            public string Process { get; set; }
        }

        private sealed class QuarantineFile
        {
            public string ThreatName { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// EventId is numeric, while Category and Result are free text.
        /// </summary>
        private sealed class SecurityEvent
        {
            public DateTime Time { get; set; }
            public int EventId { get; set; }
            public string Title { get; set; }
            public string Message { get; set; }
            public string Category { get; set; }
            public string Result { get; set; }
        }

        /// <summary>
        /// CanToggle and Enabled are separate, so an item can show an on/off state without being
        /// switchable. ControlKey and ManageAction are null unless set.
        /// </summary>
        private sealed class AuditItem
        {
            public string Name { get; set; }
            public string State { get; set; }
            public string Detail { get; set; }
            public string ControlKey { get; set; }
            public bool CanToggle { get; set; }
            public bool Enabled { get; set; }
            public string ManageAction { get; set; }
        }

        private sealed class ConsentStoreStatus
        {
            public string Device { get; set; }
            public bool Available { get; set; }
            public bool GlobalAllowed { get; set; }
            public List<DeviceConsentApp> Apps { get; private set; }

            public ConsentStoreStatus()
            {
                Apps = new List<DeviceConsentApp>();
                // GlobalAllowed starts true, so a status whose global setting is never read
                // reports access as allowed.
                GlobalAllowed = true;
            }
        }

        private sealed class DeviceConsentApp
        {
            /// <summary>
            /// One app can carry several key paths, and the list starts empty.
            /// </summary>
            public List<string> KeyPaths { get; private set; }
            public string Name { get; set; }
            public bool Allowed { get; set; }
            public bool InUse { get; set; }
            public bool Installed { get; set; }
            /// <summary>
            /// LastUsed is a non-nullable DateTime, so it holds DateTime.MinValue when never set.
            /// </summary>
            public DateTime LastUsed { get; set; }

            public DeviceConsentApp()
            {
                KeyPaths = new List<string>();
            }
        }

        /// <summary>
        /// Matches the Win32 EnumWindows callback, which receives each top-level window handle plus
        /// the caller's lParam; returning false stops the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    }
}
