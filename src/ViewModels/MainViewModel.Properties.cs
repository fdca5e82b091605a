using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.Utilities;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace VellaVan.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// There is no backing setter here, so InitializeAsync raises the change notification itself
    /// after it sets _isDebugLoggingForced from the config.
    /// </summary>
    public bool IsDebugLoggingCheckboxEnabled => !_isDebugLoggingForced;

    public string PreferredTransportMode
    {
        get => _preferredTransportMode;
        set
        {
            // Normalizing first means the lock check and the stored value compare canonical codes,
            // not raw input from the UI.
            var normalized = NormalizeTransportPreference(value);
            var previousTransportPreference = _preferredTransportMode;

            // While a VPN session is active or busy, a real change is refused. Before
            // _initializationCompleted the lock is skipped, so InitializeAsync can apply the saved
            // value at any time.
            if (_initializationCompleted &&
                !AreConnectionPreferencesEditable &&
                !string.Equals(previousTransportPreference, normalized, StringComparison.OrdinalIgnoreCase))
            {
                ClientLogService.Debug(
                    "MainViewModel",
                    $"Transport preference change ignored while VPN is active or busy: {previousTransportPreference} -> {normalized}.");

                // Re-raising the notifications makes the bound control read the unchanged value
                // back, so the UI reverts instead of showing a choice that was not applied.
                OnPropertyChanged(nameof(PreferredTransportMode));
                OnPropertyChanged(nameof(PreferredTransportModeLabel));
                OnPropertyChanged(nameof(TransportResolvedText));
                return;
            }

            if (SetProperty(ref _preferredTransportMode, normalized))
            {
                _config.PreferredTransportMode = normalized;
                RefreshServerList();
                SelectServerFromState();
                // The warning flag is _initializationCompleted, so a downgrade during startup is
                // silent, while one caused by a user change sets the status message.
                ApplyCompatibleObfuscationForContext(SelectedServer, normalized, _initializationCompleted);
                SavePreferencesBackgroundAsync();
                OnPropertyChanged(nameof(PreferredTransportModeLabel));
                OnPropertyChanged(nameof(CurrentTransportText));
                OnPropertyChanged(nameof(TransportResolvedText));
                OnPropertyChanged(nameof(IsObfuscationAvailableForCurrentSelection));
                OnPropertyChanged(nameof(IsObfuscationEditable));
                OnPropertyChanged(nameof(ObfuscationResolvedText));

                // The handler gets both the old and the new code. It runs only after startup and
                // only when the values differ ignoring case. The returned task is discarded, so
                // any failures stay inside that handler.
                if (_initializationCompleted &&
                    !string.Equals(previousTransportPreference, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    _ = HandlePreferredTransportModeChangedAsync(previousTransportPreference, normalized);
                }
            }
        }
    }

    /// <summary>
    /// The requested mode is checked against SelectedServer and the current transport before
    /// anything is stored. A specific mode the server cannot provide is stored as "none", while
    /// "auto" and "none" pass unchanged.
    /// </summary>
    public string PreferredObfuscationMode
    {
        get => _preferredObfuscationMode;
        set
        {
            var normalized = NormalizeObfuscationPreference(value);
            // downgradedToNone is true only when a specific mode was requested and then replaced
            // by "none". It decides the warning below.
            var normalizedForCurrentServer = NormalizeCompatibleObfuscationPreference(normalized, SelectedServer, PreferredTransportMode, out var downgradedToNone);
            var previousObfuscationPreference = _preferredObfuscationMode;

            // The lock compares against the downgraded value, so a request that would end up equal
            // to the stored value does not log an ignored change.
            if (_initializationCompleted &&
                !AreConnectionPreferencesEditable &&
                !string.Equals(previousObfuscationPreference, normalizedForCurrentServer, StringComparison.OrdinalIgnoreCase))
            {
                ClientLogService.Debug(
                    "MainViewModel",
                    $"Obfuscation preference change ignored while VPN is active or busy: {previousObfuscationPreference} -> {normalizedForCurrentServer}.");

                OnPropertyChanged(nameof(PreferredObfuscationMode));
                OnPropertyChanged(nameof(PreferredObfuscationModeLabel));
                OnPropertyChanged(nameof(ObfuscationResolvedText));
                return;
            }

            if (SetProperty(ref _preferredObfuscationMode, normalizedForCurrentServer))
            {
                _config.PreferredObfuscationMode = normalizedForCurrentServer;
                RefreshServerList();
                SelectServerFromState();
                SavePreferencesBackgroundAsync();
                OnPropertyChanged(nameof(PreferredObfuscationModeLabel));
                OnPropertyChanged(nameof(TransportResolvedText));
                OnPropertyChanged(nameof(IsObfuscationAvailableForCurrentSelection));
                OnPropertyChanged(nameof(IsObfuscationEditable));
                OnPropertyChanged(nameof(ObfuscationResolvedText));

                // The status message is shown only after startup, so loading a saved mode that the
                // cached server no longer supports does not greet the user with a warning.
                if (downgradedToNone && _initializationCompleted)
                {
                    StatusMessage = Texts["obfuscation_unavailable_for_server"];
                    ClientLogService.Warn(
                        "MainViewModel",
                        $"Requested obfuscation '{normalized}' is not available for the current server/transport. Falling back to none.");
                }

                if (_initializationCompleted &&
                    !string.Equals(previousObfuscationPreference, normalizedForCurrentServer, StringComparison.OrdinalIgnoreCase))
                {
                    _ = HandlePreferredObfuscationModeChangedAsync(previousObfuscationPreference, normalizedForCurrentServer);
                }
            }
        }
    }

    public bool IsOpenLogsButtonVisible
    {
        get => _isOpenLogsButtonVisible;
        set => SetProperty(ref _isOpenLogsButtonVisible, value);
    }

    /// <summary>
    /// Builds the contact page address under SiteBaseUrl and falls back to a built-in base when
    /// SiteBaseUrl is blank. A base that is not a valid absolute URI makes the Uri constructor
    /// throw.
    /// </summary>
    public string SupportUrl
    {
        get
        {
            var baseUrl = string.IsNullOrWhiteSpace(SiteBaseUrl) ? "https://vpn-portal.example" : SiteBaseUrl.Trim();
            // Trailing slashes are trimmed and then exactly one is added. Relative resolution then
            // keeps the base path, so a base ending in a segment such as app gives
            // app/contact.html. Without the added slash, that last segment would be replaced.
            return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), "contact.html").ToString();
        }
    }

    public string DownloadUrl
    {
        get
        {
            // Uses the same base handling as SupportUrl, but points to the download page.
            var baseUrl = string.IsNullOrWhiteSpace(SiteBaseUrl) ? "https://vpn-portal.example" : SiteBaseUrl.Trim();
            return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), "download.html").ToString();
        }
    }

    public string CurrentAppVersion => _currentAppVersion;
    public string ProgramVersionText => "v." + CurrentAppVersion;

    /// <summary>
    /// This property is backed by _isUpdateAvailable. A real change re-queries
    /// OpenUpdateProgramCommand so its enabled state follows the flag.
    /// </summary>
    public bool IsUpdateButtonVisible
    {
        get => _isUpdateAvailable;
        set
        {
            if (SetProperty(ref _isUpdateAvailable, value))
                OpenUpdateProgramCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsMandatoryUpdateRequired
    {
        get => _isMandatoryUpdateRequired;
        set => SetProperty(ref _isMandatoryUpdateRequired, value);
    }

    /// <summary>
    /// Blank or whitespace tokens count as no session. Any change updates the session flag, the
    /// footer and all command states.
    /// </summary>
    public string SessionToken
    {
        get => _sessionToken;
        set
        {
            if (SetProperty(ref _sessionToken, value))
            {
                OnPropertyChanged(nameof(IsBackendSessionActive));
                OnPropertyChanged(nameof(FooterText));
                RaiseCommandStates();
            }
        }
    }

    public bool IsBackendSessionActive => !string.IsNullOrWhiteSpace(SessionToken);

    /// <summary>
    /// The setter is private, and each computed text or flag that reads the tunnel state is
    /// notified here. A new dependent property must be added to this list, or its binding will go
    /// stale.
    /// </summary>
    public bool HasActiveTunnel
    {
        get => _isTunnelActive;
        private set
        {
            if (SetProperty(ref _isTunnelActive, value))
            {
                OnPropertyChanged(nameof(HasConnectedSession));
                OnPropertyChanged(nameof(MainActionText));
                OnPropertyChanged(nameof(HeaderLocationText));
                OnPropertyChanged(nameof(HeaderIpText));
                OnPropertyChanged(nameof(ConnectionDurationText));
                OnPropertyChanged(nameof(CurrentTransportText));
                OnPropertyChanged(nameof(TransportResolvedText));
                OnPropertyChanged(nameof(AreConnectionPreferencesEditable));
                OnPropertyChanged(nameof(IsKillSwitchToggleEnabled));
                OnPropertyChanged(nameof(IsObfuscationEditable));
                OnPropertyChanged(nameof(FooterText));
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// This is an alias of HasActiveTunnel and is notified together with it.
    /// </summary>
    public bool HasConnectedSession => HasActiveTunnel;

    /// <summary>
    /// A license that is blocked rather than missing sets this flag. The footer then shows the
    /// limited-connection text ahead of every other message.
    /// </summary>
    public bool IsConnectionTemporarilyLimited
    {
        get => _isConnectionTemporarilyLimited;
        private set
        {
            if (SetProperty(ref _isConnectionTemporarilyLimited, value))
            {
                OnPropertyChanged(nameof(FooterText));
                OnPropertyChanged(nameof(MainActionText));
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// While loading, the server area, the activation panel and the license banner are all hidden,
    /// and commands are re-evaluated when loading ends.
    /// </summary>
    public bool IsInitialLoading
    {
        get => _isInitialLoading;
        private set
        {
            if (SetProperty(ref _isInitialLoading, value))
            {
                OnPropertyChanged(nameof(IsActivationVisible));
                OnPropertyChanged(nameof(IsLicenseBannerVisible));
                OnPropertyChanged(nameof(IsServerAreaVisible));
                RaiseCommandStates();
            }
        }
    }

    public bool IsServerAreaVisible => !IsInitialLoading && !IsSettingsOpen;

    /// <summary>
    /// The activation panel and the license banner are mutually exclusive once loading ends,
    /// because they test opposite values of _hasActiveLicense.
    /// </summary>
    public bool IsActivationVisible => !IsInitialLoading && !_hasActiveLicense;

    public bool IsLicenseBannerVisible => !IsInitialLoading && _hasActiveLicense;

    /// <summary>
    /// Trial plans with an active license always show the renew button. Paid and vip plans show it
    /// only when seven days or less remain. For example, 6 days left gives true and 8 days gives
    /// false. Any other plan type, or no known remaining time, gives false.
    /// </summary>
    public bool ShouldShowRenewOnSiteButton
    {
        get
        {
            if (!_hasActiveLicense)
                return false;

            if (string.Equals(_planType, "trial", StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.Equals(_planType, "paid", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_planType, "vip", StringComparison.OrdinalIgnoreCase))
                return false;

            var remainingTime = GetLicenseRemainingTime();

            if (remainingTime is null)
                return false;

            return remainingTime.Value <= TimeSpan.FromDays(7);
        }
    }

    public string MainActionText
    {
        get
        {
            // Protected recovery and waiting for an automatic reconnect also show "disconnect", so
            // the main button can stop those states even when no tunnel is up.
            if (HasActiveTunnel || _isProtectedRecoveryActive || _isUnprotectedAutoReconnectWaiting)
                return Texts["disconnect"];

            return Texts["connect"];
        }
    }

    /// <summary>
    /// When connected, the live location is preferred, then the selected server's location, then a
    /// generic connected text. When not connected, the selected server is used or a waiting text.
    /// </summary>
    public string HeaderLocationText
    {
        get
        {
            if (HasActiveTunnel)
            {
                var currentLocation = CleanHeaderValue(CurrentLocationText);
                if (!string.IsNullOrWhiteSpace(currentLocation))
                    return currentLocation;

                var selectedLocation = GetSelectedServerLocationText();
                if (!string.IsNullOrWhiteSpace(selectedLocation))
                    return selectedLocation;

                return Texts["status_connected"];
            }

            return GetSelectedServerLocationText() ?? Texts["status_waiting"];
        }
    }
    public string HeaderIpText
    {
        get
        {
            if (HasActiveTunnel)
            {
                var currentIp = CleanHeaderValue(CurrentIpText);
                if (!string.IsNullOrWhiteSpace(currentIp))
                    return currentIp;
            }

            // The ?? chain moves on only when CleanHeaderValue gives null, so an empty string from
            // one source is returned as it is. When connected without a known VPN IP, the server
            // endpoint host is shown first.
            return CleanHeaderValue(SelectedServer?.EndpointHost)
                   ?? CleanHeaderValue(_externalIpText)
                   ?? string.Empty;
        }
    }

    /// <summary>
    /// This text is shown only while a tunnel is up. Any code other than openvpn_tcp or xray_vless,
    /// including a blank after trimming, gets the WireGuard label.
    /// </summary>
    public string CurrentTransportText => HasActiveTunnel && !string.IsNullOrWhiteSpace(_activeTransportType)
        ? $"{Texts["connection_type"]}: {(_activeTransportType.Trim().ToLowerInvariant() switch
        {
            "openvpn_tcp" => Texts["transport_openvpn_tcp"],
            "xray_vless" => Texts["transport_xray_vless"],
            _ => Texts["transport_wireguard"]
        })}"
        : string.Empty;
    /// <summary>
    /// A live tunnel reports the transport actually in use. Otherwise the text predicts one from
    /// the preference, and "auto" is shown as server-chosen without resolving it.
    /// </summary>
    public string TransportResolvedText
    {
        get
        {
            if (HasActiveTunnel && !string.IsNullOrWhiteSpace(_activeTransportType))
                return $"{Texts["transport_current"]}: {GetTransportDisplayName(_activeTransportType)}";

            if (SelectedServer is null)
                return string.Empty;

            if (string.Equals(PreferredTransportMode, "auto", StringComparison.OrdinalIgnoreCase))
                return $"{Texts["transport_will_use"]}: {Texts["transport_server_auto"]}";

            var resolvedTransport = ResolveRequestedTransportType(SelectedServer);
            return $"{Texts["transport_will_use"]}: {GetTransportDisplayName(resolvedTransport)}";
        }
    }

    public bool IsObfuscationAvailableForCurrentSelection
    {
        get
        {
            if (SelectedServer is null)
                return false;

            return GetObfuscationCapableTransport(SelectedServer, PreferredTransportMode) is not null;
        }
    }

    public bool IsObfuscationEditable => AreConnectionPreferencesEditable && IsObfuscationAvailableForCurrentSelection;

    public string ObfuscationResolvedText
    {
        get
        {
            if (HasActiveTunnel && !string.IsNullOrWhiteSpace(_activeTransportType))
            {
                // Every active transport other than openvpn_tcp gets the not-applicable text, not
                // only WireGuard. A label reported for the live session is preferred over the
                // generic name of its type.
                if (!string.Equals(NormalizeTransportCode(_activeTransportType), "openvpn_tcp", StringComparison.OrdinalIgnoreCase))
                    return Texts["obfuscation_not_applicable_wireguard"];

                if (!string.IsNullOrWhiteSpace(_activeObfuscationLabel))
                    return $"{Texts["transport_current"]}: {_activeObfuscationLabel}";

                return $"{Texts["transport_current"]}: {GetObfuscationDisplayName(_activeObfuscationType)}";
            }

            if (SelectedServer is null)
                return string.Empty;

            var resolvedTransport = ResolveRequestedTransportType(SelectedServer);
            if (!string.Equals(NormalizeTransportCode(resolvedTransport), "openvpn_tcp", StringComparison.OrdinalIgnoreCase))
                return Texts["obfuscation_not_applicable_wireguard"];

            var resolvedType = ResolveObfuscationRequestForApi(SelectedServer, resolvedTransport);
            if (string.Equals(resolvedType, "none", StringComparison.OrdinalIgnoreCase))
                return $"{Texts["transport_will_use"]}: {Texts["obfuscation_none"]}";

            // A label supplied by the server is preferred, and the generic display name of the
            // type is used only when the server gives none.
            var serverLabel = ResolveServerObfuscationLabel(SelectedServer, resolvedTransport, resolvedType);
            if (string.IsNullOrWhiteSpace(serverLabel))
                serverLabel = GetObfuscationDisplayName(resolvedType);

            return $"{Texts["transport_will_use"]}: {serverLabel}";
        }
    }

    public string SelectedServerSummaryText => GetSelectedServerLocationText() ?? Texts["status_waiting"];

    /// <summary>
    /// This covers preference values, so "auto" has its own label. Unrecognized values fall to
    /// WireGuard after normalization.
    /// </summary>
    private string GetTransportPreferenceDisplayName(string transportType)
        => NormalizeTransportPreference(transportType) switch
        {
            "auto" => Texts["transport_auto"],
            "openvpn_tcp" => Texts["transport_openvpn_tcp"],
            "xray_vless" => Texts["transport_xray_vless"],
            _ => Texts["transport_wireguard"]
        };

    /// <summary>
    /// This covers concrete transport codes, with no "auto" case. A null input makes the switch
    /// value null, which also lands on the WireGuard label.
    /// </summary>
    private string GetTransportDisplayName(string transportType)
        => transportType?.Trim().ToLowerInvariant() switch
        {
            "openvpn_tcp" => Texts["transport_openvpn_tcp"],
            "xray_vless" => Texts["transport_xray_vless"],
            _ => Texts["transport_wireguard"]
        };

    private ServerTransportCatalogItem? GetObfuscationCapableTransport(ServerCatalogItem? server, string? preferredTransportModeOverride = null)
    {
        if (server is null)
            return null;

        // An explicit override lets callers test a transport that is not yet stored, such as a
        // value still being set.
        var effectivePreference = NormalizeTransportPreference(preferredTransportModeOverride ?? PreferredTransportMode);

        // Obfuscation currently belongs to OpenVPN/TCP. WireGuard ignores it.
        if (!string.Equals(NormalizeTransportCode(server.ResolvePreferredTransportType(effectivePreference, "https_ws")), "openvpn_tcp", StringComparison.OrdinalIgnoreCase))
            return null;

        var transport = server.AvailableTransports.FirstOrDefault(item =>
            item.IsEnabled &&
            string.Equals(item.EffectiveTransportCode, "openvpn_tcp", StringComparison.OrdinalIgnoreCase));

        if (transport is null || !transport.EffectiveObfuscationEnabled)
            return null;

        return transport;
    }

    private bool IsRequestedObfuscationSupported(ServerCatalogItem? server, string? requestedObfuscationMode, string? preferredTransportModeOverride = null)
    {
        var normalizedRequested = NormalizeObfuscationPreference(requestedObfuscationMode);
        if (normalizedRequested is "auto" or "none")
            return true;

        var transport = GetObfuscationCapableTransport(server, preferredTransportModeOverride);
        return transport is not null &&
               string.Equals(
                   NormalizeObfuscationPreference(transport.EffectiveObfuscationType),
                   normalizedRequested,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This returns the requested mode when it is usable and "none" otherwise, and sets downgraded
    /// only in the second case. For example, requesting a type the server's OpenVPN/TCP entry does
    /// not advertise returns "none" with downgraded true.
    /// </summary>
    private string NormalizeCompatibleObfuscationPreference(string? requestedObfuscationMode, ServerCatalogItem? server, string? preferredTransportModeOverride, out bool downgraded)
    {
        downgraded = false;
        var normalizedRequested = NormalizeObfuscationPreference(requestedObfuscationMode);

        if (normalizedRequested is "auto" or "none")
            return normalizedRequested;

        if (IsRequestedObfuscationSupported(server, normalizedRequested, preferredTransportModeOverride))
            return normalizedRequested;

        downgraded = true;
        return "none";
    }

    private bool ApplyCompatibleObfuscationForContext(ServerCatalogItem? server, string? preferredTransportModeOverride, bool showWarning)
    {
        var normalized = NormalizeCompatibleObfuscationPreference(
            _preferredObfuscationMode,
            server,
            preferredTransportModeOverride,
            out var downgradedToNone);

        // Nothing changes when the stored preference is still compatible, so the common case does
        // no notification or save.
        if (string.Equals(normalized, _preferredObfuscationMode, StringComparison.OrdinalIgnoreCase))
            return false;

        // This writes the backing field directly and skips the public setter. That avoids its lock
        // check, the list refresh and the change handler, and it also lets the downgrade apply
        // while connected.
        _preferredObfuscationMode = normalized;
        _config.PreferredObfuscationMode = normalized;
        OnPropertyChanged(nameof(PreferredObfuscationMode));
        OnPropertyChanged(nameof(PreferredObfuscationModeLabel));
        OnPropertyChanged(nameof(TransportResolvedText));
        OnPropertyChanged(nameof(IsObfuscationAvailableForCurrentSelection));
        OnPropertyChanged(nameof(IsObfuscationEditable));
        OnPropertyChanged(nameof(ObfuscationResolvedText));
        SavePreferencesAsync();

        // The status message and the log warning appear only for a real downgrade to "none" and
        // only when the caller asks for them. Other normalizations change the value silently.
        if (downgradedToNone && showWarning)
        {
            StatusMessage = Texts["obfuscation_unavailable_for_server"];
            ClientLogService.Warn("MainViewModel", "Requested obfuscation is not available for the current server/transport. Falling back to none.");
        }

        return true;
    }

    private string ResolveObfuscationRequestForApi(ServerCatalogItem? server, string? resolvedTransportType = null)
    {
        // The transport argument is passed as the preference override, so compatibility is judged
        // for that transport rather than the stored preference.
        var normalizedRequested = NormalizeCompatibleObfuscationPreference(PreferredObfuscationMode, server, resolvedTransportType, out _);

        if (normalizedRequested == "none")
            return "none";

        var normalizedTransport = NormalizeTransportCode(resolvedTransportType);
        if (string.Equals(normalizedTransport, "auto", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(normalizedTransport))
            normalizedTransport = NormalizeTransportCode(ResolveRequestedTransportType(server));

        if (!string.Equals(normalizedTransport, "openvpn_tcp", StringComparison.OrdinalIgnoreCase))
            return "none";

        // An explicit mode that has passed the compatibility check is sent as it is, and only
        // "auto" consults the server defaults below.
        if (!string.Equals(normalizedRequested, "auto", StringComparison.OrdinalIgnoreCase))
            return normalizedRequested;

        var transport = server?.AvailableTransports.FirstOrDefault(item =>
            item.IsEnabled &&
            string.Equals(item.EffectiveTransportCode, "openvpn_tcp", StringComparison.OrdinalIgnoreCase));

        if (transport is not null && transport.Obfuscation?.IsDefaultEnabled == true)
        {
            var serverObfuscationType = NormalizeObfuscationPreference(transport.Obfuscation.Type);
            if (!string.Equals(serverObfuscationType, "none", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(serverObfuscationType, "auto", StringComparison.OrdinalIgnoreCase))
                return serverObfuscationType;
        }

        return "none";
    }

    private string ResolveProfileObfuscationType(VpnProfileData profileData, string? resolvedTransportType, string? requestedObfuscationMode)
    {
        if (!string.Equals(NormalizeTransportCode(resolvedTransportType), "openvpn_tcp", StringComparison.OrdinalIgnoreCase))
            return "none";

        var normalizedRequested = NormalizeObfuscationPreference(requestedObfuscationMode);
        if (normalizedRequested == "none")
            return "none";

        // "auto" from the profile is not an answer, so the search continues to the next source.
        var fromProfile = NormalizeObfuscationPreference(profileData.OpenVpnProfile.ResolvedObfuscationMode);
        if (fromProfile == "none")
            return "none";
        if (fromProfile != "auto" && fromProfile != "none")
            return fromProfile;

        var explicitType = NormalizeObfuscationPreference(profileData.OpenVpnProfile.ObfuscationType);
        if (explicitType == "none")
            return "none";
        if (explicitType != "auto" && explicitType != "none")
            return explicitType;

        // A block that is disabled, or whose mode is "off", forces "none" even when the user asked
        // for a specific type.
        var obfuscation = profileData.OpenVpnProfile.Obfuscation;
        if (obfuscation is not null)
        {
            if (!obfuscation.Enabled || string.Equals(obfuscation.Mode, "off", StringComparison.OrdinalIgnoreCase))
                return "none";

            if (!string.IsNullOrWhiteSpace(obfuscation.Type))
            {
                var obfuscationType = NormalizeObfuscationPreference(obfuscation.Type);
                if (obfuscationType == "none")
                    return "none";
                if (obfuscationType != "auto" && obfuscationType != "none")
                    return obfuscationType;
            }
        }

        // When the profile gives no concrete type, a specific requested mode is used, and "auto"
        // ends as "none".
        if (normalizedRequested != "auto")
            return normalizedRequested;

        return "none";
    }

    /// <summary>
    /// Labels follow the same order as the type lookup: resolved label, then profile label, then
    /// block label, then the generic display name of the resolved type.
    /// </summary>
    private string ResolveProfileObfuscationLabel(VpnProfileData profileData, string resolvedObfuscationType)
    {
        if (resolvedObfuscationType == "none")
            return Texts["obfuscation_none"];

        if (!string.IsNullOrWhiteSpace(profileData.OpenVpnProfile.ResolvedObfuscationLabel))
            return profileData.OpenVpnProfile.ResolvedObfuscationLabel!;

        if (!string.IsNullOrWhiteSpace(profileData.OpenVpnProfile.ObfuscationLabel))
            return profileData.OpenVpnProfile.ObfuscationLabel!;

        var obfuscation = profileData.OpenVpnProfile.Obfuscation;
        if (!string.IsNullOrWhiteSpace(obfuscation?.Label))
            return obfuscation!.Label!;

        return GetObfuscationDisplayName(resolvedObfuscationType);
    }

    public ServerCatalogItem? SelectedServer
    {
        get => _selectedServer;
        set
        {
            if (SetProperty(ref _selectedServer, value))
            {
                SyncGroupSelection(value);
                // The warning is raised only after startup, so restoring the saved server during
                // InitializeAsync never sets a status message.
                ApplyCompatibleObfuscationForContext(value, PreferredTransportMode, _initializationCompleted);
                OnPropertyChanged(nameof(HeaderLocationText));
                OnPropertyChanged(nameof(HeaderIpText));
                OnPropertyChanged(nameof(SelectedServerSummaryText));
                OnPropertyChanged(nameof(TransportResolvedText));
                OnPropertyChanged(nameof(IsObfuscationAvailableForCurrentSelection));
                OnPropertyChanged(nameof(IsObfuscationEditable));
                OnPropertyChanged(nameof(ObfuscationResolvedText));
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// This is empty unless a tunnel is up and a connect time is known.
    /// </summary>
    public string ConnectionDurationText
    {
        get
        {
            if (_connectedAtUtc is null || !HasActiveTunnel)
                return string.Empty;

            // The elapsed time is clamped at zero against clock changes. Hours are counted in
            // full, so 25 hours shows as 25:00:00.
            var elapsed = DateTimeOffset.UtcNow - _connectedAtUtc.Value;

            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;

            // Hours use at least two digits, and minutes and seconds come from the TimeSpan
            // itself. For example, 3 minutes 7 seconds becomes 00:03:07, which is passed into the
            // localized connected_for format.
            return string.Format(Texts["connected_for"], ((int)elapsed.TotalHours).ToString("00", CultureInfo.InvariantCulture) + elapsed.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Messages are checked in priority order: a blocked connection, then recovery (showing its
    /// status or a default), then any status message, then the connected text, then the stopped
    /// text with the external IP, and finally an unknown stopped state.
    /// </summary>
    public string FooterText
    {
        get
        {
            if (IsConnectionTemporarilyLimited)
                return Texts["connection_temporarily_limited"];

            if (_isProtectedRecoveryActive)
                return !string.IsNullOrWhiteSpace(StatusMessage)
                    ? StatusMessage
                    : Texts["protected_recovery_footer"];

            if (!string.IsNullOrWhiteSpace(StatusMessage))
                return StatusMessage;

            if (HasActiveTunnel)
                return _tunnelOnlyMode ? Texts["tunnel_started_without_session"] : Texts["session_started"];

            if (!string.IsNullOrWhiteSpace(_externalIpText))
                return string.Format(CultureInfo.InvariantCulture, Texts["session_stopped_ip"], _externalIpText);

            return Texts["session_stopped_unknown"];
        }
    }

    /// <summary>
    /// Loads config and runtime state, applies preferences, assumes no tunnel survived the last run
    /// and cleans up for that, restores cached servers, then contacts the backend.
    /// _initializationCompleted is set last, so the setters above skip their lock and change
    /// handlers throughout.
    /// </summary>
    private async Task InitializeAsync()
    {
        _config = await _configService.LoadAsync();
        _runtimeState = await _runtimeStateService.LoadAsync();
        Language = _config.Language;
        Theme = string.IsNullOrWhiteSpace(_config.Theme) ? "light" : _config.Theme;
        AllowUnsafeTls = _config.AllowUnsafeTls;

        // The actual autostart state is read only for the log line below, and a failure to read it
        // counts as disabled.
        var actualAutoStartEnabledBefore = false;
        try
        {
            actualAutoStartEnabledBefore = _autoStartService.IsEnabled();
        }
        catch
        {
        }

        // The saved setting is authoritative, and the system autostart state is forced to match
        // it. A failure is logged and startup continues.
        _isAutoStartEnabled = _config.AutoStartEnabled;
        OnPropertyChanged(nameof(IsAutoStartEnabled));

        try
        {
            _autoStartService.SetEnabled(_config.AutoStartEnabled);
            if (actualAutoStartEnabledBefore != _config.AutoStartEnabled)
                ClientLogService.Info("AutoStart", $"Autostart reconciled with saved setting; saved={_config.AutoStartEnabled}; actual_before={actualAutoStartEnabledBefore}");
        }
        catch (Exception ex)
        {
            ClientLogService.Warn("AutoStart", $"Autostart reconcile failed: {ex.Message}");
        }

        IsMinimizeToTrayEnabled = _config.MinimizeToTrayEnabled;
        IsAutoReconnectEnabled = _config.AutoReconnectEnabled;
        _isKillSwitchEnabled = _config.KillSwitchEnabled;
        OnPropertyChanged(nameof(IsKillSwitchEnabled));
        OnPropertyChanged(nameof(IsKillSwitchToggleEnabled));
        _isDebugLoggingForced = _config.DebugLoggingForced;
        OnPropertyChanged(nameof(IsDebugLoggingCheckboxEnabled));
        ClientLogService.Info("MainViewModel", $"preferences loaded; autostart={IsAutoStartEnabled}; minimize_to_tray={IsMinimizeToTrayEnabled}; auto_reconnect={IsAutoReconnectEnabled}; kill_switch={IsKillSwitchEnabled}; debug_force_cached={_isDebugLoggingForced};");
        // A forced debug flag keeps logging on even when the saved preference is off. The log
        // service is updated only after both values are known.
        IsDebugLoggingEnabled = _config.DebugLoggingEnabled || _isDebugLoggingForced;
        PreferredTransportMode = _config.PreferredTransportMode;
        PreferredObfuscationMode = NormalizeObfuscationPreference(_config.PreferredObfuscationMode);
        ClientLogService.UpdateSettings(IsDebugLoggingEnabled, _isDebugLoggingForced, _debugLogRetentionMb, _debugLogMaxArchives);
        SiteBaseUrl = _config.SiteBaseUrl;

        LicenseKey = _runtimeState.LicenseKey;

        // A saved session token is never reused. It is cleared locally and queued for stopping on
        // the backend, so the server side can be closed as well.
        var staleSessionToken = _runtimeState.SessionToken ?? string.Empty;
        SessionToken = string.Empty;
        HasActiveTunnel = false;
        _tunnelOnlyMode = false;
        _expectedExitIp = string.Empty;
        _planType = _runtimeState.PlanType;
        _expiresAt = _runtimeState.ExpiresAt;
        _licenseRemainingSeconds = null;
        _licenseRemainingCapturedAtUtc = null;
        _activeServerId = _runtimeState.SelectedServerId;
        // A license counts as active when its status is present and is neither expired nor
        // revoked. Any other non-blank status counts as active.
        _hasActiveLicense = !string.IsNullOrWhiteSpace(_runtimeState.LicenseStatus)
                            && !string.Equals(_runtimeState.LicenseStatus, "expired", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(_runtimeState.LicenseStatus, "revoked", StringComparison.OrdinalIgnoreCase);
        IsConnectionTemporarilyLimited = IsLicenseBlockedStatus(_runtimeState.LicenseStatus);

        if (!string.IsNullOrWhiteSpace(_runtimeState.CurrentCountry))
            CurrentLocationText = JoinLocation(_runtimeState.CurrentCountry, _runtimeState.CurrentCity);

        if (!string.IsNullOrWhiteSpace(_runtimeState.CurrentVpnIp))
            CurrentIpText = _runtimeState.CurrentVpnIp;

        // The persisted connection fields are reset to match the cleared tunnel state before the
        // runtime state is saved below.
        _connectedAtUtc = null;
        _runtimeState.SessionToken = string.Empty;
        _runtimeState.ConnectedAtUtc = null;
        _runtimeState.ConnectionStatus = Texts["session_stopped"];

        // Transports are stopped and the kill switch is turned off at startup, in case either was
        // left active. Any error here is swallowed so startup still completes.
        try
        {
            await EnsureAllTransportsStoppedAsync("startup cleanup");
            await _killSwitchService.DeactivateAsync("startup cleanup");
            _killSwitchActiveForSession = false;
        }
        catch
        {
        }

        // With an active license, cached licensed servers are used and all unlocked. Otherwise
        // cached trial servers are used, locked unless the license is active. With neither cache,
        // _allServers keeps its current value.
        if (_hasActiveLicense && _runtimeState.CachedLicensedServers.Count > 0)
        {
            _allServers = _runtimeState.CachedLicensedServers.Select(CloneServer).ToList();
            foreach (var cached in _allServers)
                cached.IsLocked = false;
        }
        else if (_runtimeState.CachedPublicTrialServers.Count > 0)
        {
            _allServers = _runtimeState.CachedPublicTrialServers.Select(CloneServer).ToList();
            foreach (var cached in _allServers)
                cached.IsLocked = !_hasActiveLicense;
        }

        UpdateServerStates();
        RefreshServerList();
        SelectServerFromState();

        ThemeChanged?.Invoke(Theme);

        // The stale token is queued first, and the pending stops are then processed in one pass
        // that also covers stops left from earlier runs.
        if (!string.IsNullOrWhiteSpace(staleSessionToken))
        {
            AddPendingSessionStop(staleSessionToken, "startup stale session token");
        }

        await ProcessPendingSessionStopsAsync("startup");

        await RefreshExternalIpAsync();
        await LoadBootstrapAsync();
        await _runtimeStateService.SaveAsync(_runtimeState);

        // An active license with a key is re-checked on the backend, which is expected to refresh
        // the presentation. Otherwise the presentation is recomputed from the cached state.
        if (_hasActiveLicense && !string.IsNullOrWhiteSpace(LicenseKey))
            await RefreshLicenseStatusAsync(true);
        else
            RecomputePresentation();

        // These are set only after every await, so the lock and change handlers turn on only once
        // the state is consistent. Preferences are then written once synchronously.
        _initializationCompleted = true;
        IsInitialLoading = false;
        SavePreferencesFileOnlySync();
    }

}
