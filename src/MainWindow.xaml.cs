/*
 * Runs the main window: it gates startup on licence acceptance, keeps the app alive in the
 * notification area, switches between pages and keeps user preferences in a small key-value text
 * file. The constructor loads preferences before the markup is built. Window_Loaded then shows the
 * licence dialog when the accepted version is missing or different, creates the tray icon, starts
 * the clipboard and connection helpers, and refreshes the dashboard at once and every minute after
 * that. Closing the window only hides it unless an exit was requested; in that case Window_Closed
 * stops the timers and disposes the tray icon. Preferences sit in one case-insensitive dictionary
 * that the load, save and typed getter helpers all share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;

namespace AegisSecurityUI
{
    public partial class MainWindow : Window
    {
        private const string DefaultTheme = "Blackout";
        private const string DefaultAccent = "#F43F5E";
        /// <summary>
        /// Win32 ShowWindow command values: 5 shows the window in its current size and position,
        /// and 9 also restores it from minimized or maximized, which is why RestoreFromTray picks
        /// between them.
        /// </summary>
        private const int SW_SHOW = 5;
        private const int SW_RESTORE = 9;
        /// <summary>
        /// Win32 message that the system posts to a window registered with
        /// AddClipboardFormatListener whenever the clipboard contents change.
        /// </summary>
        private const int WM_CLIPBOARDUPDATE = 0x031D;
        private const string ChangelogUrl = "https://releases.example/changelog.json";
        /// <summary>
        /// Fixed text prefixes. The trailing space is part of each value, so any text compared
        /// against them must keep it.
        /// </summary>
        private const string AegisCoreRulePrefix = "AEGIS Block: ";
        private const string AegisCorePortRulePrefix = "AEGIS Port: ";
        /// <summary>
        /// Relative registry subkey path. The trailing backslash lets a capability name be appended
        /// directly to form a full subkey.
        /// </summary>
        private const string ConsentStoreRoot = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
        /// <summary>
        /// Scan state shared across the scan members: a flag, a running file count, the start time
        /// used for elapsed-time display, a timer, a worker thread, a token and an external process
        /// handle.
        /// </summary>
        private bool scanRunning;
        private bool scanWasCancelled;
        private long scanFilesScanned;
        private DateTime scanStartTime;
        private DispatcherTimer scanTimer;
        private Thread scanEnumerationThread;
        private ScanEnumerationToken currentScanEnumerationToken;
        private Process activeScanProcess;
        private bool scanHistoryUpdatedThisSession;
        /// <summary>
        /// These paired Running flags are plain bools, not volatile or interlocked, so they only
        /// act as reliable guards when every read and write happens on the UI thread.
        /// </summary>
        private bool scanScheduleRefreshRunning;
        private bool scanScheduleActionRunning;
        private bool definitionUpdateRunning;
        private bool networkRefreshRunning;
        private bool quarantineRefreshRunning;
        private bool activityRefreshRunning;
        private bool exclusionsRefreshRunning;
        private bool privacyRefreshRunning;
        private bool privacyChangeRunning;
        /// <summary>
        /// Flags named updating...Ui follow the usual pattern of being set while code changes
        /// controls, so handlers on those controls can tell a programmatic change from a user
        /// click.
        /// </summary>
        private bool updatingPrivacyUi;
        private bool startupRefreshRunning;
        private bool startupActionRunning;
        private bool vpnRefreshRunning;
        private bool portmasterRefreshRunning;
        private bool portmasterPresetRunning;
        /// <summary>
        /// Null until assigned. Holding one container lets cookies from one request travel with
        /// later requests made through it.
        /// </summary>
        private CookieContainer portmasterApiCookies;
        private string portmasterApiKey;
        private VpnStatus currentVpnStatus;
        private bool auditRunning;
        private bool securityChangeRunning;
        private DefenderStatus currentDefenderStatus;
        private NetworkStatus currentNetworkStatus;
        private PrivacyStatus currentPrivacyStatus;
        private bool updatingProtectionUi;
        private bool allowApplicationExit;
        private System.Windows.Forms.NotifyIcon trayIcon;
        private bool blockingRefreshRunning;
        private bool updatingBlockingUi;
        private bool blockingChangeRunning;
        private bool secureDnsRefreshRunning;
        private bool connectionsRefreshRunning;
        private DispatcherTimer connectionSamplingTimer;
        /// <summary>
        /// Nullable so three states are possible: null until first assigned, then true or false. A
        /// null value never compares equal to either bool.
        /// </summary>
        private bool? lastRealtimeProtectionOk;
        private bool? lastTamperProtectionOk;
        private bool? lastFirewallOk;
        /// <summary>
        /// Two alert keys kept side by side, so an alert the user has dismissed can be told apart
        /// from the one currently raised.
        /// </summary>
        private string currentProtectionAlertKey;
        private string dismissedProtectionAlertKey;
        private HwndSource clipboardHwndSource;
        private DispatcherTimer clipboardAutoClearTimer;
        private int clipboardClearedCount;
        private bool updatingClipboardUi;
        private bool windowsUpdateRefreshRunning;
        private bool windowsUpdateDriverRefreshRunning;
        private bool releaseNotesRefreshRunning;
        private bool releaseNotesLoadedOnce;
        private bool dnsProviderActionRunning;
        private bool aegisCoreRefreshRunning;
        private bool aegisCoreActionRunning;
        private bool aegisCoreLoggingActionRunning;
        /// <summary>
        /// Nullable so that an unknown state stays distinct from a known off state.
        /// </summary>
        private bool? aegisCoreLoggingEnabled;
        private AegisCoreStatus currentAegisCoreStatus;
        private DispatcherTimer aegisCoreAutoRefreshTimer;
        private bool aegisCorePortActionRunning;
        private bool openPortsRefreshRunning;
        private DispatcherTimer dashboardLiveRefreshTimer;
        private bool devicePrivacyRefreshRunning;
        private ConsentStoreStatus currentCameraConsent;
        private ConsentStoreStatus currentMicConsent;
        private bool shredRunning;
        /// <summary>
        /// Readonly only fixes the list reference; its contents can still be added to and cleared.
        /// </summary>
        private readonly List<string> shredderSelection = new List<string>();
        /// <summary>
        /// DateTime.MinValue until first assigned, so any comparison against it treats the first
        /// sample as long overdue.
        /// </summary>
        private DateTime lastConnectionSampleRecordedAt;
        /// <summary>
        /// settings.ini sits beside crash-logs in the per-user folder; AutoUpdateService reads its
        /// ReleaseChannel line.
        /// </summary>
        private static readonly string PreferencesPath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(CrashLogService.LogDirectory),
            "settings.ini");
        /// <summary>
        /// OrdinalIgnoreCase keys make "Theme" and "theme" the same entry. When the file holds
        /// both, the later line overwrites the earlier one on load.
        /// </summary>
        private readonly Dictionary<string, string> preferences = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plain flag with no guard of its own; it only has meaning through the code that sets and
        /// checks it.
        /// </summary>
        private bool settingsLoading;
        /// <summary>
        /// References to named elements from the window markup. WPF assigns them while
        /// InitializeComponent runs, so each is null before that call and must not be touched in
        /// the constructor earlier.
        /// </summary>
        internal System.Windows.Controls.Border ShellBorder;
        internal System.Windows.Controls.Grid TitleBar;
        internal System.Windows.Controls.TextBlock SystemStatusText;
        internal System.Windows.Controls.Border SidebarBorder;
        internal System.Windows.Controls.Expander ProtectionSidebarGroup;
        internal System.Windows.Controls.Button ScansNavButton;
        internal System.Windows.Controls.Button QuarantineNavButton;
        internal System.Windows.Controls.Button ActivityNavButton;
        internal System.Windows.Controls.Expander PrivacyNetworkSidebarGroup;
        internal System.Windows.Controls.Button BlockingNavButton;
        internal System.Windows.Controls.Expander SystemSidebarGroup;
        internal System.Windows.Controls.Expander ToolsSidebarGroup;
        internal System.Windows.Controls.Button SidebarProfileButton;
        internal System.Windows.Shapes.Ellipse SidebarProfileAvatar;
        internal System.Windows.Controls.TextBlock SidebarProfileInitial;
        internal System.Windows.Controls.TextBlock SidebarProfileName;
        internal System.Windows.Controls.TextBlock PageTitle;
        internal System.Windows.Controls.TextBlock PageSubtitle;
        internal System.Windows.Controls.Button QuickScanButton;
        internal System.Windows.Shapes.Path ScoreArcPath;
        internal System.Windows.Controls.TextBlock SecurityScoreText;
        internal System.Windows.Controls.TextBlock StatusHeadlineText;
        internal System.Windows.Controls.TextBlock StatusDetailText;
        internal System.Windows.Controls.TextBlock DashLastScanText;
        internal System.Windows.Controls.TextBlock DashDefinitionsText;
        internal System.Windows.Shapes.Ellipse RealtimeDot;
        internal System.Windows.Controls.TextBlock RealtimeStatusText;
        internal System.Windows.Shapes.Ellipse FirewallDot;
        internal System.Windows.Controls.TextBlock FirewallStatusText;
        internal System.Windows.Shapes.Ellipse TamperDot;
        internal System.Windows.Controls.TextBlock DashTamperText;
        internal System.Windows.Controls.TextBlock DashThreatCountText;
        internal System.Windows.Controls.TextBlock DashThreatDetailText;
        internal System.Windows.Controls.TextBlock DashEventCountText;
        internal System.Windows.Controls.CheckBox DashboardMalwareToggle;
        internal System.Windows.Controls.CheckBox DashboardNetworkToggle;
        internal System.Windows.Controls.CheckBox DashboardRansomwareToggle;
        internal System.Windows.Controls.CheckBox DashboardCloudToggle;
        internal System.Windows.Controls.StackPanel DashboardActivityPanel;
        internal System.Windows.Controls.Border ScanPanel;
        internal System.Windows.Controls.TextBlock ScanStatus;
        internal System.Windows.Controls.ProgressBar ScanProgress;
        internal System.Windows.Controls.TextBlock ScanPercent;
        internal System.Windows.Controls.TextBlock ScanElapsedText;
        internal System.Windows.Controls.TextBlock ScanFilesText;
        internal System.Windows.Controls.Button ScanCancelButton;
        internal System.Windows.Controls.Button ScanCloseButton;
        internal System.Windows.Controls.ScrollViewer ProtectionView;
        internal System.Windows.Shapes.Ellipse ProtectionStatusDot;
        internal System.Windows.Controls.TextBlock ProtectionBadgeText;
        internal System.Windows.Controls.Button RunAuditButton;
        internal System.Windows.Controls.TextBlock ProtectionStrengthText;
        internal System.Windows.Controls.TextBlock ProtectionStrengthDetailText;
        internal System.Windows.Shapes.Path ProtectionScoreArc;
        internal System.Windows.Controls.TextBlock ProtectionScoreText;
        internal System.Windows.Controls.TextBlock SecurityHistoryLastText;
        internal System.Windows.Controls.TextBlock SecurityHistoryThreatsText;
        internal System.Windows.Controls.TextBlock SecurityHistoryDefsText;
        internal System.Windows.Controls.CheckBox MalwareShieldToggle;
        internal System.Windows.Controls.TextBlock MalwareShieldStatusText;
        internal System.Windows.Controls.CheckBox NetworkShieldToggle;
        internal System.Windows.Controls.TextBlock NetworkShieldStatusText;
        internal System.Windows.Controls.CheckBox RansomwareShieldToggle;
        internal System.Windows.Controls.TextBlock RansomwareShieldStatusText;
        internal System.Windows.Controls.CheckBox BehaviorStatusToggle;
        internal System.Windows.Controls.TextBlock BehaviorStatusText;
        internal System.Windows.Controls.Border SecurityAuditPanel;
        internal System.Windows.Controls.TextBlock AuditScoreText;
        internal System.Windows.Controls.Button ExportAuditButton;
        internal System.Windows.Controls.StackPanel AuditResultsPanel;
        internal System.Windows.Controls.ScrollViewer ScansView;
        internal System.Windows.Controls.Button ScanQuickButton;
        internal System.Windows.Controls.Button ScanFullButton;
        internal System.Windows.Controls.Button ScanCustomButton;
        internal System.Windows.Controls.Border ScanPageStatusPanel;
        internal System.Windows.Controls.TextBlock ScanPageStatusText;
        internal System.Windows.Controls.ProgressBar ScanPageProgress;
        internal System.Windows.Controls.TextBlock ScanPageProgressText;
        internal System.Windows.Controls.TextBlock ScanPageElapsedText;
        internal System.Windows.Controls.TextBlock ScanPageFilesText;
        internal System.Windows.Controls.Button ScanPageCancelButton;
        internal System.Windows.Controls.Button ScanPageCloseButton;
        internal System.Windows.Controls.TextBlock ScanHistoryTypeText;
        internal System.Windows.Controls.TextBlock ScanHistoryItemsText;
        internal System.Windows.Controls.TextBlock ScanHistoryResultText;
        internal System.Windows.Controls.TextBlock ScanHistoryTimeText;
        internal System.Windows.Controls.TextBlock ScanScheduleCurrentText;
        internal System.Windows.Controls.Button DailyQuickScheduleButton;
        internal System.Windows.Controls.Button MidweekQuickScheduleButton;
        internal System.Windows.Controls.Button WeekendFullScheduleButton;
        internal System.Windows.Controls.StackPanel ExclusionsListPanel;
        internal System.Windows.Controls.TextBlock NetworkSecurityText;
        internal System.Windows.Controls.TextBlock NetworkNameText;
        internal System.Windows.Controls.TextBlock NetworkAddressText;
        internal System.Windows.Controls.TextBlock FirewallSummaryText;
        internal System.Windows.Controls.TextBlock FirewallProfileText;
        internal System.Windows.Controls.TextBlock InternetStatusText;
        internal System.Windows.Controls.TextBlock InternetDetailText;
        internal System.Windows.Controls.TextBlock GatewayLatencyText;
        internal System.Windows.Controls.TextBlock GatewayText;
        internal System.Windows.Controls.TextBlock NetworkProfileText;
        internal System.Windows.Controls.TextBlock DnsServerText;
        internal System.Windows.Controls.TextBlock DnsStatusText;
        internal System.Windows.Controls.TextBlock ActiveAdapterCountText;
        internal System.Windows.Controls.TextBlock ActiveAdapterSummaryText;
        internal System.Windows.Controls.TextBlock NetworkQuickResultText;
        internal System.Windows.Controls.StackPanel NetworkNeighborList;
        internal System.Windows.Controls.CheckBox FirewallStatusToggle;
        internal System.Windows.Controls.CheckBox PublicFirewallStatusToggle;
        internal System.Windows.Controls.TextBlock NetworkProtectionProfileText;
        internal System.Windows.Controls.TextBox AegisCorePortNumberBox;
        internal System.Windows.Controls.ComboBox AegisCorePortProtocolCombo;
        internal System.Windows.Controls.Button AegisCoreOpenPortButton;
        internal System.Windows.Controls.TextBlock AegisCorePortStatusText;
        internal System.Windows.Controls.TextBlock QuarantineCountText;
        internal System.Windows.Controls.Border ActiveThreatsCard;
        internal System.Windows.Controls.TextBlock ActiveThreatsLabelText;
        internal System.Windows.Controls.Border HostsHealthCard;
        internal System.Windows.Controls.Border HostsHealthIconBorder;
        internal System.Windows.Controls.Control HostsHealthIcon;
        internal System.Windows.Controls.ScrollViewer StartupView;
        internal System.Windows.Controls.TextBlock StartupHeadlineText;
        internal System.Windows.Controls.TextBlock StartupDetailText;
        internal System.Windows.Controls.TextBlock StartupEnabledCountText;
        internal System.Windows.Controls.TextBlock StartupRegistryCountText;
        internal System.Windows.Controls.TextBlock StartupFolderCountText;
        internal System.Windows.Controls.TextBlock StartupDisabledCountText;
        internal System.Windows.Controls.TextBlock StartupBootTimeLabelText;
        internal System.Windows.Controls.TextBlock StartupBootTimeText;
        internal System.Windows.Controls.TextBlock StartupBootDetailText;
        internal System.Windows.Controls.StackPanel StartupItemsPanel;
        internal System.Windows.Controls.Border RebootPendingBanner;
        internal System.Windows.Controls.ScrollViewer BrowserView;
        internal System.Windows.Controls.ScrollViewer VPNView;
        internal System.Windows.Controls.TextBlock VpnHeadlineText;
        internal System.Windows.Controls.TextBlock VpnDetailText;
        internal System.Windows.Controls.TextBlock VpnActiveCountText;
        internal System.Windows.Controls.TextBlock VpnPublicIpText;
        internal System.Windows.Controls.Border VpnExposureBadge;
        internal System.Windows.Controls.TextBlock VpnExposureText;
        internal System.Windows.Controls.Border MullvadVpnBadge;
        internal System.Windows.Controls.TextBlock MullvadVpnStatusText;
        internal System.Windows.Controls.TextBlock MullvadVpnDetailText;
        internal System.Windows.Controls.Button MullvadVpnOpenButton;
        internal System.Windows.Controls.Border ProtonVpnBadge;
        internal System.Windows.Controls.TextBlock ProtonVpnStatusText;
        internal System.Windows.Controls.TextBlock ProtonVpnDetailText;
        internal System.Windows.Controls.Button ProtonVpnOpenButton;
        internal System.Windows.Controls.Border IvpnBadge;
        internal System.Windows.Controls.TextBlock IvpnStatusText;
        internal System.Windows.Controls.TextBlock IvpnDetailText;
        internal System.Windows.Controls.Button IvpnOpenButton;
        internal System.Windows.Controls.TextBlock VpnDetectionDetailText;
        internal System.Windows.Controls.ScrollViewer PortmasterView;
        internal System.Windows.Controls.Button PortmasterOpenButton;
        internal System.Windows.Controls.TextBlock PortmasterHeadlineText;
        internal System.Windows.Controls.TextBlock PortmasterDetailText;
        internal System.Windows.Controls.Border PortmasterStatusBadge;
        internal System.Windows.Controls.TextBlock PortmasterStatusText;
        internal System.Windows.Controls.TextBlock PortmasterServiceText;
        internal System.Windows.Controls.TextBlock PortmasterServiceDetailText;
        internal System.Windows.Controls.TextBlock PortmasterFirewallText;
        internal System.Windows.Controls.TextBlock PortmasterDnsText;
        internal System.Windows.Controls.Button PortmasterCodexApplyButton;
        internal System.Windows.Controls.Button PortmasterCodexResetButton;
        internal System.Windows.Controls.Button PortmasterGamesApplyButton;
        internal System.Windows.Controls.Button PortmasterGamesResetButton;
        internal System.Windows.Controls.TextBlock PortmasterPresetStatusText;
        internal System.Windows.Controls.ScrollViewer ActivityView;
        internal System.Windows.Controls.TextBlock ActivityVisibleCountText;
        internal System.Windows.Controls.TextBlock ActivityProtectionCountText;
        internal System.Windows.Controls.TextBlock ActivityScanCountText;
        internal System.Windows.Controls.TextBlock ActivityUpdateCountText;
        internal System.Windows.Controls.TextBox ActivitySearchBox;
        internal System.Windows.Controls.TextBlock ActivitySearchHint;
        internal System.Windows.Controls.ComboBox ActivityCategoryFilter;
        internal System.Windows.Controls.ComboBox ActivityDateFilter;
        internal System.Windows.Controls.TextBlock ActivityFilterSummaryText;
        internal System.Windows.Controls.StackPanel ActivityRowsPanel;
        internal System.Windows.Shapes.Ellipse PrivacyStatusDot;
        internal System.Windows.Controls.TextBlock PrivacyHeadlineText;
        internal System.Windows.Controls.TextBlock PrivacyDetailText;
        internal System.Windows.Controls.TextBlock PrivacyAttentionText;
        internal System.Windows.Shapes.Path PrivacyScoreArc;
        internal System.Windows.Controls.TextBlock PrivacyScoreText;
        internal System.Windows.Controls.CheckBox PrivacyPublicNetworkToggle;
        internal System.Windows.Controls.CheckBox PrivacyNetworkDiscoveryToggle;
        internal System.Windows.Controls.TextBlock PrivacyNetworkSummaryText;
        internal System.Windows.Controls.CheckBox PrivacyAdvertisingIdToggle;
        internal System.Windows.Controls.CheckBox PrivacyTailoredToggle;
        internal System.Windows.Controls.CheckBox PrivacyActivityHistoryToggle;
        internal System.Windows.Controls.CheckBox PrivacyClipboardToggle;
        internal System.Windows.Controls.CheckBox PrivacyLocationToggle;
        internal System.Windows.Controls.CheckBox PrivacyDiagnosticsToggle;
        internal System.Windows.Controls.CheckBox PrivacyAppLaunchToggle;
        internal System.Windows.Controls.CheckBox PrivacyRecentDocsToggle;
        internal System.Windows.Controls.CheckBox PrivacyFeedbackToggle;
        internal System.Windows.Controls.CheckBox PrivacyTypingToggle;
        internal System.Windows.Controls.CheckBox PrivacyCameraToggle;
        internal System.Windows.Controls.CheckBox PrivacyMicrophoneToggle;
        internal System.Windows.Controls.CheckBox PrivacyContactsToggle;
        internal System.Windows.Controls.CheckBox PrivacyCalendarToggle;
        internal System.Windows.Controls.CheckBox PrivacyCallHistoryToggle;
        internal System.Windows.Controls.CheckBox PrivacyMessagingToggle;
        internal System.Windows.Controls.CheckBox PrivacyAccountInfoToggle;
        internal System.Windows.Controls.CheckBox PrivacyBingSearchToggle;
        internal System.Windows.Controls.CheckBox PrivacyStartSuggestionsToggle;
        internal System.Windows.Controls.CheckBox PrivacyWindowsSpotlightToggle;
        internal System.Windows.Controls.CheckBox PrivacySettingsSuggestionsToggle;
        internal System.Windows.Controls.ScrollViewer ProfileView;
        internal System.Windows.Shapes.Ellipse ProfileAvatarPreview;
        internal System.Windows.Controls.TextBlock ProfileAvatarInitial;
        internal System.Windows.Controls.TextBlock ProfilePreviewName;
        internal System.Windows.Controls.TextBox ProfileNameTextBox;
        internal System.Windows.Controls.TextBlock ProfileSaveStatusText;
        internal System.Windows.Controls.Button SettingsGeneralButton;
        internal System.Windows.Controls.Button SettingsNotificationsButton;
        internal System.Windows.Controls.Button SettingsAppearanceButton;
        internal System.Windows.Controls.Button SettingsUpdatesButton;
        internal System.Windows.Controls.Button SettingsDiagnosticsButton;
        internal System.Windows.Controls.Button SettingsAboutButton;
        internal System.Windows.Controls.StackPanel SettingsGeneralPanel;
        internal System.Windows.Controls.CheckBox StartWithWindowsCheckBox;
        internal System.Windows.Controls.CheckBox MinimizeToTrayCheckBox;
        internal System.Windows.Controls.CheckBox GameModeCheckBox;
        internal System.Windows.Controls.CheckBox StoreHistoryCheckBox;
        internal System.Windows.Controls.CheckBox DiagnosticsCheckBox;
        internal System.Windows.Controls.CheckBox SampleSubmissionCheckBox;
        internal System.Windows.Controls.StackPanel SettingsNotificationsPanel;
        internal System.Windows.Controls.CheckBox CriticalAlertsCheckBox;
        internal System.Windows.Controls.CheckBox ScanSummariesCheckBox;
        internal System.Windows.Controls.CheckBox NetworkAlertsCheckBox;
        internal System.Windows.Controls.CheckBox ProductTipsCheckBox;
        internal System.Windows.Controls.ComboBox AlertStyleComboBox;
        internal System.Windows.Controls.CheckBox QuietHoursCheckBox;
        internal System.Windows.Controls.StackPanel SettingsAppearancePanel;
        internal System.Windows.Controls.Border MidnightThemeCard;
        internal System.Windows.Controls.TextBlock MidnightThemeStatus;
        internal System.Windows.Controls.Border BlackoutThemeCard;
        internal System.Windows.Controls.TextBlock BlackoutThemeStatus;
        internal System.Windows.Controls.Border GraphiteThemeCard;
        internal System.Windows.Controls.TextBlock GraphiteThemeStatus;
        internal System.Windows.Controls.StackPanel SettingsUpdatesPanel;
        internal System.Windows.Controls.TextBlock UpdateHeadlineText;
        internal System.Windows.Controls.TextBlock UpdateDetailText;
        internal System.Windows.Controls.Button SettingsUpdateButton;
        internal System.Windows.Controls.CheckBox AutomaticAppUpdatesCheckBox;
        internal System.Windows.Controls.CheckBox AutomaticDefinitionsCheckBox;
        internal System.Windows.Controls.ComboBox ReleaseChannelComboBox;
        internal System.Windows.Controls.StackPanel SettingsDiagnosticsPanel;
        internal System.Windows.Controls.StackPanel SettingsAboutPanel;
        internal System.Windows.Controls.StackPanel AboutOverviewPanel;
        internal System.Windows.Controls.TextBlock AboutVersionBadgeText;
        internal System.Windows.Controls.TextBlock AboutVersionText;
        internal System.Windows.Controls.StackPanel AboutLicensesPanel;
        internal System.Windows.Controls.StackPanel AboutEulaPanel;
        internal System.Windows.Controls.TextBlock AboutEulaVersionBadgeText;
        internal System.Windows.Controls.TextBox EulaSettingsText;
        /// <summary>
        /// Maps an MS-DOS device name such as "C:" to the device path behind it. The result fills
        /// the StringBuilder up to ucchMax characters, and a return of 0 means failure, with
        /// details available through SetLastError.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);
        /// <summary>
        /// Walks every top-level window and calls the callback for each one until the callback
        /// returns false.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        /// <summary>
        /// Returns the thread id that created the window and writes the owning process id to the
        /// out parameter, which lets a window be matched to a process.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        /// <summary>
        /// Both text readers copy at most nMaxCount characters, counting the terminating null, into
        /// the caller's StringBuilder, so the builder's capacity must be at least nMaxCount.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        /// <summary>
        /// Called with SW_SHOW or SW_RESTORE from RestoreFromTray.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Windows may refuse foreground activation, returning false, when the calling process is
        /// not allowed to take the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// Registers a window handle to receive WM_CLIPBOARDUPDATE. Each registration should be
        /// undone with RemoveClipboardFormatListener before that handle is destroyed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        public MainWindow()
        {
            // Preferences are read before InitializeComponent so any code that runs while the
            // markup is built already sees stored values. Swapping the two calls would leave the
            // dictionary empty at that point.
            LoadPreferencesFile();
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The licence agreement comes before anything else runs. Declining closes the app.
            string acceptedVersion;
            // The dialog appears when the key is absent or its value differs from the current
            // terms version by exact ordinal comparison. After a terms version change, every
            // previously accepted user is asked again.
            if (!preferences.TryGetValue("EulaAcceptedVersion", out acceptedVersion) || acceptedVersion != EulaTerms.CurrentVersion)
            {
                EulaDialog eula = new EulaDialog { Owner = this };
                // ShowDialog returns a nullable bool, so comparing with != true treats both false
                // and null as declining.
                if (eula.ShowDialog() != true)
                {
                    // The exit flag must be set before Close; otherwise Window_Closing would
                    // cancel the close and only hide the window.
                    allowApplicationExit = true;
                    Close();
                    // Returning here skips the tray icon and timer setup, so the null checks in
                    // Window_Closed are what keep shutdown working on this path.
                    return;
                }
                // Acceptance is saved immediately, so a crash later in startup does not bring the
                // dialog back on the next launch.
                preferences["EulaAcceptedVersion"] = EulaTerms.CurrentVersion;
                SavePreferencesFile();
            }

            // The icon takes the window Title as its hover text and is shown straight away, which
            // makes hiding the window on close recoverable.
            trayIcon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Shield, Text = Title, Visible = true };
            trayIcon.DoubleClick += delegate { RestoreFromTray(); };
            trayIcon.ContextMenuStrip = new Forms.ContextMenuStrip();
            trayIcon.ContextMenuStrip.Items.Add("Open", null, delegate { RestoreFromTray(); });
            // Exit is the intended way out: it sets the exit flag so Window_Closing lets the close
            // go through to Window_Closed and cleanup.
            trayIcon.ContextMenuStrip.Items.Add("Exit", null, delegate
            {
                allowApplicationExit = true;
                Close();
            });

            InitializeClipboardGuard();
            InitializeConnectionSampling();
            // One read at once and then one a minute, so the alert banner notices protection that
            // was turned off while the window is open.
            EventHandler refreshDashboard = delegate
            {
                RefreshDefenderStatus();
                RefreshNetworkStatus();
                RefreshDashboardBlockingCard();
            };
            // A DispatcherTimer ticks on the UI thread, so the refresh calls run where they can
            // touch controls. It fires only after its first interval, hence the direct call on the
            // next line.
            dashboardLiveRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            dashboardLiveRefreshTimer.Tick += refreshDashboard;
            dashboardLiveRefreshTimer.Start();
            refreshDashboard(this, EventArgs.Empty);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Without the exit flag, a close request turns into a hide. Only the core auto-refresh
            // is stopped; the dashboard and connection sampling timers keep running while the
            // window is hidden.
            if (!allowApplicationExit)
            {
                e.Cancel = true;
                Hide();
                StopAegisCoreAutoRefresh();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Final cleanup runs only on a real close. Each timer and the tray icon is
            // null-checked because Window_Loaded may have returned at the licence step before
            // creating them.
            ShutdownClipboardGuard();
            StopAegisCoreAutoRefresh();
            if (connectionSamplingTimer != null)
            {
                connectionSamplingTimer.Stop();
            }
            if (dashboardLiveRefreshTimer != null)
            {
                dashboardLiveRefreshTimer.Stop();
            }
            if (trayIcon != null)
            {
                // Disposing removes the icon from the notification area at once instead of leaving
                // it until the area is redrawn.
                trayIcon.Dispose();
            }
        }

        internal void RestoreFromTray()
        {
            // Show alone leaves a minimized window minimized, so the native ShowWindow call
            // follows to restore it. The handle exists by then because the window has already been
            // shown once.
            Show();
            IntPtr handle = new WindowInteropHelper(this).Handle;
            ShowWindow(handle, WindowState == WindowState.Minimized ? SW_RESTORE : SW_SHOW);
            // Activate works through WPF, while SetForegroundWindow asks Windows directly; both
            // are called to raise the window.
            Activate();
            SetForegroundWindow(handle);
            // Restarts the core auto-refresh that Window_Closing stopped, but only when that page
            // is the visible one, matching the rule in Nav_Click.
            if (AegisCoreView.Visibility == Visibility.Visible)
            {
                StartAegisCoreAutoRefresh();
            }
        }

        private void ShowAppNotification(string title, string message, bool warning)
        {
            // Does nothing while there is no tray icon, for instance before Window_Loaded has
            // created it. The 5000 is the balloon timeout in milliseconds.
            if (trayIcon != null)
            {
                trayIcon.ShowBalloonTip(5000, title, message, warning ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);
            }
        }

        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // The target page comes from the button's Tag. A non-Button sender or an empty Tag
            // returns without changing anything.
            string page = button == null ? null : Convert.ToString(button.Tag);
            if (string.IsNullOrEmpty(page))
            {
                return;
            }

            // A page is shown when its Name matches the Tag exactly, so the Tag must equal a
            // view's x:Name, case included. For a Tag of "NetworkView", that view becomes Visible
            // and the other nine Collapsed.
            ScrollViewer[] pages = { DashboardView, AegisCoreView, NetworkView, BlockingView, QuarantineView, DevicePrivacyView, PrivacyView, ShredderView, WindowsUpdateView, SettingsView };
            foreach (ScrollViewer view in pages)
            {
                // An unknown Tag collapses all ten views and matches no case below, which leaves a
                // blank content area.
                view.Visibility = view.Name == page ? Visibility.Visible : Visibility.Collapsed;
            }
            // Leaving the core page stops its auto-refresh timer so that it does not keep polling
            // while hidden.
            if (page != "AegisCoreView")
            {
                StopAegisCoreAutoRefresh();
            }

            switch (page)
            {
                // Each page refreshes its data only when shown. For "AegisCoreView" that means
                // three reads followed by starting the timer that keeps them current.
                case "DashboardView": RefreshDashboardBlockingCard(); break;
                case "AegisCoreView":
                    RefreshAegisCoreStatus();
                    RefreshListeningPorts();
                    RefreshOpenPorts();
                    StartAegisCoreAutoRefresh();
                    break;
                case "NetworkView": RefreshNetworkStatus(); RefreshSecureDnsStatus(); break;
                case "BlockingView": RefreshBlockingStatus(); break;
                case "QuarantineView": RefreshQuarantineStatus(); break;
                case "DevicePrivacyView": RefreshDevicePrivacyStatus(); break;
                case "PrivacyView": ApplyClipboardStatus(); break;
                case "ShredderView": RefreshShredderSelectionUi(); break;
                case "WindowsUpdateView": RefreshWindowsUpdateStatus(); break;
                case "SettingsView": RefreshCrashLogList(); RefreshReleaseNotes(); break;
            }
        }

        /// <summary>
        /// One Key=Value a line, split at the first '='; '#' lines are skipped. A missing or
        /// unreadable file leaves the preferences empty.
        /// </summary>
        private void LoadPreferencesFile()
        {
            try
            {
                // A missing file is normal on first run and simply leaves the dictionary empty.
                if (!File.Exists(PreferencesPath))
                {
                    return;
                }
                foreach (string rawLine in File.ReadAllLines(PreferencesPath))
                {
                    // Only the whole line is trimmed, not each side of the '='. "Theme = Blackout"
                    // is stored under the key "Theme " with the value " Blackout".
                    string line = rawLine.Trim();
                    int sep = line.IndexOf('=');
                    // sep > 0 drops lines without '=' and lines that begin with '='. Because the
                    // split happens at the first '=', "K=a=b" gives the key "K" with the value
                    // "a=b".
                    if (sep > 0 && !line.StartsWith("#"))
                    {
                        // Later lines overwrite earlier ones with the same key, compared ignoring
                        // case. Entries already in the dictionary stay unless the file overrides
                        // them.
                        preferences[line.Substring(0, sep)] = line.Substring(sep + 1);
                    }
                }
            }
            catch
            {
            }
        }

        private void SavePreferencesFile()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists and builds the full
                // path on first run.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PreferencesPath));
                // The whole file is rewritten from the dictionary, so '#' lines and any line Load
                // ignored are lost. CR and LF are stripped from values so each pair stays on one
                // line and reads back identically. The file is written as UTF-8 without a
                // byte-order mark.
                File.WriteAllLines(PreferencesPath, preferences.Select(pair => pair.Key + "=" + pair.Value.Replace("\r", "").Replace("\n", "")), new UTF8Encoding(false));
            }
            catch
            {
                // Like the services, a preference that can't be written never breaks the app.
            }
        }

        private bool GetPreferenceBool(string key, bool fallback)
        {
            string value;
            bool parsed;
            // Returns the fallback when the key is missing or the text isn't "true" or "false",
            // which bool.TryParse accepts in any letter case. A stored "1" falls back.
            return preferences.TryGetValue(key, out value) && bool.TryParse(value, out parsed) ? parsed : fallback;
        }

        private int GetPreferenceInt(string key, int fallback, int min, int max)
        {
            string value;
            int parsed;
            // A missing key or non-numeric text returns the fallback without clamping it, so
            // callers must pass a fallback already inside the range.
            if (!preferences.TryGetValue(key, out value) || !int.TryParse(value, out parsed))
            {
                return fallback;
            }
            // Parsed values are clamped into [min, max]. With min 0 and max 100, a stored "250"
            // gives 100 and "-5" gives 0.
            return Math.Max(min, Math.Min(max, parsed));
        }
    }
}
