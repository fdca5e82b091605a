/*
 * Holds the view model's settings plumbing: it copies server catalog entries, writes preferences
 * and runtime state to disk, and applies the autostart setting. It also normalizes transport and
 * mode codes, splits a server message into text and link parts, and unlinks a license key. Each
 * preference save goes through BuildConfig under _preferencesSaveLock, because BuildConfig edits
 * the single shared _config object. Autostart changes are debounced by a version counter plus a
 * cancellation source, so only the last toggle in a burst reaches the autostart service. Shutdown
 * stops timers and removes event handlers before it writes the config and runtime state
 * synchronously.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App;
using VellaVan.App.Utilities;

namespace VellaVan.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private static ServerCatalogItem CloneServer(ServerCatalogItem item)
    {
        return new ServerCatalogItem
        {
            Id = item.Id,
            CountryId = item.CountryId,
            CountryCode = item.CountryCode,
            CountryName = item.CountryName,
            Name = item.Name,
            City = item.City,
            EndpointHost = item.EndpointHost,
            EndpointPort = item.EndpointPort,
            ServerGroupCode = item.ServerGroupCode,
            IsEnabled = item.IsEnabled,
            IsTrialEnabled = item.IsTrialEnabled,
            TransportType = item.TransportType,
            TransportConfigJson = item.TransportConfigJson,
            DefaultTransportCode = item.DefaultTransportCode,
            AvailableTransports = item.AvailableTransports.Select(x => new ServerTransportCatalogItem
            {
                TransportCode = x.EffectiveTransportCode,
                TransportCodeAlt = x.TransportCodeAlt,
                TransportLabel = x.EffectiveTransportLabel,
                TransportLabelAlt = x.TransportLabelAlt,
                IsEnabledRaw = x.IsEnabledRaw,
                IsEnabledAlt = x.IsEnabledAlt,
                IsDefaultRaw = x.IsDefaultRaw,
                IsDefaultAlt = x.IsDefaultAlt,
                SortOrder = x.SortOrder,
                ObfuscationEnabled = x.ObfuscationEnabled,
                ObfuscationType = x.ObfuscationType,
                ObfuscationLabel = x.ObfuscationLabel,
                Obfuscation = x.Obfuscation == null ? null : new TransportObfuscationSettings
                {
                    Enabled = x.Obfuscation.Enabled,
                    Mode = x.Obfuscation.Mode,
                    Default = x.Obfuscation.Default,
                    Type = x.Obfuscation.Type,
                    Label = x.Obfuscation.Label,
                    Domain = x.Obfuscation.Domain,
                    EndpointHost = x.Obfuscation.EndpointHost,
                    EndpointPort = x.Obfuscation.EndpointPort,
                    SniHost = x.Obfuscation.SniHost,
                    WsHost = x.Obfuscation.WsHost,
                    WsPath = x.Obfuscation.WsPath,
                    VerifyTls = x.Obfuscation.VerifyTls,
                    ProfileProto = x.Obfuscation.ProfileProto,
                }
            }).ToList(),
            IsLocked = item.IsLocked,
            IsActiveConnection = item.IsActiveConnection,
        };
    }

    private ClientConfig BuildConfig()
    {
        // Window geometry is reloaded from disk so a save keeps the stored size and position
        // rather than whatever _config holds in memory; if loading throws, the in-memory geometry
        // is kept.
        try
        {
            // Preserve window geometry from the saved config.
            var current = _configService.LoadSync();
            _config.WindowWidth = current.WindowWidth;
            _config.WindowHeight = current.WindowHeight;
            _config.WindowLeft = current.WindowLeft;
            _config.WindowTop = current.WindowTop;
        }
        catch
        {
        }

        // The rest of the config always comes from the live bound properties. The method changes
        // and returns the shared _config instance, which is why every caller holds
        // _preferencesSaveLock.
        _config.Language = Language;
        _config.Theme = Theme;
        _config.SiteBaseUrl = SiteBaseUrl;
        _config.AllowUnsafeTls = AllowUnsafeTls;
        _config.AutoStartEnabled = IsAutoStartEnabled;
        _config.MinimizeToTrayEnabled = IsMinimizeToTrayEnabled;
        _config.AutoReconnectEnabled = IsAutoReconnectEnabled;
        _config.KillSwitchEnabled = IsKillSwitchEnabled;
        _config.DebugLoggingEnabled = IsDebugLoggingEnabled;
        _config.DebugLoggingForced = _isDebugLoggingForced;
        _config.PreferredTransportMode = PreferredTransportMode;
        _config.PreferredObfuscationMode = PreferredObfuscationMode;
        // Stores the API base URL that the client last reported using.
        _config.LastWorkingApiBaseUrl = UsedApiBaseUrl;
        return _config;
    }

    private async Task PersistRuntimeAsync()
    {
        _runtimeState.LicenseKey = LicenseKey;
        // The id of an active connection wins over the UI selection. For example, active 12 with
        // server 5 selected gives 12, while active 0 with nothing selected gives 0.
        _runtimeState.SelectedServerId = _activeServerId > 0 ? _activeServerId : (SelectedServer?.Id ?? 0);
        await _runtimeStateService.SaveAsync(_runtimeState);
    }

    /// <summary>
    /// Unlike PersistRuntimeAsync, this does not refresh the license key or server id first; it
    /// saves _runtimeState as it is, after the preferences.
    /// </summary>
    public async Task PersistSettingsSnapshotAsync()
    {
        await SavePreferencesAsync();
        await _runtimeStateService.SaveAsync(_runtimeState);
    }

    /// <summary>
    /// desiredEnabled is only logged. The value actually applied is read from IsAutoStartEnabled
    /// when the debounce ends.
    /// </summary>
    private void ScheduleAutoStartApply(bool desiredEnabled, string reason)
    {
        // Each call takes a new version number; a pending apply whose version is no longer the
        // latest gives up.
        var version = Interlocked.Increment(ref _autoStartApplyVersion);
        CancellationTokenSource cts;

        lock (_autoStartApplyCtsLock)
        {
            try
            {
                // Cancels the previous debounce wait. Any exception from cancelling is ignored, so
                // the new request is always queued.
                _autoStartApplyDebounceCts?.Cancel();
            }
            catch
            {
            }

            _autoStartApplyDebounceCts = new CancellationTokenSource();
            cts = _autoStartApplyDebounceCts;
        }

        ClientLogService.Info("AutoStart", $"Autostart change queued; enabled={desiredEnabled}; reason={reason}; version={version}");
        // Started without awaiting; the caller returns at once and the task handles its own
        // errors.
        _ = ApplyAutoStartDebouncedAsync(version, cts.Token);
    }

    private async Task ApplyAutoStartDebouncedAsync(long version, CancellationToken cancellationToken)
    {
        try
        {
            // Three toggles within 500 ms produce versions 1, 2 and 3. The waits for 1 and 2 are
            // cancelled or fail the version check, so only version 3 calls the service.
            await Task.Delay(500, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            return;
        }

        // This check also covers a newer call that arrived after the delay finished but before
        // cancellation could reach this task.
        if (version != Interlocked.Read(ref _autoStartApplyVersion))
        {
            return;
        }

        await ApplyAutoStartLatestAsync($"debounced toggle version={version}");
    }

    private async Task ApplyAutoStartLatestAsync(string reason)
    {
        // The semaphore lets only one SetEnabled call run at a time, even when a debounced apply
        // overlaps another.
        await _autoStartApplySemaphore.WaitAsync();
        try
        {
            var desired = IsAutoStartEnabled;
            _autoStartService.SetEnabled(desired);
            ClientLogService.Info("AutoStart", $"Autostart apply completed; enabled={desired}; reason={reason}");
        }
        catch (Exception ex)
        {
            // Failures are only logged; the toggle stays as set and nothing is retried.
            ClientLogService.Warn("AutoStart", $"Autostart apply failed; reason={reason}; desired={IsAutoStartEnabled}; error={ex.Message}");
        }
        finally
        {
            _autoStartApplySemaphore.Release();
        }
    }

    private void SavePreferencesFileOnlySync()
    {
        // Bumps the save version; the methods shown here never read it.
        Interlocked.Increment(ref _preferencesSaveVersion);
        lock (_preferencesSaveLock)
        {
            var config = BuildConfig();
            try
            {
                // Runs on the caller's thread while holding the lock; save errors are swallowed.
                _configService.SaveSync(config);
            }
            catch
            {
            }
        }
    }

    private async Task SavePreferencesAsync()
    {
        Interlocked.Increment(ref _preferencesSaveVersion);
        // The same save, run on the thread pool so the caller is not blocked; it is awaited, so
        // callers can order later steps after it.
        await Task.Run(() =>
        {
            lock (_preferencesSaveLock)
            {
                var config = BuildConfig();
                try { _configService.SaveSync(config); } catch { }
            }
        });
    }

    public void Shutdown()
    {
        try
        {
            // Timers and event handlers are removed first so no callback runs while state is being
            // written.
            _heartbeatTimer.Stop();
            _durationTimer.Stop();
            _transportWatchdogTimer.Stop();
            _protectedRecoveryRetryTimer.Stop();
            _networkRecoveryPollTimer.Stop();
            try { Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
            try { NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged; } catch { }
            try { NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged; } catch { }
            try { _openVpnService.RuntimeLineReceived -= OnOpenVpnRuntimeLineReceived; } catch { }

            // This save has no catch of its own. If it throws, the outer catch skips the session
            // stop and the runtime state save below.
            lock (_preferencesSaveLock)
            {
                var config = BuildConfig();
                _configService.SaveSync(config);
            }

            if (!string.IsNullOrWhiteSpace(SessionToken))
            {
                // Queues a stop for the current session only when a token exists.
                AddPendingSessionStop(SessionToken, "viewmodel shutdown");
            }

            _runtimeState.LicenseKey = LicenseKey;
            // Uses the same active-versus-selected rule as PersistRuntimeAsync, but saves
            // synchronously because shutdown cannot await.
            _runtimeState.SelectedServerId = _activeServerId > 0 ? _activeServerId : (SelectedServer?.Id ?? 0);
            _runtimeStateService.SaveSync(_runtimeState);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the running task without awaiting it, so callers can fire and forget or await as
    /// needed.
    /// </summary>
    private Task SavePreferencesBackgroundAsync()
    {
        Interlocked.Increment(ref _preferencesSaveVersion);
        return Task.Run(() =>
        {
            lock (_preferencesSaveLock)
            {
                var config = BuildConfig();
                try { _configService.SaveSync(config); } catch { }
            }
        });
    }

    private static string NormalizeTransportCode(string? code)
    {
        // Null or blank input becomes "auto", and aliases fold to canonical codes: " OpenVPN "
        // gives "openvpn_tcp" and "wg" gives "wireguard". Unknown codes pass through lowercased,
        // unlike NormalizeTransportPreference, which turns them into "auto".
        var normalized = string.IsNullOrWhiteSpace(code) ? "auto" : code.Trim().ToLowerInvariant();
        return normalized switch
        {
            "openvpn" => "openvpn_tcp",
            "openvpn-tcp" => "openvpn_tcp",
            "wg" => "wireguard",
            _ => normalized,
        };
    }

    private string GetObfuscationDisplayName(string? obfuscationCode)
    {
        // Any unknown code normalizes to "auto" first, so the fallback arm is reached only by
        // "none".
        return NormalizeObfuscationPreference(obfuscationCode) switch
        {
            "auto" => Texts["obfuscation_auto"],
            "https_ws" => Texts["obfuscation_https_ws"],
            _ => Texts["obfuscation_none"],
        };
    }

    private string ResolveServerObfuscationLabel(ServerCatalogItem? server, string? transportCode, string? obfuscationCode = null)
    {
        // A label exists only for a known server using openvpn_tcp; every other case returns an
        // empty string.
        if (server is null)
        {
            return string.Empty;
        }

        var normalizedTransport = NormalizeTransportCode(transportCode);
        if (!string.Equals(normalizedTransport, "openvpn_tcp", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var normalizedObfuscation = NormalizeObfuscationPreference(obfuscationCode ?? PreferredObfuscationMode);
        if (string.Equals(normalizedObfuscation, "auto", StringComparison.OrdinalIgnoreCase))
        {
            normalizedObfuscation = ResolveObfuscationRequestForApi(server, normalizedTransport);
        }

        if (string.Equals(normalizedObfuscation, "none", StringComparison.OrdinalIgnoreCase))
        {
            return Texts["obfuscation_none"];
        }

        // Picks the first enabled openvpn_tcp transport whose normalized mode equals the request.
        // A transport whose type is unrecognized normalizes to "auto", so it matches only an
        // "auto" request.
        var matched = server.AvailableTransports.FirstOrDefault(item =>
            item.IsEnabled &&
            string.Equals(item.EffectiveTransportCode, "openvpn_tcp", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(NormalizeObfuscationPreference(item.EffectiveObfuscationType), normalizedObfuscation, StringComparison.OrdinalIgnoreCase));

        // A matching transport with the mode switched off gives no label, not the "none" text.
        if (matched is null || !matched.EffectiveObfuscationEnabled)
        {
            return string.Empty;
        }

        // A trimmed label from the API takes priority; otherwise the localized name for the mode
        // is shown.
        var apiLabel = matched.EffectiveObfuscationLabel?.Trim();
        if (!string.IsNullOrWhiteSpace(apiLabel))
        {
            return apiLabel;
        }

        return GetObfuscationDisplayName(normalizedObfuscation);
    }

    private static string NormalizeTransportPreference(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Only the three listed codes survive, so " WireGuard " gives "wireguard", while "wg" or
        // null gives "auto".
        return normalized is "wireguard" or "openvpn_tcp" or "xray_vless" ? normalized : "auto";
    }

    private static string NormalizeObfuscationPreference(string? value)
    {
        // Every value except "none" and "https_ws", including null and unknown text, ends up as
        // "auto".
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "none" => "none",
            "https_ws" => "https_ws",
            "auto" => "auto",
            _ => "auto",
        };
    }

    private async Task RefreshExternalIpAsync()
    {
        await TryGetPublicIpSafeAsync();
        // FooterText is computed from other state, so it is notified explicitly once the IP lookup
        // finishes.
        OnPropertyChanged(nameof(FooterText));
    }

    private void ParseDomainMessage(string? raw)
    {
        raw = raw?.Trim() ?? string.Empty;
        // Empty input clears all four parts and notifies the two flags, so no earlier message
        // stays on screen.
        if (string.IsNullOrWhiteSpace(raw))
        {
            DomainMessagePrefix = string.Empty;
            DomainMessageLinkText = string.Empty;
            DomainMessageLinkUrl = string.Empty;
            DomainMessageSuffix = string.Empty;
            OnPropertyChanged(nameof(HasDomainMessageLink));
            OnPropertyChanged(nameof(HasPlainDomainMessage));
            return;
        }

        // The lazy prefix stops at the first anchor, and the suffix takes everything after it,
        // including any later anchors. For example, "Use <a href=\"/help\">help</a> now" gives
        // prefix "Use ", url "/help", text "help" and suffix " now".
        var match = Regex.Match(raw, "^(?<prefix>.*?)<a\\s+href\\s*=\\s*['\" ]?(?<url>[^'\" >]+)['\"]?\\s*>(?<text>.*?)</a>(?<suffix>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (match.Success)
        {
            // Each part is HTML-decoded separately, so entities such as &amp; show as plain
            // characters.
            DomainMessagePrefix = System.Net.WebUtility.HtmlDecode(match.Groups["prefix"].Value);
            DomainMessageLinkText = System.Net.WebUtility.HtmlDecode(match.Groups["text"].Value);
            DomainMessageLinkUrl = System.Net.WebUtility.HtmlDecode(match.Groups["url"].Value);
            DomainMessageSuffix = System.Net.WebUtility.HtmlDecode(match.Groups["suffix"].Value);
        }
        else
        {
            // If there is no anchor, the whole trimmed text is shown as the prefix with no link.
            DomainMessagePrefix = raw;
            DomainMessageLinkText = string.Empty;
            DomainMessageLinkUrl = string.Empty;
            DomainMessageSuffix = string.Empty;
        }

        // Both flags depend on the four parts, so they are notified after every parse.
        OnPropertyChanged(nameof(HasDomainMessageLink));
        OnPropertyChanged(nameof(HasPlainDomainMessage));
    }

    private async Task UnlinkKeyAsync()
    {
        // Nothing happens unless the user confirms with Yes.
        var confirm = MessageBox.Show(Texts["unlink_key_confirm"], Texts["unlink_key_title"], MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // The key typed in the field wins; otherwise the stored runtime key is used.
            var enteredKey = !string.IsNullOrWhiteSpace(LicenseKey)
                ? LicenseKey.Trim()
                : (_runtimeState.LicenseKey ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(enteredKey))
            {
                StatusMessage = Texts["license_required"];
                return;
            }

            // Only the masked form of the key is written to the log.
            ClientLogService.Info(nameof(MainViewModel), $"Unlink requested for {MaskKey(enteredKey)}.");
            var result = await _apiClient.UnlinkKeyAsync(BuildConfig(), enteredKey);
            // Records which base URL served the call, so a later BuildConfig saves it as the last
            // working URL.
            UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;

            if (!string.Equals(result.Status, "ok", StringComparison.OrdinalIgnoreCase) || result.Data is null)
            {
                ClientLogService.Warn(nameof(MainViewModel), $"Remote unlink failed: {result.Message}");
                // If the server reports the license as missing, the result is treated like a
                // successful unlink and the app returns to activation.
                if (IsLicenseMissingError(result.Message))
                {
                    await ResetLicenseStateToActivationAsync(result.Message ?? Texts["key_unlinked"], true);
                    return;
                }

                // Transport-looking failures show a generic "server unavailable" text; other
                // failures show the server message, or a default if it has none.
                StatusMessage = LooksLikeTransportFailure(result.Message) ? Texts["unlink_key_server_unavailable"] : (result.Message ?? Texts["unlink_key_failed"]);
                return;
            }

            await ResetLicenseStateToActivationAsync(result.Message ?? Texts["key_unlinked"], true);
        });
    }

    /// <summary>
    /// An immutable snapshot of a tunnel's runtime state. Its init-only properties are set once
    /// when it is built.
    /// </summary>
    private sealed class TransportRuntimeStatus
    {
        public bool IsRunning { get; init; }
        public bool IsHealthy { get; init; }
        public bool HasTraffic { get; init; }
        public long RxBytes { get; init; }
        public long TxBytes { get; init; }
        public string? LocalTunnelIp { get; init; }
        public string RawState { get; init; } = string.Empty;
        public string RawDetails { get; init; } = string.Empty;
    }
}
