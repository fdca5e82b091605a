/*
 * Runs the periodic check of a live tunnel. Each tick reads the transport status, deals with a
 * stopped or recovering tunnel, sends a backend heartbeat or tries to start a new backend session,
 * reports traffic, and from time to time compares the public IP with the expected exit IP. Traffic
 * reports send cumulative byte totals. The time and counters of the last successful report decide
 * whether the next report is sent. The _heartbeatTickInProgress flag stops ticks from overlapping
 * and is cleared in finally, after which editability and command states are announced again.
 */
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.Utilities;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Runtime.Versioning;
using WinForms = System.Windows.Forms;

namespace VellaVan.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
/// <summary>
/// Sends the tunnel's cumulative byte counters to the backend. It returns without sending when
/// there is no backend session, no server id, or no traffic at all. Only an "ok" response moves the
/// last-report time and counters forward, so after a failed report the next call compares against
/// the same baseline. Exceptions from the API call reach the caller.
/// </summary>
private async Task ReportTrafficIfNeededAsync(
            TransportRuntimeStatus tunnelStatus,
            string transportType,
            bool force = false,
            int? timeoutSeconds = null)
        {
            if (!IsBackendSessionActive || string.IsNullOrWhiteSpace(SessionToken))
            {
                return;
            }

            // The server id saved in runtime state wins, and SelectedServer is the fallback. A
            // result of 0 means no server, and nothing is reported.
            var serverId = _runtimeState.SelectedServerId > 0
                ? _runtimeState.SelectedServerId
                : SelectedServer?.Id ?? 0;

            if (serverId <= 0)
            {
                return;
            }

            // Negative counters are clamped to 0 before any comparison.
            var currentRxBytes = Math.Max(0L, tunnelStatus.RxBytes);
            var currentTxBytes = Math.Max(0L, tunnelStatus.TxBytes);

            if (currentRxBytes <= 0 && currentTxBytes <= 0)
            {
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // After a previous report, elapsed time is rounded to whole seconds with a floor of 1,
            // so 29.6 s becomes 30 and 0.2 s becomes 1. Before the first report it is 0.
            var elapsedSeconds = _lastTrafficReportAtUtc.HasValue
                ? Math.Max(1, (int)Math.Round((now - _lastTrafficReportAtUtc.Value).TotalSeconds))
                : 0;

            // Later reports need at least one counter to have grown since the last successful
            // report. This growth check applies even when forced. Unless forced, they also need
            // MinTrafficReportIntervalSeconds to have passed. The first report skips both checks.
            if (_lastTrafficReportAtUtc.HasValue)
            {
                // If the counters restart below the last reported totals, both deltas clamp to 0,
                // and reports stay skipped until one total passes its old value.
                var deltaRxBytes = Math.Max(0L, currentRxBytes - _lastReportedRxBytes);
                var deltaTxBytes = Math.Max(0L, currentTxBytes - _lastReportedTxBytes);

                if (deltaRxBytes <= 0L && deltaTxBytes <= 0L)
                {
                    return;
                }

                if (!force && elapsedSeconds < MinTrafficReportIntervalSeconds)
                {
                    return;
                }
            }

            // Totals are sent, not deltas.
            var reportRxBytes = currentRxBytes;
            var reportTxBytes = currentTxBytes;
            // Forced: the measured seconds, or MinTrafficReportIntervalSeconds on a first report
            // where elapsed is 0. Unforced: at least the minimum interval. For example, a first
            // unforced report gives Max(min, 0) = min, and a forced report 5 s after the last one
            // sends 5.
            var reportElapsedSeconds = force
                ? Math.Max(1, elapsedSeconds <= 0 ? MinTrafficReportIntervalSeconds : elapsedSeconds)
                : Math.Max(MinTrafficReportIntervalSeconds, elapsedSeconds);

            var trafficType = NormalizeTransportCodeForTraffic(transportType);

            var trafficEnvelope = await _apiClient.ReportTrafficAsync(
                BuildConfig(),
                SessionToken!,
                serverId,
                trafficType,
                reportRxBytes,
                reportTxBytes,
                reportElapsedSeconds,
                tunnelStatus.LocalTunnelIp,
                timeoutSeconds);

            // Stored after every call, whatever the status, so it reflects the base URL the client
            // last used.
            UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;

            // The status is compared case-insensitively. Any other status is logged, and the
            // baseline and policy are left unchanged.
            if (string.Equals(trafficEnvelope.Status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                _lastTrafficReportAtUtc = now;
                _lastReportedRxBytes = reportRxBytes;
                _lastReportedTxBytes = reportTxBytes;
                // The policy is applied only on success, for the same transport type the report
                // used.
                ApplyTrafficPolicy(trafficEnvelope.Data?.Policy, transportType);
            }
            else
            {
                ClientLogService.Warn("MainViewModel", $"traffic/report failed; message={trafficEnvelope.Message}");
            }
        }

    /// <summary>
    /// Stores the active server if one is set, otherwise the UI selection, or 0 when there is
    /// neither. Runtime state is saved before preferences, one after the other.
    /// </summary>
    public async Task SaveConfigAsync()
    {
        _runtimeState.LicenseKey = LicenseKey;
        _runtimeState.SelectedServerId = _activeServerId > 0
            ? _activeServerId
            : SelectedServer?.Id ?? 0;

        await _runtimeStateService.SaveAsync(_runtimeState);
        await SavePreferencesAsync();
    }

    /// <summary>
    /// Returns at once when there is no tunnel, the view model is busy, a reconnect or a
    /// tunnel-loss handling is under way, or another tick is still running. Overlapping ticks are
    /// dropped, not queued.
    /// </summary>
    private async Task TickHeartbeatAsync()
    {
        if (!HasActiveTunnel || IsBusy || _autoReconnectInProgress || _handlingTunnelLoss || _heartbeatTickInProgress)
        {
            return;
        }

        if (_isSystemSuspending)
        {
            ClientLogService.Debug("MainViewModel", "heartbeat skipped because system suspend is in progress");
            return;
        }

        // With the kill switch on for this session and the network down, the tick shows a waiting
        // state instead of reporting the unreachable backend as an error.
        if (!_isNetworkCurrentlyAvailable && IsKillSwitchEnabled && _killSwitchActiveForSession)
        {
            ShowProtectedNetworkWaiting("heartbeat skipped while network unavailable");
            ClientLogService.Info("MainViewModel", "heartbeat skipped because network is unavailable and Kill switch is active.");
            return;
        }

        // Set before the first await. The finally clears it even if an exception escapes;
        // otherwise every later tick would return early.
        _heartbeatTickInProgress = true;

        try
        {
            var currentTime = DateTimeOffset.UtcNow;
            // Receives the time at which the tick started, before the status query awaits.
            DetectPossibleSleepResumeByHeartbeatGap(currentTime);
            // The transport recorded for the active connection takes precedence over the one
            // derived from the currently selected server.
            var transportType = string.IsNullOrWhiteSpace(_activeTransportType)
                ? ResolveTransportType(SelectedServer)
                : _activeTransportType;

            var tunnelStatus = await GetTransportStatusAsync(transportType);

            ClientLogService.Debug(
                "MainViewModel",
                $"heartbeat tick; transport_type={transportType}; backend_session_active={IsBackendSessionActive}; {FormatTransportStatusForLog(transportType, tunnelStatus)}; expected_exit_ip={_expectedExitIp}");

            // An OpenVPN TCP tunnel that is running but unhealthy is left alone while the kill
            // switch is active for the session or the resume grace period is on. The status shows
            // recovery, and this tick sends no heartbeat or traffic report and does no IP check.
            if (string.Equals(transportType, "openvpn_tcp", StringComparison.OrdinalIgnoreCase)
                && tunnelStatus.IsRunning
                && !tunnelStatus.IsHealthy
                && ((IsKillSwitchEnabled && _killSwitchActiveForSession) || IsTransportResumeRecoveryGraceActive()))
            {
                ClientLogService.Info(
                    "MainViewModel",
                    $"heartbeat skipped because OpenVPN is recovering; kill_switch_active={_killSwitchActiveForSession}; grace_active={IsTransportResumeRecoveryGraceActive()}; raw_state={tunnelStatus.RawState}; raw_details={tunnelStatus.RawDetails}");

                StatusMessage = Texts["openvpn_resume_recovering"];
                OnPropertyChanged(nameof(FooterText));
                return;
            }

            // A transport that is not running counts as tunnel loss. The loss message is shown
            // only for openvpn_tcp.
            if (!tunnelStatus.IsRunning)
            {
                await HandleTunnelLossAsync(
                    GetTunnelStoppedUnexpectedMessage(transportType),
                    showLossMessage: string.Equals(
                        transportType,
                        "openvpn_tcp",
                        StringComparison.OrdinalIgnoreCase));

                return;
            }

            if (IsBackendSessionActive)
            {
                var envelope = await _apiClient.SendHeartbeatAsync(BuildConfig(), SessionToken!);

                UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;

                    // The force-disconnect fields at envelope level are checked before the status,
                    // so even a non-ok response can end the connection locally.
                    if (ShouldHonorForceDisconnect(
                            envelope.ForceDisconnect,
                            envelope.Code,
                            envelope.DisconnectReason,
                            envelope.Message))
                    {
                        await ForceLocalDisconnectAsync(
                            envelope.DisconnectReason,
                            envelope.Message ?? "Session was terminated by server.");
                        return;
                    }

                // A non-ok heartbeat never tears the tunnel down here. It only counts, logs and
                // perhaps sets the status text.
                if (!string.Equals(envelope.Status, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    var message = envelope.Message ?? "Heartbeat failed.";

                    if (LooksLikeTransportFailure(envelope.Message))
                    {
                        // Reset only after a fully ok heartbeat or a recovered session.
                        // Non-transport failures leave it unchanged.
                        _heartbeatTransportFailureCount++;

                        // Used only in the log line below.
                        var tunnelStillUsable =
                            tunnelStatus.IsRunning &&
                            (tunnelStatus.IsHealthy || tunnelStatus.HasTraffic || tunnelStatus.RxBytes > 0 || tunnelStatus.TxBytes > 0);

                        ClientLogService.Warn(
                            "MainViewModel",
                            $"Heartbeat transport failure {_heartbeatTransportFailureCount}. {FormatTransportStatusForLog(transportType, tunnelStatus)}; TunnelStillUsable={tunnelStillUsable}. Message={message}");

                        ClientLogService.Debug(
                            "MainViewModel",
                            $"heartbeat transport failure kept tunnel up; count={_heartbeatTransportFailureCount}; {FormatTransportStatusForLog(transportType, tunnelStatus)}; rx={tunnelStatus.RxBytes}; tx={tunnelStatus.TxBytes}; message={message}; raw_state={tunnelStatus.RawState}; raw_details={tunnelStatus.RawDetails}");

                        // Traffic is still reported during backend failures. Its exceptions are
                        // logged and swallowed, so the tick goes on.
                        try
                        {
                            await ReportTrafficIfNeededAsync(tunnelStatus, transportType, force: false);
                        }
                        catch (Exception trafficEx)
                        {
                            ClientLogService.Warn(
                                "MainViewModel",
                                $"traffic/report during heartbeat transport failure failed; keeping VPN tunnel up. Error={trafficEx.Message}");
                        }

                        // Не разрываем VPN из-за разовой ошибки backend/control endpoint.
                        if (ShouldShowBackendUiErrorNow() && _heartbeatTransportFailureCount >= 3)
                        {
                            // Shown only once the count has reached 3 since the last reset, and
                            // only when ShouldShowBackendUiErrorNow agrees. For example, counts 1
                            // and 2 are only logged.
                            StatusMessage = BackendUnreachableStatusMessage;
                            OnPropertyChanged(nameof(FooterText));
                        }
                        else
                        {
                            ClientLogService.Info(
                                "MainViewModel",
                                $"Transient heartbeat backend error suppressed while VPN tunnel remains usable. Count={_heartbeatTransportFailureCount}; Message={message}");
                        }
                    }
                    else
                    {
                        // Other failures are shown right away unless ShouldShowBackendUiErrorNow
                        // holds them back.
                        if (ShouldShowBackendUiErrorNow())
                        {
                            StatusMessage = message;
                            OnPropertyChanged(nameof(FooterText));
                        }
                        else
                        {
                            ClientLogService.Info(
                                "MainViewModel",
                                $"Transient heartbeat error suppressed during suspend/resume/network grace period. Message={message}");
                        }
                    }

                    // Every non-ok heartbeat ends the tick here, so the policy from the heartbeat,
                    // the limit check and the exit-IP check are all skipped.
                    return;
                }

                // This second check reads the force-disconnect flag and reason from the payload
                // and passes no code or message.
                if (ShouldHonorForceDisconnect(
                        envelope.Data?.ForceDisconnect ?? false,
                        null,
                        envelope.Data?.DisconnectReason,
                        null))
                {
                    await ForceLocalDisconnectAsync(
                        envelope.Data?.DisconnectReason,
                        "Session was terminated by server.");
                    return;
                }

                if (envelope.Data?.License is not null)
                {
                    ApplyHeartbeatLicenseSnapshot(envelope.Data.License);
                }

                // On this path, exceptions from the traffic report are not caught. A failure ends
                // the tick before the policy is applied and before the failure counter is reset,
                // while the finally still runs.
                await ReportTrafficIfNeededAsync(tunnelStatus, transportType, force: false);
                // Applies the policy carried in the heartbeat payload, on top of any policy the
                // traffic report already applied.
                ApplyTrafficPolicy(envelope.Data?.Traffic?.Policy, transportType);

                // Checked after the policy is applied, so a newly received limit stops the
                // connection on this same tick.
                if (IsConnectionTemporarilyLimited)
                {
                    await StopConnectionDueToTemporaryLimitAsync(transportType);
                    return;
                }

                // The failure count is cleared only on this fully ok path and after session
                // recovery.
                _heartbeatTransportFailureCount = 0;
                ClearTransientBackendStatusMessage("heartbeat ok");
                ClientLogService.Debug("MainViewModel", "heartbeat result=ok");
            }
            else
            {
                // Without a backend session, tries to start one for the tunnel that is already
                // running. It uses the same server-id precedence as the traffic report.
                var serverId = _runtimeState.SelectedServerId > 0
                    ? _runtimeState.SelectedServerId
                    : SelectedServer?.Id ?? 0;

                if (serverId > 0)
                {
                    // When no active transport is recorded, ResolveTransportRequestForApi is used
                    // here, not ResolveTransportType.
                    var recoveredTransportType =
                        string.IsNullOrWhiteSpace(_activeTransportType)
                            ? ResolveTransportRequestForApi(SelectedServer)
                            : _activeTransportType;

                    var recoveredEnvelope = await _apiClient.StartSessionAsync(
                        BuildConfig(),
                        LicenseKey.Trim(),
                        serverId,
                        recoveredTransportType,
                        ResolveObfuscationRequestForApi(SelectedServer, recoveredTransportType),
                        null);

                    UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;

                    ClientLogService.Info(
                        "MainViewModel",
                        $"session/start recovery completed. Success={string.Equals(recoveredEnvelope.Status, "ok", StringComparison.OrdinalIgnoreCase)}; Server={serverId};");

                    // Success needs both an ok status and a data payload. Otherwise the tunnel
                    // keeps running and only the status text changes.
                    if (string.Equals(recoveredEnvelope.Status, "ok", StringComparison.OrdinalIgnoreCase)
                        && recoveredEnvelope.Data is not null)
                    {
                        SessionToken = recoveredEnvelope.Data.SessionToken;
                        _runtimeState.SessionToken = SessionToken;
                        _runtimeState.ActiveSessions = recoveredEnvelope.Data.ActiveSessions;
                        _runtimeState.MaxConcurrentSessions = recoveredEnvelope.Data.MaxConcurrentSessions;
                        _runtimeState.Lease = recoveredEnvelope.Data.Lease;
                        _tunnelOnlyMode = false;
                        _heartbeatTransportFailureCount = 0;
                        // The traffic baseline is cleared, so the next report counts as a first
                        // report: elapsed is 0 and there is no delta or interval check.
                        _lastTrafficReportAtUtc = null;
                        _lastReportedRxBytes = 0;
                        _lastReportedTxBytes = 0;
                        StatusMessage = string.Empty;

                        ClientLogService.Info(
                            "MainViewModel",
                            $"Backend session recovered. Server={serverId}.");

                        OnPropertyChanged(nameof(FooterText));
                    }
                    else
                    {
                        StatusMessage = Texts["tunnel_started_without_session"];
                        OnPropertyChanged(nameof(FooterText));
                    }
                }
                else
                {
                    OnPropertyChanged(nameof(FooterText));
                }
            }

            // Runs at most once per TunnelVerifyIntervalSeconds, and only when an expected exit IP
            // is known. The timestamp is set before the lookup, so a slow or failed lookup still
            // waits a full interval.
            if (!string.IsNullOrWhiteSpace(_expectedExitIp)
                && DateTimeOffset.UtcNow - _lastTunnelVerifyAt >= TimeSpan.FromSeconds(TunnelVerifyIntervalSeconds))
            {
                _lastTunnelVerifyAt = DateTimeOffset.UtcNow;

                var currentIp = await TryGetPublicIpSafeAsync();

                // An empty lookup result neither counts as a mismatch nor resets the counter. Two
                // mismatches with no match between them cause tunnel loss; for example, mismatch,
                // empty, mismatch still reaches 2.
                if (!string.IsNullOrWhiteSpace(currentIp)
                    && !string.Equals(currentIp, _expectedExitIp, StringComparison.OrdinalIgnoreCase))
                {
                    _tunnelVerifyFailureCount++;

                    ClientLogService.Warn(
                        "MainViewModel",
                        $"Tunnel verify mismatch {_tunnelVerifyFailureCount}/2. CurrentIp={currentIp}; ExpectedIp={_expectedExitIp}");

                    ClientLogService.Debug(
                        "MainViewModel",
                        $"tunnel verify mismatch; count={_tunnelVerifyFailureCount}; current_ip={currentIp}; expected_ip={_expectedExitIp}; raw_state={tunnelStatus.RawState}; raw_details={tunnelStatus.RawDetails}");

                    if (_tunnelVerifyFailureCount >= 2)
                    {
                        await HandleTunnelLossAsync(
                            Texts["tunnel_verify_failed"],
                            showLossMessage: true);

                        return;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(currentIp))
                {
                    // A matching IP resets the mismatch count.
                    _tunnelVerifyFailureCount = 0;
                }
            }
        }
        finally
        {
            // Cleared first, then the dependent properties and command states are announced so
            // bound controls read them again.
            _heartbeatTickInProgress = false;
            OnPropertyChanged(nameof(AreConnectionPreferencesEditable));
            OnPropertyChanged(nameof(IsKillSwitchToggleEnabled));
            OnPropertyChanged(nameof(IsObfuscationEditable));
            RaiseCommandStates();
        }
    }
}
