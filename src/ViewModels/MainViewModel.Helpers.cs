using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.Utilities;

namespace VellaVan.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The text TickHeartbeatAsync shows after repeated transport failures; an ok heartbeat clears it.
    /// </summary>
    private const string BackendUnreachableStatusMessage = "Backend temporarily unreachable. VPN tunnel remains active.";
    private const int PendingSessionStopTimeoutSeconds = 5;
    private const int PendingSessionStopMaxAttempts = 10;

    /// <summary>
    /// Traffic states that mean the period cap is reached. A cap whose action is "throttle" only
    /// slows the tunnel, so it does not count as blocked.
    /// </summary>
    private static readonly string[] BlockedTrafficStates = ["blocked", "suspended", "limit_reached", "cap_reached", "exceeded"];
    private static readonly string[] BlockedLicenseStatuses = ["blocked", "suspended", "limited", "paused"];
    private static readonly string[] ForceDisconnectCodes = ["force_disconnect", "session_terminated", "session_revoked"];

    private async Task RunBusyAsync(Func<Task> work)
    {
        // Busy flows nest (a trial request refreshes the licence status, a licence reset
        // disconnects), so only the outermost call clears the flag.
        var ownsBusy = !IsBusy;
        IsBusy = true;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // The commands start these flows without awaiting them, so an exception would go
            // unseen; it is logged and shown instead.
            ClientLogService.Error("MainViewModel", "Busy operation failed.", ex);
            StatusMessage = ex.Message;
        }
        finally
        {
            if (ownsBusy)
            {
                IsBusy = false;
            }
        }
    }

    private void RaiseCommandStates()
    {
        ActivateCommand.RaiseCanExecuteChanged();
        RequestTrialCommand.RaiseCanExecuteChanged();
        MainActionCommand.RaiseCanExecuteChanged();
        ToggleCountryCommand.RaiseCanExecuteChanged();
        ToggleGroupExpandCommand.RaiseCanExecuteChanged();
        SelectCityCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
        ToggleLanguageCommand.RaiseCanExecuteChanged();
        ToggleThemeCommand.RaiseCanExecuteChanged();
        ToggleSettingsCommand.RaiseCanExecuteChanged();
        OpenSiteCommand.RaiseCanExecuteChanged();
        OpenSupportCommand.RaiseCanExecuteChanged();
        OpenLogsFolderCommand.RaiseCanExecuteChanged();
        ExitProgramCommand.RaiseCanExecuteChanged();
        OpenUpdateProgramCommand.RaiseCanExecuteChanged();
        OpenDomainLinkCommand.RaiseCanExecuteChanged();
        UnlinkKeyCommand.RaiseCanExecuteChanged();
    }

    private void ToggleLanguage()
    {
        Language = string.Equals(Language, "ru", StringComparison.OrdinalIgnoreCase) ? "en" : "ru";
        _ = SavePreferencesBackgroundAsync();
    }

    private void ToggleTheme()
    {
        Theme = IsDarkTheme ? "light" : "dark";
        ThemeChanged?.Invoke(Theme);
        _ = SavePreferencesBackgroundAsync();
    }

    private void OpenSite() => OpenExternalLink(SiteBaseUrl);

    private void OpenSupport() => OpenExternalLink(SupportUrl);

    private void OpenUpdateProgram() => OpenExternalLink(DownloadUrl);

    private void OpenLogsFolder()
    {
        try
        {
            var directory = ClientLogService.LogsDirectory;
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ClientLogService.Warn("MainViewModel", "Failed to open logs folder: " + ex.Message);
        }
    }

    private void OpenExternalLink(string? url)
    {
        var target = url?.Trim();
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        // Links also come from the backend's domain message. A bare host gets https, and anything
        // that is not a web address is refused, so a message cannot start a local program.
        if (!target.Contains("://", StringComparison.Ordinal))
        {
            target = "https://" + target;
        }

        if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ClientLogService.Warn("MainViewModel", $"Link refused because it is not an http(s) address: {NormalizeLogValue(url)}");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ClientLogService.Warn("MainViewModel", $"Failed to open link {uri.AbsoluteUri}: {ex.Message}");
        }
    }

    private async Task ExitProgramAsync()
    {
        ClientLogService.Info("MainViewModel", "Exit requested by the user.");
        // Busy keeps a second exit click out while the disconnect runs.
        await RunBusyAsync(async () =>
        {
            // The session is stopped with the backend and the kill switch lifted while the app
            // can still wait for it; App's exit cleanup only catches what is left after this.
            await TearDownConnectionAsync("exit program");

            await SaveConfigAsync();
        });

        ExitRequested?.Invoke();
    }

    private TimeSpan GetActiveHeartbeatInterval()
    {
        // The backend drops a session that misses its heartbeat TTL, so a tick lands at least
        // twice per TTL; with the default 180 s TTL the regular 60 s pace applies.
        var seconds = Math.Min(ActiveHeartbeatIntervalSeconds, Math.Max(5, _heartbeatSeconds / 2));
        return TimeSpan.FromSeconds(seconds);
    }

    private static string JoinLocation(string? country, string? city)
    {
        var parts = new[] { country?.Trim(), city?.Trim() }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Null for blank text and for the "unknown" placeholders, so the header falls through to the
    /// next candidate instead of showing a dash.
    /// </summary>
    private static string? CleanHeaderValue(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrWhiteSpace(text) ||
            text is "—" or "-" ||
            string.Equals(text, "неизвестен", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return text;
    }

    private string? GetSelectedServerLocationText()
    {
        if (SelectedServer is null)
        {
            return null;
        }

        var text = JoinLocation(SelectedServer.CountryTitle, SelectedServer.CityTitle);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Keeps the first and last four characters, enough to tell keys apart in a log.
    /// </summary>
    private static string MaskKey(string? key)
    {
        var value = (key ?? string.Empty).Trim();
        if (value.Length <= 8)
        {
            return "****";
        }

        return value[..4] + "****" + value[^4..];
    }

    /// <summary>
    /// OpenVPN messages and diagnostics are multi-line process output; they go on one log line.
    /// </summary>
    private static string NormalizeLogValue(string? value) => SanitizeDebugPayload(value);

    /// <summary>
    /// Reads a transport config entry as text. Values are JsonElements after deserialization and
    /// plain values after RuntimeStateService has normalised a saved profile.
    /// </summary>
    private static string TransportConfigString(TransportInfo? transport, string key)
    {
        if (transport?.Config is null)
        {
            return string.Empty;
        }

        var entry = transport.Config.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase));
        return entry.Value switch
        {
            null => string.Empty,
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
            JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => string.Empty,
            JsonElement element => element.GetRawText(),
            bool flag => flag ? "true" : "false",
            var other => Convert.ToString(other, CultureInfo.InvariantCulture) ?? string.Empty,
        };
    }

    /// <summary>
    /// Traffic is reported for the tunnel that runs, so "auto" or a blank type becomes WireGuard,
    /// the same default ResolveTransportType uses.
    /// </summary>
    private static string NormalizeTransportCodeForTraffic(string? transportType)
    {
        var code = NormalizeTransportCode(transportType);
        return code == "auto" ? "wireguard" : code;
    }

    /// <summary>
    /// Routine acknowledgements of a status refresh, which are not worth a status line.
    /// </summary>
    private static bool IsInternalRefreshMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var text = message.Trim().TrimEnd('.', '!').ToLowerInvariant();
        return text is "ok" or "success" ||
               text.Contains("refreshed", StringComparison.Ordinal) ||
               text.StartsWith("license status", StringComparison.Ordinal);
    }

    /// <summary>
    /// A blocked licence is still the user's licence; only new connections are refused.
    /// </summary>
    private static bool IsLicenseBlockedStatus(string? status)
    {
        return !string.IsNullOrWhiteSpace(status) &&
               BlockedLicenseStatuses.Contains(status.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsLicenseBlockedError(string? message)
    {
        // A network failure is never read as a licence answer.
        if (string.IsNullOrWhiteSpace(message) || LooksLikeTransportFailure(message))
        {
            return false;
        }

        var text = message.ToLowerInvariant();
        return text.Contains("blocked", StringComparison.Ordinal) ||
               text.Contains("suspended", StringComparison.Ordinal) ||
               text.Contains("temporarily limited", StringComparison.Ordinal) ||
               text.Contains("traffic limit", StringComparison.Ordinal) ||
               text.Contains("заблокирован", StringComparison.Ordinal) ||
               text.Contains("приостановлен", StringComparison.Ordinal) ||
               text.Contains("ограничен", StringComparison.Ordinal);
    }

    private static bool IsLicenseMissingError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message) || LooksLikeTransportFailure(message))
        {
            return false;
        }

        // The licence itself must be named: "invalid public key" from apply-peer is not a reason
        // to drop the licence.
        var text = message.ToLowerInvariant();
        var namesLicense = text.Contains("license", StringComparison.Ordinal) ||
                           text.Contains("licence", StringComparison.Ordinal) ||
                           text.Contains("лиценз", StringComparison.Ordinal);
        return (namesLicense &&
                (text.Contains("not found", StringComparison.Ordinal) ||
                 text.Contains("invalid", StringComparison.Ordinal) ||
                 text.Contains("unknown", StringComparison.Ordinal) ||
                 text.Contains("не найден", StringComparison.Ordinal))) ||
               text.Contains("key not found", StringComparison.Ordinal) ||
               text.Contains("ключ не найден", StringComparison.Ordinal);
    }

    private static bool IsTrafficStateBlocked(string? state, string? capAction)
    {
        return !string.IsNullOrWhiteSpace(state) &&
               BlockedTrafficStates.Contains(state.Trim(), StringComparer.OrdinalIgnoreCase) &&
               !string.Equals(capAction?.Trim(), "throttle", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTrafficBlocked(TrafficStatusData? traffic)
    {
        return traffic is not null &&
               (IsTrafficStateBlocked(traffic.State, traffic.Policy?.CapAction) ||
                IsTrafficStateBlocked(traffic.Policy?.State, traffic.Policy?.CapAction));
    }

    private static bool ShouldHonorForceDisconnect(bool forceDisconnect, string? code, string? reason, string? message)
    {
        var orderedByCode = !string.IsNullOrWhiteSpace(code) &&
                            ForceDisconnectCodes.Contains(code.Trim(), StringComparer.OrdinalIgnoreCase);
        if (!forceDisconnect && !orderedByCode)
        {
            return false;
        }

        ClientLogService.Info("MainViewModel", $"Server ordered a disconnect; flag={forceDisconnect}; code={code}; reason={NormalizeLogValue(reason)}; message={NormalizeLogValue(message)}");
        return true;
    }

    /// <summary>
    /// ApiClient reports every unreachable backend as "Network error: ..."; the other phrases are
    /// the HttpClient and socket texts in case a raw exception message gets through.
    /// </summary>
    private static bool LooksLikeTransportFailure(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("Network error:", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("An error occurred while sending the request", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Unable to read data from the transport connection", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("The SSL connection could not be established", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("network is unreachable", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("HttpClient.Timeout", StringComparison.OrdinalIgnoreCase) ||
               LooksLikeDnsResolutionFailure(message);
    }

    private static bool LooksLikeDnsResolutionFailure(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("DNS resolution failed", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A backend on this machine is not reached through the tunnel, so its failures say nothing
    /// about the tunnel.
    /// </summary>
    private static bool IsLocalApiBaseUrl(string? baseUrl)
    {
        return Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri) && uri.IsLoopback;
    }

    private void ApplyLicenseTimeSnapshot(LicenseStatusData data)
    {
        var expiresAt = data.ExpiresAtUtc ?? data.ExpiresAt;
        var serverNow = data.ServerTimeUtc ?? data.ServerTime;
        var remainingSeconds = data.RemainingSeconds;

        // The remaining time is taken against the server's clock where it can be, so a wrong
        // local clock does not move the countdown; without any of it the expiry is compared with
        // the local clock in GetLicenseRemainingTime.
        if (remainingSeconds is null && expiresAt is not null && serverNow is not null)
        {
            remainingSeconds = (long)Math.Floor((expiresAt.Value - serverNow.Value).TotalSeconds);
        }

        if (remainingSeconds is null && expiresAt is null && data.RemainingDays is int days)
        {
            remainingSeconds = days * 86400L;
        }

        _expiresAt = expiresAt;
        _licenseRemainingSeconds = remainingSeconds is null ? null : Math.Max(0L, remainingSeconds.Value);
        _licenseRemainingCapturedAtUtc = remainingSeconds is null ? null : DateTimeOffset.UtcNow;
        _runtimeState.ExpiresAt = expiresAt;
    }

    private TimeSpan? GetLicenseRemainingTime()
    {
        var now = DateTimeOffset.UtcNow;
        TimeSpan remaining;
        if (_licenseRemainingSeconds is long seconds && _licenseRemainingCapturedAtUtc is DateTimeOffset capturedAt)
        {
            var elapsed = now - capturedAt;
            remaining = TimeSpan.FromSeconds(seconds) - (elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed);
        }
        else if (_expiresAt is DateTimeOffset expiresAt)
        {
            remaining = expiresAt - now;
        }
        else
        {
            return null;
        }

        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    /// <summary>
    /// The heartbeat carries a partial licence: its time, plan and status are taken, but not its
    /// (usually empty) server list, which only the status refresh replaces.
    /// </summary>
    private void ApplyHeartbeatLicenseSnapshot(LicenseStatusData license)
    {
        if (license.ExpiresAt is not null || license.ExpiresAtUtc is not null ||
            license.RemainingSeconds is not null || license.RemainingDays is not null)
        {
            ApplyLicenseTimeSnapshot(license);
        }

        if (!string.IsNullOrWhiteSpace(license.PlanType))
        {
            _planType = license.PlanType;
            _runtimeState.PlanType = license.PlanType;
        }

        if (!string.IsNullOrWhiteSpace(license.Status))
        {
            _runtimeState.LicenseStatus = license.Status;
            // A heartbeat can only take rights away. An expired or revoked licence ends here and
            // the limit flag makes the heartbeat stop the tunnel; a blocked one is limited.
            if (string.Equals(license.Status, "expired", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(license.Status, "revoked", StringComparison.OrdinalIgnoreCase))
            {
                _hasActiveLicense = false;
                IsConnectionTemporarilyLimited = true;
            }
            else if (IsLicenseBlockedStatus(license.Status))
            {
                IsConnectionTemporarilyLimited = true;
            }
        }

        if (IsTrafficBlocked(license.Traffic))
        {
            IsConnectionTemporarilyLimited = true;
        }

        LicenseSummaryText = _hasActiveLicense ? BuildLicenseSummary() : "—";
        OnPropertyChanged(nameof(ShouldShowRenewOnSiteButton));
    }

    /// <summary>
    /// The backend throttles on its side; the client only has to stop when the cap blocks
    /// traffic. The limit is only ever set here: the licence status refresh is what lifts it.
    /// </summary>
    private void ApplyTrafficPolicy(TrafficPolicyData? policy, string transportType)
    {
        if (policy is null)
        {
            return;
        }

        ClientLogService.Debug("MainViewModel", $"traffic policy; transport={transportType}; state={policy.State}; cap_action={policy.CapAction}; temporary_throttle={policy.TemporaryThrottleActive}; effective_down_kbps={policy.EffectiveDownKbps}; effective_up_kbps={policy.EffectiveUpKbps}");

        if (IsTrafficStateBlocked(policy.State, policy.CapAction) && !IsConnectionTemporarilyLimited)
        {
            ClientLogService.Warn("MainViewModel", $"Traffic policy blocks the connection. State={policy.State}; CapAction={policy.CapAction}; Transport={transportType}.");
            IsConnectionTemporarilyLimited = true;
            StatusMessage = Texts["connection_temporarily_limited"];
        }
    }

    private async Task StopConnectionDueToTemporaryLimitAsync(string transportType)
    {
        ClientLogService.Warn("MainViewModel", $"Connection limited by the backend. Stopping the {transportType} tunnel.");
        await DisconnectInternalAsync();

        // The disconnect rewrites the status texts, so the reason goes back afterwards. A licence
        // that ended in the heartbeat is shown as such rather than as a limit.
        if (_hasActiveLicense)
        {
            IsConnectionTemporarilyLimited = true;
            StatusMessage = Texts["connection_temporarily_limited"];
        }
        else
        {
            IsConnectionTemporarilyLimited = false;
            StatusMessage = Texts["license_required"];
        }

        RecomputePresentation();
        await PersistRuntimeAsync();
    }

    private async Task ResetLicenseStateToActivationAsync(string? message, bool showRemovedMessage)
    {
        ClientLogService.Warn("MainViewModel", $"Licence state reset to activation. Message={NormalizeLogValue(message)}");

        // A licence the backend no longer knows cannot keep a tunnel, a session or a held kill
        // switch.
        await TearDownConnectionAsync("license reset");

        _hasActiveLicense = false;
        IsConnectionTemporarilyLimited = false;
        _planType = string.Empty;
        _expiresAt = null;
        _licenseRemainingSeconds = null;
        _licenseRemainingCapturedAtUtc = null;
        LicenseKey = string.Empty;

        _runtimeState.LicenseKey = string.Empty;
        _runtimeState.LicenseStatus = string.Empty;
        _runtimeState.PlanType = string.Empty;
        _runtimeState.ExpiresAt = null;
        _runtimeState.ActiveSessions = 0;
        _runtimeState.MaxConcurrentSessions = 0;
        _runtimeState.Lease = null;
        _runtimeState.LastProfile = null;
        _runtimeState.CachedLicensedServers = new List<ServerCatalogItem>();

        // Back to the public trial list, locked, as for a user who never activated.
        _allServers = _runtimeState.CachedPublicTrialServers.Select(CloneServer).ToList();
        foreach (var server in _allServers)
        {
            server.IsLocked = true;
        }

        UpdateServerStates();
        RefreshServerList();
        SelectServerFromState();

        StatusMessage = showRemovedMessage
            ? (string.IsNullOrWhiteSpace(message) ? Texts["key_unlinked"] : message)
            : string.Empty;
        RecomputePresentation();
        RaiseCommandStates();
        await PersistRuntimeAsync();
    }

    /// <summary>
    /// Ends an auto-reconnect wait and whatever is left of a connection: tunnel, backend session,
    /// protected recovery or a held kill switch.
    /// </summary>
    private async Task TearDownConnectionAsync(string reason)
    {
        if (_isUnprotectedAutoReconnectWaiting)
        {
            CancelUnprotectedAutoReconnect(reason);
        }

        if (HasActiveTunnel || _isProtectedRecoveryActive || _killSwitchActiveForSession || IsBackendSessionActive)
        {
            await DisconnectInternalAsync();
        }
    }

    private async Task ForceLocalDisconnectAsync(string? reason, string message)
    {
        ClientLogService.Warn("MainViewModel", $"Disconnecting because the server ordered it. Reason={NormalizeLogValue(reason)}; Message={NormalizeLogValue(message)}");

        await TearDownConnectionAsync("server forced disconnect");

        StatusMessage = message;
        RecomputePresentation();
    }

    /// <summary>
    /// Only queues in memory; the callers save the runtime state right after.
    /// </summary>
    private void AddPendingSessionStop(string sessionToken, string reason)
    {
        var serverId = _activeServerId > 0 ? _activeServerId : _runtimeState.SelectedServerId;
        RuntimeStateService.AddPendingSessionStop(_runtimeState, sessionToken, serverId, _activeTransportType, reason);
        ClientLogService.Info("MainViewModel", $"Session stop queued for retry. Reason={reason}; ServerId={serverId}; Pending={_runtimeState.PendingSessionStops.Count}");
    }

    private async Task ProcessPendingSessionStopsAsync(string reason)
    {
        var pending = (_runtimeState.PendingSessionStops ?? new List<PendingSessionStop>()).ToList();
        if (pending.Count == 0)
        {
            return;
        }

        ClientLogService.Info("MainViewModel", $"Processing {pending.Count} pending session stop(s). Reason={reason}");
        foreach (var stop in pending)
        {
            stop.Attempts++;
            stop.LastAttemptAtUtc = DateTimeOffset.UtcNow;
            var response = await _apiClient.StopSessionAsync(BuildConfig(), stop.SessionToken, PendingSessionStopTimeoutSeconds);

            if (string.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;
                RuntimeStateService.RemovePendingSessionStop(_runtimeState, stop.SessionToken);
                ClientLogService.Info("MainViewModel", $"Pending session stop completed. ServerId={stop.ServerId}; Attempts={stop.Attempts}");
                continue;
            }

            if (LooksLikeTransportFailure(response.Message))
            {
                // The backend cannot be reached, so the rest would fail the same way; they wait for
                // the next run. An entry that never gets through is dropped after a bounded number
                // of runs.
                if (stop.Attempts >= PendingSessionStopMaxAttempts)
                {
                    RuntimeStateService.RemovePendingSessionStop(_runtimeState, stop.SessionToken);
                    ClientLogService.Warn("MainViewModel", $"Pending session stop dropped after {stop.Attempts} attempts. ServerId={stop.ServerId}");
                }
                else
                {
                    ClientLogService.Warn("MainViewModel", $"Pending session stop kept for a later retry. Attempts={stop.Attempts}; Message={response.Message}");
                }

                break;
            }

            // The backend answered and refused, which means the session is already over or
            // unknown to it: there is nothing left to stop.
            RuntimeStateService.RemovePendingSessionStop(_runtimeState, stop.SessionToken);
            ClientLogService.Info("MainViewModel", $"Pending session stop refused by backend and removed. ServerId={stop.ServerId}; Message={response.Message}");
        }

        await _runtimeStateService.SaveAsync(_runtimeState);
    }

    /// <summary>
    /// The backend's view of this machine's address: the ISP address without a tunnel, the exit
    /// address with one. Returns an empty string on any failure.
    /// </summary>
    private async Task<string> TryGetPublicIpSafeAsync()
    {
        try
        {
            var response = await _apiClient.GetPublicIpAsync(BuildConfig());
            var ip = response.Data?.Ip?.Trim();
            if (!string.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(ip))
            {
                ClientLogService.Debug("MainViewModel", $"public ip lookup failed; status={response.Status}; message={response.Message}");
                return string.Empty;
            }

            _externalIpText = ip;
            OnPropertyChanged(nameof(HeaderIpText));
            OnPropertyChanged(nameof(FooterText));
            return ip;
        }
        catch (Exception ex)
        {
            ClientLogService.Debug("MainViewModel", $"public ip lookup exception; error_type={ex.GetType().Name}; message={ex.Message}");
            return string.Empty;
        }
    }

    private bool ShouldShowBackendUiErrorNow()
    {
        // Around suspend, resume and network changes the backend is briefly out of reach for a
        // reason the user already sees; errors in that window are only logged.
        return !_isSystemSuspending &&
               _isNetworkCurrentlyAvailable &&
               DateTimeOffset.UtcNow >= _suppressBackendUiErrorsUntilUtc &&
               !IsTransportResumeRecoveryGraceActive();
    }

    /// <summary>
    /// Clears only the texts that a failed backend call or a recovery step put up, so a notice
    /// such as the cached-profile one stays.
    /// </summary>
    private void ClearTransientBackendStatusMessage(string reason)
    {
        var current = StatusMessage;
        if (string.IsNullOrWhiteSpace(current))
        {
            return;
        }

        var isTransient = current == BackendUnreachableStatusMessage ||
                          current == Texts["openvpn_resume_recovering"] ||
                          current == Texts["tunnel_started_without_session"] ||
                          (!_isProtectedRecoveryActive && current == Texts["protected_recovery_footer"]) ||
                          LooksLikeTransportFailure(current);
        if (!isTransient)
        {
            return;
        }

        ClientLogService.Debug("MainViewModel", $"transient backend status cleared; reason={reason}; message={NormalizeLogValue(current)}");
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// The setter accepts a change only while disconnected and has already saved it. Turning the
    /// switch on takes effect at the next connect; turning it off removes any rule a failed
    /// rollback may have left, so the user is not left without network.
    /// </summary>
    private async Task OnKillSwitchSettingChangedAsync(bool enabled)
    {
        ClientLogService.Info("KillSwitch", $"Kill switch setting changed; enabled={enabled}; active_for_session={_killSwitchActiveForSession}");
        if (enabled)
        {
            return;
        }

        try
        {
            var result = await _killSwitchService.DeactivateAsync("kill switch setting disabled");
            _killSwitchActiveForSession = false;
            if (!result.Success)
            {
                ClientLogService.Warn("KillSwitch", "Kill switch cleanup after disabling failed: " + result.Message);
            }
        }
        catch (Exception ex)
        {
            // The caller does not await this task, so a failure is logged here.
            ClientLogService.Warn("KillSwitch", "Kill switch cleanup after disabling failed: " + ex.Message);
        }
    }
}
