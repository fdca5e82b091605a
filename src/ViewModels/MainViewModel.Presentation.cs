/*
 * Turns license responses, bootstrap settings and connection state into what the main window
 * shows. ApplyLicenseResponse stores a license response in fields and the shared _runtimeState,
 * replaces the server catalog with clones, then calls UpdateServerStates, RefreshServerList,
 * SelectServerFromState and RecomputePresentation in that order. That order puts active flags in
 * place before grouping, and the selection in place before status text is built.
 * RecomputePresentation picks the status pill and hint through a fixed priority chain and raises
 * change notifications for computed properties. Bootstrap data sets logging and update policy, and
 * the update prompt appears at most once per session. Static helpers capture a network snapshot as
 * JSON, trying PowerShell first and .NET interfaces second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.Utilities;

namespace VellaVan.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Derives license and limit flags, copies the response into _runtimeState and rebuilds the
        /// server list, selection and status text; the caller's message is shown only when the
        /// connection is not limited and the message is not an internal refresh message.
        /// </summary>
        private void ApplyLicenseResponse(LicenseStatusData data, string message)
        {
            var isLicenseBlocked = IsLicenseBlockedStatus(data.Status);
            var isTrafficBlocked = IsTrafficBlocked(data.Traffic);
            // A blocked license status still counts as active here, so license-gated presentation
            // such as the summary stays on while IsConnectionTemporarilyLimited carries the
            // restriction; all status comparisons ignore case.
            _hasActiveLicense = string.Equals(data.Status, "active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(data.Status, "new", StringComparison.OrdinalIgnoreCase)
                || isLicenseBlocked;
            IsConnectionTemporarilyLimited = isLicenseBlocked || isTrafficBlocked;
            _planType = data.PlanType;
            ApplyLicenseTimeSnapshot(data);

            _runtimeState.LicenseKey = data.LicenseKey;
            _runtimeState.LicenseStatus = data.Status;
            _runtimeState.PlanType = data.PlanType;
            _runtimeState.ActiveSessions = data.ActiveSessions;
            _runtimeState.MaxConcurrentSessions = data.MaxConcurrentSessions;
            _runtimeState.Lease = data.Lease;
            // Servers are cloned so the flags changed later (IsLocked, IsActiveConnection) do not
            // touch the response objects; every server is unlocked whatever the response carried.
            _allServers = data.Servers.Select(CloneServer).ToList();
            foreach (var server in _allServers)
            {
                server.IsLocked = false;
            }

            // The cached copy is cloned again from _allServers, so it stays separate from the live
            // list whose IsActiveConnection flags UpdateServerStates sets next.
            _runtimeState.CachedLicensedServers = _allServers.Select(CloneServer).ToList();
            // UpdateServerStates must run before RefreshServerList because groups prefer the
            // active server, and RecomputePresentation runs last because it reads HasActiveTunnel
            // and the restored selection.
            UpdateServerStates();
            RefreshServerList();
            SelectServerFromState();
            RecomputePresentation();
            // Priority for StatusMessage: the limit text wins; otherwise a non-blank caller
            // message that is not an internal refresh; otherwise a lingering internal refresh
            // message is cleared; in any other case the previous message is kept.
            if (IsConnectionTemporarilyLimited)
            {
                StatusMessage = Texts["connection_temporarily_limited"];
            }
            else if (!string.IsNullOrWhiteSpace(message) && !IsInternalRefreshMessage(message))
            {
                StatusMessage = message;
            }
            else if (IsInternalRefreshMessage(StatusMessage))
            {
                StatusMessage = string.Empty;
            }

            OnPropertyChanged(nameof(IsActivationVisible));
            OnPropertyChanged(nameof(IsLicenseBannerVisible));
            OnPropertyChanged(nameof(ShouldShowRenewOnSiteButton));
            OnPropertyChanged(nameof(FooterText));
        }
        /// <summary>
        /// Picks the first matching case in this order: protected recovery, unprotected
        /// auto-reconnect wait, temporary limit, active tunnel, connect attempt, idle. For example,
        /// a limited connection with the tunnel up shows the connected pill with the
        /// temporarily_limited hint, because the limit is checked before the tunnel.
        /// </summary>
        private void RecomputePresentation()
        {
            if (_isProtectedRecoveryActive)
            {
                // While protected recovery is active, the blocked flag only changes the pill; the
                // hint is the same for both states.
                StatusPillText = _isProtectedRecoveryBlocked
                    ? Texts["status_protected_blocked"]
                    : Texts["status_reconnecting"];
                StatusHintText = Texts["protected_recovery_hint"];
            }
            else if (_isUnprotectedAutoReconnectWaiting)
            {
                StatusPillText = Texts["status_reconnecting"];
                StatusHintText = Texts["unprotected_auto_reconnect_waiting"];
            }
            else if (IsConnectionTemporarilyLimited)
            {
                StatusPillText = HasActiveTunnel ? Texts["status_connected"] : Texts["status_disconnected"];
                StatusHintText = Texts["temporarily_limited"];
            }
            else if (HasActiveTunnel)
            {
                StatusPillText = Texts["status_connected"];
                StatusHintText = Texts["status_protected"];
            }
            else if (_isConnectAttemptInProgress)
            {
                StatusPillText = Texts["status_connecting"];
                StatusHintText = Texts["status_waiting"];
            }
            else
            {
                StatusPillText = Texts["status_disconnected"];
                StatusHintText = Texts["status_waiting"];
            }

            // A dash marks no active license; BuildLicenseSummary itself returns an empty string
            // when the remaining time is unknown, so the two cases show differently.
            LicenseSummaryText = _hasActiveLicense
                ? BuildLicenseSummary()
                : "—";

            // These properties have no backing field set here, so they are notified so that
            // bindings re-read values derived from the state changed above.
            OnPropertyChanged(nameof(HeaderLocationText));
            OnPropertyChanged(nameof(HeaderIpText));
            OnPropertyChanged(nameof(MainActionText));
            OnPropertyChanged(nameof(HasActiveTunnel));
            OnPropertyChanged(nameof(HasConnectedSession));
            OnPropertyChanged(nameof(ConnectionDurationText));
            OnPropertyChanged(nameof(SelectedServerSummaryText));
            OnPropertyChanged(nameof(IsActivationVisible));
            OnPropertyChanged(nameof(IsLicenseBannerVisible));
            OnPropertyChanged(nameof(ShouldShowRenewOnSiteButton));
            OnPropertyChanged(nameof(FooterText));
        }
        /// <summary>
        /// Only logs the change and re-notifies the three editability properties; no reconnect or
        /// server list refresh happens here, and the await merely completes at once.
        /// </summary>
        private async Task HandlePreferredTransportModeChangedAsync(string previousMode, string nextMode)
        {
            ClientLogService.Info("MainViewModel", $"Transport preference selected: {previousMode} -> {nextMode}.");
            OnPropertyChanged(nameof(AreConnectionPreferencesEditable));
            OnPropertyChanged(nameof(IsKillSwitchToggleEnabled));
            OnPropertyChanged(nameof(IsObfuscationEditable));
            await Task.CompletedTask;
        }
        /// <summary>
        /// Does nothing until initialization completes. Both modes are normalized against the
        /// selected server and transport before comparing, so two raw values that map to the same
        /// effective mode only refresh the presentation and skip the log line.
        /// </summary>
        private async Task HandlePreferredObfuscationModeChangedAsync(string previousMode, string newMode)
        {
            if (!_initializationCompleted)
            {
                return;
            }

            var normalizedPrevious = NormalizeCompatibleObfuscationPreference(previousMode, SelectedServer, PreferredTransportMode, out _);
            var normalizedNext = NormalizeCompatibleObfuscationPreference(newMode, SelectedServer, PreferredTransportMode, out _);
            if (string.Equals(normalizedPrevious, normalizedNext, StringComparison.OrdinalIgnoreCase))
            {
                RecomputePresentation();
                return;
            }

            ClientLogService.Info("MainViewModel", $"Preferred obfuscation selected: {normalizedPrevious} -> {normalizedNext}.");
            RecomputePresentation();
            await Task.CompletedTask;
        }
        /// <summary>
        /// Values in the Diagnostics block take priority, and the top-level fields are used when
        /// that block or its value is null. A non-positive retention or archive count falls back to
        /// 10 MB or 5 archives.
        /// </summary>
        private void ApplyRemoteLoggingSettings(BootstrapData data)
        {
            var nextDebug = data.Diagnostics?.DebugLoggingDefault ?? data.DebugLoggingDefault;
            var nextForced = data.Diagnostics?.DebugLoggingForce ?? data.DebugLoggingForce;
            var nextOpen = data.Diagnostics?.OpenLogsButtonEnabled ?? data.ClientOpenLogsButtonEnabled;
            _debugLogRetentionMb = data.DebugLogRetentionMb > 0 ? data.DebugLogRetentionMb : 10;
            _debugLogMaxArchives = data.DebugLogMaxArchives > 0 ? data.DebugLogMaxArchives : 5;
            _isDebugLoggingForced = nextForced;
            IsOpenLogsButtonVisible = nextOpen;
            OnPropertyChanged(nameof(IsDebugLoggingCheckboxEnabled));

            // Forcing overrides the default: forced true with default false still gives debug
            // logging enabled.
            var effectiveDebug = _isDebugLoggingForced || nextDebug;
            // A save is needed when the stored config differs from the new forced flag or
            // effective value, or when the bound property actually changed; the save is started in
            // the background and not awaited.
            var shouldPersist = _config.DebugLoggingForced != _isDebugLoggingForced ||
                                _config.DebugLoggingEnabled != effectiveDebug;

            if (SetProperty(ref _isDebugLoggingEnabled, effectiveDebug, nameof(IsDebugLoggingEnabled)))
            {
                shouldPersist = true;
            }

            if (shouldPersist)
            {
                _ = SavePreferencesBackgroundAsync();
            }

            // The log service is updated after the flags are settled, so the debug line below is
            // written under the new settings.
            ClientLogService.UpdateSettings(
                _isDebugLoggingEnabled,
                _isDebugLoggingForced,
                _debugLogRetentionMb,
                _debugLogMaxArchives);
            ClientLogService.Debug(
                "MainViewModel",
                $"remote logging settings applied; open_logs_visible={IsOpenLogsButtonVisible}; debug_enabled={_isDebugLoggingEnabled}; debug_forced={_isDebugLoggingForced}; retention_mb={_debugLogRetentionMb}; max_archives={_debugLogMaxArchives}");
        }
        /// <summary>
        /// The Windows entry of ClientVersions overrides the top-level version fields and force
        /// flag; each version is normalized, and a null result becomes an empty string.
        /// </summary>
        private void ApplyRemoteUpdateSettings(BootstrapData data)
        {
            var windowsPolicy = data.ClientVersions?.Windows;
            _clientMinVersion = AppMetadataService.NormalizeVersionString(windowsPolicy?.MinVersion ?? data.ClientMinVersion) ?? string.Empty;
            _clientRecommendedVersion = AppMetadataService.NormalizeVersionString(windowsPolicy?.RecommendedVersion ?? data.ClientRecommendedVersion) ?? string.Empty;
            var forceUpdate = windowsPolicy?.ForceUpdate ?? data.ForceUpdate;

            // With update checks disabled, both update flags are cleared and no prompt is shown,
            // even if versions were sent.
            if (!data.UpdateCheckEnabled)
            {
                IsMandatoryUpdateRequired = false;
                IsUpdateButtonVisible = false;
                ClientLogService.Info(
                    "MainViewModel",
                    $"update policy disabled by backend; current_version={CurrentAppVersion}; response_platform={data.ClientPlatform}; has_client_versions={data.ClientVersions != null}");
                return;
            }

            // An empty version never triggers anything. Below the minimum is always mandatory;
            // below the recommended version is mandatory only with the force flag. Example:
            // current 1.2, no minimum, recommended 1.3: force true makes it mandatory, force false
            // only shows the update button.
            var hasMandatoryFloor = !string.IsNullOrWhiteSpace(_clientMinVersion) &&
                AppMetadataService.CompareVersions(CurrentAppVersion, _clientMinVersion) < 0;
            var hasRecommendedUpdate = !string.IsNullOrWhiteSpace(_clientRecommendedVersion) &&
                AppMetadataService.CompareVersions(CurrentAppVersion, _clientRecommendedVersion) < 0;
            var mandatory = forceUpdate && hasRecommendedUpdate;
            mandatory = mandatory || hasMandatoryFloor;

            IsMandatoryUpdateRequired = mandatory;
            IsUpdateButtonVisible = mandatory || hasRecommendedUpdate;
            ClientLogService.Info(
                "MainViewModel",
                $"update policy applied; requested_platform=windows; response_platform={data.ClientPlatform}; current_version={CurrentAppVersion}; min_version={_clientMinVersion}; recommended_version={_clientRecommendedVersion}; force_update={forceUpdate}; mandatory={IsMandatoryUpdateRequired}; update_available={IsUpdateButtonVisible}; has_client_versions={data.ClientVersions != null}");

            // The session flag is set before the prompt opens, so later bootstrap applications in
            // the same run never prompt again, even if showing the dialog fails.
            if (!_updatePromptShownThisSession && (IsMandatoryUpdateRequired || hasRecommendedUpdate))
            {
                _updatePromptShownThisSession = true;
                ShowUpdatePrompt();
            }
        }
        /// <summary>
        /// The mandatory dialog always ends by raising ExitRequested, whether the user picked
        /// update or close. The optional dialog names the recommended version, else the minimum,
        /// else the current one. Exceptions are logged and not rethrown.
        /// </summary>
        private void ShowUpdatePrompt()
        {
            try
            {
                // Owner is attached only when a main window exists; without one the dialog opens
                // unowned.
                var owner = System.Windows.Application.Current?.MainWindow;
                if (IsMandatoryUpdateRequired)
                {
                    var window = new UpdatePromptWindow(
                        Texts["update_required_title"],
                        Texts["update_required_message"],
                        Texts["update_program"],
                        Texts["close"]);

                    if (owner != null)
                    {
                        window.Owner = owner;
                    }

                    // Update runs only when the dialog returns true and the primary button was the
                    // one used.
                    var result = window.ShowDialog();
                    if (result == true && window.IsPrimaryAction)
                    {
                        OpenUpdateProgram();
                    }

                    ExitRequested?.Invoke();
                    return;
                }

                var version = string.IsNullOrWhiteSpace(_clientRecommendedVersion)
                    ? _clientMinVersion
                    : _clientRecommendedVersion;
                // The format string receives one argument: the chosen version, or the current
                // version when both policy versions are empty.
                var message = string.Format(Texts["update_available_message"], string.IsNullOrWhiteSpace(version) ? CurrentAppVersion : version);

                var optionalWindow = new UpdatePromptWindow(
                    Texts["update_available_title"],
                    message,
                    Texts["update_program"],
                    Texts["later"]);

                if (owner != null)
                {
                    optionalWindow.Owner = owner;
                }

                var optionalResult = optionalWindow.ShowDialog();
                if (optionalResult == true && optionalWindow.IsPrimaryAction)
                {
                    OpenUpdateProgram();
                }
            }
            catch (Exception ex)
            {
                ClientLogService.Error("MainViewModel", "Failed to show update prompt.", ex);
            }
        }
        /// <summary>
        /// Both capture paths catch their own exceptions, so this always yields a string; a blank
        /// PowerShell result (timeout, non-zero exit or exception) falls back to the .NET snapshot.
        /// </summary>
        private static async Task<string> CaptureStructuredNetworkSnapshotAsync()
        {
            var powerShellPayload = await TryCapturePowerShellNetworkSnapshotJsonAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(powerShellPayload))
            {
                return powerShellPayload;
            }

            return BuildDotNetNetworkSnapshotJson();
        }
        /// <summary>
        /// Runs powershell.exe without a profile and with execution policy bypassed, collecting
        /// adapters, IPv4 interfaces, IPv4 default routes and IPv4 DNS servers into one compressed
        /// JSON object. Returns an empty string on timeout, non-zero exit or any exception.
        /// </summary>
        private static async Task<string> TryCapturePowerShellNetworkSnapshotJsonAsync()
        {
            try
            {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                process.StartInfo.ArgumentList.Add("-NoProfile");
                process.StartInfo.ArgumentList.Add("-ExecutionPolicy");
                process.StartInfo.ArgumentList.Add("Bypass");
                process.StartInfo.ArgumentList.Add("-Command");
                // Setting ErrorActionPreference to Stop turns any cmdlet error into a terminating
                // error and a non-zero exit; output is set to UTF-8 without BOM to match
                // StandardOutputEncoding.
                process.StartInfo.ArgumentList.Add(
                    "$ErrorActionPreference='Stop'; " +
                    "[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); " +
                    "$OutputEncoding=[Console]::OutputEncoding; " +
                    "$payload=[ordered]@{ " +
                    "adapters=(Get-NetAdapter | Select-Object Name,InterfaceDescription,Status,LinkSpeed,MacAddress,ifIndex); " +
                    "ip_interfaces=(Get-NetIPInterface -AddressFamily IPv4 | Select-Object ifIndex,InterfaceAlias,ConnectionState,Dhcp,InterfaceMetric,NlMtu); " +
                    "default_routes=(Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' | Select-Object ifIndex,InterfaceAlias,DestinationPrefix,NextHop,RouteMetric,PolicyStore); " +
                    "dns=(Get-DnsClientServerAddress -AddressFamily IPv4 | Select-Object InterfaceAlias,ServerAddresses) " +
                    "}; " +
                    "$payload | ConvertTo-Json -Depth 6 -Compress");

                process.Start();
                // Both streams are read concurrently before waiting, so neither pipe buffer fills
                // up and stalls the child process.
                var stdOutTask = process.StandardOutput.ReadToEndAsync();
                var stdErrTask = process.StandardError.ReadToEndAsync();
                var waitTask = process.WaitForExitAsync();
                // The wait is capped at 5 seconds; on timeout the whole process tree is killed,
                // kill failures are ignored (the process may already have exited), and an empty
                // string is returned.
                var completedTask = await Task.WhenAny(waitTask, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
                if (!ReferenceEquals(completedTask, waitTask))
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                    }

                    return string.Empty;
                }

                // The wait task is already finished here; awaiting it surfaces any exception it
                // holds into the catch below.
                await waitTask.ConfigureAwait(false);
                var stdOut = await stdOutTask.ConfigureAwait(false);
                var stdErr = await stdErrTask.ConfigureAwait(false);
                if (process.ExitCode != 0)
                {
                    // Stderr is flattened and length-capped by SanitizeDebugPayload before it is
                    // logged.
                    ClientLogService.Debug("MainViewModel", $"structured PowerShell network snapshot failed; exit={process.ExitCode}; error={SanitizeDebugPayload(stdErr)}");
                    return string.Empty;
                }

                return stdOut.Trim();
            }
            catch (Exception ex)
            {
                ClientLogService.Debug("MainViewModel", $"structured PowerShell network snapshot exception; error_type={ex.GetType().Name}; message={ex.Message}");
                return string.Empty;
            }
        }
        /// <summary>
        /// Each property lookup per adapter is guarded on its own, so a failing adapter keeps its
        /// basic fields with null address data instead of being dropped. Only IPv4 addresses,
        /// gateways and DNS servers are kept. If enumeration itself fails, a small JSON object with
        /// the exception type and message is returned instead.
        /// </summary>
        private static string BuildDotNetNetworkSnapshotJson()
        {
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Select(adapter =>
                    {
                        IPInterfaceProperties? properties = null;
                        IPv4InterfaceProperties? ipv4Properties = null;
                        try
                        {
                            properties = adapter.GetIPProperties();
                        }
                        catch
                        {
                        }

                        try
                        {
                            ipv4Properties = properties?.GetIPv4Properties();
                        }
                        catch
                        {
                        }

                        return new
                        {
                            Name = adapter.Name,
                            Description = adapter.Description,
                            InterfaceType = adapter.NetworkInterfaceType.ToString(),
                            OperationalStatus = adapter.OperationalStatus.ToString(),
                            Speed = adapter.Speed,
                            MacAddress = adapter.GetPhysicalAddress()?.ToString() ?? string.Empty,
                            InterfaceIndex = ipv4Properties?.Index,
                            Mtu = ipv4Properties?.Mtu,
                            Dhcp = ipv4Properties?.IsDhcpEnabled,
                            IpAddresses = properties?.UnicastAddresses
                                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                                .Select(a => new { Address = a.Address.ToString(), PrefixLength = a.PrefixLength })
                                .ToArray(),
                            Gateways = properties?.GatewayAddresses
                                .Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
                                .Select(g => g.Address.ToString())
                                .ToArray(),
                            DnsServers = properties?.DnsAddresses
                                .Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                                .Select(d => d.ToString())
                                .ToArray(),
                        };
                    })
                    .ToArray();

                // The field names here are the JSON keys as written, and the capture time is in
                // UTC.
                var payload = new
                {
                    source = "dotnet_network_interface",
                    captured_at_utc = DateTime.UtcNow,
                    interfaces,
                };
                return JsonSerializer.Serialize(payload);
            }
            catch (Exception ex)
            {
                var fallback = new
                {
                    source = "dotnet_network_interface",
                    error = ex.GetType().Name,
                    message = ex.Message,
                };
                return JsonSerializer.Serialize(fallback);
            }
        }
        /// <summary>
        /// Drops carriage returns, joins lines with " | ", trims, and caps the result at 12000
        /// characters plus "...". Example: "a\r\nb" becomes "a | b"; blank or null input gives an
        /// empty string.
        /// </summary>
        private static string SanitizeDebugPayload(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var normalized = text.Replace("\r", string.Empty).Replace("\n", " | ").Trim();
            const int maxLength = 12000;
            if (normalized.Length <= maxLength)
            {
                return normalized;
            }

            return normalized[..maxLength] + "...";
        }
        /// <summary>
        /// Returns an empty string when the remaining time is unknown. Under 48 hours the value is
        /// rounded up to whole hours, otherwise to whole days, and never below 1. Example: 30.2
        /// hours gives 31 ч.; 49 hours gives 3 дн. (49/24 is about 2.04, rounded up); zero or
        /// negative time gives 1 ч.
        /// </summary>
        private string BuildLicenseSummary()
        {
            var remaining = GetLicenseRemainingTime();
            if (remaining == null)
            {
                return string.Empty;
            }

            string valueText;
            if (remaining.Value.TotalHours < 48)
            {
                var hours = Math.Max(1, (int)Math.Ceiling(remaining.Value.TotalHours));
                valueText = $"{hours} ч.";
            }
            else
            {
                var days = Math.Max(1, (int)Math.Ceiling(remaining.Value.TotalDays));
                valueText = $"{days} дн.";
            }

            // The plan type picks the format: trial, vip, and any other value (including null)
            // uses the paid text.
            if (string.Equals(_planType, "trial", StringComparison.OrdinalIgnoreCase))
            {
                return string.Format(Texts["trial_left"], valueText);
            }

            if (string.Equals(_planType, "vip", StringComparison.OrdinalIgnoreCase))
            {
                return string.Format(Texts["vip_left"], valueText);
            }

            return string.Format(Texts["paid_left"], valueText);
        }
        /// <summary>
        /// Filters the catalog by the trimmed search text (case-insensitive match on country, city
        /// or name) and by transport unless it is auto, then rebuilds CountryGroups sorted by
        /// country name with servers sorted by CityTitle. Each group preselects its active server,
        /// else the currently selected id, else its first server.
        /// </summary>
        private void RefreshServerList()
        {
            var query = (SearchText ?? string.Empty).Trim();
            IEnumerable<ServerCatalogItem> candidates = _allServers;
            if (!string.IsNullOrWhiteSpace(query))
            {
                candidates = candidates.Where(x =>
                    x.CountryName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    (x.City ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    x.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.Equals(PreferredTransportMode, "auto", StringComparison.OrdinalIgnoreCase))
            {
                candidates = candidates.Where(x => x.SupportsTransport(PreferredTransportMode));
            }

            // The current selection's id is used when there is one, and the stored id from runtime
            // state otherwise.
            var selectedId = SelectedServer?.Id ?? _runtimeState.SelectedServerId;
            var filtered = candidates.ToList();
            CountryGroups.Clear();

            // Groups are keyed on id, name and code together, so one country id with differing
            // names or codes yields separate groups.
            foreach (var countryGroup in filtered.GroupBy(x => new { x.CountryId, x.CountryName, x.CountryCode }).OrderBy(g => g.Key.CountryName, StringComparer.OrdinalIgnoreCase))
            {
                var servers = countryGroup.OrderBy(x => x.CityTitle, StringComparer.OrdinalIgnoreCase).ToList();
                var activeServer = servers.FirstOrDefault(x => x.IsActiveConnection)
                    ?? servers.FirstOrDefault(x => x.Id == selectedId)
                    ?? servers.FirstOrDefault();
                var group = new CountryServerGroup
                {
                    CountryId = countryGroup.Key.CountryId,
                    CountryName = countryGroup.Key.CountryName,
                    CountryCode = countryGroup.Key.CountryCode,
                    Servers = servers,
                    SelectedServer = activeServer,
                };
                CountryGroups.Add(group);
            }

            // When the selected id is not in the filtered list, the selection becomes null and
            // falls through to the first group's choice below.
            if (selectedId > 0)
            {
                SelectedServer = filtered.FirstOrDefault(x => x.Id == selectedId);
            }

            if (SelectedServer == null)
            {
                SelectFirstServer();
            }
        }
        /// <summary>
        /// With no groups, the selection is left as it is.
        /// </summary>
        private void SelectFirstServer()
        {
            if (CountryGroups.Count > 0)
            {
                SelectedServer = CountryGroups[0].SelectedServer ?? CountryGroups[0].Servers.FirstOrDefault();
            }
        }
        /// <summary>
        /// Restores the stored server id from the full catalog, ignoring search and transport
        /// filters; an id of 0 or one not found falls back to the first group's choice.
        /// </summary>
        private void SelectServerFromState()
        {
            if (_runtimeState.SelectedServerId > 0)
            {
                var existing = _allServers.FirstOrDefault(x => x.Id == _runtimeState.SelectedServerId);
                if (existing != null)
                {
                    SelectedServer = existing;
                    return;
                }
            }

            SelectFirstServer();
        }
        /// <summary>
        /// Points every group that contains this server's id at its matching entry; null is
        /// ignored.
        /// </summary>
        private void SyncGroupSelection(ServerCatalogItem server)
        {
            if (server == null)
            {
                return;
            }

            foreach (var group in CountryGroups)
            {
                var match = group.Servers.FirstOrDefault(x => x.Id == server.Id);
                if (match != null)
                {
                    group.SelectedServer = match;
                }
            }
        }
        /// <summary>
        /// The active id is the tunnel's server, else the protected recovery server, else 0, which
        /// marks no server active. Each group then reselects its active server, else keeps its
        /// prior choice, else takes its first server.
        /// </summary>
        private void UpdateServerStates()
        {
            var activeServerId = HasActiveTunnel
                ? _activeServerId
                : _isProtectedRecoveryActive
                    ? _protectedRecoveryServerId
                    : 0;
            foreach (var server in _allServers)
            {
                server.IsActiveConnection = activeServerId > 0 && server.Id == activeServerId;
            }

            foreach (var group in CountryGroups)
            {
                group.SelectedServer = group.Servers.FirstOrDefault(x => x.IsActiveConnection)
                    ?? group.SelectedServer
                    ?? group.Servers.FirstOrDefault();
            }
        }
    }
}
