/*
 * Implements the view model's command handlers: loading bootstrap data, activating or refreshing a
 * license, requesting a trial, connecting and switching servers, and choosing which transport to
 * request. Each network call runs inside RunBusyAsync with a config from BuildConfig and records
 * the API base URL that answered. A status other than "ok" or a missing payload counts as failure:
 * the server message, or a fallback text, goes to StatusMessage and the handler returns early.
 * Successful calls update shared state such as _config, _runtimeState and _allServers before
 * persisting it. Server, city and country toggles all funnel into ToggleServerAsync, which
 * disconnects an active tunnel before connecting elsewhere.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.Utilities;

namespace VellaVan.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Fetches the public bootstrap payload and applies it to heartbeat timing, logging, site and
    /// update settings, API endpoint lists and the trial server catalog, then saves the config.
    /// RefreshAsync uses it whenever there is no active license with a key.
    /// </summary>
    private async Task LoadBootstrapAsync()
    {
        await RunBusyAsync(async () =>
        {
            var response = await _apiClient.GetBootstrapAsync(BuildConfig());
            // Recorded before the status check so the used endpoint is shown even when the request
            // fails.
            UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;
            if (!string.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase) || response.Data is null)
            {
                StatusMessage = response.Message ?? "Bootstrap request failed.";
                return;
            }

            _bootstrapData = response.Data;
            // A non-positive TTL falls back to 180 seconds, so 0 gives 180 while 60 stays 60. It
            // is set before the timer interval is recomputed on the next line.
            _heartbeatSeconds = response.Data.HeartbeatTtlSeconds > 0 ? response.Data.HeartbeatTtlSeconds : 180;
            _heartbeatTimer.Interval = GetActiveHeartbeatInterval();
            ApplyRemoteLoggingSettings(response.Data);
            if (!string.IsNullOrWhiteSpace(response.Data.Links.Site))
            {
                SiteBaseUrl = response.Data.Links.Site!;
            }
            ApplyRemoteUpdateSettings(response.Data);
            if (!string.IsNullOrWhiteSpace(_apiClient.LastUsedBaseUrl))
            {
                // Only a non-blank URL is stored, so a blank value never erases the last working
                // endpoint.
                _config.LastWorkingApiBaseUrl = _apiClient.LastUsedBaseUrl;
            }
            DomainMessage = response.Data.Network.Message?.Trim() ?? string.Empty;

            var activeApiBaseUrl = response.Data.Network.ActiveApiBaseUrl?.Trim();
            if (!string.IsNullOrWhiteSpace(activeApiBaseUrl))
            {
                // A blank active URL from the server leaves the current primary URL unchanged.
                _config.PrimaryApiBaseUrl = activeApiBaseUrl;
            }

            // The fallback list is replaced rather than merged. The check below then ensures it
            // contains the fixed fallback entry.
            _config.FallbackApiBaseUrls = response.Data.Network.FallbackApiBaseUrls.ToList();

            // Entries are trimmed, stripped of a trailing slash and compared case-insensitively,
            // so a variant ending in "/" is not added twice. Null entries yield null and simply
            // don't match.
            if (!_config.FallbackApiBaseUrls.Any(x =>
                    string.Equals(
                        x?.Trim().TrimEnd('/'),
                        "https://api.vpn-service.example",
                        StringComparison.OrdinalIgnoreCase)))
            {
                _config.FallbackApiBaseUrls.Add("https://api.vpn-service.example");
            }

            // The cache is refreshed on every successful bootstrap. The displayed catalog is
            // replaced only without an active license, and then every trial server in it is marked
            // locked.
            _runtimeState.CachedPublicTrialServers = response.Data.PublicTrialServers.Select(CloneServer).ToList();
            if (!_hasActiveLicense)
            {
                _allServers = response.Data.PublicTrialServers.Select(CloneServer).ToList();
                foreach (var server in _allServers)
                {
                    server.IsLocked = true;
                }
            }
            UpdateServerStates();
            RefreshServerList();
            SelectServerFromState();
            StatusMessage = string.Empty;
            await _configService.SaveAsync(BuildConfig());
            RecomputePresentation();
        });
    }

    /// <summary>
    /// Activates the trimmed key. On success, ApplyLicenseResponse applies the data with the
    /// activation text, and the runtime state is persisted.
    /// </summary>
    private async Task ActivateAsync()
    {
        await RunBusyAsync(async () =>
        {
            var response = await _apiClient.ActivateLicenseAsync(BuildConfig(), LicenseKey.Trim());
            UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;
            if (!string.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase) || response.Data is null)
            {
                StatusMessage = response.Message ?? "Activation failed.";
                return;
            }

            ApplyLicenseResponse(response.Data, Texts["license_activated"]);
            await PersistRuntimeAsync();
        });
    }

    /// <summary>
    /// Stores the issued key and at once queries its status with showCachedOnFail false, so a
    /// failed check shows the server's message rather than the cached-offline text.
    /// </summary>
    private async Task RequestTrialAsync()
    {
        await RunBusyAsync(async () =>
        {
            var response = await _apiClient.RequestTrialAsync(BuildConfig(), TrialEmail.Trim());
            UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;
            if (!string.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase) || response.Data is null)
            {
                StatusMessage = response.Message ?? "Trial request failed.";
                return;
            }

            LicenseKey = response.Data.LicenseKey;
            StatusMessage = Texts["trial_issued"];
            await RefreshLicenseStatusAsync(false);
        });
    }

    /// <summary>
    /// Queries license status only when a license is active and a key exists; otherwise it reloads
    /// bootstrap. The external IP is refreshed only without an active tunnel, and FooterText is
    /// re-raised in both cases.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_hasActiveLicense && !string.IsNullOrWhiteSpace(LicenseKey))
        {
            await RefreshLicenseStatusAsync(true);
        }
        else
        {
            await LoadBootstrapAsync();
        }

        if (!HasActiveTunnel)
        {
            await RefreshExternalIpAsync();
        }
        OnPropertyChanged(nameof(FooterText));
    }

    private async Task RefreshLicenseStatusAsync(bool showCachedOnFail)
    {
        await RunBusyAsync(async () =>
        {
            var response = await _apiClient.GetLicenseStatusAsync(BuildConfig(), LicenseKey.Trim());
            UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;
            // The forced disconnect is checked on the raw response before the status test, so the
            // tunnel is dropped even when the status is not ok.
            if (ShouldHonorForceDisconnect(response.ForceDisconnect, response.Code, response.DisconnectReason, response.Message))
            {
                await ForceLocalDisconnectAsync(response.DisconnectReason, response.Message ?? "Session was terminated by server.");
                return;
            }

            if (!string.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase) || response.Data is null)
            {
                // A missing-license error clears local license state instead of only showing a
                // message.
                if (IsLicenseMissingError(response.Message))
                {
                    ClientLogService.Warn("MainViewModel", $"Stored license is no longer valid on server. Clearing local state. Message={response.Message}");
                    await ResetLicenseStateToActivationAsync(response.Message ?? "License key not found.", true);
                    return;
                }

                // The cached-offline text appears only when the caller allows it and a last
                // profile exists. RefreshAsync passes true; RequestTrialAsync passes false.
                StatusMessage = showCachedOnFail && _runtimeState.LastProfile is not null
                    ? Texts["cached_offline"]
                    : response.Message ?? "Status request failed.";
                return;
            }

            // Even on success, the tunnel is dropped when the payload asks for it, or when the
            // license status is blocked while connected. Processing continues afterwards, so the
            // new license data is still applied.
            if (ShouldHonorForceDisconnect(response.Data.ForceDisconnect, null, response.Data.DisconnectReason, null) ||
                (HasActiveTunnel && IsLicenseBlockedStatus(response.Data.Status)))
            {
                await ForceLocalDisconnectAsync(response.Data.DisconnectReason, response.Message ?? "License state requires disconnect.");
            }

            // Blank and internal refresh messages are passed to ApplyLicenseResponse as empty
            // text.
            var refreshMessage = string.IsNullOrWhiteSpace(response.Message) || IsInternalRefreshMessage(response.Message)
                ? string.Empty
                : response.Message!;
            ApplyLicenseResponse(response.Data, refreshMessage);
            await PersistRuntimeAsync();
        });
    }

    /// <summary>
    /// Picks one action in priority order: cancel a pending auto-reconnect, disconnect an active
    /// tunnel or protected recovery, or connect to SelectedServer.
    /// </summary>
    private async Task ToggleMainActionAsync()
    {
        // While waiting for auto-reconnect after a network loss, the main
        // button cancels the pending reconnect.
        if (_isUnprotectedAutoReconnectWaiting)
        {
            CancelUnprotectedAutoReconnect("manual main action");
            StatusMessage = Texts["unprotected_network_lost_disconnected"];
            await PersistRuntimeAsync();
            return;
        }

        if (HasActiveTunnel || _isProtectedRecoveryActive)
        {
            await DisconnectInternalAsync();
            return;
        }

        await ConnectInternalAsync(SelectedServer);
    }

    private async Task ToggleServerAsync(ServerCatalogItem? server)
    {
        if (server is null)
        {
            return;
        }

        // The active ID is read before the selection changes so the log can report the old and new
        // server.
        var previousServerId = _activeServerId;
        SelectedServer = server;
        if (HasActiveTunnel && previousServerId > 0 && previousServerId != server.Id)
        {
            ClientLogService.Info("MainViewModel", $"Selected server changed: {previousServerId} -> {server.Id}. Reason=manual switch.");
            ClientLogService.Debug("MainViewModel", $"selected server changed; old_server_id={previousServerId}; new_server_id={server.Id}; reason=manual switch");
        }
        // Clicking the server that is already connected disconnects it. With server 3 active,
        // clicking server 5 logs the switch, disconnects, then connects to 5.
        if (HasActiveTunnel && _activeServerId == server.Id)
        {
            await DisconnectInternalAsync();
            return;
        }

        if (HasActiveTunnel)
        {
            await DisconnectInternalAsync();
        }

        await ConnectInternalAsync(server);
    }

    private async Task ToggleCountryAsync(CountryServerGroup? group)
    {
        if (group?.SelectedServer is null)
        {
            return;
        }

        await ToggleServerAsync(group.SelectedServer);
    }

    /// <summary>
    /// Only groups with several servers expand. Collapsing every other group first keeps at most
    /// one group open.
    /// </summary>
    private void ToggleGroupExpand(CountryServerGroup? group)
    {
        if (group is null || !group.HasMultipleServers)
        {
            return;
        }
        // Collapse all other groups first
        foreach (var g in CountryGroups)
        {
            if (!ReferenceEquals(g, group)) g.IsExpanded = false;
        }
        group.IsExpanded = !group.IsExpanded;
    }

    /// <summary>
    /// Selects the city's server, syncs and collapses the first group that contains its ID, then
    /// reuses ToggleServerAsync, so picking the connected city disconnects it.
    /// </summary>
    private async Task SelectCityAsync(ServerCatalogItem? server)
    {
        if (server is null)
        {
            return;
        }

        SelectedServer = server;
        foreach (var group in CountryGroups)
        {
            if (group.Servers.Any(x => x.Id == server.Id))
            {
                group.SelectedServer = server;
                group.IsExpanded = false;
                break;
            }
        }

        await ToggleServerAsync(server);
    }

    // Single source of truth for transport type.
    // Priority: profile.transport.type > profile content > explicit requested (non-auto) > server.EffectiveTransportType > wireguard.
    private static string ResolveTransportType(ServerCatalogItem? server, VpnProfileData? profile = null, string? requestedTransportType = null)
    {
        var profileType = profile?.Transport?.Type;
        if (!string.IsNullOrWhiteSpace(profileType))
        {
            // Normalized to trimmed lower case, so " WireGuard " becomes "wireguard".
            return profileType!.Trim().ToLowerInvariant();
        }
        // Without an explicit transport block, infer the transport from the
        // profile content that the response carried.
        if (profile is not null)
        {
            if (profile.WgProfile is not null && !string.IsNullOrWhiteSpace(profile.WgProfile.Content))
            {
                return "wireguard";
            }
            // OpenVPN content may sit in the profile's OpenVPN block or in the transport config as
            // plain or base64 text; any of these means openvpn_tcp. WireGuard content is checked
            // first, so a profile carrying both resolves to wireguard.
            if (!string.IsNullOrWhiteSpace(profile.OpenVpnProfile.Content) ||
                !string.IsNullOrWhiteSpace(TransportConfigString(profile.Transport, "profile_content")) ||
                !string.IsNullOrWhiteSpace(TransportConfigString(profile.Transport, "profile_content_base64")))
            {
                return "openvpn_tcp";
            }
        }
        if (!string.IsNullOrWhiteSpace(requestedTransportType) &&
            !string.Equals(requestedTransportType, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return requestedTransportType!.Trim().ToLowerInvariant();
        }
        if (server is not null)
        {
            return server.EffectiveTransportType;
        }
        return "wireguard";
    }

    // When the user has explicitly picked a transport in Settings, that
    // choice wins — but ONLY if the server actually advertises the requested
    // transport. Otherwise the server resolves the transport from the
    // preferred transport and obfuscation modes.
    private string ResolveRequestedTransportType(ServerCatalogItem? server)
    {
        if (server is null)
        {
            // With no server, profile or request, ResolveTransportType falls through to
            // "wireguard".
            return ResolveTransportType(server, null, null);
        }
        // An explicit Settings choice wins only when the server supports it; otherwise the
        // server's own preference logic is used.
        if (!string.Equals(PreferredTransportMode, "auto", StringComparison.OrdinalIgnoreCase)
            && server.SupportsTransport(PreferredTransportMode))
        {
            return PreferredTransportMode.Trim().ToLowerInvariant();
        }
        return server.ResolvePreferredTransportType(PreferredTransportMode, PreferredObfuscationMode);
    }

    private string ResolveTransportRequestForApi(ServerCatalogItem? server)
    {
        // Uses the same explicit-choice test as ResolveRequestedTransportType, but every other
        // case becomes "auto" rather than a locally resolved type.
        if (server is null)
        {
            return "auto";
        }
        if (!string.Equals(PreferredTransportMode, "auto", StringComparison.OrdinalIgnoreCase)
            && server.SupportsTransport(PreferredTransportMode))
        {
            return PreferredTransportMode.Trim().ToLowerInvariant();
        }
        return "auto";
    }

    // Whether this client supports the given transport.
    private bool IsSupportedTransportType(string? type)
    {
        // Blank or null counts as wireguard, matching the default in ResolveTransportType. Only
        // wireguard and openvpn_tcp pass.
        var normalized = string.IsNullOrWhiteSpace(type) ? "wireguard" : type.Trim().ToLowerInvariant();
        return normalized == "wireguard" || normalized == "openvpn_tcp";
    }

    // User-facing message for unsupported transports.
    private string TransportUnsupportedMessage(string? type)
    {
        // Blank types are shown as "unknown". xray_vless and openvpn_tcp get specific texts; any
        // other type is named in a generic message.
        var normalized = string.IsNullOrWhiteSpace(type) ? "unknown" : type.Trim().ToLowerInvariant();
        return normalized switch
        {
            "xray_vless" => "Сервер использует Xray/VLESS. Эта сборка клиента пока не поддерживает Xray/VLESS.",
            "openvpn_tcp" => "OpenVPN TCP сейчас недоступен для этого сервера или профиля.",
            _ => "Транспорт сервера не поддерживается этой сборкой: " + normalized + "."
        };
    }
}
