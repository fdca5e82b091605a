/*
 * Manages one fixed-name WireGuard tunnel service on Windows. It finds the WireGuard tools or
 * installs them silently, writes the tunnel's config file, installs, stops, removes and queries
 * the service, and generates key pairs with wg.exe. The public async methods run the tools as
 * child processes through RunProcessAsync and query the service through the Service Control
 * Manager using advapi32 P/Invoke. They poll GetTunnelStatusAsync until the wanted state appears
 * or a deadline passes. Every method targets the same service name and the same config path under
 * the common application data folder, so all of them act on one shared tunnel. Removal layers a
 * native stop, the tool's uninstall command, a forced native delete and deletion of the config
 * file, and each step tolerates failure of the step before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace VellaVan.App.Services;

public sealed class WireGuardService
{
    /// <summary>
    /// ServiceName and the registry key path in ReadServiceStartTypeFromRegistry repeat this name
    /// literally, so all three must change together.
    /// </summary>
    public const string TunnelName = "vellavan-tunnel";
    private const string ServiceName = "WireGuardTunnel$vellavan-tunnel";
    /// <summary>
    /// The false argument means no byte-order mark bytes are written ahead of the config text.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

    /// <summary>
    /// Access rights, control codes and state codes from the Win32 service API; the state values
    /// here are exactly the ones ServiceStateToName turns into names.
    /// </summary>
    private const uint ServiceManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint ServiceChangeConfig = 0x0002;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStop = 0x0020;
    private const uint ServiceDelete = 0x00010000;
    private const uint ServiceControlStop = 0x00000001;
    private const int ServiceStatusProcessInfo = 0;
    /// <summary>
    /// Passed to ChangeServiceConfig for any numeric field that should keep its current value.
    /// </summary>
    private const uint ServiceNoChange = 0xFFFFFFFF;
    /// <summary>
    /// Manual start; the same value 3 is what ServiceStartTypeToName reports as DEMAND_START when
    /// read back from the registry.
    /// </summary>
    private const uint ServiceDemandStart = 0x00000003;
    private const uint ServiceStateStopped = 0x00000001;
    private const uint ServiceStateStartPending = 0x00000002;
    private const uint ServiceStateStopPending = 0x00000003;
    private const uint ServiceStateRunning = 0x00000004;
    private const uint ServiceStateContinuePending = 0x00000005;
    private const uint ServiceStatePausePending = 0x00000006;
    private const uint ServiceStatePaused = 0x00000007;
    /// <summary>
    /// Win32 error codes the native helpers treat as non-failures: the service is missing, the
    /// service is not running when told to stop, or the service is already marked for deletion.
    /// </summary>
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceNotActive = 1062;
    private const int ErrorServiceMarkedForDelete = 1072;

    /// <summary>
    /// Recomputed on each access; CommonApplicationData gives the same path for every user account.
    /// </summary>
    public string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VellaVan");

    public string ProfilesDirectory => Path.Combine(DataDirectory, "profiles");
    /// <summary>
    /// The one config path used for every install; InstallTunnelAsync overwrites it, and
    /// DeleteActiveConfigIfExists rebuilds the same path on its own.
    /// </summary>
    public string ActiveProfilePath => Path.Combine(ProfilesDirectory, TunnelName + ".conf");

    /// <summary>
    /// Synchronous teardown. It stops the service natively, asks wireguard.exe to uninstall the
    /// service when the executable is found, deletes the service natively anyway, then removes the
    /// config. Each step only logs its outcome, so a failure never blocks later steps, and the
    /// returned result always has Success true.
    /// </summary>
    public WireGuardOperationResult EmergencyCleanupSync(string reason = "")
    {
        // An exception here is swallowed so the stop and delete steps below still run.
        try
        {
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(ProfilesDirectory);
        }
        catch
        {
        }

        ClientLogService.Warn("WireGuard", string.IsNullOrWhiteSpace(reason)
            ? "Emergency WireGuard cleanup requested."
            : $"Emergency WireGuard cleanup requested: {reason}");

        // Uses a 10 s limit; the outcome is only logged and never changes the control flow.
        var nativeStopResult = StopTunnelServiceNative(TimeSpan.FromSeconds(10));
        ClientLogService.Info(
            "WireGuard",
            $"Emergency cleanup stop service result: success={nativeStopResult.Success}; operation={nativeStopResult.Operation}; details={nativeStopResult.Message}");

        // The sync resolver checks only bundled and Program Files locations and never starts
        // where.exe.
        var wireGuardExe = ResolveExecutableSync("wireguard.exe");
        if (!string.IsNullOrWhiteSpace(wireGuardExe))
        {
            try
            {
                // RunProcessSync kills the process tree after 20 s and then reports exit code -1.
                var uninstallResult = RunProcessSync(
                    wireGuardExe,
                    new[] { "/uninstalltunnelservice", TunnelName },
                    20000);
                ClientLogService.Info(
                    "WireGuard",
                    $"Emergency cleanup uninstall tunnel service result: exit={uninstallResult.ExitCode}; output={(uninstallResult.CombinedOutput ?? string.Empty).Trim()}");
            }
            catch (Exception ex)
            {
                ClientLogService.Warn("WireGuard", $"Emergency cleanup uninstall tunnel service failed: {ex.Message}");
            }
        }
        else
        {
            ClientLogService.Warn("WireGuard", "Emergency cleanup could not find wireguard.exe; native service deletion will still be attempted.");
        }

        // Runs even after a successful uninstall; DeleteTunnelServiceNative returns success
        // without acting when the service is already gone.
        var nativeDeleteResult = DeleteTunnelServiceNative();
        ClientLogService.Info(
            "WireGuard",
            $"Emergency cleanup delete service result: success={nativeDeleteResult.Success}; operation={nativeDeleteResult.Operation}; details={nativeDeleteResult.Message}");

        DeleteActiveConfigIfExists();
        return new WireGuardOperationResult
        {
            Success = true,
            Message = string.IsNullOrWhiteSpace(reason) ? "Emergency cleanup completed." : $"Emergency cleanup completed: {reason}",
            TunnelName = TunnelName,
            ProfilePath = ActiveProfilePath
        };
    }

    /// <summary>
    /// Stops and removes a leftover tunnel. The native stop runs on a thread-pool thread because it
    /// blocks in Thread.Sleep. UninstallTunnelAsync then repeats the stop and runs the uninstall
    /// command. Only when a fresh status still shows the service does it force a native delete,
    /// wait up to 10 s and delete the config. The uninstall result is returned even when that
    /// forced path ran.
    /// </summary>
    public async Task<WireGuardOperationResult> EnsureTunnelStoppedAsync(string reason = "")
    {
        ClientLogService.Info("WireGuard", string.IsNullOrWhiteSpace(reason)
            ? "Ensuring stale tunnel cleanup."
            : $"Ensuring stale tunnel cleanup: {reason}");

        await Task.Run(() => StopTunnelServiceNative(TimeSpan.FromSeconds(10))).ConfigureAwait(false);
        var result = await UninstallTunnelAsync(bestEffort: true).ConfigureAwait(false);
        var status = await GetTunnelStatusAsync().ConfigureAwait(false);
        // ServiceExists is false when WireGuard is not installed, because GetTunnelStatusAsync
        // returns a bare status then, so the forced delete is skipped in that case.
        if (status.ServiceExists || status.IsRunning)
        {
            await Task.Run(DeleteTunnelServiceNative).ConfigureAwait(false);
            await WaitForServiceRemovalAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            DeleteActiveConfigIfExists();
        }
        return result;
    }

    /// <summary>
    /// Resolves both executables. If either is missing and a bundled wireguard*.msi is found, it
    /// installs that package silently and resolves again. AttemptedBundledInstall is set only on
    /// that path. GetTunnelStatusAsync calls this method on every poll, so while the tools are
    /// absent and an MSI is present, each call makes a new install attempt.
    /// </summary>
    public async Task<WireGuardInstallCheck> CheckInstallationAsync()
    {
        var wireGuardExe = await ResolveExecutableAsync("wireguard.exe").ConfigureAwait(false);
        var wgExe = await ResolveExecutableAsync("wg.exe").ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(wireGuardExe) || string.IsNullOrWhiteSpace(wgExe))
        {
            var bundledInstaller = FindBundledInstallerCandidate();
            if (!string.IsNullOrWhiteSpace(bundledInstaller))
            {
                var installAttempt = await TryInstallBundledWireGuardAsync(bundledInstaller).ConfigureAwait(false);
                if (installAttempt.Success)
                {
                    wireGuardExe = await ResolveExecutableAsync("wireguard.exe").ConfigureAwait(false);
                    wgExe = await ResolveExecutableAsync("wg.exe").ConfigureAwait(false);
                }
                // IsInstalled is recomputed from the re-resolved paths rather than copied from
                // installAttempt.Success, so an MSI that succeeds but leaves the files where the
                // resolver cannot find them still yields false.
                return new WireGuardInstallCheck
                {
                    IsInstalled = !string.IsNullOrWhiteSpace(wireGuardExe) && !string.IsNullOrWhiteSpace(wgExe),
                    WireGuardExePath = wireGuardExe ?? string.Empty,
                    WgExePath = wgExe ?? string.Empty,
                    BundledInstallerPath = bundledInstaller,
                    AttemptedBundledInstall = true,
                    BundledInstallSucceeded = installAttempt.Success,
                    BundledInstallMessage = installAttempt.Message
                };
            }
        }

        return new WireGuardInstallCheck
        {
            IsInstalled = !string.IsNullOrWhiteSpace(wireGuardExe) && !string.IsNullOrWhiteSpace(wgExe),
            WireGuardExePath = wireGuardExe ?? string.Empty,
            WgExePath = wgExe ?? string.Empty
        };
    }

    /// <summary>
    /// Runs wg genkey, then feeds the private key into wg pubkey to derive the public key. Either
    /// step fails the whole call on a non-zero exit or empty output, returning the tool's combined
    /// output as the message when there is any.
    /// </summary>
    public async Task<WireGuardKeyPairResult> GenerateKeyPairAsync()
    {
        var install = await CheckInstallationAsync().ConfigureAwait(false);
        if (!install.IsInstalled || string.IsNullOrWhiteSpace(install.WgExePath))
        {
            return new WireGuardKeyPairResult
            {
                Success = false,
                ErrorMessage = "wg.exe was not found."
            };
        }

        var genKeyResult = await RunProcessAsync(install.WgExePath!, new[] { "genkey" }, 10000).ConfigureAwait(false);
        var privateKey = (genKeyResult.StdOut ?? string.Empty).Trim();
        if (genKeyResult.ExitCode != 0 || string.IsNullOrWhiteSpace(privateKey))
        {
            return new WireGuardKeyPairResult
            {
                Success = false,
                ErrorMessage = string.IsNullOrWhiteSpace(genKeyResult.CombinedOutput) ? "Failed to generate WireGuard private key." : genKeyResult.CombinedOutput
            };
        }

        // The private key goes in on stdin, followed by a newline, and stdin is then closed so wg
        // sees the end of input.
        var pubKeyResult = await RunProcessWithInputAsync(
            install.WgExePath!,
            new[] { "pubkey" },
            privateKey + Environment.NewLine,
            10000).ConfigureAwait(false);
        var publicKey = (pubKeyResult.StdOut ?? string.Empty).Trim();
        if (pubKeyResult.ExitCode != 0 || string.IsNullOrWhiteSpace(publicKey))
        {
            return new WireGuardKeyPairResult
            {
                Success = false,
                ErrorMessage = string.IsNullOrWhiteSpace(pubKeyResult.CombinedOutput) ? "Failed to derive WireGuard public key." : pubKeyResult.CombinedOutput
            };
        }

        return new WireGuardKeyPairResult
        {
            Success = true,
            PrivateKey = privateKey,
            PublicKey = publicKey
        };
    }

    /// <summary>
    /// Full install path: check the tools, remove any existing tunnel best-effort, write the
    /// normalized config to ActiveProfilePath, run /installtunnelservice, set manual start, then
    /// poll up to 20 s for RUNNING. Any step's failure returns at once with Success false.
    /// </summary>
    public async Task<WireGuardOperationResult> InstallTunnelAsync(string profileContent, string? suggestedFileName = null)
    {
        ClientLogService.Info("WireGuard", $"Removing tunnel service {TunnelName}.");

        var install = await CheckInstallationAsync().ConfigureAwait(false);
        if (!install.IsInstalled)
        {
            return new WireGuardOperationResult
            {
                Success = false,
                Message = "WireGuard for Windows was not found."
            };
        }

        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ProfilesDirectory);
        var canonicalProfilePath = ActiveProfilePath;

        ClientLogService.Info("WireGuard", $"Installing tunnel service {TunnelName}.");

        // Runs before the write because UninstallTunnelAsync deletes the config file at
        // ActiveProfilePath on success; running it after the write would delete the new config.
        await UninstallTunnelAsync(bestEffort: true).ConfigureAwait(false);

        try
        {
            // Line endings are normalized to CRLF first; see NormalizeProfile.
            await File.WriteAllTextAsync(
                canonicalProfilePath,
                NormalizeProfile(profileContent),
                Utf8NoBom).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return new WireGuardOperationResult
            {
                Success = false,
                Message = $"Failed to write WireGuard config: {ex.Message}"
            };
        }

        if (!File.Exists(canonicalProfilePath))
        {
            return new WireGuardOperationResult
            {
                Success = false,
                Message = "WireGuard config file is missing before tunnel service installation.",
                ProfilePath = canonicalProfilePath
            };
        }

        var installArgs = new[]
        {
            "/installtunnelservice",
            canonicalProfilePath
        };

        // Uses a 45 s limit. A timeout yields exit code -1 with "Timed out." in the output, so the
        // check below treats it as failure.
        var installResult = await RunProcessAsync(install.WireGuardExePath!, installArgs, 45000).ConfigureAwait(false);
        ClientLogService.Info(
            "WireGuard",
            $"installtunnelservice exit={installResult.ExitCode}; output={installResult.CombinedOutput}");

        if (installResult.ExitCode != 0)
        {
            return new WireGuardOperationResult
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(installResult.CombinedOutput)
                    ? "WireGuard tunnel service installation failed."
                    : installResult.CombinedOutput,
                Diagnostics = installResult.CombinedOutput
            };
        }

        // A failure to change the start type is only logged. The install still succeeds if the
        // service reaches RUNNING, and the service then keeps the start type the tool gave it.
        var startTypeResult = await ConfigureTunnelServiceManualStartAsync().ConfigureAwait(false);
        if (startTypeResult.Success)
        {
            ClientLogService.Info(
                "WireGuard",
                $"Tunnel service startup type set to DEMAND_START/manual; native_error={startTypeResult.NativeErrorCode}; details={startTypeResult.Message}");
        }
        else
        {
            ClientLogService.Warn(
                "WireGuard",
                $"Failed to set tunnel service startup type to DEMAND_START/manual; native_error={startTypeResult.NativeErrorCode}; details={startTypeResult.Message}");
        }

        // Polls every 800 ms through GetTunnelStatusAsync, which also runs wg show on each poll
        // while the service exists.
        var installedState = await WaitForServiceStateAsync(expectedRunning: true, timeout: TimeSpan.FromSeconds(20)).ConfigureAwait(false);
        if (!installedState.IsRunning)
        {
            return new WireGuardOperationResult
            {
                Success = false,
                Message = "WireGuard tunnel service did not reach RUNNING state.",
                Diagnostics = installedState.RawState
            };
        }

        ClientLogService.Info("WireGuard", $"Tunnel service reached RUNNING state.");

        return new WireGuardOperationResult
        {
            Success = true,
            Message = "WireGuard tunnel service is running.",
            TunnelName = TunnelName,
            ProfilePath = canonicalProfilePath,
            Diagnostics = installedState.RawState
        };
    }

    /// <summary>
    /// bestEffort turns "not installed" and "removal timed out" into Success true, so callers can
    /// chain this as cleanup. It stops the service natively first and returns early when the
    /// service is already absent. Otherwise it runs /uninstalltunnelservice, waits up to 20 s for
    /// removal, then falls back to a native delete with a further 10 s wait. The config file is
    /// deleted only once the service is confirmed gone.
    /// </summary>
    public async Task<WireGuardOperationResult> UninstallTunnelAsync(bool bestEffort = false)
    {
        var install = await CheckInstallationAsync().ConfigureAwait(false);
        if (!install.IsInstalled)
        {
            return new WireGuardOperationResult
            {
                Success = bestEffort,
                Message = bestEffort ? "WireGuard not installed." : "WireGuard for Windows was not found."
            };
        }

        await Task.Run(() => StopTunnelServiceNative(TimeSpan.FromSeconds(10))).ConfigureAwait(false);

        var currentState = await GetTunnelStatusAsync().ConfigureAwait(false);
        // An absent service still triggers config deletion, so a stray file from an earlier run is
        // removed too.
        if (!currentState.ServiceExists)
        {
            DeleteActiveConfigIfExists();
            return new WireGuardOperationResult
            {
                Success = true,
                Message = "WireGuard tunnel service is absent.",
                TunnelName = TunnelName,
                ProfilePath = ActiveProfilePath
            };
        }

        var uninstallArgs = new[]
        {
            "/uninstalltunnelservice",
            TunnelName
        };

        // The exit code is not checked here. Removal is judged only by polling, and the exit code
        // only chooses the failure message below.
        var result = await RunProcessAsync(install.WireGuardExePath!, uninstallArgs, 45000).ConfigureAwait(false);
        ClientLogService.Info(
            "WireGuard",
            $"uninstalltunnelservice exit={result.ExitCode}; output={result.CombinedOutput}");

        var removed = await WaitForServiceRemovalAsync(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
        if (!removed)
        {
            await Task.Run(DeleteTunnelServiceNative).ConfigureAwait(false);
            removed = await WaitForServiceRemovalAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }

        if (!removed)
        {
            return new WireGuardOperationResult
            {
                Success = bestEffort,
                Message = result.ExitCode == 0 ? "WireGuard tunnel service removal timed out." : (string.IsNullOrWhiteSpace(result.CombinedOutput) ? "WireGuard tunnel service removal failed." : result.CombinedOutput),
                Diagnostics = result.CombinedOutput,
                TunnelName = TunnelName,
                ProfilePath = ActiveProfilePath
            };
        }

        DeleteActiveConfigIfExists();
        ClientLogService.Info("WireGuard", "Tunnel service removed.");
        return new WireGuardOperationResult
        {
            Success = true,
            Message = "WireGuard tunnel service removed.",
            TunnelName = TunnelName,
            ProfilePath = ActiveProfilePath,
            Diagnostics = result.CombinedOutput
        };
    }

    /// <summary>
    /// Builds a status from the native service snapshot. Only when the service exists and wg.exe is
    /// known does it run wg show on the tunnel and derive the handshake and traffic fields from
    /// that text. If wg show fails, its error text is parsed like normal output, and those fields
    /// stay false or zero.
    /// </summary>
    public async Task<WireGuardTunnelStatus> GetTunnelStatusAsync()
    {
        var install = await CheckInstallationAsync().ConfigureAwait(false);
        if (!install.IsInstalled)
        {
            return new WireGuardTunnelStatus
            {
                IsInstalled = false,
                TunnelName = TunnelName
            };
        }

        // The native query runs synchronously on the calling thread.
        var nativeState = QueryTunnelServiceStatusNative();
        var status = new WireGuardTunnelStatus
        {
            IsInstalled = true,
            TunnelName = TunnelName,
            ServiceExists = nativeState.Exists,
            IsRunning = nativeState.StateCode == ServiceStateRunning,
            IsStopped = nativeState.StateCode == ServiceStateStopped || !nativeState.Exists,
            ServiceStateCode = nativeState.StateCode,
            ServiceStateName = nativeState.StateName,
            ServiceProcessId = nativeState.ProcessId,
            ServiceStartType = nativeState.StartType,
            NativeErrorCode = nativeState.NativeErrorCode,
            RawState = nativeState.ToLogString(),
            ProfilePath = ActiveProfilePath
        };

        if (!status.ServiceExists || string.IsNullOrWhiteSpace(install.WgExePath))
        {
            return status;
        }

        var wgShow = await RunProcessAsync(
            install.WgExePath!,
            new[] { "show", TunnelName },
            timeoutMs: 15000).ConfigureAwait(false);

        var text = wgShow.CombinedOutput ?? string.Empty;
        status.RawWgShow = text;
        // A handshake counts only if a "latest handshake" line exists and no line reads "latest
        // handshake: never".
        status.HasHandshake = text.IndexOf("latest handshake", StringComparison.OrdinalIgnoreCase) >= 0 &&
            text.IndexOf("latest handshake: never", StringComparison.OrdinalIgnoreCase) < 0;
        status.LatestHandshakeAge = ParseLatestHandshakeAge(text);
        // Recent means 35 seconds or less; an age of zero from a line that mentions seconds
        // without a parsed number also counts.
        status.HasRecentHandshake = status.LatestHandshakeAge is not null &&
            status.LatestHandshakeAge.Value <= TimeSpan.FromSeconds(35);
        // Only checks that a transfer line is present, even one showing zero bytes;
        // HasReceivedTraffic makes the stricter check.
        status.HasTransfer = text.IndexOf("transfer:", StringComparison.OrdinalIgnoreCase) >= 0;
        status.HasReceivedTraffic = HasNonZeroReceivedTraffic(text);
        // Totals are summed across every transfer line in the output, one line per peer.
        var transferTotals = ParseTransferTotals(text);
        status.BytesReceived = transferTotals.ReceivedBytes;
        status.BytesSent = transferTotals.SentBytes;
        return status;
    }

    /// <summary>
    /// Reads each "latest handshake:" line in turn and adds up its number-unit pairs. For example,
    /// "1 minute, 5 seconds ago" gives 60 + 5 = 65 s. A value of "never" returns null at once. A
    /// line with no usable pair returns zero if it mentions "second"; otherwise the search moves
    /// on, and null is returned when no line yields a value.
    /// </summary>
    private static TimeSpan? ParseLatestHandshakeAge(string? wgText)
    {
        if (string.IsNullOrWhiteSpace(wgText))
        {
            return null;
        }

        // Splits on LF only; the Trim below strips any CR left at the end of a line.
        foreach (var rawLine in wgText.Split('\n'))
        {
            var line = rawLine?.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (line.IndexOf("latest handshake:", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            // Everything after the first colon on the line is taken as the value; a colon at the
            // very end leaves nothing to parse, so the line is skipped.
            var idx = line.IndexOf(':');
            if (idx < 0 || idx == line.Length - 1)
            {
                continue;
            }

            var value = line[(idx + 1)..].Trim();
            if (value.Equals("never", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var totalSeconds = 0;
            // Unit words are matched case-sensitively in lowercase. An amount too large for int
            // fails TryParse and is skipped.
            foreach (Match match in Regex.Matches(value, @"(\d+)\s+(second|seconds|minute|minutes|hour|hours|day|days)"))
            {
                if (!int.TryParse(match.Groups[1].Value, out var amount))
                {
                    continue;
                }

                var unit = match.Groups[2].Value.ToLowerInvariant();
                totalSeconds += unit switch
                {
                    "second" or "seconds" => amount,
                    "minute" or "minutes" => amount * 60,
                    "hour" or "hours" => amount * 3600,
                    "day" or "days" => amount * 86400,
                    _ => 0
                };
            }

            if (totalSeconds > 0)
            {
                return TimeSpan.FromSeconds(totalSeconds);
            }

            if (value.Contains("second", StringComparison.OrdinalIgnoreCase))
            {
                return TimeSpan.Zero;
            }
        }

        return null;
    }

    /// <summary>
    /// Polls every 800 ms until the wanted state appears or the deadline passes. On timeout it
    /// returns the last status seen, so callers check IsRunning or IsStopped themselves. A zero or
    /// negative timeout skips the loop and returns a default status with every flag false.
    /// </summary>
    private async Task<WireGuardTunnelStatus> WaitForServiceStateAsync(bool expectedRunning, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        var last = new WireGuardTunnelStatus();

        while (DateTime.UtcNow < until)
        {
            last = await GetTunnelStatusAsync().ConfigureAwait(false);
            if (expectedRunning && last.IsRunning)
            {
                return last;
            }

            if (!expectedRunning && last.IsStopped)
            {
                return last;
            }

            await Task.Delay(800).ConfigureAwait(false);
        }

        return last;
    }

    /// <summary>
    /// Returns true as soon as a poll shows no service. GetTunnelStatusAsync also reports
    /// ServiceExists false when WireGuard is not installed or the service query fails, so those
    /// cases end the wait with true as well.
    /// </summary>
    private async Task<bool> WaitForServiceRemovalAsync(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            var status = await GetTunnelStatusAsync().ConfigureAwait(false);
            if (!status.ServiceExists)
            {
                return true;
            }

            await Task.Delay(800).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Moves the blocking native calls onto the thread pool.
    /// </summary>
    private static Task<NativeServiceOperationResult> ConfigureTunnelServiceManualStartAsync()
    {
        return Task.Run(ConfigureTunnelServiceManualStartNative);
    }

    /// <summary>
    /// Opens the service with change-config rights and sets only the start type to demand start;
    /// ServiceNoChange and the nulls keep every other setting. On success the message carries a
    /// fresh snapshot whose start type is read back from the registry.
    /// </summary>
    private static NativeServiceOperationResult ConfigureTunnelServiceManualStartNative()
    {
        // The handles are released when the using scopes end, the service handle before the
        // manager handle, because using disposes in reverse order.
        using var scm = OpenServiceControlManager(ServiceManagerConnect);
        if (scm.IsInvalid)
        {
            return NativeServiceOperationResult.FromLastError("open_scm");
        }

        using var service = OpenNativeService(scm, ServiceChangeConfig | ServiceQueryConfig | ServiceQueryStatus);
        if (service.IsInvalid)
        {
            return NativeServiceOperationResult.FromLastError("open_service_change_config");
        }

        var ok = ChangeServiceConfig(
            service.DangerousGetHandle(),
            ServiceNoChange,
            ServiceDemandStart,
            ServiceNoChange,
            null,
            null,
            IntPtr.Zero,
            null,
            null,
            null,
            null);
        if (!ok)
        {
            return NativeServiceOperationResult.FromLastError("change_config_start_demand");
        }

        var after = QueryTunnelServiceStatusNative();
        return new NativeServiceOperationResult(true, 0, "change_config_start_demand", after.ToLogString());
    }

    /// <summary>
    /// Blocking stop. It returns success at once if the service is missing or already stopped;
    /// otherwise it sends the stop control and polls every 250 ms until the service is stopped or
    /// gone. A timeout returns failure together with the last snapshot.
    /// </summary>
    private static NativeServiceOperationResult StopTunnelServiceNative(TimeSpan timeout)
    {
        var before = QueryTunnelServiceStatusNative();
        if (!before.Exists)
        {
            // Exists is false both for a missing service (error 1060) and for a failed query, so
            // both return success here, carrying that snapshot's error code.
            return new NativeServiceOperationResult(true, before.NativeErrorCode, "stop_service", "service_exists=false");
        }

        if (before.StateCode == ServiceStateStopped)
        {
            return new NativeServiceOperationResult(true, 0, "stop_service", before.ToLogString());
        }

        using var scm = OpenServiceControlManager(ServiceManagerConnect);
        if (scm.IsInvalid)
        {
            return NativeServiceOperationResult.FromLastError("open_scm_stop");
        }

        using var service = OpenNativeService(scm, ServiceStop | ServiceQueryStatus);
        if (service.IsInvalid)
        {
            return NativeServiceOperationResult.FromLastError("open_service_stop");
        }

        var status = default(ServiceStatus);
        if (!ControlService(service.DangerousGetHandle(), ServiceControlStop, ref status))
        {
            var error = Marshal.GetLastWin32Error();
            // A "not active" error means the service stopped between the snapshot and the control
            // call, so control falls through to the polling loop, which confirms it.
            if (error != ErrorServiceNotActive)
            {
                return new NativeServiceOperationResult(false, error, "control_stop", new System.ComponentModel.Win32Exception(error).Message);
            }
        }

        var until = DateTime.UtcNow + timeout;
        // The do-while loop checks the state at least once even when the timeout is zero.
        do
        {
            Thread.Sleep(250);
            var state = QueryTunnelServiceStatusNative();
            if (!state.Exists || state.StateCode == ServiceStateStopped)
            {
                return new NativeServiceOperationResult(true, 0, "stop_service", state.ToLogString());
            }
        }
        while (DateTime.UtcNow < until);

        var final = QueryTunnelServiceStatusNative();
        // This failure carries native error 0; the snapshot in Message shows the state the service
        // was left in.
        return new NativeServiceOperationResult(false, 0, "stop_service_timeout", final.ToLogString());
    }

    /// <summary>
    /// Marks the service for deletion. The service control manager removes it only after the
    /// service has stopped and all its handles are closed, so success here does not mean it is gone
    /// yet; callers follow with WaitForServiceRemovalAsync. "Already marked" and "does not exist"
    /// errors count as success.
    /// </summary>
    private static NativeServiceOperationResult DeleteTunnelServiceNative()
    {
        var before = QueryTunnelServiceStatusNative();
        if (!before.Exists)
        {
            return new NativeServiceOperationResult(true, before.NativeErrorCode, "delete_service", "service_exists=false");
        }

        using var scm = OpenServiceControlManager(ServiceManagerConnect);
        if (scm.IsInvalid)
        {
            return NativeServiceOperationResult.FromLastError("open_scm_delete");
        }

        using var service = OpenNativeService(scm, ServiceDelete);
        if (service.IsInvalid)
        {
            return NativeServiceOperationResult.FromLastError("open_service_delete");
        }

        if (!DeleteService(service.DangerousGetHandle()))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorServiceMarkedForDelete && error != ErrorServiceDoesNotExist)
            {
                return new NativeServiceOperationResult(false, error, "delete_service", new System.ComponentModel.Win32Exception(error).Message);
            }
        }

        var after = QueryTunnelServiceStatusNative();
        return new NativeServiceOperationResult(true, 0, "delete_service", after.ToLogString());
    }

    /// <summary>
    /// Takes a snapshot of the service's state through QueryServiceStatusEx and its start type from
    /// the registry. A missing service (error 1060) gives Missing, with state STOPPED and the name
    /// MISSING; any other failure gives Error, with state 0 and the name UNKNOWN. Both have Exists
    /// false. The start type is read first and separately, so it can be present even when the
    /// service query fails.
    /// </summary>
    private static NativeServiceSnapshot QueryTunnelServiceStatusNative()
    {
        var startType = ReadServiceStartTypeFromRegistry();
        using var scm = OpenServiceControlManager(ServiceManagerConnect);
        if (scm.IsInvalid)
        {
            return NativeServiceSnapshot.Error(Marshal.GetLastWin32Error(), startType, "open_scm_query");
        }

        using var service = OpenNativeService(scm, ServiceQueryStatus);
        if (service.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorServiceDoesNotExist)
            {
                return NativeServiceSnapshot.Missing(error, startType);
            }
            return NativeServiceSnapshot.Error(error, startType, "open_service_query");
        }

        // The buffer holds exactly one ServiceStatusProcess, which is what info level 0 fills; the
        // bytes-needed output is discarded.
        var bytesNeeded = Marshal.SizeOf<ServiceStatusProcess>();
        var buffer = Marshal.AllocHGlobal(bytesNeeded);
        try
        {
            if (!QueryServiceStatusEx(service.DangerousGetHandle(), ServiceStatusProcessInfo, buffer, (uint)bytesNeeded, out _))
            {
                return NativeServiceSnapshot.Error(Marshal.GetLastWin32Error(), startType, "query_status");
            }

            var status = Marshal.PtrToStructure<ServiceStatusProcess>(buffer);
            return new NativeServiceSnapshot(
                Exists: true,
                StateCode: status.dwCurrentState,
                StateName: ServiceStateToName(status.dwCurrentState),
                ProcessId: status.dwProcessId,
                ControlsAccepted: status.dwControlsAccepted,
                Win32ExitCode: status.dwWin32ExitCode,
                ServiceSpecificExitCode: status.dwServiceSpecificExitCode,
                CheckPoint: status.dwCheckPoint,
                WaitHint: status.dwWaitHint,
                StartType: startType,
                NativeErrorCode: 0,
                Source: "query_status");
        }
        finally
        {
            // Freed in finally so both the failure return and the success return release the
            // buffer.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Reads the Start value from the service's registry key. It returns null when the key or value
    /// is missing, when the value is not an int, or when opening or reading throws.
    /// </summary>
    private static int? ReadServiceStartTypeFromRegistry()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WireGuardTunnel$vellavan-tunnel", writable: false);
            var raw = key?.GetValue("Start");
            return raw is int value ? value : null;
        }
        catch
        {
            return null;
        }
    }

    private static SafeServiceHandle OpenServiceControlManager(uint desiredAccess)
    {
        // Null machine and database names open the service database on the local machine; a zero
        // handle from a failed open shows up as IsInvalid on the wrapper.
        return new SafeServiceHandle(OpenSCManager(null, null, desiredAccess));
    }

    private static SafeServiceHandle OpenNativeService(SafeServiceHandle scm, uint desiredAccess)
    {
        return new SafeServiceHandle(OpenService(scm.DangerousGetHandle(), ServiceName, desiredAccess));
    }

    private static string ServiceStateToName(uint state)
    {
        return state switch
        {
            ServiceStateStopped => "STOPPED",
            ServiceStateStartPending => "START_PENDING",
            ServiceStateStopPending => "STOP_PENDING",
            ServiceStateRunning => "RUNNING",
            ServiceStateContinuePending => "CONTINUE_PENDING",
            ServiceStatePausePending => "PAUSE_PENDING",
            ServiceStatePaused => "PAUSED",
            _ => "UNKNOWN"
        };
    }

    /// <summary>
    /// Maps the registry Start codes; any other value, including null, becomes UNKNOWN.
    /// </summary>
    private static string ServiceStartTypeToName(int? startType)
    {
        return startType switch
        {
            0 => "BOOT_START",
            1 => "SYSTEM_START",
            2 => "AUTO_START",
            3 => "DEMAND_START",
            4 => "DISABLED",
            _ => "UNKNOWN"
        };
    }

    /// <summary>
    /// Static, so it rebuilds the same path as ActiveProfilePath instead of reading the instance
    /// property, and the two must stay in step. Any delete error, such as a locked file, is
    /// swallowed.
    /// </summary>
    private static void DeleteActiveConfigIfExists()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VellaVan",
            "profiles",
            TunnelName + ".conf");
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// One service query result, used both for decisions (Exists, StateCode) and for log text
    /// through ToLogString.
    /// </summary>
    private readonly record struct NativeServiceSnapshot(
        bool Exists,
        uint StateCode,
        string StateName,
        uint ProcessId,
        uint ControlsAccepted,
        uint Win32ExitCode,
        uint ServiceSpecificExitCode,
        uint CheckPoint,
        uint WaitHint,
        int? StartType,
        int NativeErrorCode,
        string Source)
    {
        public static NativeServiceSnapshot Missing(int nativeErrorCode, int? startType)
        {
            return new NativeServiceSnapshot(
                Exists: false,
                StateCode: ServiceStateStopped,
                StateName: "MISSING",
                ProcessId: 0,
                ControlsAccepted: 0,
                Win32ExitCode: 0,
                ServiceSpecificExitCode: 0,
                CheckPoint: 0,
                WaitHint: 0,
                StartType: startType,
                NativeErrorCode: nativeErrorCode,
                Source: "service_missing");
        }

        public static NativeServiceSnapshot Error(int nativeErrorCode, int? startType, string source)
        {
            return new NativeServiceSnapshot(
                Exists: false,
                StateCode: 0,
                StateName: "UNKNOWN",
                ProcessId: 0,
                ControlsAccepted: 0,
                Win32ExitCode: 0,
                ServiceSpecificExitCode: 0,
                CheckPoint: 0,
                WaitHint: 0,
                StartType: startType,
                NativeErrorCode: nativeErrorCode,
                Source: source);
        }

        /// <summary>
        /// Every field goes into a single line of key=value pairs separated by semicolons, so a log
        /// entry holds the complete snapshot.
        /// </summary>
        public string ToLogString()
        {
            return $"source={Source}; service_name={ServiceName}; service_exists={Exists}; service_state_code={StateCode}; service_state_name={StateName}; process_id={ProcessId}; controls_accepted={ControlsAccepted}; win32_exit_code={Win32ExitCode}; service_specific_exit_code={ServiceSpecificExitCode}; checkpoint={CheckPoint}; wait_hint={WaitHint}; start_type_code={(StartType.HasValue ? StartType.Value.ToString(CultureInfo.InvariantCulture) : "unknown")}; start_type_name={ServiceStartTypeToName(StartType)}; native_error={NativeErrorCode}";
        }
    }

    /// <summary>
    /// Outcome of one native step; Operation names the step that produced it, for example which
    /// open call failed.
    /// </summary>
    private readonly record struct NativeServiceOperationResult(
        bool Success,
        int NativeErrorCode,
        string Operation,
        string Message)
    {
        /// <summary>
        /// Must be called straight after the failing native call, before any other call can
        /// overwrite the thread's last Win32 error.
        /// </summary>
        public static NativeServiceOperationResult FromLastError(string operation)
        {
            var error = Marshal.GetLastWin32Error();
            return new NativeServiceOperationResult(
                Success: false,
                NativeErrorCode: error,
                Operation: operation,
                Message: new System.ComponentModel.Win32Exception(error).Message);
        }
    }

    internal readonly record struct ProcessExecutionResult(
        int ExitCode,
        string StdOut,
        string StdErr)
    {
        /// <summary>
        /// Returns whichever of stdout and stderr has text, trimmed; when both have text, joins
        /// them with a newline; when both are blank, returns an empty string.
        /// </summary>
        public string CombinedOutput
        {
            get
            {
                if (string.IsNullOrWhiteSpace(StdOut))
                {
                    return StdErr?.Trim() ?? string.Empty;
                }

                if (string.IsNullOrWhiteSpace(StdErr))
                {
                    return StdOut?.Trim() ?? string.Empty;
                }

                return (StdOut + Environment.NewLine + StdErr).Trim();
            }
        }
    }

    /// <summary>
    /// Owns one service-manager or service handle and closes it with CloseServiceHandle on dispose.
    /// A zero handle from a failed open counts as invalid, so it is never passed to ReleaseHandle.
    /// </summary>
    private sealed class SafeServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeServiceHandle(IntPtr handle) : base(ownsHandle: true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            return CloseServiceHandle(handle);
        }
    }

    /// <summary>
    /// Sequential layout matching Win32 SERVICE_STATUS, which ControlService fills through the ref
    /// parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    /// <summary>
    /// Must match SERVICE_STATUS_PROCESS field for field, because PtrToStructure copies the raw
    /// buffer in this exact order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
        public uint dwProcessId;
        public uint dwServiceFlags;
    }

    /// <summary>
    /// SetLastError = true on these imports is what lets Marshal.GetLastWin32Error report why a
    /// call failed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr hSCObject);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        IntPtr hService,
        int infoLevel,
        IntPtr lpBuffer,
        uint cbBufSize,
        out uint pcbBytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(
        IntPtr hService,
        uint dwControl,
        ref ServiceStatus lpServiceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr hService);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig(
        IntPtr hService,
        uint dwServiceType,
        uint dwStartType,
        uint dwErrorControl,
        string? lpBinaryPathName,
        string? lpLoadOrderGroup,
        IntPtr lpdwTagId,
        string? lpDependencies,
        string? lpServiceStartName,
        string? lpPassword,
        string? lpDisplayName);

    /// <summary>
    /// Converts every line ending to CRLF. CRLF and lone CR first become LF, then each LF becomes
    /// CRLF, so "a\r\nb\rc\n" becomes "a\r\nb\r\nc\r\n" with no doubled CR. Null becomes an empty
    /// string.
    /// </summary>
    private static string NormalizeProfile(string profileContent)
    {
        return (profileContent ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Replace("\n", "\r\n");
    }

    /// <summary>
    /// True when text contains any of the patterns, ignoring case; an empty pattern list gives
    /// false.
    /// </summary>
    private static bool ContainsAny(string text, params string[] patterns)
    {
        return patterns.Any(pattern => text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Sums the received and sent bytes over every line that starts with "transfer:". For example,
    /// "transfer: 1.50 KiB received, 2 MiB sent" gives 1536 received and 2097152 sent. A line with
    /// no comma adds only to the received total.
    /// </summary>
    private static (long ReceivedBytes, long SentBytes) ParseTransferTotals(string? wgText)
    {
        if (string.IsNullOrWhiteSpace(wgText))
        {
            return (0, 0);
        }

        long receivedTotal = 0;
        long sentTotal = 0;
        var lines = wgText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (!line.StartsWith("transfer:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var suffix = line["transfer:".Length..].Trim();
            var parts = suffix.Split(',');
            if (parts.Length >= 1)
            {
                receivedTotal += ParseWireGuardByteValue(parts[0]);
            }

            if (parts.Length >= 2)
            {
                sentTotal += ParseWireGuardByteValue(parts[1]);
            }
        }

        return (receivedTotal, sentTotal);
    }

    /// <summary>
    /// Removes the words "received" and "sent", takes the first number-unit pair and scales it:
    /// decimal units by powers of 1000, "i" units by powers of 1024, and an unknown unit as bytes.
    /// For example, "3.5 GiB" gives 3.5 × 1073741824 = 3758096384. Results are clamped to the range
    /// 0 to long.MaxValue and rounded half away from zero.
    /// </summary>
    private static long ParseWireGuardByteValue(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return 0;
        }

        var trimmed = input.Replace("received", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("sent", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();

        var match = Regex.Match(trimmed, @"([0-9]+(?:[\.,][0-9]+)?)\s*([A-Za-z]+)");
        if (!match.Success)
        {
            return 0;
        }

        // A decimal comma is read as a point, so "1,5 MiB" parses as 1.5 under the invariant
        // culture.
        var numberRaw = match.Groups[1].Value.Replace(',', '.');
        if (!double.TryParse(numberRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
        {
            return 0;
        }

        var unit = match.Groups[2].Value.Trim().ToUpperInvariant();
        var scale = unit switch
        {
            "B" => 1d,
            "KB" => 1000d,
            "MB" => 1000d * 1000d,
            "GB" => 1000d * 1000d * 1000d,
            "TB" => 1000d * 1000d * 1000d * 1000d,
            "KIB" => 1024d,
            "MIB" => 1024d * 1024d,
            "GIB" => 1024d * 1024d * 1024d,
            "TIB" => 1024d * 1024d * 1024d * 1024d,
            _ => 1d
        };

        var bytes = amount * scale;
        if (bytes <= 0)
        {
            return 0;
        }

        if (bytes >= long.MaxValue)
        {
            return long.MaxValue;
        }

        return (long)Math.Round(bytes, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// True when any transfer line's text before "received" does not start with "0 B". For example,
    /// "transfer: 0 B received, 92 B sent" counts as zero, while "148 B received" does not. A
    /// transfer line without the word "received" is skipped.
    /// </summary>
    private static bool HasNonZeroReceivedTraffic(string? wgText)
    {
        if (string.IsNullOrWhiteSpace(wgText))
        {
            return false;
        }

        var lines = wgText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (!line.StartsWith("transfer:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var receivedIdx = line.IndexOf("received", StringComparison.OrdinalIgnoreCase);
            if (receivedIdx < 0)
            {
                continue;
            }

            var prefix = line[..receivedIdx]
                .Replace("transfer:", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();
            if (!prefix.StartsWith("0 B", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Searches in this order: files next to the app, WireGuard under Program Files and Program
    /// Files (x86), then where.exe on the PATH. The first existing path wins. Any failure of
    /// where.exe, including an exception when starting it, leads to null.
    /// </summary>
    private static async Task<string?> ResolveExecutableAsync(string executableName)
    {
        foreach (var candidate in GetBundledExecutableCandidates(executableName))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Distinct drops one of the two when both special folders resolve to the same path.
        var defaultPaths = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var root in defaultPaths)
        {
            var candidate = Path.Combine(root, "WireGuard", executableName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        try
        {
            var result = await RunProcessAsync(
                "where.exe",
                new[] { executableName },
                10000).ConfigureAwait(false);

            if (result.ExitCode == 0)
            {
                // where.exe can list several matches, one per line; the first that exists as a
                // file is taken.
                var first = result.StdOut.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(path => File.Exists(path));
                if (!string.IsNullOrWhiteSpace(first))
                {
                    return first;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Same search as the async version without the where.exe step, so it never starts a process.
    /// </summary>
    private static string? ResolveExecutableSync(string executableName)
    {
        foreach (var candidate in GetBundledExecutableCandidates(executableName))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var defaultPaths = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var root in defaultPaths)
        {
            var candidate = Path.Combine(root, "WireGuard", executableName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Lazily yields four fixed locations under the app's base folder; the caller checks whether
    /// each exists.
    /// </summary>
    private static IEnumerable<string> GetBundledExecutableCandidates(string executableName)
    {
        var baseDirectory = AppContext.BaseDirectory;
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            yield break;
        }

        yield return Path.Combine(baseDirectory, executableName);
        yield return Path.Combine(baseDirectory, "WireGuard", executableName);
        yield return Path.Combine(baseDirectory, "wg", executableName);
        yield return Path.Combine(baseDirectory, "tools", "WireGuard", executableName);
    }

    /// <summary>
    /// Searches five fixed folders in order. In the first folder that holds any wireguard*.msi, it
    /// picks the file name that sorts first, ignoring case.
    /// </summary>
    private static string? FindBundledInstallerCandidate()
    {
        var baseDirectory = AppContext.BaseDirectory;
        if (string.IsNullOrWhiteSpace(baseDirectory) || !Directory.Exists(baseDirectory))
        {
            return null;
        }

        var candidateDirectories = new List<string>
        {
            baseDirectory,
            Path.Combine(baseDirectory, "WireGuard"),
            Path.Combine(baseDirectory, "_deps"),
            Path.Combine(baseDirectory, "tools"),
            Path.Combine(baseDirectory, "tools", "WireGuard")
        };

        foreach (var directory in candidateDirectories.Where(Directory.Exists))
        {
            var installer = Directory.EnumerateFiles(directory, "wireguard*.msi", SearchOption.TopDirectoryOnly)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(installer))
            {
                return installer;
            }
        }

        return null;
    }

    /// <summary>
    /// Installs silently through msiexec with no restart and a three-minute limit. Exit codes 0 and
    /// 3010 count as success, and 3010 adds the restart note. An exception from starting or running
    /// the process becomes a failed result with its message.
    /// </summary>
    private static async Task<(bool Success, string Message)> TryInstallBundledWireGuardAsync(string msiPath)
    {
        if (string.IsNullOrWhiteSpace(msiPath) || !File.Exists(msiPath))
        {
            return (false, "Bundled WireGuard installer was not found.");
        }

        try
        {
            ClientLogService.Info("WireGuard", $"Trying bundled WireGuard install from {msiPath}.");
            var result = await RunProcessAsync(
                "msiexec.exe",
                new[] { "/i", msiPath, "/qn", "/norestart", "DO_NOT_LAUNCH=1" },
                timeoutMs: 180000).ConfigureAwait(false);

            if (result.ExitCode == 0 || result.ExitCode == 3010)
            {
                ClientLogService.Info("WireGuard", $"Bundled WireGuard install completed. exit={result.ExitCode}; output={result.CombinedOutput}");
                return (
                    true,
                    result.ExitCode == 3010
                        ? "WireGuard was installed. Restart may be required by Windows."
                        : "WireGuard was installed from bundled package.");
            }

            ClientLogService.Warn("WireGuard", $"Bundled WireGuard install failed. exit={result.ExitCode}; output={result.CombinedOutput}");
            return (
                false,
                string.IsNullOrWhiteSpace(result.CombinedOutput)
                    ? $"Bundled WireGuard install failed with exit code {result.ExitCode}."
                    : result.CombinedOutput);
        }
        catch (Exception ex)
        {
            ClientLogService.Warn("WireGuard", $"Bundled WireGuard install exception: {ex.Message}");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Starts the process, waits up to timeoutMs, kills the whole process tree on timeout, then
    /// reads both streams to the end. The exit code is -1 if the process has not exited.
    /// ArgumentList passes each argument as one argument, so paths with spaces need no manual
    /// quoting.
    /// </summary>
    private static ProcessExecutionResult RunProcessSync(
        string fileName,
        IEnumerable<string> arguments,
        int timeoutMs)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        foreach (var arg in arguments)
        {
            process.StartInfo.ArgumentList.Add(arg);
        }

        process.Start();
        if (!process.WaitForExit(timeoutMs))
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch
            {
            }
        }

        var stdOut = process.StandardOutput.ReadToEnd();
        var stdErr = process.StandardError.ReadToEnd();
        return new ProcessExecutionResult(process.HasExited ? process.ExitCode : -1, stdOut, stdErr);
    }

    /// <summary>
    /// Like RunProcessAsync, but first writes input to stdin and closes it, so a tool that reads to
    /// the end of its input can finish. The output reads start only after that write.
    /// </summary>
    private static async Task<ProcessExecutionResult> RunProcessWithInputAsync(
        string fileName,
        IEnumerable<string> arguments,
        string input,
        int timeoutMs)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        foreach (var arg in arguments)
        {
            process.StartInfo.ArgumentList.Add(arg);
        }

        process.Start();
        if (!string.IsNullOrEmpty(input))
        {
            await process.StandardInput.WriteAsync(input).ConfigureAwait(false);
        }

        process.StandardInput.Close();

        var stdOutTask = process.StandardOutput.ReadToEndAsync();
        var stdErrTask = process.StandardError.ReadToEndAsync();

        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch
            {
            }

            var timedOutStdOut = await stdOutTask.ConfigureAwait(false);
            var timedOutStdErr = await stdErrTask.ConfigureAwait(false);
            return new ProcessExecutionResult(-1, timedOutStdOut, timedOutStdErr + Environment.NewLine + "Timed out.");
        }

        var stdOut = await stdOutTask.ConfigureAwait(false);
        var stdErr = await stdErrTask.ConfigureAwait(false);
        return new ProcessExecutionResult(process.ExitCode, stdOut, stdErr);
    }

    /// <summary>
    /// Starts both stream reads before waiting, so neither pipe fills up and stalls the child. On
    /// timeout the cancelled wait leads to killing the process tree, and the result has exit code
    /// -1 with "Timed out." appended to stderr. Killing the process closes its pipes, which lets
    /// the pending reads complete.
    /// </summary>
    internal static async Task<ProcessExecutionResult> RunProcessAsync(
        string fileName,
        IEnumerable<string> arguments,
        int timeoutMs)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        foreach (var arg in arguments)
        {
            process.StartInfo.ArgumentList.Add(arg);
        }

        process.Start();

        var stdOutTask = process.StandardOutput.ReadToEndAsync();
        var stdErrTask = process.StandardError.ReadToEndAsync();

        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch
            {
            }

            var timedOutStdOut = await stdOutTask.ConfigureAwait(false);
            var timedOutStdErr = await stdErrTask.ConfigureAwait(false);
            return new ProcessExecutionResult(-1, timedOutStdOut, timedOutStdErr + Environment.NewLine + "Timed out.");
        }

        var stdOut = await stdOutTask.ConfigureAwait(false);
        var stdErr = await stdErrTask.ConfigureAwait(false);
        return new ProcessExecutionResult(process.ExitCode, stdOut, stdErr);
    }
}
