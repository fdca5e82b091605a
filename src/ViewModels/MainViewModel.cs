/*
 * Main-window view model for a VPN client. It holds the connection, license, preference and
 * display-text state that the view binds to, and it exposes relay commands whose can-execute
 * checks mostly depend on IsBusy and IsInitialLoading. The constructor wires the commands and the
 * Tick handlers of five dispatcher timers. It also subscribes to power, network and OpenVPN
 * runtime-line events, then starts initialization without awaiting it. Property setters raise
 * change notifications for the properties derived from them, and some setters also re-evaluate
 * commands, save preferences or schedule auto-start. Kill-switch changes are refused after
 * initialization unless the VPN is fully idle.
 */
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.Utilities;
using Microsoft.Win32;

namespace VellaVan.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private const int ActiveHeartbeatIntervalSeconds = 60;
    private const int MinTrafficReportIntervalSeconds = 60;
    private const int TunnelVerifyIntervalSeconds = 60;
    /// <summary>
    /// Sets the transport watchdog timer's tick interval in the constructor, so the watchdog runs
    /// about every 10 seconds.
    /// </summary>
    private const int TransportWatchdogIntervalSeconds = 10;
    /// <summary>
    /// Compared against a counter of unhealthy watchdog results. At the 10-second watchdog
    /// interval, a threshold of 2 spans roughly 20 seconds of consecutive unhealthy ticks.
    /// </summary>
    private const int OpenVpnUnhealthyWatchdogThreshold = 2;
    private const int OpenVpnPassiveRecoveryStaleSeconds = 60;
    private const int OpenVpnPassiveRecoveryMaxTotalSeconds = 120;
    private const int OpenVpnPassiveRecoveryNetworkChangeSeconds = 30;
    private const int OpenVpnPassiveHoldReleaseIntervalSeconds = 5;
    /// <summary>
    /// These two delays are in milliseconds, unlike the neighbouring constants, which are in
    /// seconds: 1800 ms is 1.8 s and 2500 ms is 2.5 s.
    /// </summary>
    private const int OpenVpnFastNetworkReconnectDelayMilliseconds = 1800;
    private const int OpenVpnFastResumeReconnectDelayMilliseconds = 2500;
    private const int OpenVpnFastNetworkReconnectThrottleSeconds = 8;
    private const int ProtectedRecoveryBackgroundRetryMaxDelaySeconds = 10;
    private const int ProtectedReconnectNetworkReadyMaxWaitSeconds = 8;
    private const int ProtectedReconnectNetworkReadyProbeTimeoutMilliseconds = 1200;
    /// <summary>
    /// Each service is created with new() per view model instance, so this instance owns its own
    /// client, config, tunnel and kill-switch service objects.
    /// </summary>
    private readonly ApiClient _apiClient = new();
    private readonly ConfigService _configService = new();
    private readonly RuntimeStateService _runtimeStateService = new();
    private readonly LocalizationService _localizationService = new();
    private readonly AutoStartService _autoStartService = new();
    private readonly WireGuardService _wireGuardService = new();
    private readonly OpenVpnService _openVpnService = new();
    private readonly KillSwitchService _killSwitchService = new();
    /// <summary>
    /// DispatcherTimer ticks run on the UI dispatcher, so handlers can set bound properties
    /// directly. An async handler yields at its first await, and a later tick can fire before the
    /// earlier one has finished.
    /// </summary>
    private readonly DispatcherTimer _heartbeatTimer = new();
    private readonly DispatcherTimer _durationTimer = new();
    private readonly DispatcherTimer _transportWatchdogTimer = new();
    private readonly DispatcherTimer _protectedRecoveryRetryTimer = new();
    private readonly DispatcherTimer _networkRecoveryPollTimer = new();
    private readonly object _preferencesSaveLock = new();
    private readonly object _autoStartApplyCtsLock = new();
    /// <summary>
    /// SemaphoreSlim(1, 1) admits one holder at a time and can be awaited, which makes it an async
    /// mutual-exclusion lock.
    /// </summary>
    private readonly SemaphoreSlim _autoStartApplySemaphore = new(1, 1);
    private readonly SemaphoreSlim _killSwitchAllowlistRefreshSemaphore = new(1, 1);
    private CancellationTokenSource? _autoStartApplyDebounceCts;
    private long _preferencesSaveVersion;
    private long _autoStartApplyVersion;
    private long _killSwitchAllowlistRefreshVersion;
    private ClientConfig _config = new();
    private LocalRuntimeState _runtimeState = new();
    private BootstrapData? _bootstrapData;
    private List<ServerCatalogItem> _allServers = new();
    /// <summary>
    /// With the default "ru", SidebarLanguageButtonLabel shows "EN" and SettingsLanguageButtonLabel
    /// shows the English name.
    /// </summary>
    private string _language = "ru";
    private string _theme = "light";
    /// <summary>
    /// Starts true, so every command whose can-execute checks IsInitialLoading stays disabled until
    /// loading ends. Refresh, language, theme and settings commands check only IsBusy and are not
    /// held back.
    /// </summary>
    private bool _isInitialLoading = true;
    private bool _handlingTunnelLoss;
    private bool _unprotectedNetworkDisconnectInProgress;
    /// <summary>
    /// Kept as an int rather than a bool so it can be read atomically with
    /// Interlocked.CompareExchange(ref, 0, 0). Any nonzero value blocks connection-preference
    /// editing.
    /// </summary>
    private int _transportReconnectInProgress;
    private bool _isBusy;
    private bool _isSettingsOpen;
    private bool _allowUnsafeTls;
    private bool _isAutoStartEnabled;
    private bool _isAutoReconnectEnabled;
    private bool _isKillSwitchEnabled;
    private bool _killSwitchActiveForSession;
    private bool _isDebugLoggingEnabled;
    private bool _isDebugLoggingForced;
    private string _licenseKey = string.Empty;
    private string _trialEmail = string.Empty;
    private string _searchText = string.Empty;
    private string _statusPillText = "VPN отключен";
    private string _statusHintText = "Выберите сервер";
    private string _currentLocationText = string.Empty;
    private string _currentIpText = string.Empty;
    private string _licenseSummaryText = "—";
    private string _statusMessage = string.Empty;
    private string _domainMessage = string.Empty;
    private string _domainMessagePrefix = string.Empty;
    private string _domainMessageLinkText = string.Empty;
    private string _domainMessageLinkUrl = string.Empty;
    private string _domainMessageSuffix = string.Empty;
    private string _usedApiBaseUrl = string.Empty;
    private string _siteBaseUrl = "https://vpn-service.example";
    private bool _isMinimizeToTrayEnabled = true;
    private bool _isUpdateAvailable;
    private bool _isMandatoryUpdateRequired;
    private bool _updatePromptShownThisSession;
    private bool _isTunnelActive;
    private bool _tunnelOnlyMode;
    private DateTimeOffset? _connectedAtUtc;
    private bool _hasActiveLicense;
    private bool _isConnectionTemporarilyLimited;
    private DateTimeOffset? _expiresAt;
    private long? _licenseRemainingSeconds;
    private DateTimeOffset? _licenseRemainingCapturedAtUtc;
    private List<string> _killSwitchEndpointCandidates = new();
    private bool _isOpenLogsButtonVisible = true;
    private int _activeServerId;
    private ServerCatalogItem? _selectedServer;
    private bool _manualDisconnectRequested;
    private bool _autoReconnectInProgress;
    private bool _isProtectedRecoveryActive;
    private bool _isProtectedRecoveryBlocked;
    private bool _isUnprotectedAutoReconnectWaiting;
    private int _unprotectedAutoReconnectServerId;
    private bool _unprotectedAutoReconnectConnectQueued;
    private int _protectedRecoveryServerId;
    private int _protectedRecoveryBackgroundAttempt;
    private bool _protectedRecoveryBackgroundRetryInProgress;
    private DateTimeOffset? _protectedRecoveryNextRetryAtUtc;
    private bool _isConnectAttemptInProgress;
    private bool _heartbeatTickInProgress;
    private bool _transportWatchdogTickInProgress;
    private int _heartbeatTransportFailureCount;
    private int _openVpnUnhealthyWatchdogCount;
    private bool _openVpnPassiveRecoveryActive;
    private bool _isSystemSuspending;
    private DateTimeOffset? _lastHeartbeatTickAtUtc;
    private DateTimeOffset? _lastTrafficReportAtUtc;
    private long _lastReportedRxBytes;
    private long _lastReportedTxBytes;
    private int _tunnelVerifyFailureCount;
    /// <summary>
    /// Passed with the retention size to ClientLogService.UpdateSettings whenever the debug-logging
    /// flag changes.
    /// </summary>
    private int _debugLogRetentionMb = 10;
    private int _debugLogMaxArchives = 5;
    private string _currentAppVersion = AppMetadataService.CurrentVersion;
    private string _clientMinVersion = string.Empty;
    private string _clientRecommendedVersion = string.Empty;
    private string _sessionToken = string.Empty;
    private string _expectedExitIp = string.Empty;
    private string _externalIpText = "неизвестен";
    /// <summary>
    /// Default heartbeat period in seconds before any server-supplied value replaces it.
    /// </summary>
    private int _heartbeatSeconds = 180;
    private string _planType = string.Empty;
    private string _unprotectedAutoReconnectTransportType = string.Empty;
    private string _protectedRecoveryTransportType = string.Empty;
    /// <summary>
    /// DateTimeOffset.MinValue marks "not yet happened". Now minus MinValue yields a span far
    /// larger than any throttle window above, so the first check always passes.
    /// </summary>
    private DateTimeOffset _lastOpenVpnFastWatchdogQueuedAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNetworkWatchdogQueuedAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastOpenVpnFastNetworkRestartQueuedAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNetworkUnavailableAtUtc = DateTimeOffset.MinValue;
    private bool _isNetworkCurrentlyAvailable = true;
    private DateTimeOffset _lastKillSwitchAllowlistRefreshQueuedAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastHeartbeatGapResumeQueuedAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _suppressBackendUiErrorsUntilUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _transportResumeRecoveryGraceUntilUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _openVpnPassiveRecoveryStartedAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _openVpnPassiveRecoveryLastStatusChangeAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _openVpnPassiveRecoveryLastHoldReleaseAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _openVpnPassiveRecoveryLastNetworkChangeAtUtc = DateTimeOffset.MinValue;
    private string _openVpnPassiveRecoveryLastSignature = string.Empty;
    private DateTimeOffset _lastTunnelVerifyAt = DateTimeOffset.MinValue;
    private string _activeTransportType = string.Empty;
    private string _activeObfuscationType = "none";
    private string _activeObfuscationLabel = string.Empty;
    private string _preferredTransportMode = "auto";
    private string _preferredObfuscationMode = "auto";
    /// <summary>
    /// Stays false until initialization finishes. Until then, the IsKillSwitchEnabled setter skips
    /// its disconnected-state gate, so loaded settings can be applied.
    /// </summary>
    private bool _initializationCompleted;

    /// <summary>
    /// Wires the commands and timers and registers the event watchers. It then starts
    /// initialization, which runs on after the constructor returns.
    /// </summary>
    public MainViewModel()
    {
        // Activation needs a non-blank key and an idle, fully loaded view model. A whitespace-only
        // key keeps the command disabled.
        ActivateCommand = new RelayCommand(
            () => ActivateAsync(),
            () => !IsBusy && !IsInitialLoading && !string.IsNullOrWhiteSpace(LicenseKey));
        RequestTrialCommand = new RelayCommand(
            () => RequestTrialAsync(),
            () => !IsBusy && !IsInitialLoading && !string.IsNullOrWhiteSpace(TrialEmail));
        // A temporarily limited connection blocks the main action unless a tunnel is active or
        // protected recovery is running. In either of those states the action stays available.
        MainActionCommand = new RelayCommand(
            () => ToggleMainActionAsync(),
            () => !IsBusy && !IsInitialLoading && SelectedServer != null &&
                  (!IsConnectionTemporarilyLimited || HasActiveTunnel || _isProtectedRecoveryActive));
        ToggleCountryCommand = new RelayCommand<CountryServerGroup>(
            group => ToggleCountryAsync(group),
            group => !IsBusy && !IsInitialLoading && group != null && group.SelectedServer != null);
        // Expanding a group only makes sense when it has more than one server, so single-server
        // groups never enable this command.
        ToggleGroupExpandCommand = new RelayCommand<CountryServerGroup>(
            ToggleGroupExpand,
            group => !IsBusy && !IsInitialLoading && group != null && group.HasMultipleServers);
        SelectCityCommand = new RelayCommand<ServerCatalogItem>(
            server => SelectCityAsync(server),
            server => !IsBusy && !IsInitialLoading && server != null);
        RefreshCommand = new RelayCommand(() => RefreshAsync(), () => !IsBusy);
        ToggleLanguageCommand = new RelayCommand(ToggleLanguage, () => !IsBusy);
        ToggleThemeCommand = new RelayCommand(ToggleTheme, () => !IsBusy);
        ToggleSettingsCommand = new RelayCommand(() => IsSettingsOpen = !IsSettingsOpen, () => !IsBusy);
        OpenSiteCommand = new RelayCommand(OpenSite, () => !string.IsNullOrWhiteSpace(SiteBaseUrl));
        OpenSupportCommand = new RelayCommand(OpenSupport, () => !string.IsNullOrWhiteSpace(SupportUrl));
        OpenLogsFolderCommand = new RelayCommand(OpenLogsFolder, null);
        ExitProgramCommand = new RelayCommand(() => ExitProgramAsync(), () => !IsBusy);
        OpenUpdateProgramCommand = new RelayCommand(OpenUpdateProgram, () => IsUpdateButtonVisible);
        OpenDomainLinkCommand = new RelayCommand<string?>(OpenExternalLink, url => !string.IsNullOrWhiteSpace(url));
        // Unlinking is allowed when either a key is typed or a license is active. A cleared key
        // field with an active license still enables it.
        UnlinkKeyCommand = new RelayCommand(
            () => UnlinkKeyAsync(),
            () => !IsBusy && (!string.IsNullOrWhiteSpace(LicenseKey) || _hasActiveLicense));

        // The initial interval comes from GetActiveHeartbeatInterval rather than _heartbeatSeconds
        // directly.
        _heartbeatTimer.Interval = GetActiveHeartbeatInterval();
        // The timer does not wait for TickHeartbeatAsync to complete before counting down its next
        // interval.
        _heartbeatTimer.Tick += async (_, _) => await TickHeartbeatAsync();

        _durationTimer.Interval = TimeSpan.FromSeconds(1);
        // Re-raises ConnectionDurationText every second so the elapsed time updates. The license
        // summary is rebuilt only while a license is active, because it counts down.
        _durationTimer.Tick += (_, _) =>
        {
            OnPropertyChanged(nameof(ConnectionDurationText));
            if (_hasActiveLicense)
            {
                LicenseSummaryText = BuildLicenseSummary();
                OnPropertyChanged(nameof(ShouldShowRenewOnSiteButton));
            }
        };

        _transportWatchdogTimer.Interval = TimeSpan.FromSeconds(TransportWatchdogIntervalSeconds);
        _transportWatchdogTimer.Tick += async (_, _) => await TransportWatchdogTickAsync("timer");

        // One-second tick lets the retry timer compare against a scheduled next-retry time with at
        // most about a second of lag.
        _protectedRecoveryRetryTimer.Interval = TimeSpan.FromSeconds(1);
        _protectedRecoveryRetryTimer.Tick += async (_, _) => await ProtectedRecoveryRetryTimerTickAsync();

        // A 500 ms poll is the fastest timer here, used to notice network recovery quickly.
        _networkRecoveryPollTimer.Interval = TimeSpan.FromMilliseconds(500);
        _networkRecoveryPollTimer.Tick += (_, _) => NetworkRecoveryPollTimerTick();

        // If registration throws, only a warning is logged and construction continues without
        // power-resume notifications.
        try
        {
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }
        catch (Exception ex)
        {
            ClientLogService.Warn("MainViewModel", "Power resume watcher registration failed: " + ex.Message);
        }

        // The two network events are registered together. If the first subscription throws, the
        // second is skipped and the failure is logged.
        try
        {
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }
        catch (Exception ex)
        {
            ClientLogService.Warn("MainViewModel", "Network watcher registration failed: " + ex.Message);
        }

        // Subscribed outside any try block, so a failure here propagates out of the constructor.
        _openVpnService.RuntimeLineReceived += OnOpenVpnRuntimeLineReceived;
        // Not awaited: the constructor returns while initialization continues on the dispatcher,
        // and IsInitialLoading keeps most commands disabled meanwhile.
        InitializeAsync();
    }

    /// <summary>
    /// Looked up on every read for the current Language, and the Language setter raises Texts so
    /// bindings refresh.
    /// </summary>
    public IReadOnlyDictionary<string, string> Texts => _localizationService.GetTexts(Language);

    /// <summary>
    /// Builds a new list on each read, with labels taken from the current Texts. The Language
    /// setter raises this property so the view picks up translated labels.
    /// </summary>
    public IReadOnlyList<SettingOption> TransportPreferenceOptions =>
    [
        new() { Key = "auto", Label = Texts["transport_auto"] },
        new() { Key = "wireguard", Label = Texts["transport_wireguard"] },
        new() { Key = "openvpn_tcp", Label = Texts["transport_openvpn_tcp"] },
        new() { Key = "xray_vless", Label = Texts["transport_xray_vless"] }
    ];

    public IReadOnlyList<SettingOption> ObfuscationPreferenceOptions =>
    [
        new() { Key = "auto", Label = Texts["obfuscation_auto"] },
        new() { Key = "none", Label = Texts["obfuscation_none"] },
        new() { Key = "https_ws", Label = Texts["obfuscation_https_ws"] }
    ];

    public string PreferredTransportModeLabel => GetTransportPreferenceDisplayName(PreferredTransportMode);

    public string PreferredObfuscationModeLabel => GetObfuscationDisplayName(PreferredObfuscationMode);

    /// <summary>
    /// Get-only and mutated in place, so bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<CountryServerGroup> CountryGroups { get; } = new();

    public RelayCommand ActivateCommand { get; }

    public RelayCommand RequestTrialCommand { get; }

    public RelayCommand MainActionCommand { get; }

    public RelayCommand<CountryServerGroup> ToggleCountryCommand { get; }

    public RelayCommand<CountryServerGroup> ToggleGroupExpandCommand { get; }

    public RelayCommand<ServerCatalogItem> SelectCityCommand { get; }

    public RelayCommand RefreshCommand { get; }

    public RelayCommand ToggleLanguageCommand { get; }

    public RelayCommand ToggleThemeCommand { get; }

    public RelayCommand ToggleSettingsCommand { get; }

    public RelayCommand OpenSiteCommand { get; }

    public RelayCommand OpenSupportCommand { get; }

    public RelayCommand OpenLogsFolderCommand { get; }

    public RelayCommand ExitProgramCommand { get; }

    public RelayCommand OpenUpdateProgramCommand { get; }

    public RelayCommand<string?> OpenDomainLinkCommand { get; }

    public RelayCommand UnlinkKeyCommand { get; }

    public event Action<string>? ThemeChanged;

    public event Action? ExitRequested;

    /// <summary>
    /// Only an actual change fans out: every text-bearing derived property is raised, followed by
    /// RecomputePresentation.
    /// </summary>
    public string Language
    {
        get => _language;
        set
        {
            if (SetProperty(ref _language, value))
            {
                OnPropertyChanged(nameof(Texts));
                OnPropertyChanged(nameof(SidebarLanguageButtonLabel));
                OnPropertyChanged(nameof(SettingsLanguageButtonLabel));
                OnPropertyChanged(nameof(ThemeLabel));
                OnPropertyChanged(nameof(ProgramVersionText));
                OnPropertyChanged(nameof(TransportPreferenceOptions));
                OnPropertyChanged(nameof(ObfuscationPreferenceOptions));
                // Re-raised even though the stored values did not change, because the option lists
                // they are matched against are rebuilt on each read.
                OnPropertyChanged(nameof(PreferredTransportMode));
                OnPropertyChanged(nameof(PreferredObfuscationMode));
                OnPropertyChanged(nameof(PreferredTransportModeLabel));
                OnPropertyChanged(nameof(PreferredObfuscationModeLabel));
                OnPropertyChanged(nameof(CurrentTransportText));
                OnPropertyChanged(nameof(TransportResolvedText));
                OnPropertyChanged(nameof(IsObfuscationAvailableForCurrentSelection));
                OnPropertyChanged(nameof(IsObfuscationEditable));
                OnPropertyChanged(nameof(ObfuscationResolvedText));
                OnPropertyChanged(nameof(KillSwitchTooltipText));
                RecomputePresentation();
            }
        }
    }

    public string Theme
    {
        get => _theme;
        set
        {
            if (SetProperty(ref _theme, value))
            {
                OnPropertyChanged(nameof(IsDarkTheme));
                OnPropertyChanged(nameof(ThemeLabel));
            }
        }
    }

    /// <summary>
    /// Case-insensitive match on "dark". Any other theme value, including an empty one, counts as
    /// light.
    /// </summary>
    public bool IsDarkTheme => string.Equals(Theme, "dark", StringComparison.OrdinalIgnoreCase);

    public string ThemeLabel => IsDarkTheme ? Texts["dark"] : Texts["light"];

    /// <summary>
    /// Activate and Unlink both depend on the key, so command states are re-evaluated on each
    /// change.
    /// </summary>
    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            if (SetProperty(ref _licenseKey, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public string TrialEmail
    {
        get => _trialEmail;
        set
        {
            if (SetProperty(ref _trialEmail, value))
            {
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// Every change rebuilds the server list, so typing one character triggers one full refresh.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                RefreshServerList();
            }
        }
    }

    /// <summary>
    /// Editability and command states depend on IsBusy, so each transition re-raises them.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(AreConnectionPreferencesEditable));
                OnPropertyChanged(nameof(IsKillSwitchToggleEnabled));
                OnPropertyChanged(nameof(IsObfuscationEditable));
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// True only when nothing is busy or connected and no reconnect, recovery or reconnect-wait is
    /// pending. The transport counter is read atomically because it is an int flag.
    /// </summary>
    public bool AreConnectionPreferencesEditable =>
        !IsBusy &&
        !HasActiveTunnel &&
        !_autoReconnectInProgress &&
        !_isProtectedRecoveryActive &&
        !_isUnprotectedAutoReconnectWaiting &&
        Interlocked.CompareExchange(ref _transportReconnectInProgress, 0, 0) == 0;

    public bool IsKillSwitchToggleEnabled => AreConnectionPreferencesEditable;

    /// <summary>
    /// Opening or closing settings changes IsServerAreaVisible, which is derived from this flag.
    /// </summary>
    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        set
        {
            if (SetProperty(ref _isSettingsOpen, value))
            {
                OnPropertyChanged(nameof(IsServerAreaVisible));
            }
        }
    }

    public string StatusPillText
    {
        get => _statusPillText;
        set => SetProperty(ref _statusPillText, value);
    }

    public string StatusHintText
    {
        get => _statusHintText;
        set => SetProperty(ref _statusHintText, value);
    }

    public string CurrentLocationText
    {
        get => _currentLocationText;
        set => SetProperty(ref _currentLocationText, value);
    }

    public string CurrentIpText
    {
        get => _currentIpText;
        set => SetProperty(ref _currentIpText, value);
    }

    public string LicenseSummaryText
    {
        get => _licenseSummaryText;
        set => SetProperty(ref _licenseSummaryText, value);
    }

    /// <summary>
    /// FooterText depends on the status message, so it is re-raised on change.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(FooterText));
            }
        }
    }

    /// <summary>
    /// On change, the raw message is split by ParseDomainMessage into prefix, link text, link URL
    /// and suffix.
    /// </summary>
    public string DomainMessage
    {
        get => _domainMessage;
        set
        {
            if (SetProperty(ref _domainMessage, value))
            {
                ParseDomainMessage(value);
            }
        }
    }

    public string DomainMessagePrefix
    {
        get => _domainMessagePrefix;
        set => SetProperty(ref _domainMessagePrefix, value);
    }

    public string DomainMessageLinkText
    {
        get => _domainMessageLinkText;
        set => SetProperty(ref _domainMessageLinkText, value);
    }

    /// <summary>
    /// Re-evaluates OpenDomainLinkCommand, whose can-execute checks that the URL argument is not
    /// blank.
    /// </summary>
    public string DomainMessageLinkUrl
    {
        get => _domainMessageLinkUrl;
        set
        {
            if (SetProperty(ref _domainMessageLinkUrl, value))
            {
                OpenDomainLinkCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string DomainMessageSuffix
    {
        get => _domainMessageSuffix;
        set => SetProperty(ref _domainMessageSuffix, value);
    }

    /// <summary>
    /// A link is shown only when both URL and text are non-blank. Otherwise a non-blank
    /// DomainMessage falls back to plain display.
    /// </summary>
    public bool HasDomainMessageLink =>
        !string.IsNullOrWhiteSpace(DomainMessageLinkUrl) &&
        !string.IsNullOrWhiteSpace(DomainMessageLinkText);

    public bool HasPlainDomainMessage =>
        !string.IsNullOrWhiteSpace(DomainMessage) &&
        !HasDomainMessageLink;

    /// <summary>
    /// Shows the other language. "ru" in any casing gives "EN", and any other value gives "RU".
    /// </summary>
    public string SidebarLanguageButtonLabel =>
        string.Equals(Language, "ru", StringComparison.OrdinalIgnoreCase) ? "EN" : "RU";

    public string SettingsLanguageButtonLabel =>
        string.Equals(Language, "ru", StringComparison.OrdinalIgnoreCase) ? "English" : "Русский";

    public string UsedApiBaseUrl
    {
        get => _usedApiBaseUrl;
        set => SetProperty(ref _usedApiBaseUrl, value);
    }

    /// <summary>
    /// Support, download, update and exit availability all derive from the site URL, so each is
    /// re-raised or re-evaluated together.
    /// </summary>
    public string SiteBaseUrl
    {
        get => _siteBaseUrl;
        set
        {
            if (SetProperty(ref _siteBaseUrl, value))
            {
                OnPropertyChanged(nameof(SupportUrl));
                OnPropertyChanged(nameof(DownloadUrl));
                OpenSiteCommand.RaiseCanExecuteChanged();
                OpenSupportCommand.RaiseCanExecuteChanged();
                OpenUpdateProgramCommand.RaiseCanExecuteChanged();
                ExitProgramCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool AllowUnsafeTls
    {
        get => _allowUnsafeTls;
        set => SetProperty(ref _allowUnsafeTls, value);
    }

    /// <summary>
    /// The preference is saved first, then applying it to the system is scheduled with the reason
    /// "user toggle".
    /// </summary>
    public bool IsAutoStartEnabled
    {
        get => _isAutoStartEnabled;
        set
        {
            if (SetProperty(ref _isAutoStartEnabled, value))
            {
                SavePreferencesBackgroundAsync();
                ScheduleAutoStartApply(value, "user toggle");
            }
        }
    }

    public bool IsMinimizeToTrayEnabled
    {
        get => _isMinimizeToTrayEnabled;
        set
        {
            if (SetProperty(ref _isMinimizeToTrayEnabled, value))
            {
                SavePreferencesBackgroundAsync();
            }
        }
    }

    public bool IsAutoReconnectEnabled
    {
        get => _isAutoReconnectEnabled;
        set
        {
            if (SetProperty(ref _isAutoReconnectEnabled, value))
            {
                SavePreferencesBackgroundAsync();
            }
        }
    }

    /// <summary>
    /// Setting the current value returns at once, without saving or notifying.
    /// </summary>
    public bool IsKillSwitchEnabled
    {
        get => _isKillSwitchEnabled;
        set
        {
            if (_isKillSwitchEnabled == value)
            {
                return;
            }

            // After initialization, a change is refused unless preferences are editable. The
            // refusal is logged, a message is shown, and the unchanged value is re-raised so a
            // bound toggle snaps back.
            if (_initializationCompleted && !IsKillSwitchToggleEnabled)
            {
                ClientLogService.Warn(
                    "KillSwitch",
                    $"Kill switch setting change blocked because VPN is not fully disconnected. Requested={value}; HasActiveTunnel={HasActiveTunnel}; IsBusy={IsBusy}; ReconnectInProgress={Interlocked.CompareExchange(ref _transportReconnectInProgress, 0, 0)};");
                StatusMessage = Texts["kill_switch_change_requires_disconnected"];
                OnPropertyChanged(nameof(IsKillSwitchEnabled));
                return;
            }

            if (SetProperty(ref _isKillSwitchEnabled, value))
            {
                // The setting is written to file synchronously before the async kill-switch work
                // starts, so it is persisted even if that work fails. The task is discarded and
                // not awaited.
                SavePreferencesFileOnlySync();
                _ = OnKillSwitchSettingChangedAsync(value);
            }
        }
    }

    public string KillSwitchTooltipText => Texts["kill_switch_tooltip"];

    /// <summary>
    /// Forced logging overrides the request. With forced true and value false, normalized is true,
    /// so an already-true flag stays unchanged and nothing is saved.
    /// </summary>
    public bool IsDebugLoggingEnabled
    {
        get => _isDebugLoggingEnabled;
        set
        {
            var normalized = _isDebugLoggingForced || value;
            if (SetProperty(ref _isDebugLoggingEnabled, normalized))
            {
                ClientLogService.UpdateSettings(_isDebugLoggingEnabled, _isDebugLoggingForced, _debugLogRetentionMb, _debugLogMaxArchives);
                SavePreferencesBackgroundAsync();
            }
        }
    }
}
