using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.Utilities;

namespace VellaVan.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Asks the backend for the profile. When the backend cannot be reached, the last profile
    /// fetched for the same server (and, unless "auto" was asked for, the same transport) is used
    /// instead; that is what lets a protected reconnect come back while the kill switch blocks the
    /// API. Any other error, licence errors included, goes back to the caller untouched.
    /// </summary>
    private async Task<(VpnProfileData? Profile, bool UsedCached, string Error)> ResolveProfileForConnectAsync(
        ServerCatalogItem server,
        WireGuardKeyPairResult? keyPair,
        string transport,
        string obfuscation)
    {
        ApiEnvelope<VpnProfileData> response = await _apiClient.GetVpnProfileAsync(
            BuildConfig(),
            LicenseKey.Trim(),
            server.Id,
            transport,
            obfuscation,
            keyPair?.PublicKey);
        UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;

        if (string.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase) && response.Data is not null)
        {
            return (response.Data, false, string.Empty);
        }

        string error = string.IsNullOrWhiteSpace(response.Message) ? "Profile request failed." : response.Message!;
        VpnProfileData? cached = _runtimeState.LastProfile;
        if (LooksLikeTransportFailure(error) && cached is not null)
        {
            string cachedTransport = ResolveTransportType(server, cached, transport);
            bool transportMatches = string.Equals(transport, "auto", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cachedTransport, transport, StringComparison.OrdinalIgnoreCase);
            if (transportMatches && IsProfileUsable(cached, server.Id, cachedTransport))
            {
                ClientLogService.Warn("MainViewModel", $"vpn/profile unavailable; using cached profile. Server={server.Id}; transport={cachedTransport}; error={NormalizeLogValue(error)}");
                return (cached, true, error);
            }

            ClientLogService.Info("MainViewModel", $"vpn/profile unavailable and cached profile does not fit; server={server.Id}; cached_server={cached.Server.Id}; cached_transport={cachedTransport}; requested_transport={transport}");
        }

        ClientLogService.Warn("MainViewModel", $"vpn/profile failed; server={server.Id}; code={response.Code}; error={NormalizeLogValue(error)}");
        return (null, false, error);
    }

    /// <summary>
    /// A profile is usable when it was issued for this server (a profile without a server id is
    /// trusted) and carries the configuration text of the transport that will be started.
    /// </summary>
    private bool IsProfileUsable(VpnProfileData? profile, int serverId, string transport)
    {
        if (profile is null)
        {
            return false;
        }

        if (profile.Server.Id > 0 && profile.Server.Id != serverId)
        {
            return false;
        }

        return NormalizeTransportCode(transport) switch
        {
            "wireguard" => !string.IsNullOrWhiteSpace(profile.WgProfile?.Content),
            "openvpn_tcp" => !string.IsNullOrWhiteSpace(GetOpenVpnProfileContent(profile)),
            _ => false,
        };
    }

    /// <summary>
    /// The .ovpn text comes from openvpn_profile.content, else from the transport config
    /// ("profile_content", or "profile_content_base64" decoded as UTF-8).
    /// </summary>
    private static string GetOpenVpnProfileContent(VpnProfileData profile)
    {
        if (!string.IsNullOrWhiteSpace(profile.OpenVpnProfile?.Content))
        {
            return profile.OpenVpnProfile.Content;
        }

        string? plain = TransportConfigString(profile.Transport, "profile_content");
        if (!string.IsNullOrWhiteSpace(plain))
        {
            return plain;
        }

        string? encoded = TransportConfigString(profile.Transport, "profile_content_base64");
        if (string.IsNullOrWhiteSpace(encoded))
        {
            return string.Empty;
        }

        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Trim()));
        }
        catch (FormatException)
        {
            ClientLogService.Warn("MainViewModel", "profile_content_base64 is not valid base64; OpenVPN profile ignored.");
            return string.Empty;
        }
    }

    private OpenVpnConnectRequest BuildOpenVpnConnectRequest(
        VpnProfileData profile,
        string requestedObfuscationMode,
        string resolvedObfuscationType,
        string resolvedObfuscationLabel)
    {
        OpenVpnProfile ovpn = profile.OpenVpnProfile;
        TransportObfuscationSettings? obf = ovpn.Obfuscation;

        string remoteHost = FirstNonBlank(ovpn.RemoteHost, TransportConfigString(profile.Transport, "remote_host"));
        int remotePort = ovpn.RemotePort > 0
            ? ovpn.RemotePort
            : int.TryParse(TransportConfigString(profile.Transport, "remote_port"), out int configPort) ? configPort : 0;

        var request = new OpenVpnConnectRequest
        {
            ProfileContent = GetOpenVpnProfileContent(profile),
            AuthUsername = FirstNonBlank(ovpn.AuthUsername, TransportConfigString(profile.Transport, "auth_username")),
            AuthPassword = FirstNonBlank(ovpn.AuthPassword, TransportConfigString(profile.Transport, "auth_password")),
            RemoteHost = remoteHost,
            RemotePort = remotePort,
            RequestedObfuscationMode = requestedObfuscationMode,
            ResolvedObfuscationMode = resolvedObfuscationType,
            ResolvedObfuscationLabel = resolvedObfuscationLabel,
            ObfuscationMode = obf?.Mode ?? string.Empty,
            ObfuscationType = FirstNonBlank(obf?.Type, ovpn.ObfuscationType),
        };

        // The relay endpoint is only filled in for https_ws, so a plain profile also gives the kill
        // switch no extra address to allow. Without its own endpoint the relay goes to the domain,
        // then to the OpenVPN server itself; the WebSocket and SNI hosts follow the same chain.
        if (string.Equals(resolvedObfuscationType, "https_ws", StringComparison.OrdinalIgnoreCase))
        {
            request.ObfuscationEndpoint = FirstNonBlank(obf?.EndpointHost, obf?.Domain, remoteHost, profile.Server.Hostname, profile.Server.PublicIp);
            request.ObfuscationEndpointPort = obf?.EndpointPort is int port && port > 0 ? port : 443;
            request.ObfuscationWsHost = FirstNonBlank(obf?.WsHost, obf?.Domain, request.ObfuscationEndpoint);
            request.ObfuscationSniHost = FirstNonBlank(obf?.SniHost, obf?.Domain, request.ObfuscationWsHost);
            request.ObfuscationPath = FirstNonBlank(obf?.WsPath, "/");
            request.ObfuscationVerifyTls = obf?.VerifyTls ?? true;
        }

        return request;
    }

    private static string FirstNonBlank(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// One retry is worth it only when OpenVPN was still waiting on the network or on HOLD when the
    /// start gave up, or the server reset the connection. Bad credentials, a missing adapter or
    /// program, or a broken profile fail the same way a second time.
    /// </summary>
    private bool ShouldRetryOpenVpnInitialStart(OpenVpnOperationResult result)
    {
        if (result.Success || _manualDisconnectRequested)
        {
            return false;
        }

        string message = result.Message ?? string.Empty;
        string diagnostics = result.Diagnostics ?? string.Empty;
        string all = message + " " + diagnostics;
        if (all.Contains("AUTH_FAILED", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string[] retryableMarkers =
        {
            "timeout", "timed out", "hold_pending=True", "state=RECONNECTING", "state=WAIT", "state=RESOLVE",
            "state=TCP_CONNECT", "Connection reset", "Connection refused", "Network is unreachable", "No route to host",
        };
        return retryableMarkers.Any(marker => all.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Raises the kill switch before the tunnel is installed, allowing only the endpoints this
    /// profile connects to. True also when the kill switch is off. On failure it shows the message,
    /// rolls back what it applied (unless a protected reconnect holds the firewall) and returns false.
    /// </summary>
    private async Task<bool> ActivateKillSwitchForConnectAsync(
        ServerCatalogItem server,
        VpnProfileData profile,
        string transport,
        OpenVpnConnectRequest? openVpnRequest)
    {
        if (!IsKillSwitchEnabled)
        {
            return true;
        }

        _killSwitchEndpointCandidates = CollectKillSwitchEndpoints(server, profile, transport, openVpnRequest);
        ClientLogService.Info("KillSwitch", $"Activating for connect; transport={transport}; server_id={server.Id}; endpoints={string.Join(",", _killSwitchEndpointCandidates)}");
        KillSwitchOperationResult result = await _killSwitchService.ActivateAsync(
            _killSwitchEndpointCandidates,
            $"connect transport={transport}; server_id={server.Id}");
        if (!result.Success)
        {
            ClientLogService.Warn("KillSwitch", "Kill switch activation failed; connect cancelled. Message=" + result.Message);
            await DeactivateKillSwitchAfterConnectFailureAsync("kill switch activation failure");
            StatusMessage = Texts["kill_switch_activation_failed"];
            RecomputePresentation();
            return false;
        }

        _killSwitchActiveForSession = true;
        return true;
    }

    /// <summary>
    /// "host:port" strings for every address the tunnel itself must reach: WireGuard's Endpoint
    /// lines, OpenVPN's remote and remote lines, the https_ws relay endpoint, and the catalogue
    /// endpoint. Bare hosts (any port) are used only when none of those name a port.
    /// </summary>
    private static List<string> CollectKillSwitchEndpoints(
        ServerCatalogItem server,
        VpnProfileData profile,
        string transport,
        OpenVpnConnectRequest? openVpnRequest)
    {
        var endpoints = new List<string>();

        void Add(string? host, int port)
        {
            host = host?.Trim();
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535)
            {
                return;
            }

            endpoints.Add(host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}");
        }

        if (string.Equals(transport, "wireguard", StringComparison.OrdinalIgnoreCase))
        {
            foreach (string value in ConfigValues(profile.WgProfile?.Content, "Endpoint").Append(profile.Server.WgEndpoint))
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                // "host:port" or "[v6]:port": the port follows the last colon.
                int colon = value.LastIndexOf(':');
                if (colon > 0 && int.TryParse(value[(colon + 1)..], out int port))
                {
                    Add(value[..colon].Trim('[', ']', ' '), port);
                }
            }
        }
        else if (openVpnRequest is not null)
        {
            Add(openVpnRequest.RemoteHost, openVpnRequest.RemotePort);
            foreach (string line in openVpnRequest.ProfileContent.Replace("\r", string.Empty).Split('\n'))
            {
                string[] parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && string.Equals(parts[0], "remote", StringComparison.OrdinalIgnoreCase))
                {
                    // OpenVPN's default port applies when the remote line names none.
                    Add(parts[1], parts.Length >= 3 && int.TryParse(parts[2], out int port) ? port : 1194);
                }
            }

            if (!string.IsNullOrWhiteSpace(openVpnRequest.ObfuscationEndpoint))
            {
                Add(openVpnRequest.ObfuscationEndpoint, openVpnRequest.ObfuscationEndpointPort > 0 ? openVpnRequest.ObfuscationEndpointPort : 443);
            }
        }

        Add(server.EndpointHost, server.EndpointPort);

        if (endpoints.Count == 0)
        {
            endpoints.AddRange(new[] { server.EndpointHost, profile.Server.PublicIp, profile.Server.Hostname }
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => h.Trim()));
        }

        return endpoints.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Values of "Key = value" lines in a WireGuard config, e.g. every Endpoint or Address.
    /// </summary>
    private static IEnumerable<string> ConfigValues(string? content, string key)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            yield break;
        }

        foreach (string line in content.Replace("\r", string.Empty).Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0 && string.Equals(line[..eq].Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                yield return line[(eq + 1)..].Trim();
            }
        }
    }

    /// <summary>
    /// Lifts the kill switch after a connect that failed. A protected auto-reconnect (auto-reconnect
    /// with the kill switch on) keeps it: the tunnel is expected back, and until then nothing may
    /// leave outside it.
    /// </summary>
    private async Task DeactivateKillSwitchAfterConnectFailureAsync(string reason)
    {
        if (_autoReconnectInProgress && IsKillSwitchEnabled)
        {
            ClientLogService.Info("KillSwitch", $"Kill switch kept active after connect failure during protected reconnect; reason={reason}");
            return;
        }

        if (!IsKillSwitchEnabled && !_killSwitchActiveForSession)
        {
            return;
        }

        // Dropped before the await, so an allowlist refresh that runs meanwhile does not put the
        // firewall back up after it is lifted.
        bool wasActive = _killSwitchActiveForSession;
        _killSwitchActiveForSession = false;
        KillSwitchOperationResult result = await _killSwitchService.DeactivateAsync(reason);
        if (result.Success)
        {
            _killSwitchEndpointCandidates.Clear();
            ClientLogService.Info("KillSwitch", $"Kill switch lifted after connect failure; reason={reason}");
        }
        else
        {
            _killSwitchActiveForSession = wasActive;
            ClientLogService.Warn("KillSwitch", $"Kill switch could not be lifted after connect failure; reason={reason}; message={result.Message}");
        }
    }

    /// <summary>
    /// Once the tunnel is up, traffic from its own address must pass the blocking firewall, or the
    /// tunnel carries nothing. True when there is no kill switch for this session.
    /// </summary>
    private async Task<bool> AllowKillSwitchTunnelAddressAsync(string transport)
    {
        if (!IsKillSwitchEnabled || !_killSwitchActiveForSession)
        {
            return true;
        }

        string address = string.Empty;
        if (string.Equals(transport, "wireguard", StringComparison.OrdinalIgnoreCase))
        {
            address = GetWireGuardTunnelAddresses();
        }
        else
        {
            // OpenVPN reports its address in the CONNECTED state line, which can arrive just after
            // the start has returned, so the status is read a few times.
            for (int attempt = 0; attempt < 5 && string.IsNullOrWhiteSpace(address); attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }

                address = (await GetTransportStatusAsync(transport)).LocalTunnelIp ?? string.Empty;
            }
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            address = _runtimeState.LastProfile?.Peer.ClientIpv4 ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            ClientLogService.Warn("KillSwitch", $"Tunnel address unknown; the kill switch cannot let the tunnel through. transport={transport}");
            StatusMessage = Texts["kill_switch_activation_failed"];
            return false;
        }

        KillSwitchOperationResult result = await _killSwitchService.AllowTunnelAddressAsync(address, $"tunnel up transport={transport}");
        if (!result.Success)
        {
            ClientLogService.Warn("KillSwitch", $"Tunnel address rule failed; transport={transport}; address={address}; message={result.Message}");
            StatusMessage = Texts["kill_switch_activation_failed"];
            return false;
        }

        return true;
    }

    /// <summary>
    /// The Address value of the WireGuard profile in use (e.g. "10.66.0.2/32, fd00::2/128"),
    /// falling back to the peer address the backend reported.
    /// </summary>
    private string GetWireGuardTunnelAddresses()
    {
        VpnProfileData? profile = _runtimeState.LastProfile;
        string fromConfig = string.Join(",", ConfigValues(profile?.WgProfile?.Content, "Address"));
        return !string.IsNullOrWhiteSpace(fromConfig) ? fromConfig : profile?.Peer.ClientIpv4 ?? string.Empty;
    }

    /// <summary>
    /// Checks that traffic now leaves through the tunnel: the public address must be the server's
    /// (or at least differ from the one before the VPN when the server's is unknown). With the kill
    /// switch up the check is skipped, because the tunnel's address is only let through the firewall
    /// after this step and the lookup could only stall; the heartbeat verifies later.
    /// </summary>
    private async Task<(bool Ok, string Ip, string Reason)> VerifyTunnelExternalIpAsync(string expectedIp, string beforeIp, string transport)
    {
        if (IsKillSwitchEnabled && _killSwitchActiveForSession)
        {
            return (false, string.Empty, "skipped while kill switch awaits the tunnel address rule");
        }

        string ip = string.Empty;
        string reason = "public IP lookup failed";
        for (int attempt = 1; attempt <= 3 && !_manualDisconnectRequested; attempt++)
        {
            if (attempt > 1)
            {
                // Routes through a fresh tunnel can take a moment to settle.
                await Task.Delay(TimeSpan.FromSeconds(1.5));
            }

            ip = await TryGetPublicIpSafeAsync();
            ClientLogService.Debug("MainViewModel", $"tunnel exit ip check; attempt={attempt}; transport={transport}; ip={ip}; expected={expectedIp}; before={beforeIp}");
            if (string.IsNullOrWhiteSpace(ip))
            {
                reason = "public IP lookup failed";
                continue;
            }

            if (!string.IsNullOrWhiteSpace(expectedIp))
            {
                if (string.Equals(ip, expectedIp, StringComparison.OrdinalIgnoreCase))
                {
                    return (true, ip, "exit IP matches server");
                }

                reason = $"exit IP {ip} differs from server IP {expectedIp}";
            }
            else if (!string.IsNullOrWhiteSpace(beforeIp) && !string.Equals(ip, beforeIp, StringComparison.OrdinalIgnoreCase))
            {
                return (true, ip, "exit IP changed from the address before VPN");
            }
            else
            {
                reason = string.IsNullOrWhiteSpace(beforeIp)
                    ? "no server IP or pre-VPN IP to compare with"
                    : "exit IP is still the address before VPN";
                if (string.IsNullOrWhiteSpace(beforeIp))
                {
                    break;
                }
            }
        }

        return (false, ip, reason);
    }

    /// <summary>
    /// The running transport's state in one shape. OpenVPN counts as healthy in the CONNECTED state;
    /// WireGuard once a handshake has completed. A failed probe reads as not running.
    /// </summary>
    private async Task<TransportRuntimeStatus> GetTransportStatusAsync(string transport)
    {
        try
        {
            if (string.Equals(transport, "openvpn_tcp", StringComparison.OrdinalIgnoreCase))
            {
                OpenVpnTunnelStatus status = await _openVpnService.GetStatusAsync();
                return new TransportRuntimeStatus
                {
                    IsRunning = status.IsRunning,
                    IsHealthy = status.IsConnected,
                    HasTraffic = status.HasTraffic,
                    RxBytes = status.BytesIn,
                    TxBytes = status.BytesOut,
                    LocalTunnelIp = status.IsConnected ? ParseOpenVpnLocalIp(status.RawDetails) : null,
                    RawState = status.RawState,
                    RawDetails = status.ToLogString(),
                };
            }

            if (string.Equals(transport, "wireguard", StringComparison.OrdinalIgnoreCase))
            {
                WireGuardTunnelStatus status = await _wireGuardService.GetTunnelStatusAsync();
                string firstAddress = GetWireGuardTunnelAddresses().Split(',')[0].Split('/')[0].Trim();
                return new TransportRuntimeStatus
                {
                    IsRunning = status.IsRunning,
                    IsHealthy = status.IsRunning && status.HasHandshake,
                    HasTraffic = status.HasReceivedTraffic,
                    RxBytes = status.BytesReceived,
                    TxBytes = status.BytesSent,
                    LocalTunnelIp = string.IsNullOrWhiteSpace(firstAddress) ? null : firstAddress,
                    RawState = status.ServiceStateName,
                    RawDetails = status.RawState + " " + status.RawWgShow.Replace("\r", string.Empty).Replace("\n", " | "),
                };
            }

            return new TransportRuntimeStatus { RawState = "unknown transport", RawDetails = transport };
        }
        catch (Exception ex)
        {
            ClientLogService.Warn("MainViewModel", $"Transport status probe failed; transport={transport}; error={ex.Message}");
            return new TransportRuntimeStatus { RawState = "probe_failed", RawDetails = ex.Message };
        }
    }

    /// <summary>
    /// The details of ">STATE:time,CONNECTED,SUCCESS,10.8.0.2,remote,..." start at "SUCCESS", so
    /// the local address is their second field.
    /// </summary>
    private static string? ParseOpenVpnLocalIp(string? details)
    {
        string[] fields = (details ?? string.Empty).Split(',');
        return fields.Length > 1 && IPAddress.TryParse(fields[1].Trim(), out _) ? fields[1].Trim() : null;
    }

    private string FormatTransportStatusForLog(string transport, TransportRuntimeStatus status)
    {
        return $"transport={transport}; running={status.IsRunning}; healthy={status.IsHealthy}; has_traffic={status.HasTraffic}; rx={status.RxBytes}; tx={status.TxBytes}; local_ip={status.LocalTunnelIp}; state={NormalizeLogValue(status.RawState)}";
    }

    /// <summary>
    /// Stops the given transport; with no known transport both are stopped. Failures are logged and
    /// never thrown, because every caller is already on a teardown path.
    /// </summary>
    private async Task EnsureTransportStoppedAsync(string? transport, string reason)
    {
        string normalized = string.IsNullOrWhiteSpace(transport) ? string.Empty : NormalizeTransportCode(transport);
        if (normalized != "openvpn_tcp" && normalized != "wireguard")
        {
            await EnsureAllTransportsStoppedAsync(reason);
            return;
        }

        ClientLogService.Info("MainViewModel", $"Stopping transport; transport={normalized}; reason={reason}");
        try
        {
            if (normalized == "openvpn_tcp")
            {
                OpenVpnOperationResult result = await _openVpnService.EnsureTunnelStoppedAsync(reason);
                ClientLogService.Debug("MainViewModel", $"openvpn stop result; success={result.Success}; message={result.Message}");
            }
            else
            {
                WireGuardOperationResult result = await _wireGuardService.EnsureTunnelStoppedAsync(reason);
                ClientLogService.Debug("MainViewModel", $"wireguard stop result; success={result.Success}; message={result.Message}");
            }
        }
        catch (Exception ex)
        {
            ClientLogService.Error("MainViewModel", $"Stopping transport {normalized} failed; reason={reason}", ex);
        }
    }

    private async Task EnsureAllTransportsStoppedAsync(string reason)
    {
        ClientLogService.Info("MainViewModel", "Stopping all transports; reason=" + reason);
        try
        {
            await _openVpnService.EnsureTunnelStoppedAsync(reason);
        }
        catch (Exception ex)
        {
            ClientLogService.Error("MainViewModel", "Stopping OpenVPN failed; reason=" + reason, ex);
        }

        try
        {
            await _wireGuardService.EnsureTunnelStoppedAsync(reason);
        }
        catch (Exception ex)
        {
            ClientLogService.Error("MainViewModel", "Stopping WireGuard failed; reason=" + reason, ex);
        }
    }

    /// <summary>
    /// Forgets the connection: timers, tunnel flags, session token, counters and the active
    /// transport. The kill switch is lifted only when rollbackKillSwitch is set; otherwise it stays
    /// up with _killSwitchActiveForSession, as protected recovery needs.
    /// </summary>
    private async Task ClearActiveConnectionStateAsync(bool rollbackKillSwitch)
    {
        _heartbeatTimer.Stop();
        _durationTimer.Stop();
        _transportWatchdogTimer.Stop();

        if (rollbackKillSwitch && (_killSwitchActiveForSession || IsKillSwitchEnabled))
        {
            // Dropped before the await, as in DeactivateKillSwitchAfterConnectFailureAsync.
            bool wasActive = _killSwitchActiveForSession;
            _killSwitchActiveForSession = false;
            KillSwitchOperationResult result = await _killSwitchService.DeactivateAsync("clear connection state");
            if (result.Success)
            {
                _killSwitchEndpointCandidates.Clear();
            }
            else
            {
                _killSwitchActiveForSession = wasActive;
                ClientLogService.Warn("KillSwitch", "Kill switch could not be lifted while clearing connection state. Message=" + result.Message);
            }
        }

        HasActiveTunnel = false;
        _tunnelOnlyMode = false;
        _connectedAtUtc = null;
        SessionToken = string.Empty;
        _expectedExitIp = string.Empty;
        _activeServerId = 0;
        _activeTransportType = string.Empty;
        _activeObfuscationType = "none";
        _activeObfuscationLabel = string.Empty;
        _heartbeatTransportFailureCount = 0;
        _tunnelVerifyFailureCount = 0;
        _lastHeartbeatTickAtUtc = null;
        _lastTrafficReportAtUtc = null;
        _lastReportedRxBytes = 0;
        _lastReportedTxBytes = 0;

        _runtimeState.SessionToken = string.Empty;
        _runtimeState.ConnectedAtUtc = null;
        _runtimeState.CurrentVpnIp = string.Empty;
        _runtimeState.ConnectionStatus = Texts["session_stopped"];

        OnPropertyChanged(nameof(CurrentTransportText));
        OnPropertyChanged(nameof(TransportResolvedText));
        OnPropertyChanged(nameof(IsObfuscationAvailableForCurrentSelection));
        OnPropertyChanged(nameof(IsObfuscationEditable));
        OnPropertyChanged(nameof(ObfuscationResolvedText));
        UpdateServerStates();
        RefreshServerList();
        ClientLogService.Info("MainViewModel", $"Active connection state cleared; kill_switch_rolled_back={rollbackKillSwitch}; kill_switch_active={_killSwitchActiveForSession}");
        await PersistRuntimeAsync();
    }

    /// <summary>
    /// Writes the adapters, routes and DNS to the debug log after a failure. Skipped when debug
    /// logging is off: the line would not be written, and the capture runs PowerShell for up to
    /// five seconds.
    /// </summary>
    private async Task CaptureNetworkSnapshotAsync(string reason)
    {
        if (!IsDebugLoggingEnabled)
        {
            return;
        }

        try
        {
            string snapshot = await CaptureStructuredNetworkSnapshotAsync();
            ClientLogService.Debug("MainViewModel", $"network snapshot; reason={NormalizeLogValue(reason)}; snapshot={SanitizeDebugPayload(snapshot)}");
        }
        catch (Exception ex)
        {
            ClientLogService.Debug("MainViewModel", $"network snapshot failed; reason={reason}; error={ex.Message}");
        }
    }

    /// <summary>
    /// The user's disconnect, also used to end protected recovery. The backend session is closed
    /// while the tunnel still carries traffic (under the kill switch the API is reachable only
    /// through it); then the transport stops, and only then the kill switch is lifted.
    /// </summary>
    private async Task DisconnectInternalAsync()
    {
        _manualDisconnectRequested = true;
        ClientLogService.Info("MainViewModel", $"VPN state changed: {(HasActiveTunnel ? "Connected" : "Recovering")} -> Disconnected. Reason=manual disconnect. Server={_activeServerId}.");

        // The busy state is restored rather than cleared, because a caller may already be inside
        // RunBusyAsync.
        bool wasBusy = IsBusy;
        IsBusy = true;
        try
        {
            // Read before recovery ends, which clears the recovery transport.
            string transport = !string.IsNullOrWhiteSpace(_activeTransportType) ? _activeTransportType : _protectedRecoveryTransportType;
            // Recovery ends first so no timer starts a reconnect while the tunnel comes down.
            if (_isProtectedRecoveryActive)
            {
                SetProtectedRecoveryActive(false, "manual disconnect");
            }

            if (_isUnprotectedAutoReconnectWaiting)
            {
                CancelUnprotectedAutoReconnect("manual disconnect");
            }

            _autoReconnectInProgress = false;
            _heartbeatTimer.Stop();
            _durationTimer.Stop();
            _transportWatchdogTimer.Stop();

            string token = SessionToken;
            // With the kill switch holding and no tunnel, the backend is out of reach: the stop is
            // queued and sent once the firewall is lifted below, with any queued at tunnel loss.
            bool stopQueuedBehindKillSwitch = !HasActiveTunnel && _killSwitchActiveForSession;
            if (!string.IsNullOrWhiteSpace(token) && stopQueuedBehindKillSwitch)
            {
                AddPendingSessionStop(token, "manual disconnect while kill switch holds");
            }
            else if (!string.IsNullOrWhiteSpace(token))
            {
                // The tunnel's counters are gone once it stops, so the last ones are sent now.
                try
                {
                    TransportRuntimeStatus status = await GetTransportStatusAsync(transport);
                    await ReportTrafficIfNeededAsync(status, transport, force: true, timeoutSeconds: 5);
                }
                catch (Exception ex)
                {
                    ClientLogService.Warn("MainViewModel", "Final traffic report before disconnect failed: " + ex.Message);
                }

                ApiEnvelope<SessionStopData> stop = await _apiClient.StopSessionAsync(BuildConfig(), token, 10);
                UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;
                if (string.Equals(stop.Status, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    ClientLogService.Info("MainViewModel", "session/stop completed.");
                }
                else
                {
                    ClientLogService.Warn("MainViewModel", "session/stop failed; queued for retry. Message=" + stop.Message);
                    AddPendingSessionStop(token, "manual disconnect");
                }
            }

            await EnsureTransportStoppedAsync(transport, "manual disconnect");
            await ClearActiveConnectionStateAsync(rollbackKillSwitch: true);
            if (stopQueuedBehindKillSwitch && !_killSwitchActiveForSession)
            {
                await ProcessPendingSessionStopsAsync("manual disconnect");
            }

            StatusMessage = string.Empty;
            await RefreshExternalIpAsync();
            RecomputePresentation();
        }
        finally
        {
            IsBusy = wasBusy;
        }
    }
}
