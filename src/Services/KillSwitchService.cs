using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VellaVan.App.Services;

public sealed class KillSwitchOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// A VPN endpoint the kill switch lets through; Port 0 stands for any port (a bare host).
/// </summary>
public readonly record struct KillSwitchEndpoint(string Host, int Port);

/// <summary>
/// The kill switch is the Windows Firewall's default outbound policy set to Block on every profile,
/// with allow rules for loopback, DHCP, the VPN endpoints and, once it is up, the tunnel's address.
/// What it found and what it added is written to a state file before the firewall is changed, so
/// that Deactivate, or the logon failsafe after a crash, can put everything back.
/// </summary>
public sealed class KillSwitchService
{
    private const string RulePrefix = "VellaVan KillSwitch";
    private const string TunnelRuleName = RulePrefix + " Tunnel";
    private const int PowerShellTimeoutMs = 60000;
    private static readonly string[] ProfileNames = { "Domain", "Private", "Public" };
    private static readonly string[] EnabledValues = { "True", "False", "NotConfigured" };
    private static readonly string[] OutboundValues = { "Allow", "Block", "NotConfigured" };
    private static readonly Regex RuleNamePattern = new(@"^VellaVan KillSwitch[ A-Za-z0-9*]*$");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // Static, because App and MainViewModel each hold an instance and both may act on exit paths.
    private static readonly SemaphoreSlim OperationLock = new(1, 1);

    private readonly string _statePath;

    public KillSwitchService(string? dataDirectory = null)
    {
        _statePath = Path.Combine(
            dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VellaVan"),
            "killswitch-state.json");
    }

    /// <summary>
    /// Accepts "host:port", "ip:port", "[v6]:port", a bare host or IPv4 address and an unbracketed
    /// IPv6 address (any port). Blank entries and entries with a bad port are dropped; hosts are
    /// compared case-insensitively and each endpoint is kept once, in first-seen order.
    /// </summary>
    public static IReadOnlyList<KillSwitchEndpoint> ParseEndpoints(IEnumerable<string?> endpoints)
    {
        var result = new List<KillSwitchEndpoint>();
        foreach (var raw in endpoints)
        {
            var text = raw?.Trim() ?? string.Empty;
            string host;
            string? portText = null;
            if (text.StartsWith('['))
            {
                var close = text.IndexOf(']');
                if (close < 0)
                    continue;

                host = text[1..close];
                var rest = text[(close + 1)..];
                if (rest.Length > 0)
                {
                    if (rest[0] != ':')
                        continue;
                    portText = rest[1..];
                }
            }
            else if (text.Count(c => c == ':') == 1)
            {
                var colon = text.IndexOf(':');
                host = text[..colon];
                portText = text[(colon + 1)..];
            }
            else
            {
                host = text;
            }

            var port = 0;
            if (portText is not null
                && (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535))
                continue;

            host = host.Trim().ToLowerInvariant();
            if (host.Length == 0)
                continue;

            var endpoint = new KillSwitchEndpoint(host, port);
            if (!result.Contains(endpoint))
                result.Add(endpoint);
        }

        return result;
    }

