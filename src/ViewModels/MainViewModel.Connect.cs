/*
 * Runs one VPN connect attempt for a chosen server. It checks the preconditions, fetches a
 * profile, brings up a WireGuard or OpenVPN transport behind the kill switch, records the new
 * connection as active, and then registers a session with the API. The whole body runs inside
 * RunBusyAsync. Each failure branch returns early and undoes only the transport and kill-switch
 * steps it has already taken. If session/start fails after the tunnel is up, the attempt either
 * rolls everything back or keeps the tunnel in tunnel-only mode. Which one depends on the kill
 * switch, on protected recovery and on physical network readiness. Shared fields such as
 * _autoReconnectInProgress, _isProtectedRecoveryActive and _isConnectAttemptInProgress tie the
 * attempt to the reconnect and presentation logic.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.Utilities;
using Application = System.Windows.Application;

namespace VellaVan.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// There is no return value. The outcome shows up through StatusMessage, HasActiveTunnel, the
    /// session fields and _runtimeState. A null server is allowed and is only reported as a status
    /// message.
    /// </summary>
    private async Task ConnectInternalAsync(ServerCatalogItem? server)
    {
        // Cleared before any check so that a disconnect request left from an earlier session does
        // not carry into this attempt. Its value is written into the attempt's debug log line.
        _manualDisconnectRequested = false;

        // Every return inside this lambda leaves only the lambda. Because of that, the reset of
        // _isConnectAttemptInProgress after the wrapper still runs, whichever exit the attempt
        // took.
        await RunBusyAsync(async () =>
        {
            if (server is null)
            {
                StatusMessage = Texts["server_required"];
                return;
            }

            // A user-started connect ends any protected recovery before the checks below. During
            // an auto reconnect the recovery state is kept, because protectedReconnectAttempt
            // depends on it further down.
            if (!_autoReconnectInProgress && _isProtectedRecoveryActive)
            {
                SetProtectedRecoveryActive(false, "manual connect start");
            }

            // Both checks must pass. An active license with a blank key is refused in the same way
            // as having no license.
            if (!_hasActiveLicense || string.IsNullOrWhiteSpace(LicenseKey))
            {
                StatusMessage = Texts["license_required"];
                return;
            }

            // This flag is set by blocked-license responses later in this method. Once it is set,
            // later connect attempts stop here before any network call.
            if (IsConnectionTemporarilyLimited)
            {
                StatusMessage = Texts["connection_temporarily_limited"];
                RecomputePresentation();
                return;
            }

            if (server.IsLocked)
            {
                StatusMessage = Texts["available_after_activation"];
                return;
            }

            // The transport request is resolved before any network work. The value "auto" passes
            // this gate because the concrete transport is only chosen after the profile arrives.
            // An explicit type that is not supported is refused here, before a profile is fetched.
            string requestedTransportType = ResolveTransportRequestForApi(server);
            string requestedObfuscationMode = ResolveObfuscationRequestForApi(server, requestedTransportType);
            if (!string.Equals(requestedTransportType, "auto", StringComparison.OrdinalIgnoreCase) && !IsSupportedTransportType(requestedTransportType))
            {
                StatusMessage = TransportUnsupportedMessage(requestedTransportType);
                RecomputePresentation();
                return;
            }

            // The "N" format gives 32 hex digits without hyphens, and [..8] keeps the first eight,
            // for example "3f2a9c1b". The id only appears in log lines, where it ties one
            // attempt's entries together.
            string connectAttemptId = Guid.NewGuid().ToString("N")[..8];
            // All four conditions must hold: an auto reconnect is running, protected recovery is
            // active, the kill switch is enabled, and the kill switch is active for this session.
            // When true, the attempt shows reconnecting texts and keeps the existing message. On a
            // profile or session failure it then keeps the firewall in place instead of rolling
            // back.
            bool protectedReconnectAttempt = _autoReconnectInProgress
                && _isProtectedRecoveryActive
                && IsKillSwitchEnabled
                && _killSwitchActiveForSession;
            // Set only when session/start fails but the tunnel is kept under protected recovery.
            // It stops the final block from switching protected recovery off after the tunnel
            // comes up.
            bool keepProtectedRecoveryAfterConnect = false;

            if (protectedReconnectAttempt)
            {
                ClientLogService.Info("MainViewModel", $"VPN state remains ProtectedReconnecting. Starting protected reconnect transport. Server={server.Id}.");
            }
            else
            {
                ClientLogService.Info("MainViewModel", $"VPN state changed: Disconnected -> Connecting. Server={server.Id}.");
            }
            ClientLogService.Debug("MainViewModel", $"connect attempt started; correlation_id={connectAttemptId}; server_id={server.Id}; country={server.CountryTitle}; city={server.CityTitle}; transport_type={requestedTransportType}; obfuscation_mode={requestedObfuscationMode}; auto_reconnect_in_progress={_autoReconnectInProgress}; protected_recovery_active={_isProtectedRecoveryActive}; protected_reconnect_attempt={protectedReconnectAttempt}; manual_disconnect_requested={_manualDisconnectRequested}");
            StatusPillText = protectedReconnectAttempt ? Texts["status_reconnecting"] : Texts["status_connecting"];
            StatusHintText = protectedReconnectAttempt ? Texts["protected_recovery_hint"] : Texts["status_waiting"];
            // A normal attempt clears the old message. A protected reconnect keeps whatever
            // message is already shown and only fills in the recovery footer when the message is
            // blank.
            if (!protectedReconnectAttempt)
            {
                StatusMessage = string.Empty;
            }
            else if (string.IsNullOrWhiteSpace(StatusMessage))
            {
                StatusMessage = Texts["protected_recovery_footer"];
            }
            // Set here and cleared only after RunBusyAsync returns. Presentation therefore sees an
            // attempt in progress across every await below, including the early returns.
            _isConnectAttemptInProgress = true;
            RecomputePresentation();

            // When the kill switch is already active during an auto reconnect, the lookup is
            // skipped and beforeIp stays empty. That empty value then flows into tunnel
            // verification, into the displayed-IP fallback and into session/start.
            string beforeIp = (_autoReconnectInProgress && IsKillSwitchEnabled && _killSwitchActiveForSession)
                ? string.Empty
                : await TryGetPublicIpSafeAsync();
            // This fires when the lookup was skipped or came back empty during an auto reconnect
            // with the kill switch enabled. It only logs; the attempt continues.
            if (string.IsNullOrWhiteSpace(beforeIp) && _autoReconnectInProgress && IsKillSwitchEnabled)
            {
                ClientLogService.Info("MainViewModel", $"connect attempt public IP before VPN skipped/empty during protected reconnect; correlation_id={connectAttemptId}; kill_switch_active={_killSwitchActiveForSession}");
            }
            ClientLogService.Debug("MainViewModel", $"connect attempt context; correlation_id={connectAttemptId}; current_public_ip_before={beforeIp}");

            // A local key pair is generated only for an explicit "wireguard" request. For "auto"
            // or OpenVPN, localKeyPair stays null and apply-peer receives null keys. A failed
            // generation is logged and the attempt goes on without client keys.
            WireGuardKeyPairResult? localKeyPair = null;
            if (string.Equals(requestedTransportType, "wireguard", StringComparison.OrdinalIgnoreCase))
            {
                WireGuardKeyPairResult wireGuardKeyPair = await _wireGuardService.GenerateKeyPairAsync();
                if (!wireGuardKeyPair.Success)
                {
                    ClientLogService.Warn("MainViewModel", "Local WireGuard keypair generation failed. Proceeding without client keys. Message=" + wireGuardKeyPair.ErrorMessage);
                }
                else
                {
                    localKeyPair = wireGuardKeyPair;
                }
            }

            var profileStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Returns the profile, whether it came from the cache, and an error text that is
            // meaningful when the profile is null. The stopwatch timing wraps only this call.
            var (profileData, usedCachedProfile, profileError) = await ResolveProfileForConnectAsync(server, localKeyPair, requestedTransportType, requestedObfuscationMode);
            profileStopwatch.Stop();
            ClientLogService.Info("MainViewModel", $"vpn/profile completed in {profileStopwatch.ElapsedMilliseconds} ms. Success={profileData is not null}; Cached={usedCachedProfile};");
            ClientLogService.Debug("MainViewModel", $"connect attempt profile result; correlation_id={connectAttemptId}; elapsed_ms={profileStopwatch.ElapsedMilliseconds}; success={profileData is not null}; cached={usedCachedProfile}; error={profileError}");
            // Profile failures are handled in a fixed order. A missing license resets to
            // activation. A blocked license sets the limited flag. A transport-like error during a
            // protected reconnect keeps the kill switch in place. Anything else shows the raw
            // error.
            if (profileData is null)
            {
                if (IsLicenseMissingError(profileError))
                {
                    await ResetLicenseStateToActivationAsync(profileError, showRemovedMessage: true);
                    return;
                }

                if (IsLicenseBlockedError(profileError))
                {
                    IsConnectionTemporarilyLimited = true;
                    StatusMessage = Texts["connection_temporarily_limited"];
                    RecomputePresentation();
                    return;
                }

                // No transport has been started in this attempt yet, so nothing has to be stopped.
                // The firewall from the earlier session stays up. The recovery transport prefers
                // _protectedRecoveryTransportType and falls back to this request's type when that
                // field is blank.
                if (protectedReconnectAttempt && LooksLikeTransportFailure(profileError))
                {
                    ClientLogService.Warn("MainViewModel", "vpn/profile unavailable during protected reconnect. Keeping Kill switch active and waiting for network/retry instead of showing backend error. Error=" + profileError);
                    SetProtectedRecoveryBlocked("vpn/profile unavailable during protected reconnect", server, string.IsNullOrWhiteSpace(_protectedRecoveryTransportType) ? requestedTransportType : _protectedRecoveryTransportType);
                    // Without a ready physical network, the network is marked unavailable with a
                    // timestamp and the waiting view is shown. Otherwise a short background retry
                    // is scheduled for the same server and transport.
                    if (!IsPhysicalNetworkReadyForReconnect())
                    {
                        _isNetworkCurrentlyAvailable = false;
                        _lastNetworkUnavailableAtUtc = DateTimeOffset.UtcNow;
                        ShowProtectedNetworkWaiting("vpn/profile failed while physical network/API is unavailable");
                    }
                    else
                    {
                        _isNetworkCurrentlyAvailable = true;
                        ScheduleProtectedRecoveryBackgroundRetry("vpn/profile unavailable during protected reconnect; short retry", server, string.IsNullOrWhiteSpace(_protectedRecoveryTransportType) ? requestedTransportType : _protectedRecoveryTransportType);
                    }
                    RecomputePresentation();
                    return;
                }

                // The error text from profile resolution is shown as it stands, with no mapping to
                // a localized text.
                StatusMessage = profileError;
                RecomputePresentation();
                return;
            }

            // The resolved type can differ from the request, for example when "auto" was
            // requested. That is why the support check is repeated on the resolved value.
            string resolvedTransportType = ResolveTransportType(server, profileData, requestedTransportType);
            ClientLogService.Debug("MainViewModel", $"connect attempt resolved transport; correlation_id={connectAttemptId}; requested={requestedTransportType}; resolved={resolvedTransportType}; profile_transport={profileData.Transport?.Type};");
            if (!IsSupportedTransportType(resolvedTransportType))
            {
                ClientLogService.Warn("MainViewModel", "Unsupported transport type after profile resolution: " + resolvedTransportType);
                StatusMessage = TransportUnsupportedMessage(resolvedTransportType);
                RecomputePresentation();
                return;
            }

            // Checks the profile against the server id and the resolved transport, so a profile
            // that does not match what is about to be started is refused before anything is
            // installed.
            if (!IsProfileUsable(profileData, server.Id, resolvedTransportType))
            {
                ClientLogService.Warn("MainViewModel", $"Profile is not usable for server={server.Id}, transport={resolvedTransportType}");
                StatusMessage = Texts["profile_not_ready"];
                RecomputePresentation();
                return;
            }

            // Only a freshly fetched profile replaces LastProfile; using a cached profile leaves
            // it unchanged.
            if (!usedCachedProfile)
            {
                _runtimeState.LastProfile = profileData;
            }

            // Stays null on the WireGuard path but is still passed to the kill switch there. The
            // OpenVPN branch fills it, and its resolved mode and label are read again when the
            // active connection is recorded.
            OpenVpnConnectRequest? openVpnRequest = null;

            // Any resolved type other than "wireguard" (case-insensitive) takes the OpenVPN
            // branch.
            if (string.Equals(resolvedTransportType, "wireguard", StringComparison.OrdinalIgnoreCase))
            {
                // The installation check comes before apply-peer and before the kill switch. A
                // missing install therefore fails without any API peer change or firewall change.
                // A bundled install message, when present, replaces the generic text.
                WireGuardInstallCheck installCheck = await _wireGuardService.CheckInstallationAsync();
                if (!installCheck.IsInstalled)
                {
                    StatusMessage = !string.IsNullOrWhiteSpace(installCheck.BundledInstallMessage)
                        ? installCheck.BundledInstallMessage
                        : Texts["wireguard_not_installed"];
                    RecomputePresentation();
                    return;
                }

                // A cached profile skips apply-peer entirely and goes straight to the kill switch
                // and the tunnel install.
                if (!usedCachedProfile)
                {
                    var applyPeerStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // Sends the local keys (null when not generated), the resolved transport and
                    // the requested mode. UsedApiBaseUrl is refreshed right after the call from
                    // whichever base URL the client used.
                    ApiEnvelope<ApplyPeerData> applyPeerResult = await _apiClient.ApplyPeerAsync(
                        BuildConfig(),
                        LicenseKey.Trim(),
                        server.Id,
                        localKeyPair?.PrivateKey,
                        localKeyPair?.PublicKey,
                        resolvedTransportType,
                        requestedObfuscationMode);
                    applyPeerStopwatch.Stop();
                    ClientLogService.Info("MainViewModel", $"vpn/apply-peer completed in {applyPeerStopwatch.ElapsedMilliseconds} ms. Success={string.Equals(applyPeerResult.Status, "ok", StringComparison.OrdinalIgnoreCase)};");
                    ClientLogService.Debug("MainViewModel", $"connect attempt apply-peer result; correlation_id={connectAttemptId}; elapsed_ms={applyPeerStopwatch.ElapsedMilliseconds}; status={applyPeerResult.Status}; message={applyPeerResult.Message}");
                    UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;

                    // Mirrors the profile error order for missing and blocked licenses but has no
                    // protected-reconnect case. A null message falls back to a fixed English text.
                    if (!string.Equals(applyPeerResult.Status, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsLicenseMissingError(applyPeerResult.Message))
                        {
                            await ResetLicenseStateToActivationAsync(applyPeerResult.Message, showRemovedMessage: true);
                            return;
                        }

                        if (IsLicenseBlockedError(applyPeerResult.Message))
                        {
                            IsConnectionTemporarilyLimited = true;
                            StatusMessage = Texts["connection_temporarily_limited"];
                            RecomputePresentation();
                            return;
                        }

                        StatusMessage = applyPeerResult.Message ?? "Apply peer failed.";
                        RecomputePresentation();
                        return;
                    }
                }

                // The kill switch is armed only after all preparation and just before the tunnel
                // starts. A false result ends the attempt with no status change or cleanup here.
                if (!await ActivateKillSwitchForConnectAsync(server, profileData, resolvedTransportType, openVpnRequest))
                {
                    return;
                }

                var installTunnelStopwatch = System.Diagnostics.Stopwatch.StartNew();
                // The tunnel is installed from the profile's WireGuard content and file name.
                WireGuardOperationResult installTunnel =
                    await _wireGuardService.InstallTunnelAsync(profileData.WgProfile.Content, profileData.WgProfile.Filename);
                installTunnelStopwatch.Stop();
                ClientLogService.Info("MainViewModel", $"install tunnel completed in {installTunnelStopwatch.ElapsedMilliseconds} ms. Success={installTunnel.Success};");
                ClientLogService.Debug("MainViewModel", $"connect attempt install tunnel result; correlation_id={connectAttemptId}; elapsed_ms={installTunnelStopwatch.ElapsedMilliseconds}; success={installTunnel.Success}; message={installTunnel.Message}; diagnostics={installTunnel.Diagnostics}");
                // On failure the tunnel is stopped first, and only then is the kill switch
                // deactivated. An empty service message falls back to the generic tunnel-service
                // text.
                if (!installTunnel.Success)
                {
                    await _wireGuardService.EnsureTunnelStoppedAsync("install failure");
                    await DeactivateKillSwitchAfterConnectFailureAsync("wireguard install failure");
                    StatusMessage = string.IsNullOrWhiteSpace(installTunnel.Message) ? Texts["tunnel_service_failed"] : installTunnel.Message;
                    RecomputePresentation();
                    return;
                }
            }
            else
            {
                // Unlike the WireGuard branch, this path has no apply-peer step; a cached and a
                // fresh profile are handled the same way.
                OpenVpnInstallCheck openVpnInstallCheck = await _openVpnService.CheckInstallationAsync();
                if (!openVpnInstallCheck.IsInstalled)
                {
                    ClientLogService.Warn("MainViewModel", "openvpn installation check failed; OpenVPN executable not found.");
                    StatusMessage = Texts["openvpn_not_installed"];
                    RecomputePresentation();
                    return;
                }

                // The resolved mode and its label are taken from the profile together with the
                // request, and they are baked into the connect request built below.
                string resolvedObfuscationType = ResolveProfileObfuscationType(profileData, resolvedTransportType, requestedObfuscationMode);
                string resolvedObfuscationLabel = ResolveProfileObfuscationLabel(profileData, resolvedObfuscationType);
                TransportObfuscationSettings? obf = profileData.OpenVpnProfile.Obfuscation;
                ClientLogService.Debug("MainViewModel", $"openvpn profile details; correlation_id={connectAttemptId}; profile.requested_obfuscation={profileData.OpenVpnProfile.RequestedObfuscationMode}; profile.resolved_obfuscation={profileData.OpenVpnProfile.ResolvedObfuscationMode}; profile.obfuscation_type={profileData.OpenVpnProfile.ObfuscationType}; profile.remote_host={profileData.OpenVpnProfile.RemoteHost}; profile.remote_port={profileData.OpenVpnProfile.RemotePort}; profile.ws_host={obf?.WsHost}; profile.ws_path={obf?.WsPath};");
                openVpnRequest = BuildOpenVpnConnectRequest(
                    profileData,
                    requestedObfuscationMode,
                    resolvedObfuscationType,
                    resolvedObfuscationLabel);
                ClientLogService.Debug("MainViewModel", $"openvpn request prepared; correlation_id={connectAttemptId}; has_profile={!string.IsNullOrWhiteSpace(openVpnRequest.ProfileContent)}; auth_user_present={!string.IsNullOrWhiteSpace(openVpnRequest.AuthUsername)}; transport_type={resolvedTransportType};");

                // Unlike the WireGuard path, the kill switch receives the prepared OpenVPN request
                // rather than null.
                if (!await ActivateKillSwitchForConnectAsync(server, profileData, resolvedTransportType, openVpnRequest))
                {
                    return;
                }

                var openVpnStartStopwatch = System.Diagnostics.Stopwatch.StartNew();
                OpenVpnOperationResult openVpnResult = await _openVpnService.ConnectAsync(openVpnRequest);
                openVpnStartStopwatch.Stop();
                ClientLogService.Info("MainViewModel", $"openvpn/start completed in {openVpnStartStopwatch.ElapsedMilliseconds} ms. Success={openVpnResult.Success};");
                ClientLogService.Debug("MainViewModel", $"connect attempt openvpn result; correlation_id={connectAttemptId}; elapsed_ms={openVpnStartStopwatch.ElapsedMilliseconds}; success={openVpnResult.Success}; message={openVpnResult.Message}; diagnostics={openVpnResult.Diagnostics}");
                // At most one retry, taken only when the first start failed and
                // ShouldRetryOpenVpnInitialStart accepts that result. The sequence is: cleanup, a
                // two-second delay, a firewall refresh, then a second ConnectAsync with the same
                // request. Its result replaces the first and passes through the normal failure
                // check below.
                if (!openVpnResult.Success && ShouldRetryOpenVpnInitialStart(openVpnResult))
                {
                    ClientLogService.Warn("MainViewModel", $"OpenVPN initial start failed in a retryable network/HOLD state. Retrying once after cleanup. CorrelationId={connectAttemptId}; message={NormalizeLogValue(openVpnResult.Message)}; diagnostics={NormalizeLogValue(openVpnResult.Diagnostics)}");
                    await _openVpnService.EnsureTunnelStoppedAsync("openvpn initial start retry cleanup");
                    await Task.Delay(TimeSpan.FromSeconds(2));

                    // The firewall is re-applied before the retry with the same endpoint
                    // candidates. If that fails, the retry is abandoned and the kill switch is
                    // handled as after any other failed start; the transport is already stopped.
                    if (IsKillSwitchEnabled)
                    {
                        var retryFirewallActivateResult = await _killSwitchService.ActivateAsync(
                            _killSwitchEndpointCandidates,
                            $"openvpn retry transport={resolvedTransportType}; server_id={server.Id}");
                        if (!retryFirewallActivateResult.Success)
                        {
                            await DeactivateKillSwitchAfterConnectFailureAsync("openvpn retry kill switch refresh failure");
                            StatusMessage = Texts["kill_switch_activation_failed"];
                            RecomputePresentation();
                            ClientLogService.Warn("KillSwitch", "OpenVPN retry blocked because Kill switch refresh failed. Message=" + retryFirewallActivateResult.Message);
                            return;
                        }
                    }

                    // Restart resets the stopwatch, so the retry log reports only the second
                    // start's duration.
                    openVpnStartStopwatch.Restart();
                    openVpnResult = await _openVpnService.ConnectAsync(openVpnRequest);
                    openVpnStartStopwatch.Stop();
                    ClientLogService.Info("MainViewModel", $"openvpn/start retry completed in {openVpnStartStopwatch.ElapsedMilliseconds} ms. Success={openVpnResult.Success};");
                    ClientLogService.Debug("MainViewModel", $"connect attempt openvpn retry result; correlation_id={connectAttemptId}; elapsed_ms={openVpnStartStopwatch.ElapsedMilliseconds}; success={openVpnResult.Success}; message={openVpnResult.Message}; diagnostics={openVpnResult.Diagnostics}");
                }
                // Reached with either the first result or the retry's result. Cleanup order
                // matches the WireGuard path: stop the transport, then deactivate the kill switch.
                if (!openVpnResult.Success)
                {
                    await _openVpnService.EnsureTunnelStoppedAsync("openvpn start failure");
                    await DeactivateKillSwitchAfterConnectFailureAsync("openvpn start failure");
                    StatusMessage = string.IsNullOrWhiteSpace(openVpnResult.Message) ? Texts["openvpn_start_failed"] : openVpnResult.Message;
                    RecomputePresentation();
                    return;
                }
            }

            // A failed verification is not fatal. It is logged, and the failure counter and
            // last-check time are reset further down for the monitoring that follows.
            var (tunnelOk, connectedIp, verifyReason) = await VerifyTunnelExternalIpAsync(profileData.Server.PublicIp, beforeIp, resolvedTransportType);
            if (!tunnelOk)
            {
                ClientLogService.Warn("MainViewModel", "Initial tunnel verification did not confirm exit IP. Proceeding with deferred verification. Reason=" + verifyReason);
            }
            // The displayed IP is chosen in this order: the verified exit IP, then the profile's
            // server PublicIp, then beforeIp. For example, with an empty verified IP and no
            // profile PublicIp during a protected reconnect, beforeIp is itself empty, so an empty
            // address is displayed.
            string displayedIp = !string.IsNullOrWhiteSpace(connectedIp)
                ? connectedIp
                : (!string.IsNullOrWhiteSpace(profileData.Server.PublicIp) ? profileData.Server.PublicIp : beforeIp);

            _activeServerId = server.Id;
            _activeTransportType = resolvedTransportType;
            _activeObfuscationType = resolvedTransportType == "openvpn_tcp"
                ? NormalizeObfuscationPreference(openVpnRequest?.ResolvedObfuscationMode)
                : "none";
            _activeObfuscationLabel = resolvedTransportType == "openvpn_tcp"
                ? (string.IsNullOrWhiteSpace(openVpnRequest?.ResolvedObfuscationLabel) ? ResolveProfileObfuscationLabel(profileData, _activeObfuscationType) : openVpnRequest!.ResolvedObfuscationLabel!)
                : string.Empty;
            // Assigning the private fields above raises no notifications, so the transport and
            // mode display properties are notified explicitly here.
            OnPropertyChanged(nameof(CurrentTransportText));
            OnPropertyChanged(nameof(TransportResolvedText));
            OnPropertyChanged(nameof(IsObfuscationAvailableForCurrentSelection));
            OnPropertyChanged(nameof(IsObfuscationEditable));
            OnPropertyChanged(nameof(ObfuscationResolvedText));
            // The expected exit IP prefers the profile's server address. Only when that is blank
            // does it fall back to the displayed IP chosen above.
            _expectedExitIp = string.IsNullOrWhiteSpace(profileData.Server.PublicIp) ? displayedIp : profileData.Server.PublicIp;
            // Reset for the new tunnel. It is set again below if session/start fails but the
            // tunnel is kept.
            _tunnelOnlyMode = false;
            HasActiveTunnel = true;
            _isNetworkCurrentlyAvailable = true;
            _connectedAtUtc = DateTimeOffset.UtcNow;
            // The verification state starts fresh, so failures counted against an earlier tunnel
            // do not count against this one.
            _tunnelVerifyFailureCount = 0;
            _lastTunnelVerifyAt = DateTimeOffset.MinValue;
            // The session token stays empty until session/start succeeds. The tunnel is marked
            // active and connected before any session exists.
            SessionToken = string.Empty;

            _runtimeState.SessionToken = string.Empty;
            _runtimeState.Lease = profileData.Lease;
            _runtimeState.SelectedServerId = server.Id;
            _runtimeState.CurrentCountry = profileData.Server.CountryName;
            _runtimeState.CurrentCity = server.CityTitle;
            _runtimeState.CurrentVpnIp = displayedIp;
            // The connected status is recorded before session/start. The rollback paths below go
            // through ClearActiveConnectionStateAsync to undo this state.
            _runtimeState.ConnectionStatus = Texts["status_connected"];
            _runtimeState.ConnectedAtUtc = _connectedAtUtc;

            CurrentLocationText = JoinLocation(server.CountryTitle, server.CityTitle);
            CurrentIpText = displayedIp;
            // The tunnel address is let through the kill switch only after the connection state is
            // recorded. On failure the transport is stopped, the kill switch is deactivated and
            // the state is cleared. rollbackKillSwitch is false only during an auto reconnect with
            // the kill switch enabled; a manual connect passes true.
            if (!await AllowKillSwitchTunnelAddressAsync(resolvedTransportType))
            {
                await EnsureTransportStoppedAsync(resolvedTransportType, "kill switch tunnel rule failure");
                await DeactivateKillSwitchAfterConnectFailureAsync("kill switch tunnel rule failure");
                await ClearActiveConnectionStateAsync(rollbackKillSwitch: !_autoReconnectInProgress || !IsKillSwitchEnabled);
                RecomputePresentation();
                return;
            }
            ClientLogService.Info("MainViewModel", protectedReconnectAttempt ? $"VPN state changed: ProtectedReconnecting -> Connected. Server={server.Id}." : $"VPN state changed: Connecting -> Connected. Server={server.Id}.");
            ClientLogService.Debug("MainViewModel", $"connect attempt tunnel up; correlation_id={connectAttemptId}; expected_exit_ip={_expectedExitIp}; current_exit_ip={displayedIp}; transport_type={resolvedTransportType}; used_cached_profile={usedCachedProfile}");

            // The duration timer, the watchdog and the list refresh start before session/start, so
            // the UI shows connected while the session call is still in flight.
            _durationTimer.Start();
            StartTransportWatchdogIfNeeded(resolvedTransportType);
            UpdateServerStates();
            RefreshServerList();
            RecomputePresentation();

            var sessionStartStopwatch = System.Diagnostics.Stopwatch.StartNew();
            ClientLogService.Debug("MainViewModel", $"session/start will send client_public_ip_before_vpn={beforeIp}; correlation_id={connectAttemptId}");
            // The resolved mode is computed again from the same inputs rather than read from the
            // request. beforeIp may be empty here when the lookup was skipped.
            ApiEnvelope<SessionStartData> sessionResult = await _apiClient.StartSessionAsync(
                BuildConfig(),
                LicenseKey.Trim(),
                server.Id,
                resolvedTransportType,
                ResolveProfileObfuscationType(profileData, resolvedTransportType, requestedObfuscationMode),
                beforeIp);
            sessionStartStopwatch.Stop();
            ClientLogService.Info("MainViewModel", $"session/start completed in {sessionStartStopwatch.ElapsedMilliseconds} ms. Success={string.Equals(sessionResult.Status, "ok", StringComparison.OrdinalIgnoreCase)};");
            ClientLogService.Debug("MainViewModel", $"connect attempt session/start result; correlation_id={connectAttemptId}; elapsed_ms={sessionStartStopwatch.ElapsedMilliseconds}; status={sessionResult.Status}; message={sessionResult.Message}");
            UsedApiBaseUrl = _apiClient.LastUsedBaseUrl;

            // Success needs both an "ok" status and a data payload. The session lease replaces the
            // profile's lease, and the traffic counters start from zero. _lastHeartbeatTickAtUtc
            // is nulled and then immediately set to now. The interval is set before Start so the
            // first tick uses the active interval.
            if (string.Equals(sessionResult.Status, "ok", StringComparison.OrdinalIgnoreCase) && sessionResult.Data is not null)
            {
                SessionToken = sessionResult.Data.SessionToken;
                _runtimeState.SessionToken = SessionToken;
                _runtimeState.ActiveSessions = sessionResult.Data.ActiveSessions;
                _runtimeState.MaxConcurrentSessions = sessionResult.Data.MaxConcurrentSessions;
                _runtimeState.Lease = sessionResult.Data.Lease;
                _heartbeatTransportFailureCount = 0;
                _lastHeartbeatTickAtUtc = null;
                _lastTrafficReportAtUtc = null;
                _lastReportedRxBytes = 0;
                _lastReportedTxBytes = 0;
                _lastHeartbeatTickAtUtc = DateTimeOffset.UtcNow;
                _heartbeatTimer.Interval = GetActiveHeartbeatInterval();
                _heartbeatTimer.Start();
                StatusMessage = usedCachedProfile ? Texts["cached_profile_used"] : string.Empty;
            }
            else if (LooksLikeTransportFailure(sessionResult.Message) || IsLocalApiBaseUrl(UsedApiBaseUrl))
            {
                string transportFailureMessage = sessionResult.Message ?? "Session start failed.";
                TransportRuntimeStatus transportStatus = await GetTransportStatusAsync(resolvedTransportType);
                bool isApiDnsFailure = LooksLikeDnsResolutionFailure(transportFailureMessage);
                bool isPhysicalNetworkReady = IsPhysicalNetworkReadyForReconnect();
                // True only with the kill switch enabled and active, plus a protected or
                // unreachable reason, plus evidence of a live transport. "openvpn_tcp" counts as
                // live even without a running status. Example: manual connect, kill switch active,
                // network ready, DNS failure, transport running gives true.
                bool protectedTransportKeepAlive = IsKillSwitchEnabled
                    && _killSwitchActiveForSession
                    && (protectedReconnectAttempt || _isProtectedRecoveryActive || !isPhysicalNetworkReady || isApiDnsFailure)
                    && (transportStatus.IsRunning || HasActiveTunnel || string.Equals(resolvedTransportType, "openvpn_tcp", StringComparison.OrdinalIgnoreCase));
                if (protectedTransportKeepAlive
                    || IsLocalApiBaseUrl(UsedApiBaseUrl)
                    || (!isApiDnsFailure && transportStatus.IsRunning && transportStatus.IsHealthy))
                {
                    // Tunnel-only mode: the heartbeat timer still starts and its counters reset,
                    // but there is no session token.
                    _tunnelOnlyMode = true;
                    SessionToken = string.Empty;
                    _runtimeState.SessionToken = string.Empty;
                    _heartbeatTransportFailureCount = 0;
                    _lastTrafficReportAtUtc = null;
                    _lastReportedRxBytes = 0;
                    _lastReportedTxBytes = 0;
                    _lastHeartbeatTickAtUtc = DateTimeOffset.UtcNow;
                    _heartbeatTimer.Interval = GetActiveHeartbeatInterval();
                    _heartbeatTimer.Start();

                    // Marks recovery active and sets keepProtectedRecoveryAfterConnect, so the
                    // block at the end leaves recovery switched on.
                    if (protectedTransportKeepAlive)
                    {
                        SetProtectedRecoveryActive(true, "session/start unavailable after tunnel up", server, resolvedTransportType);
                        keepProtectedRecoveryAfterConnect = true;
                        if (!isPhysicalNetworkReady)
                        {
                            _isNetworkCurrentlyAvailable = false;
                            _lastNetworkUnavailableAtUtc = DateTimeOffset.UtcNow;
                            ShowProtectedNetworkWaiting("session/start failed while physical network/API is unavailable");
                        }
                        else
                        {
                            _isNetworkCurrentlyAvailable = true;
                            StatusMessage = Texts["protected_recovery_footer"];
                        }
                        ClientLogService.Warn("MainViewModel", $"Session start unavailable after tunnel up during protected state. Keeping Kill switch active and not rolling back transport. Message={transportFailureMessage}; raw_state={transportStatus.RawState}; raw_details={transportStatus.RawDetails}");
                    }
                    else
                    {
                        // No warning is shown yet; the message only reflects cached-profile use,
                        // as on success.
                        StatusMessage = usedCachedProfile ? Texts["cached_profile_used"] : string.Empty;
                        ClientLogService.Warn("MainViewModel", "Session start unavailable after tunnel up. Keeping transport active and deferring user warning until recovery fails. Message=" + transportFailureMessage);
                    }
                }
                else
                {
                    // A network snapshot is captured before the transport is stopped, then the
                    // kill switch is deactivated and the connection state is cleared.
                    ClientLogService.Warn("MainViewModel", "Session start transport failure after tunnel up. Rolling back transport. Message=" + transportFailureMessage);
                    ClientLogService.Debug("MainViewModel", $"session/start rollback; correlation_id={connectAttemptId}; message={transportFailureMessage}; raw_state={transportStatus.RawState}; raw_details={transportStatus.RawDetails}");
                    await CaptureNetworkSnapshotAsync("session/start transport failure: " + transportFailureMessage);
                    await EnsureTransportStoppedAsync(resolvedTransportType, "session start transport failure");
                    await DeactivateKillSwitchAfterConnectFailureAsync("session start transport failure");
                    await ClearActiveConnectionStateAsync(rollbackKillSwitch: !_autoReconnectInProgress || !IsKillSwitchEnabled);
                    StatusMessage = Texts["tunnel_rolled_back_after_start_failure"];
                    RecomputePresentation();
                    return;
                }
            }
            else
            {
                // This branch covers ordinary API rejections: a non-transport message with a
                // non-local base URL.
                string transportFailureMessage = sessionResult.Message ?? "Session start failed.";
                TransportRuntimeStatus transportStatus = await GetTransportStatusAsync(resolvedTransportType);
                bool isPhysicalNetworkReady = IsPhysicalNetworkReadyForReconnect();
                bool protectedApiKeepAlive = IsKillSwitchEnabled
                    && _killSwitchActiveForSession
                    && (protectedReconnectAttempt
                        || _isProtectedRecoveryActive
                        || !isPhysicalNetworkReady
                        || LooksLikeTransportFailure(transportFailureMessage)
                        || LooksLikeDnsResolutionFailure(transportFailureMessage))
                    && (transportStatus.IsRunning || HasActiveTunnel || string.Equals(resolvedTransportType, "openvpn_tcp", StringComparison.OrdinalIgnoreCase));

                // The tunnel is kept in tunnel-only mode, but unlike the branch above the
                // heartbeat timer is not restarted. Recovery is marked blocked. The early return
                // skips persistence and leaves _autoReconnectInProgress unchanged.
                if (protectedApiKeepAlive)
                {
                    _tunnelOnlyMode = true;
                    SessionToken = string.Empty;
                    _runtimeState.SessionToken = string.Empty;
                    _heartbeatTransportFailureCount = 0;
                    _lastTrafficReportAtUtc = null;
                    _lastReportedRxBytes = 0;
                    _lastReportedTxBytes = 0;

                    SetProtectedRecoveryBlocked("session/start failed during protected connect; kill switch remains active", server, resolvedTransportType);
                    if (!isPhysicalNetworkReady)
                    {
                        _isNetworkCurrentlyAvailable = false;
                        _lastNetworkUnavailableAtUtc = DateTimeOffset.UtcNow;
                        ShowProtectedNetworkWaiting("session/start failed while physical network/API is unavailable");
                    }
                    else
                    {
                        _isNetworkCurrentlyAvailable = true;
                        ScheduleProtectedRecoveryBackgroundRetry("session/start failed during protected connect; short retry", server, resolvedTransportType);
                    }
                    ClientLogService.Warn("MainViewModel", $"Session start failed during protected state. Keeping Kill switch active and NOT rolling back firewall/transport. Message={transportFailureMessage}; raw_state={transportStatus.RawState}; raw_details={transportStatus.RawDetails}");
                    RecomputePresentation();
                    return;
                }

                // The rollback runs before the message is chosen. A blocked-license message also
                // sets the limited flag, so later connect attempts stop at the check near the top.
                await EnsureTransportStoppedAsync(resolvedTransportType, "session start failure");
                await DeactivateKillSwitchAfterConnectFailureAsync("session start failure");
                await ClearActiveConnectionStateAsync(rollbackKillSwitch: !_autoReconnectInProgress || !IsKillSwitchEnabled);
                if (IsLicenseBlockedError(transportFailureMessage))
                {
                    IsConnectionTemporarilyLimited = true;
                    StatusMessage = Texts["connection_temporarily_limited"];
                }
                else
                {
                    StatusMessage = transportFailureMessage;
                }
                RecomputePresentation();
                return;
            }

            // Reached after a successful session or after a tunnel kept in the transport-failure
            // branch. Recovery is cleared only when that branch did not ask to keep it.
            if (_isProtectedRecoveryActive && !keepProtectedRecoveryAfterConnect)
            {
                SetProtectedRecoveryActive(false, "connect succeeded");
            }

            // Runtime state is persisted and the auto-reconnect flag is cleared only on these
            // completing paths; every earlier return leaves the flag as it was.
            await PersistRuntimeAsync();
            _autoReconnectInProgress = false;
        });

        // Runs after the wrapper, whatever exit the lambda took. Attempts that stopped before the
        // flag was set, such as a null server or a missing license, skip the extra presentation
        // refresh.
        if (_isConnectAttemptInProgress)
        {
            _isConnectAttemptInProgress = false;
            RecomputePresentation();
        }
    }
}
