using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.Utilities;

namespace VellaVan.App.ViewModels;

/// <summary>
/// What happens when a tunnel drops, the network changes or the machine sleeps. With the kill
/// switch held for the session the recovery is protected: the firewall stays up and the tunnel is
/// brought back in the background. Without it, and with auto-reconnect on, the tunnel is taken
/// down, the app waits for the network and reconnects to the same server. Otherwise a dropped
/// tunnel is a plain disconnect with a message.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The tunnel adapters themselves stay up without any physical network, so they never count
    /// as one.
    /// </summary>
    private static readonly string[] VpnAdapterMarkers = [WireGuardService.TunnelName, "WireGuard", "Wintun", "TAP-Windows", "OpenVPN"];

    private void SetProtectedRecoveryActive(bool active, string reason, ServerCatalogItem? server = null, string? transport = null)
    {
        if (active)
        {
            var wasActive = _isProtectedRecoveryActive;
            _isProtectedRecoveryActive = true;
            _isProtectedRecoveryBlocked = false;
            if (server is not null)
            {
                _protectedRecoveryServerId = server.Id;
            }

            if (!string.IsNullOrWhiteSpace(transport))
            {
                _protectedRecoveryTransportType = transport;
            }

            if (!wasActive)
            {
                _protectedRecoveryBackgroundAttempt = 0;
                ClientLogService.Info("MainViewModel", $"VPN state changed: -> ProtectedReconnecting. Reason={reason}; Server={_protectedRecoveryServerId}; Transport={_protectedRecoveryTransportType}.");
            }
        }
        else
        {
            if (_isProtectedRecoveryActive)
            {
                ClientLogService.Info("MainViewModel", $"Protected recovery ended. Reason={reason}; Attempts={_protectedRecoveryBackgroundAttempt}.");
            }

            _isProtectedRecoveryActive = false;
            _isProtectedRecoveryBlocked = false;
            _protectedRecoveryServerId = 0;
            _protectedRecoveryTransportType = string.Empty;
            _protectedRecoveryBackgroundAttempt = 0;
            _protectedRecoveryNextRetryAtUtc = null;
            _protectedRecoveryRetryTimer.Stop();
            if (!_isUnprotectedAutoReconnectWaiting && _isNetworkCurrentlyAvailable)
            {
                _networkRecoveryPollTimer.Stop();
            }
        }

        UpdateServerStates();
        RaiseRecoveryStateChanged();
    }

    private void SetProtectedRecoveryBlocked(string reason, ServerCatalogItem? server, string? transport)
    {
        if (!_isProtectedRecoveryActive)
        {
            SetProtectedRecoveryActive(true, reason, server, transport);
        }
        else
        {
            RememberProtectedRecoveryTarget(server, transport);
        }

        _isProtectedRecoveryBlocked = true;
        ClientLogService.Warn("MainViewModel", $"Protected recovery blocked; kill switch keeps traffic blocked. Reason={reason}; Server={_protectedRecoveryServerId}; Transport={_protectedRecoveryTransportType}.");
        RecomputePresentation();
    }

    /// <summary>
    /// Backoff of 1, 2, 4, 8 seconds, then every ProtectedRecoveryBackgroundRetryMaxDelaySeconds
    /// until the tunnel is back or the user disconnects. The one-second retry timer fires the
    /// attempt once _protectedRecoveryNextRetryAtUtc has passed.
    /// </summary>
    private void ScheduleProtectedRecoveryBackgroundRetry(string reason, ServerCatalogItem? server, string? transport)
    {
        if (!_isProtectedRecoveryActive)
        {
            SetProtectedRecoveryActive(true, reason, server, transport);
        }
        else
        {
            RememberProtectedRecoveryTarget(server, transport);
        }

        _protectedRecoveryBackgroundAttempt++;
        var delaySeconds = Math.Min(ProtectedRecoveryBackgroundRetryMaxDelaySeconds, 1 << Math.Min(_protectedRecoveryBackgroundAttempt - 1, 4));
        _protectedRecoveryNextRetryAtUtc = DateTimeOffset.UtcNow.AddSeconds(delaySeconds);
        _protectedRecoveryRetryTimer.Start();
        ClientLogService.Info("MainViewModel", $"Protected reconnect scheduled in {delaySeconds} s. Attempt={_protectedRecoveryBackgroundAttempt}; Reason={reason}; Server={_protectedRecoveryServerId}; Transport={_protectedRecoveryTransportType}.");
    }

    private void RememberProtectedRecoveryTarget(ServerCatalogItem? server, string? transport)
    {
        if (server is not null)
        {
            _protectedRecoveryServerId = server.Id;
        }

        if (!string.IsNullOrWhiteSpace(transport))
        {
            _protectedRecoveryTransportType = transport;
        }
    }

    private async Task ProtectedRecoveryRetryTimerTickAsync()
    {
        if (!_isProtectedRecoveryActive)
        {
            _protectedRecoveryRetryTimer.Stop();
            return;
        }

        if (_protectedRecoveryBackgroundRetryInProgress || IsBusy || _isConnectAttemptInProgress || _handlingTunnelLoss || _isSystemSuspending)
        {
            return;
        }

        if (_protectedRecoveryNextRetryAtUtc is not { } dueAtUtc || DateTimeOffset.UtcNow < dueAtUtc)
        {
            return;
        }

        _protectedRecoveryNextRetryAtUtc = null;
        _protectedRecoveryRetryTimer.Stop();
        _protectedRecoveryBackgroundRetryInProgress = true;
        try
        {
            if (HasActiveTunnel)
            {
                // The tunnel is up and only the backend session is missing (session/start failed
                // under the kill switch): the heartbeat re-creates it over the tunnel, and the
                // watchdog ends the recovery once both are back.
                if (!_heartbeatTimer.IsEnabled)
                {
                    _heartbeatTimer.Interval = GetActiveHeartbeatInterval();
                    _heartbeatTimer.Start();
                }

                ClientLogService.Info("MainViewModel", "Protected recovery retry: tunnel is up, retrying the backend session through the heartbeat.");
                await TickHeartbeatAsync();
                return;
            }

            var server = _allServers.FirstOrDefault(x => x.Id == _protectedRecoveryServerId);
            var transport = _protectedRecoveryTransportType;
            if (server is null)
            {
                // Without the server there is nothing to reconnect to; the firewall stays up until
                // the user disconnects.
                SetProtectedRecoveryBlocked($"recovery server {_protectedRecoveryServerId} is no longer in the server list", null, transport);
                return;
            }

            if (!IsPhysicalNetworkReadyForReconnect())
            {
                _isNetworkCurrentlyAvailable = false;
                _lastNetworkUnavailableAtUtc = DateTimeOffset.UtcNow;
                ShowProtectedNetworkWaiting("protected retry found no physical network");
                return;
            }

            if (!await WaitForPhysicalNetworkReadyAsync(transport))
            {
                ScheduleProtectedRecoveryBackgroundRetry("VPN endpoint not reachable yet", server, transport);
                return;
            }

            // The user may have disconnected during the probes.
            if (!_isProtectedRecoveryActive || HasActiveTunnel)
            {
                return;
            }

            _isNetworkCurrentlyAvailable = true;
            _isProtectedRecoveryBlocked = false;
            RecomputePresentation();
            ClientLogService.Info("MainViewModel", $"Protected reconnect attempt {_protectedRecoveryBackgroundAttempt}. Server={server.Id}; Transport={transport}.");

            if (await RunRecoveryReconnectAsync(server, "protected recovery retry"))
            {
                // The old session could not be stopped while the firewall blocked the backend.
                await ProcessPendingSessionStopsAsync("protected reconnect");
                return;
            }

            // A failure that the connect path did not reschedule itself (it does so only for an
            // unreachable backend) gets the next backoff step here.
            if (_isProtectedRecoveryActive && _killSwitchActiveForSession && !HasActiveTunnel
                && _protectedRecoveryNextRetryAtUtc is null && _isNetworkCurrentlyAvailable)
            {
                ScheduleProtectedRecoveryBackgroundRetry("protected reconnect failed", server, transport);
            }
        }
        finally
        {
            _protectedRecoveryBackgroundRetryInProgress = false;
        }
    }

    /// <summary>
    /// No retry is scheduled while the physical network is gone: the network poll schedules one as
    /// soon as an adapter is back.
    /// </summary>
    private void ShowProtectedNetworkWaiting(string reason)
    {
        ClientLogService.Info("MainViewModel", $"Waiting for the physical network; kill switch keeps traffic blocked. Reason={reason}; ProtectedRecovery={_isProtectedRecoveryActive}.");
        if (_isProtectedRecoveryActive)
        {
            _isProtectedRecoveryBlocked = true;
            _protectedRecoveryNextRetryAtUtc = null;
            _protectedRecoveryRetryTimer.Stop();
        }

        StatusMessage = Texts["protected_recovery_footer"];
        _networkRecoveryPollTimer.Start();
        RecomputePresentation();
    }

    /// <summary>
    /// Cheap enough for the 500 ms poll: an adapter that is up, is not a tunnel and has a default
    /// gateway. Under the kill switch nothing beyond the VPN endpoints can be reached, so this
    /// cannot ask the internet.
    /// </summary>
    private static bool IsPhysicalNetworkReadyForReconnect()
    {
        try
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                var label = adapter.Name + " " + adapter.Description;
                if (VpnAdapterMarkers.Any(marker => label.Contains(marker, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (adapter.GetIPProperties().GatewayAddresses.Any(g =>
                        !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            // If the adapters cannot be read, waiting would never end; the reconnect itself finds
            // out.
            ClientLogService.Debug("MainViewModel", "physical network check failed; treating as ready; error=" + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Probes within ProtectedReconnectNetworkReadyMaxWaitSeconds, each probe in a slot of at most
    /// ProtectedReconnectNetworkReadyProbeTimeoutMilliseconds, so a reconnect does not start into
    /// a network that is still coming up.
    /// </summary>
    private async Task<bool> WaitForPhysicalNetworkReadyAsync(string? transport)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(ProtectedReconnectNetworkReadyMaxWaitSeconds);
        var probes = 0;
        while (true)
        {
            probes++;
            var slot = Task.Delay(ProtectedReconnectNetworkReadyProbeTimeoutMilliseconds);
            if (IsPhysicalNetworkReadyForReconnect() && await ProbeVpnEndpointAsync(transport))
            {
                ClientLogService.Debug("MainViewModel", $"physical network ready for reconnect; probes={probes}; transport={transport}");
                return true;
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                ClientLogService.Info("MainViewModel", $"Physical network not ready for reconnect after {probes} probes; transport={transport}.");
                return false;
            }

            await slot;
        }
    }

    /// <summary>
    /// OpenVPN connects over TCP, and the kill switch lets TCP through to its endpoints, so a TCP
    /// connect there takes the same path as the reconnect; a refused connection also proves the
    /// path. WireGuard is UDP, where a probe proves nothing, so it relies on the adapter check.
    /// Host names are skipped: DNS is blocked under the kill switch.
    /// </summary>
    private async Task<bool> ProbeVpnEndpointAsync(string? transport)
    {
        if (!string.Equals(NormalizeTransportCode(transport), "openvpn_tcp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var endpoints = KillSwitchService.ParseEndpoints(_killSwitchEndpointCandidates)
            .Where(e => e.Port > 0 && IPAddress.TryParse(e.Host, out _))
            .ToList();
        if (endpoints.Count == 0)
        {
            return true;
        }

        using var cts = new CancellationTokenSource(ProtectedReconnectNetworkReadyProbeTimeoutMilliseconds);
        var results = await Task.WhenAll(endpoints.Select(e => ProbeTcpAsync(IPAddress.Parse(e.Host), e.Port, cts.Token)));
        return results.Any(reached => reached);
    }

    private static async Task<bool> ProbeTcpAsync(IPAddress address, int port, CancellationToken token)
    {
        try
        {
            using var client = new TcpClient(address.AddressFamily);
            await client.ConnectAsync(address, port, token);
            return true;
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void CancelUnprotectedAutoReconnect(string reason)
    {
        if (_isUnprotectedAutoReconnectWaiting)
        {
            ClientLogService.Info("MainViewModel", $"Unprotected auto-reconnect cancelled. Reason={reason}; Server={_unprotectedAutoReconnectServerId}; Transport={_unprotectedAutoReconnectTransportType}.");
        }

        _isUnprotectedAutoReconnectWaiting = false;
        _unprotectedAutoReconnectServerId = 0;
        _unprotectedAutoReconnectTransportType = string.Empty;
        _unprotectedAutoReconnectConnectQueued = false;
        if (!_isProtectedRecoveryActive && _isNetworkCurrentlyAvailable)
        {
            _networkRecoveryPollTimer.Stop();
        }

        RaiseRecoveryStateChanged();
    }

    /// <summary>
    /// Without the kill switch a dead tunnel would leak nothing but carry nothing either, so it is
    /// taken down and the app waits for the network. The old session is queued for a stop: the
    /// backend may not be reachable right now.
    /// </summary>
    private async Task EnterUnprotectedAutoReconnectWaitAsync(string message, ServerCatalogItem server, string transport, string reason)
    {
        if (_unprotectedNetworkDisconnectInProgress)
        {
            return;
        }

        _unprotectedNetworkDisconnectInProgress = true;
        var wasBusy = IsBusy;
        IsBusy = true;
        try
        {
            ClientLogService.Info("MainViewModel", $"VPN state changed: Connected -> WaitingForNetwork. Reason={reason}; Server={server.Id}; Transport={transport}.");
            if (!string.IsNullOrWhiteSpace(SessionToken))
            {
                AddPendingSessionStop(SessionToken, reason);
            }

            await EnsureTransportStoppedAsync(transport, reason);
            await ClearActiveConnectionStateAsync(rollbackKillSwitch: true);

            _unprotectedAutoReconnectServerId = server.Id;
            _unprotectedAutoReconnectTransportType = transport;
            _isUnprotectedAutoReconnectWaiting = true;
            StatusMessage = message;
            RaiseRecoveryStateChanged();
            _networkRecoveryPollTimer.Start();
            if (IsPhysicalNetworkReadyForReconnect())
            {
                QueueUnprotectedAutoReconnect(reason + "; network ready");
            }
        }
        finally
        {
            _unprotectedNetworkDisconnectInProgress = false;
            IsBusy = wasBusy;
        }
    }

    private void QueueUnprotectedAutoReconnect(string reason)
    {
        if (!_isUnprotectedAutoReconnectWaiting || _unprotectedAutoReconnectConnectQueued)
        {
            return;
        }

        _unprotectedAutoReconnectConnectQueued = true;
        ClientLogService.Info("MainViewModel", $"Unprotected auto-reconnect queued. Reason={reason}; Server={_unprotectedAutoReconnectServerId}; Transport={_unprotectedAutoReconnectTransportType}.");
        PostToUi("unprotected auto-reconnect", RunUnprotectedAutoReconnectAsync);
    }

    /// <summary>
    /// One attempt per network return. A failed attempt ends the wait and leaves the connect
    /// error on screen, rather than retrying against a server that refuses.
    /// </summary>
    private async Task RunUnprotectedAutoReconnectAsync()
    {
        try
        {
            await Task.Delay(OpenVpnFastNetworkReconnectDelayMilliseconds);
            if (!_isUnprotectedAutoReconnectWaiting || IsBusy || HasActiveTunnel || _isConnectAttemptInProgress)
            {
                return;
            }

            if (!await WaitForPhysicalNetworkReadyAsync(_unprotectedAutoReconnectTransportType) || !_isUnprotectedAutoReconnectWaiting)
            {
                // Still waiting; the poll or the next network event queues another try.
                return;
            }

            var server = _allServers.FirstOrDefault(x => x.Id == _unprotectedAutoReconnectServerId);
            if (server is null)
            {
                ClientLogService.Warn("MainViewModel", $"Unprotected auto-reconnect dropped: server {_unprotectedAutoReconnectServerId} is no longer in the server list.");
                CancelUnprotectedAutoReconnect("server no longer listed");
                StatusMessage = Texts["unprotected_network_lost_disconnected"];
                return;
            }

            // The session of the dropped tunnel still counts against the licence's concurrent
            // sessions, so it is stopped before the new one starts.
            await ProcessPendingSessionStopsAsync("before unprotected auto-reconnect");
            if (!_isUnprotectedAutoReconnectWaiting)
            {
                return;
            }

            if (await RunRecoveryReconnectAsync(server, "unprotected auto-reconnect"))
            {
                CancelUnprotectedAutoReconnect("reconnected");
                return;
            }

            if (_isUnprotectedAutoReconnectWaiting)
            {
                CancelUnprotectedAutoReconnect("reconnect failed");
                if (string.IsNullOrWhiteSpace(StatusMessage))
                {
                    StatusMessage = Texts["unprotected_network_lost_disconnected"];
                }
            }
        }
        finally
        {
            _unprotectedAutoReconnectConnectQueued = false;
        }
    }

    /// <summary>
    /// The one path by which recovery reconnects: the connect pipeline with
    /// _autoReconnectInProgress set, which makes it keep the kill switch and the recovery state.
    /// _transportReconnectInProgress keeps a second recovery from starting meanwhile.
    /// </summary>
    private async Task<bool> RunRecoveryReconnectAsync(ServerCatalogItem server, string reason)
    {
        if (Interlocked.CompareExchange(ref _transportReconnectInProgress, 1, 0) != 0)
        {
            return false;
        }

        _autoReconnectInProgress = true;
        RaiseRecoveryStateChanged();
        try
        {
            ClientLogService.Info("MainViewModel", $"Recovery reconnect started. Reason={reason}; Server={server.Id}.");
            await ConnectInternalAsync(server);
        }
        finally
        {
            _autoReconnectInProgress = false;
            Interlocked.Exchange(ref _transportReconnectInProgress, 0);
            RaiseRecoveryStateChanged();
        }

        return HasActiveTunnel;
    }

    private void RaiseRecoveryStateChanged()
    {
        OnPropertyChanged(nameof(AreConnectionPreferencesEditable));
        OnPropertyChanged(nameof(IsKillSwitchToggleEnabled));
        OnPropertyChanged(nameof(IsObfuscationEditable));
        RaiseCommandStates();
        RecomputePresentation();
    }

    private async Task HandleTunnelLossAsync(string message, bool showLossMessage)
    {
        if (_handlingTunnelLoss || !HasActiveTunnel)
        {
            return;
        }

        _handlingTunnelLoss = true;
        // Busy keeps the user's disconnect out until the recovery state is set; a disconnect in the
        // middle would be undone by the recovery armed afterwards.
        var wasBusy = IsBusy;
        IsBusy = true;
        try
        {
            var transport = string.IsNullOrWhiteSpace(_activeTransportType) ? ResolveTransportType(SelectedServer) : _activeTransportType;
            var serverId = _activeServerId;
            var server = _allServers.FirstOrDefault(x => x.Id == serverId);
            var protectedRecovery = IsKillSwitchEnabled && _killSwitchActiveForSession;
            var autoReconnect = !protectedRecovery && IsAutoReconnectEnabled && server is not null;
            ClientLogService.Warn("MainViewModel", $"Tunnel lost. Transport={transport}; Server={serverId}; Recovery={(protectedRecovery ? "protected" : autoReconnect ? "auto-reconnect" : "none")}; Message={message}");
            ResetOpenVpnPassiveRecovery();
            await CaptureNetworkSnapshotAsync("tunnel lost: " + message);

            if (protectedRecovery)
            {
                // The firewall stays up. The backend is out of reach until the tunnel is back, so
                // the old session is stopped after the reconnect.
                if (!string.IsNullOrWhiteSpace(SessionToken))
                {
                    AddPendingSessionStop(SessionToken, "tunnel lost");
                }

                await EnsureTransportStoppedAsync(transport, "tunnel lost");
                await ClearActiveConnectionStateAsync(rollbackKillSwitch: false);
                SetProtectedRecoveryActive(true, "tunnel lost", server, transport);
                _protectedRecoveryServerId = serverId;
                StatusMessage = showLossMessage ? message : Texts["protected_recovery_footer"];
                if (IsPhysicalNetworkReadyForReconnect())
                {
                    _isNetworkCurrentlyAvailable = true;
                    ScheduleProtectedRecoveryBackgroundRetry("tunnel lost", server, transport);
                }
                else
                {
                    _isNetworkCurrentlyAvailable = false;
                    _lastNetworkUnavailableAtUtc = DateTimeOffset.UtcNow;
                    ShowProtectedNetworkWaiting("tunnel lost while the physical network is unavailable");
                }

                RecomputePresentation();
                return;
            }

            if (autoReconnect)
            {
                await EnterUnprotectedAutoReconnectWaitAsync(
                    showLossMessage ? message : Texts["unprotected_auto_reconnect_waiting"],
                    server!,
                    transport,
                    "tunnel lost");
                return;
            }

            await DisconnectInternalAsync();
            StatusMessage = message;
            RecomputePresentation();
        }
        finally
        {
            _handlingTunnelLoss = false;
            IsBusy = wasBusy;
        }
    }

    private string GetTunnelStoppedUnexpectedMessage(string transportType)
    {
        var name = GetTransportDisplayName(transportType ?? string.Empty);
        return string.Equals(Language, "ru", StringComparison.OrdinalIgnoreCase)
            ? $"Соединение {name} неожиданно остановилось"
            : $"The {name} connection stopped unexpectedly";
    }

    private void StartTransportWatchdogIfNeeded(string transport)
    {
        var normalized = NormalizeTransportCode(transport);
        if (normalized is not ("openvpn_tcp" or "wireguard"))
        {
            ClientLogService.Debug("MainViewModel", "transport watchdog not started; transport=" + normalized);
            return;
        }

        ResetOpenVpnPassiveRecovery();
        if (!_transportWatchdogTimer.IsEnabled)
        {
            _transportWatchdogTimer.Start();
            ClientLogService.Debug("MainViewModel", $"transport watchdog started; transport={normalized}; interval_s={TransportWatchdogIntervalSeconds}");
        }
    }

    private async Task TransportWatchdogTickAsync(string source)
    {
        if (!HasActiveTunnel)
        {
            _transportWatchdogTimer.Stop();
            return;
        }

        if (_transportWatchdogTickInProgress || IsBusy || _autoReconnectInProgress || _handlingTunnelLoss || _isConnectAttemptInProgress || _isSystemSuspending)
        {
            return;
        }

        _transportWatchdogTickInProgress = true;
        try
        {
            var transport = NormalizeTransportCode(_activeTransportType);
            var status = await GetTransportStatusAsync(transport);
            // The user may have disconnected while the status was read.
            if (!HasActiveTunnel || IsBusy || _handlingTunnelLoss)
            {
                return;
            }

            ClientLogService.Debug("MainViewModel", $"transport watchdog tick; source={source}; {FormatTransportStatusForLog(transport, status)}; unhealthy_count={_openVpnUnhealthyWatchdogCount}; passive_recovery={_openVpnPassiveRecoveryActive}");

            if (!status.IsRunning)
            {
                await HandleTunnelLossAsync(
                    GetTunnelStoppedUnexpectedMessage(transport),
                    showLossMessage: transport == "openvpn_tcp");
                return;
            }

            if (transport != "openvpn_tcp" || status.IsHealthy)
            {
                if (_openVpnPassiveRecoveryActive || _openVpnUnhealthyWatchdogCount > 0)
                {
                    ClientLogService.Info("MainViewModel", $"OpenVPN is connected again. PassiveRecovery={_openVpnPassiveRecoveryActive}; UnhealthyTicks={_openVpnUnhealthyWatchdogCount}.");
                    ResetOpenVpnPassiveRecovery();
                    ClearTransientBackendStatusMessage("openvpn recovered");
                }

                // Protected recovery with the tunnel kept up ends once the session is back too.
                if (_isProtectedRecoveryActive && status.IsHealthy && IsBackendSessionActive)
                {
                    SetProtectedRecoveryActive(false, "tunnel and backend session are back");
                    ClearTransientBackendStatusMessage("protected recovery ended");
                }

                return;
            }

            await ContinueOpenVpnPassiveRecoveryAsync(status, source);
        }
        finally
        {
            _transportWatchdogTickInProgress = false;
        }
    }

    /// <summary>
    /// A running OpenVPN that is not connected usually recovers on its own, except that with
    /// --management-hold it waits in HOLD after every internal restart until released. So the
    /// release is sent every OpenVpnPassiveHoldReleaseIntervalSeconds. Recovery is given up when
    /// the state has not moved for the stale limit (a network change in the last
    /// OpenVpnPassiveRecoveryNetworkChangeSeconds holds that off) or after the total limit; the
    /// drop is then handled as a tunnel loss.
    /// </summary>
    private async Task ContinueOpenVpnPassiveRecoveryAsync(TransportRuntimeStatus status, string source)
    {
        _openVpnUnhealthyWatchdogCount++;
        if (_openVpnUnhealthyWatchdogCount < OpenVpnUnhealthyWatchdogThreshold)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var signature = status.RawState ?? string.Empty;
        if (!_openVpnPassiveRecoveryActive)
        {
            _openVpnPassiveRecoveryActive = true;
            _openVpnPassiveRecoveryStartedAtUtc = now;
            _openVpnPassiveRecoveryLastStatusChangeAtUtc = now;
            _openVpnPassiveRecoveryLastSignature = signature;
            ClientLogService.Warn("MainViewModel", $"OpenVPN not connected for {_openVpnUnhealthyWatchdogCount} watchdog ticks; passive recovery started. Source={source}; State={signature}.");
            StatusMessage = Texts["openvpn_resume_recovering"];
        }
        else if (!string.Equals(signature, _openVpnPassiveRecoveryLastSignature, StringComparison.Ordinal))
        {
            ClientLogService.Debug("MainViewModel", $"openvpn passive recovery state change; {_openVpnPassiveRecoveryLastSignature} -> {signature}");
            _openVpnPassiveRecoveryLastSignature = signature;
            _openVpnPassiveRecoveryLastStatusChangeAtUtc = now;
        }

        var recentNetworkChange = now - _openVpnPassiveRecoveryLastNetworkChangeAtUtc < TimeSpan.FromSeconds(OpenVpnPassiveRecoveryNetworkChangeSeconds);
        var stale = !recentNetworkChange && now - _openVpnPassiveRecoveryLastStatusChangeAtUtc >= TimeSpan.FromSeconds(OpenVpnPassiveRecoveryStaleSeconds);
        var overLimit = now - _openVpnPassiveRecoveryStartedAtUtc >= TimeSpan.FromSeconds(OpenVpnPassiveRecoveryMaxTotalSeconds);
        if (stale || overLimit)
        {
            ClientLogService.Warn("MainViewModel", $"OpenVPN passive recovery given up. Stale={stale}; OverTotalLimit={overLimit}; State={signature}; Elapsed={(now - _openVpnPassiveRecoveryStartedAtUtc).TotalSeconds:0} s.");
            await HandleTunnelLossAsync(GetTunnelStoppedUnexpectedMessage("openvpn_tcp"), showLossMessage: true);
            return;
        }

        if (string.Equals(signature, "HOLD", StringComparison.OrdinalIgnoreCase)
            && now - _openVpnPassiveRecoveryLastHoldReleaseAtUtc >= TimeSpan.FromSeconds(OpenVpnPassiveHoldReleaseIntervalSeconds))
        {
            _openVpnPassiveRecoveryLastHoldReleaseAtUtc = now;
            await _openVpnService.ReleaseHoldAsync("passive recovery; source=" + source);
        }
    }

    private void ResetOpenVpnPassiveRecovery()
    {
        _openVpnUnhealthyWatchdogCount = 0;
        _openVpnPassiveRecoveryActive = false;
        _openVpnPassiveRecoveryStartedAtUtc = DateTimeOffset.MinValue;
        _openVpnPassiveRecoveryLastStatusChangeAtUtc = DateTimeOffset.MinValue;
        _openVpnPassiveRecoveryLastHoldReleaseAtUtc = DateTimeOffset.MinValue;
        _openVpnPassiveRecoveryLastSignature = string.Empty;
    }

    /// <summary>
    /// Runs only while something waits on the network: a network that is gone, protected recovery
    /// with no retry scheduled, or an unprotected auto-reconnect.
    /// </summary>
    private void NetworkRecoveryPollTimerTick()
    {
        if (!IsPhysicalNetworkReadyForReconnect())
        {
            if (_isNetworkCurrentlyAvailable)
            {
                _isNetworkCurrentlyAvailable = false;
                _lastNetworkUnavailableAtUtc = DateTimeOffset.UtcNow;
                ClientLogService.Info("MainViewModel", "Physical network lost (poll).");
            }

            return;
        }

        if (!_isNetworkCurrentlyAvailable)
        {
            HandleNetworkRestored("poll");
        }

        // A tunnel kept up without a session and without the heartbeat (session/start failed under
        // the kill switch while the network was down) also needs the retry, which starts the heartbeat.
        var protectedRetryMissing = _isProtectedRecoveryActive && (!HasActiveTunnel || !_heartbeatTimer.IsEnabled)
            && _protectedRecoveryNextRetryAtUtc is null && !_protectedRecoveryBackgroundRetryInProgress;
        if (protectedRetryMissing && !_isSystemSuspending)
        {
            ScheduleProtectedRecoveryBackgroundRetry("physical network ready (poll)", null, null);
        }

        if (_isUnprotectedAutoReconnectWaiting)
        {
            QueueUnprotectedAutoReconnect("physical network ready (poll)");
        }
        else if (!protectedRetryMissing || _isSystemSuspending)
        {
            _networkRecoveryPollTimer.Stop();
        }
    }

    private void HandleNetworkRestored(string source)
    {
        var now = DateTimeOffset.UtcNow;
        var wasUnavailable = !_isNetworkCurrentlyAvailable;
        _isNetworkCurrentlyAvailable = true;
        SuppressBackendUiErrorsUntil(now.AddSeconds(OpenVpnPassiveRecoveryNetworkChangeSeconds));
        ClientLogService.Info("MainViewModel", $"Physical network available. Source={source}; OfflineSeconds={(wasUnavailable && _lastNetworkUnavailableAtUtc != DateTimeOffset.MinValue ? (now - _lastNetworkUnavailableAtUtc).TotalSeconds : 0):0}.");

        QueueKillSwitchAllowlistRefresh("network restored");
        if (_isProtectedRecoveryActive && !HasActiveTunnel && !_protectedRecoveryBackgroundRetryInProgress)
        {
            // A fresh network deserves a prompt attempt, not the backoff of the failures before.
            _protectedRecoveryBackgroundAttempt = 0;
            ScheduleProtectedRecoveryBackgroundRetry("network restored", null, null);
        }
        else if (HasActiveTunnel && wasUnavailable && IsOpenVpnTransport(_activeTransportType))
        {
            QueueOpenVpnFastRestart(OpenVpnFastNetworkReconnectDelayMilliseconds, "network restored");
        }

        if (_isUnprotectedAutoReconnectWaiting)
        {
            QueueUnprotectedAutoReconnect("network restored");
        }

        if (HasActiveTunnel && !_isProtectedRecoveryActive)
        {
            ClearTransientBackendStatusMessage("network restored");
        }

        RecomputePresentation();
    }

    private async Task HandleNetworkLostAsync(string source)
    {
        var now = DateTimeOffset.UtcNow;
        _isNetworkCurrentlyAvailable = false;
        _lastNetworkUnavailableAtUtc = now;
        SuppressBackendUiErrorsUntil(now.AddSeconds(OpenVpnPassiveRecoveryNetworkChangeSeconds));
        _networkRecoveryPollTimer.Start();
        ClientLogService.Info("MainViewModel", $"Physical network unavailable. Source={source}; HasActiveTunnel={HasActiveTunnel}; KillSwitchActive={_killSwitchActiveForSession}.");

        if (IsKillSwitchEnabled && _killSwitchActiveForSession && (HasActiveTunnel || _isProtectedRecoveryActive))
        {
            ShowProtectedNetworkWaiting("network lost (" + source + ")");
            return;
        }

        if (HasActiveTunnel && IsAutoReconnectEnabled && !IsBusy && !_isConnectAttemptInProgress && !_handlingTunnelLoss)
        {
            var server = _allServers.FirstOrDefault(x => x.Id == _activeServerId);
            if (server is not null)
            {
                await EnterUnprotectedAutoReconnectWaitAsync(Texts["unprotected_auto_reconnect_waiting"], server, _activeTransportType, "network lost");
            }
        }
    }

    private void SuppressBackendUiErrorsUntil(DateTimeOffset untilUtc)
    {
        if (untilUtc > _suppressBackendUiErrorsUntilUtc)
        {
            _suppressBackendUiErrorsUntilUtc = untilUtc;
        }
    }

    private static bool IsOpenVpnTransport(string? transport)
        => string.Equals(NormalizeTransportCode(transport), "openvpn_tcp", StringComparison.OrdinalIgnoreCase);

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            // Set at once, off the UI thread, so a heartbeat or watchdog tick that is already
            // queued skips instead of reading the freezing tunnel as lost.
            _isSystemSuspending = true;
            ClientLogService.Info("MainViewModel", "System suspend.");
            PostToUi("power suspend", ReportTrafficBeforeSuspendAsync);
        }
        else if (e.Mode == PowerModes.Resume)
        {
            _isSystemSuspending = false;
            ClientLogService.Info("MainViewModel", "System resume.");
            PostToUi("power resume", () =>
            {
                OpenTransportResumeGrace("power resume");
                QueueResumeRecoveryChecks("power resume");
            });
        }
    }

    /// <summary>
    /// The counters of the time before sleep are lost if the tunnel does not come back, so they
    /// are sent now, unless the last report is younger than the usual minimum interval.
    /// </summary>
    private async Task ReportTrafficBeforeSuspendAsync()
    {
        if (!HasActiveTunnel || !IsBackendSessionActive)
        {
            return;
        }

        if (_lastTrafficReportAtUtc is { } lastReportAtUtc
            && DateTimeOffset.UtcNow - lastReportAtUtc < TimeSpan.FromSeconds(MinTrafficReportIntervalSeconds))
        {
            return;
        }

        var transport = _activeTransportType;
        var status = await GetTransportStatusAsync(transport);
        await ReportTrafficIfNeededAsync(status, transport, force: true, timeoutSeconds: 5);
    }

    /// <summary>
    /// For one verify interval after a resume the tunnel is expected to be recovering: backend
    /// errors are not shown, a non-connected OpenVPN is left to recover, and the next exit-IP check
    /// waits the full interval.
    /// </summary>
    private void OpenTransportResumeGrace(string reason)
    {
        var now = DateTimeOffset.UtcNow;
        _transportResumeRecoveryGraceUntilUtc = now.AddSeconds(TunnelVerifyIntervalSeconds);
        SuppressBackendUiErrorsUntil(_transportResumeRecoveryGraceUntilUtc);
        _lastTunnelVerifyAt = now;
        _tunnelVerifyFailureCount = 0;
        _lastHeartbeatTickAtUtc = now;
        ClientLogService.Info("MainViewModel", $"Transport resume grace opened for {TunnelVerifyIntervalSeconds} s. Reason={reason}; HasActiveTunnel={HasActiveTunnel}; Transport={_activeTransportType}.");
    }

    private void QueueResumeRecoveryChecks(string reason)
    {
        if (HasActiveTunnel)
        {
            if (IsOpenVpnTransport(_activeTransportType))
            {
                QueueOpenVpnFastRestart(OpenVpnFastResumeReconnectDelayMilliseconds, reason);
            }
            else
            {
                QueueNetworkWatchdogTick(reason, OpenVpnFastResumeReconnectDelayMilliseconds);
            }
        }

        QueueKillSwitchAllowlistRefresh(reason);
        if (_isProtectedRecoveryActive || _isUnprotectedAutoReconnectWaiting)
        {
            _networkRecoveryPollTimer.Start();
        }
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        var available = e.IsAvailable;
        PostToUi("network availability changed", async () =>
        {
            if (available)
            {
                HandleNetworkRestored("availability event");
            }
            else
            {
                await HandleNetworkLostAsync("availability event");
            }
        });
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        PostToUi("network address changed", () =>
        {
            _openVpnPassiveRecoveryLastNetworkChangeAtUtc = DateTimeOffset.UtcNow;
            // The connect itself brings tunnel adapters up; those changes are its own.
            if (_isConnectAttemptInProgress || (!HasActiveTunnel && !_isProtectedRecoveryActive && !_isUnprotectedAutoReconnectWaiting))
            {
                return;
            }

            ClientLogService.Debug("MainViewModel", $"network address changed; has_active_tunnel={HasActiveTunnel}; transport={_activeTransportType}; protected_recovery={_isProtectedRecoveryActive}; unprotected_waiting={_isUnprotectedAutoReconnectWaiting}");
            QueueKillSwitchAllowlistRefresh("network address changed");
            if (HasActiveTunnel)
            {
                if (IsOpenVpnTransport(_activeTransportType))
                {
                    QueueOpenVpnFastRestart(OpenVpnFastNetworkReconnectDelayMilliseconds, "network address changed");
                }
                else
                {
                    QueueNetworkWatchdogTick("network address changed", OpenVpnFastNetworkReconnectDelayMilliseconds);
                }
            }

            if (!_isNetworkCurrentlyAvailable || _isProtectedRecoveryActive || _isUnprotectedAutoReconnectWaiting)
            {
                _networkRecoveryPollTimer.Start();
            }
        });
    }

    /// <summary>
    /// After a network change or a resume, once the adapters have settled, OpenVPN's old TCP
    /// connection cannot be trusted: if it is not connected, the unhealthy threshold is skipped and
    /// passive recovery starts at once (releasing its HOLD restarts the connection); if the process
    /// is gone, the loss is handled. A connected OpenVPN is left alone.
    /// </summary>
    private void QueueOpenVpnFastRestart(int delayMilliseconds, string reason)
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _lastOpenVpnFastNetworkRestartQueuedAtUtc < TimeSpan.FromSeconds(OpenVpnFastNetworkReconnectThrottleSeconds))
        {
            return;
        }

        _lastOpenVpnFastNetworkRestartQueuedAtUtc = now;
        ClientLogService.Debug("MainViewModel", $"openvpn fast restart check queued; delay_ms={delayMilliseconds}; reason={reason}");
        PostToUi("openvpn fast restart", async () =>
        {
            await Task.Delay(delayMilliseconds);
            if (!HasActiveTunnel || !IsOpenVpnTransport(_activeTransportType) || _isConnectAttemptInProgress || _handlingTunnelLoss)
            {
                return;
            }

            _openVpnUnhealthyWatchdogCount = Math.Max(_openVpnUnhealthyWatchdogCount, OpenVpnUnhealthyWatchdogThreshold - 1);
            await TransportWatchdogTickAsync(reason);
        });
    }

    private void QueueNetworkWatchdogTick(string source, int delayMilliseconds)
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _lastNetworkWatchdogQueuedAtUtc < TimeSpan.FromSeconds(OpenVpnFastNetworkReconnectThrottleSeconds))
        {
            return;
        }

        _lastNetworkWatchdogQueuedAtUtc = now;
        PostToUi("network watchdog tick", async () =>
        {
            await Task.Delay(delayMilliseconds);
            await TransportWatchdogTickAsync(source);
        });
    }

    /// <summary>
    /// HOLD and state lines from OpenVPN's management interface trigger a watchdog tick right away
    /// instead of up to TransportWatchdogIntervalSeconds later, at most once per hold-release
    /// interval.
    /// </summary>
    private void OnOpenVpnRuntimeLineReceived(object? sender, string line)
    {
        var isHold = line?.StartsWith(">HOLD:", StringComparison.Ordinal) == true;
        if (!isHold && line?.StartsWith(">STATE:", StringComparison.Ordinal) != true)
        {
            return;
        }

        PostToUi("openvpn runtime line", async () =>
        {
            // During a connect, OpenVpnService releases its own hold.
            if (!HasActiveTunnel || !IsOpenVpnTransport(_activeTransportType) || _isConnectAttemptInProgress)
            {
                return;
            }

            var now = DateTimeOffset.UtcNow;
            if (now - _lastOpenVpnFastWatchdogQueuedAtUtc < TimeSpan.FromSeconds(OpenVpnPassiveHoldReleaseIntervalSeconds))
            {
                return;
            }

            _lastOpenVpnFastWatchdogQueuedAtUtc = now;
            await TransportWatchdogTickAsync(isHold ? "openvpn hold" : "openvpn state");
        });
    }

    /// <summary>
    /// A DispatcherTimer does not tick while the machine sleeps, so a gap of more than two
    /// heartbeat intervals means a sleep whose PowerModeChanged never arrived (or whose watcher
    /// could not be registered); it is then handled as a resume.
    /// </summary>
    private void DetectPossibleSleepResumeByHeartbeatGap(DateTimeOffset now)
    {
        var last = _lastHeartbeatTickAtUtc;
        _lastHeartbeatTickAtUtc = now;
        if (last is null)
        {
            return;
        }

        var gap = now - last.Value;
        if (gap < _heartbeatTimer.Interval * 2 + TimeSpan.FromSeconds(TransportWatchdogIntervalSeconds)
            || IsTransportResumeRecoveryGraceActive()
            || now - _lastHeartbeatGapResumeQueuedAtUtc < TimeSpan.FromSeconds(TunnelVerifyIntervalSeconds))
        {
            return;
        }

        _lastHeartbeatGapResumeQueuedAtUtc = now;
        ClientLogService.Info("MainViewModel", $"Heartbeat gap of {gap.TotalSeconds:0} s; handling as a resume from sleep.");
        OpenTransportResumeGrace("heartbeat gap");
        QueueResumeRecoveryChecks("heartbeat gap");
    }

    private bool IsTransportResumeRecoveryGraceActive() => DateTimeOffset.UtcNow < _transportResumeRecoveryGraceUntilUtc;

    /// <summary>
    /// Re-applies the kill switch's allowed endpoints after the network changes while it holds for
    /// the session (a new network can reset the firewall profiles). Address changes come in bursts:
    /// one refresh per throttle window, run after the adapters settle; a later one supersedes an
    /// earlier one that is still waiting for the semaphore.
    /// </summary>
    private void QueueKillSwitchAllowlistRefresh(string reason)
    {
        if (!_killSwitchActiveForSession || _killSwitchEndpointCandidates.Count == 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (now - _lastKillSwitchAllowlistRefreshQueuedAtUtc < TimeSpan.FromSeconds(OpenVpnFastNetworkReconnectThrottleSeconds))
        {
            return;
        }

        _lastKillSwitchAllowlistRefreshQueuedAtUtc = now;
        var version = Interlocked.Increment(ref _killSwitchAllowlistRefreshVersion);
        PostToUi("kill switch allowlist refresh", () => RefreshKillSwitchAllowlistAsync(version, reason));
    }

    private async Task RefreshKillSwitchAllowlistAsync(long version, string reason)
    {
        await Task.Delay(OpenVpnFastNetworkReconnectDelayMilliseconds);
        await _killSwitchAllowlistRefreshSemaphore.WaitAsync();
        try
        {
            // A disconnect meanwhile has lifted the kill switch, and re-applying it would block
            // the user's network.
            if (version != Interlocked.Read(ref _killSwitchAllowlistRefreshVersion) || !_killSwitchActiveForSession)
            {
                return;
            }

            var endpoints = _killSwitchEndpointCandidates.ToList();
            var result = await _killSwitchService.ActivateAsync(endpoints, "allowlist refresh: " + reason);
            if (result.Success)
            {
                ClientLogService.Info("KillSwitch", $"Allowlist refreshed. Reason={reason}; Endpoints={string.Join(",", endpoints)}");
            }
            else
            {
                ClientLogService.Warn("KillSwitch", $"Allowlist refresh failed. Reason={reason}; Message={result.Message}");
            }
        }
        finally
        {
            _killSwitchAllowlistRefreshSemaphore.Release();
        }
    }

    /// <summary>
    /// System and OpenVPN events arrive on other threads; everything that touches bound state runs
    /// on the UI thread. Failures are logged, since nothing awaits these.
    /// </summary>
    private static void PostToUi(string source, Func<Task> work)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                ClientLogService.Error("MainViewModel", source + " failed.", ex);
            }
        });
    }

    private static void PostToUi(string source, Action work)
        => PostToUi(source, () =>
        {
            work();
            return Task.CompletedTask;
        });
}