    /// <summary>
    /// A second call replaces the allowed endpoints. The tunnel rule is kept: MainViewModel re-applies
    /// the endpoints while the tunnel is up (network change, OpenVPN retry) and its traffic must go on.
    /// </summary>
    public async Task<KillSwitchOperationResult> ActivateAsync(IEnumerable<string> endpoints, string reason)
    {
        await OperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var requested = endpoints.ToList();
            var parsed = ParseEndpoints(requested);
            ClientLogService.Info("KillSwitch", $"Activate requested; reason={reason}; requested={string.Join(",", requested)}; parsed={string.Join(",", parsed.Select(e => $"{e.Host}:{e.Port}"))}");

            var addressesByPort = await ResolveAsync(parsed).ConfigureAwait(false);
            if (addressesByPort.Count == 0)
                return Fail("Kill switch not activated: no VPN endpoint address could be resolved.");

            var state = LoadState();
            if (state is null)
            {
                var profiles = await ReadProfilesAsync().ConfigureAwait(false);
                if (profiles is null)
                    return Fail("Kill switch not activated: the firewall profiles could not be read.");

                state = new KillSwitchState { Profiles = profiles };
                ClientLogService.Info("KillSwitch", "Previous firewall policy recorded: " + string.Join("; ", profiles.Select(p => $"{p.Name} enabled={p.Enabled} outbound={p.DefaultOutboundAction}")));
            }

            var rules = new List<(string Name, string Parameters)>
            {
                (RulePrefix + " Loopback", "-RemoteAddress '127.0.0.0/8','::1'"),
                (RulePrefix + " DHCP", "-Protocol UDP -LocalPort 68 -RemotePort 67"),
                (RulePrefix + " DHCPv6", "-Protocol UDP -LocalPort 546 -RemotePort 547"),
            };
            foreach (var (port, addresses) in addressesByPort)
            {
                var remote = "-RemoteAddress " + string.Join(",", addresses.Select(a => $"'{a}'"));
                if (port == 0)
                {
                    rules.Add(($"{RulePrefix} Endpoint Any", remote));
                    continue;
                }

                // The transport of an endpoint is not known here (WireGuard is UDP, OpenVPN either),
                // so both are allowed to the endpoint's port.
                rules.Add(($"{RulePrefix} Endpoint {port} UDP", $"{remote} -Protocol UDP -RemotePort {port}"));
                rules.Add(($"{RulePrefix} Endpoint {port} TCP", $"{remote} -Protocol TCP -RemotePort {port}"));
            }

            var keptNames = state.RuleNames.Where(n => n == TunnelRuleName).ToList();
            var staleNames = state.RuleNames.Except(keptNames).ToList();
            var newNames = rules.Select(r => r.Name).ToList();

            // The names are recorded before the rules exist, so a crash part-way still leaves the
            // failsafe everything it has to remove.
            state.RuleNames = staleNames.Union(newNames).Union(keptNames).ToList();
            SaveState(state);

            var script = new StringBuilder();
            script.AppendLine(RemoveRulesCommand(staleNames.Union(newNames)));
            foreach (var (name, parameters) in rules)
                script.AppendLine($"New-NetFirewallRule -Name '{name}' -DisplayName '{name}' -Direction Outbound -Action Allow {parameters} | Out-Null");
            script.AppendLine("Set-NetFirewallProfile -Profile Domain,Private,Public -Enabled True -DefaultOutboundAction Block");

            var result = await RunPowerShellAsync(script.ToString()).ConfigureAwait(false);
            if (result.ExitCode != 0)
                return Fail($"Kill switch activation failed ({result.ExitCode}): {result.CombinedOutput}");

            state.RuleNames = newNames.Union(keptNames).ToList();
            SaveState(state);
            ClientLogService.Info("KillSwitch", $"Kill switch active; rules={string.Join(",", state.RuleNames)}");
            return Ok("Kill switch active.");
        }
        catch (Exception ex)
        {
            ClientLogService.Error("KillSwitch", "Kill switch activation failed.", ex);
            return Fail("Kill switch activation failed: " + ex.Message);
        }
        finally
        {
            OperationLock.Release();
        }
    }

    /// <summary>
    /// Lets out the traffic whose source is the tunnel's own address (one address or a list, with or
    /// without a "/prefix"), replacing the address allowed before.
    /// </summary>
    public async Task<KillSwitchOperationResult> AllowTunnelAddressAsync(string address, string reason)
    {
        await OperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            ClientLogService.Info("KillSwitch", $"Tunnel address allow requested; address={address}; reason={reason}");
            var addresses = (address ?? string.Empty)
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => IPAddress.TryParse(a.Split('/')[0], out var ip) ? ip.ToString() : null)
                .OfType<string>()
                .Distinct()
                .ToList();
            if (addresses.Count == 0)
                return Fail($"Kill switch tunnel rule not added: '{address}' holds no IP address.");

            var state = LoadState();
            if (state is null)
                return Ok("Kill switch is not active; no tunnel rule is needed.");

            if (!state.RuleNames.Contains(TunnelRuleName))
            {
                state.RuleNames.Add(TunnelRuleName);
                SaveState(state);
            }

            var script = RemoveRulesCommand(new[] { TunnelRuleName }) + Environment.NewLine
                + $"New-NetFirewallRule -Name '{TunnelRuleName}' -DisplayName '{TunnelRuleName}' -Direction Outbound -Action Allow -LocalAddress {string.Join(",", addresses.Select(a => $"'{a}'"))} | Out-Null";
            var result = await RunPowerShellAsync(script).ConfigureAwait(false);
            if (result.ExitCode != 0)
                return Fail($"Kill switch tunnel rule failed ({result.ExitCode}): {result.CombinedOutput}");

            ClientLogService.Info("KillSwitch", "Tunnel address allowed: " + string.Join(",", addresses));
            return Ok("Tunnel address allowed.");
        }
        catch (Exception ex)
        {
            ClientLogService.Error("KillSwitch", "Kill switch tunnel rule failed.", ex);
            return Fail("Kill switch tunnel rule failed: " + ex.Message);
        }
        finally
        {
            OperationLock.Release();
        }
    }

    public Task<KillSwitchOperationResult> DeactivateAsync(string reason)
    {
        return RestoreAsync("Deactivate", reason);
    }

    /// <summary>
    /// The logon run after a crash or power loss; it works only from the state file, because the
    /// process that activated the kill switch is gone.
    /// </summary>
    public Task<KillSwitchOperationResult> FailsafeCleanupAsync(string reason)
    {
        return RestoreAsync("Failsafe cleanup", reason);
    }

    private async Task<KillSwitchOperationResult> RestoreAsync(string operation, string reason)
    {
        await OperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var state = LoadState();
            if (state is null)
            {
                ClientLogService.Info("KillSwitch", $"{operation}: nothing recorded, firewall left as it is; reason={reason}");
                return Ok("Kill switch is not active.");
            }

            ClientLogService.Info("KillSwitch", $"{operation} started; reason={reason}; rules={string.Join(",", state.RuleNames)}");
            var script = new StringBuilder();
            if (state.RuleNames.Count > 0)
                script.AppendLine(RemoveRulesCommand(state.RuleNames));
            foreach (var profile in state.Profiles)
                script.AppendLine($"Set-NetFirewallProfile -Profile {profile.Name} -Enabled {profile.Enabled} -DefaultOutboundAction {profile.DefaultOutboundAction}");

            var result = await RunPowerShellAsync(script.ToString()).ConfigureAwait(false);
            if (result.ExitCode != 0)
            {
                // The state file stays, so a later Deactivate or the next logon can try again.
                return Fail($"{operation} failed ({result.ExitCode}): {result.CombinedOutput}");
            }

            File.Delete(_statePath);
            ClientLogService.Info("KillSwitch", $"{operation} completed; firewall policy restored.");
            return Ok("Kill switch removed.");
        }
        catch (Exception ex)
        {
            ClientLogService.Error("KillSwitch", $"{operation} failed.", ex);
            return Fail($"{operation} failed: " + ex.Message);
        }
        finally
        {
            OperationLock.Release();
        }
    }

    private static async Task<SortedDictionary<int, SortedSet<string>>> ResolveAsync(IEnumerable<KillSwitchEndpoint> endpoints)
    {
        var result = new SortedDictionary<int, SortedSet<string>>();
        foreach (var endpoint in endpoints)
        {
            IPAddress[] addresses;
            if (IPAddress.TryParse(endpoint.Host, out var literal))
            {
                addresses = new[] { literal };
            }
            else
            {
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    addresses = await Dns.GetHostAddressesAsync(endpoint.Host, timeout.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ClientLogService.Warn("KillSwitch", $"Endpoint host could not be resolved and is left out; host={endpoint.Host}; error={ex.Message}");
                    continue;
                }
            }

            if (!result.TryGetValue(endpoint.Port, out var set))
                result[endpoint.Port] = set = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var address in addresses)
                set.Add(address.ToString());
        }

        return result;
    }

    private static async Task<List<FirewallProfileState>?> ReadProfilesAsync()
    {
        var result = await RunPowerShellAsync(
            "Get-NetFirewallProfile -Profile Domain,Private,Public | ForEach-Object { '{0}|{1}|{2}' -f $_.Name, $_.Enabled, $_.DefaultOutboundAction }")
            .ConfigureAwait(false);
        var profiles = result.StdOut
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('|'))
            .Where(parts => parts.Length == 3)
            .Select(parts => new FirewallProfileState { Name = parts[0], Enabled = parts[1], DefaultOutboundAction = parts[2] })
            .ToList();
        if (result.ExitCode != 0 || profiles.Count != ProfileNames.Length || !profiles.All(IsValid))
        {
            ClientLogService.Warn("KillSwitch", $"Firewall profiles could not be read ({result.ExitCode}): {result.CombinedOutput}");
            return null;
        }

        return profiles;
    }

    private static string RemoveRulesCommand(IEnumerable<string> names)
    {
        return $"Remove-NetFirewallRule -Name {string.Join(",", names.Select(n => $"'{n}'"))} -ErrorAction SilentlyContinue";
    }

    /// <summary>
    /// The state's values go into a script run as administrator, so only known values pass. A missing
    /// file means nothing was activated; an unreadable one still gets a cleanup: every rule of ours
    /// (by wildcard) and Windows' default outbound policy, the firewall left on.
    /// </summary>
    private KillSwitchState? LoadState()
    {
        if (!File.Exists(_statePath))
            return null;

        try
        {
            var state = JsonSerializer.Deserialize<KillSwitchState>(File.ReadAllText(_statePath), JsonOptions);
            if (state is not null && state.Profiles.All(IsValid) && state.RuleNames.All(RuleNamePattern.IsMatch))
                return state;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        ClientLogService.Warn("KillSwitch", "Kill switch state file is unreadable; using Windows defaults and removing every VellaVan rule.");
        return new KillSwitchState
        {
            Profiles = ProfileNames.Select(n => new FirewallProfileState { Name = n, Enabled = "True", DefaultOutboundAction = "NotConfigured" }).ToList(),
            RuleNames = new List<string> { RulePrefix + "*" }
        };
    }

    private void SaveState(KillSwitchState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        File.WriteAllText(_statePath, JsonSerializer.Serialize(state, JsonOptions));
    }

    private static bool IsValid(FirewallProfileState profile)
    {
        return ProfileNames.Contains(profile.Name)
               && EnabledValues.Contains(profile.Enabled)
               && OutboundValues.Contains(profile.DefaultOutboundAction);
    }

    private static KillSwitchOperationResult Ok(string message)
    {
        return new KillSwitchOperationResult { Success = true, Message = message };
    }

    private static KillSwitchOperationResult Fail(string message)
    {
        ClientLogService.Warn("KillSwitch", message);
        return new KillSwitchOperationResult { Success = false, Message = message };
    }

    private static Task<WireGuardService.ProcessExecutionResult> RunPowerShellAsync(string script)
    {
        // -EncodedCommand spares the script from command-line quoting; a failing cmdlet stops the
        // script with a non-zero exit code. The full path keeps an elevated process from picking up
        // another powershell on PATH.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'" + Environment.NewLine + script));
        return WireGuardService.RunProcessAsync(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", encoded },
            PowerShellTimeoutMs);
    }

    internal sealed class KillSwitchState
    {
        public List<FirewallProfileState> Profiles { get; set; } = new();
        public List<string> RuleNames { get; set; } = new();
    }

    internal sealed class FirewallProfileState
    {
        public string Name { get; set; } = string.Empty;
        public string Enabled { get; set; } = string.Empty;
        public string DefaultOutboundAction { get; set; } = string.Empty;
    }
}
