/*
 * Starts and supervises an openvpn.exe tunnel on Windows. For the https_ws modes it also runs a
 * local relay that carries OpenVPN's TCP stream over a TLS WebSocket. ConnectAsync checks the
 * install and the adapters, stops any stale tunnel and resets session state. It then optionally
 * starts the relay and resolves bypass routes, writes the rewritten profile and credentials into
 * the work directory, and launches the process with a held management interface. After that it
 * polls flags, set by the output and management readers, until the tunnel connects, fails or times
 * out. The output callbacks, the management reader and callers share the state fields under one
 * lock, and StopCore tears all of it down and deletes the written files.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace VellaVan.App.Services;

/// <summary>
/// Result of ResolveOpenVpnExe as CheckInstallationAsync builds it: IsInstalled is true exactly
/// when a path was found, and OpenVpnExePath is empty otherwise.
/// </summary>
public sealed class OpenVpnInstallCheck
{
    public bool IsInstalled { get; set; }
    public string OpenVpnExePath { get; set; } = string.Empty;
}

/// <summary>
/// One adapter line from the PowerShell query in QueryTapAdaptersAsync; Status holds whatever text
/// Get-NetAdapter printed, and the flags below compare it ignoring case.
/// </summary>
public sealed class OpenVpnTapAdapterInfo
{
    public string Name { get; set; } = string.Empty;

    public string InterfaceDescription { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string MacAddress { get; set; } = string.Empty;

    public int IfIndex { get; set; }

    public bool IsDisabled => string.Equals(Status, "Disabled", StringComparison.OrdinalIgnoreCase);

    public bool IsUp => string.Equals(Status, "Up", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Usable means the adapter has a name and is neither Disabled nor Not Present; any other
    /// status, such as Up, Disconnected or an empty string, still counts as usable.
    /// </summary>
    public bool IsUsable => !string.IsNullOrWhiteSpace(Name) &&
                            !string.Equals(Status, "Disabled", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(Status, "Not Present", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Single-line form for the log; Normalize turns CR and LF into spaces so that one adapter
    /// never splits a log line.
    /// </summary>
    public string ToLogString()
    {
        return $"name={Normalize(Name)}; description={Normalize(InterfaceDescription)}; status={Normalize(Status)}; if_index={IfIndex}; mac={Normalize(MacAddress)}";
    }

    private static string Normalize(string value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Replace("\r", " ", StringComparison.Ordinal)
                   .Replace("\n", " ", StringComparison.Ordinal)
                   .Trim();
}

/// <summary>
/// Success false means the PowerShell query itself failed, not that no adapter exists; Diagnostics
/// then carries the exit code and output, or the exception text.
/// </summary>
public sealed class OpenVpnTapAdapterQueryResult
{
    public bool Success { get; set; }

    public List<OpenVpnTapAdapterInfo> Adapters { get; set; } = new();

    public string Diagnostics { get; set; } = string.Empty;
}

public sealed class OpenVpnAdapterPreflightResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public string Diagnostics { get; set; } = string.Empty;
}

/// <summary>
/// Input to ConnectAsync. Only ProfileContent is required, and the relay fields matter only when
/// UsesHttpsWsRelay picks the relay.
/// </summary>
public sealed class OpenVpnConnectRequest
{
    public string ProfileContent { get; set; } = string.Empty;

    /// <summary>
    /// A null or blank username means no credentials file is written and no auth-user-pass line is
    /// added to the profile.
    /// </summary>
    public string AuthUsername { get; set; }

    public string AuthPassword { get; set; }

    /// <summary>
    /// Zero or negative falls back to 35 seconds; one deadline covers both the management connect
    /// and the wait for CONNECTED.
    /// </summary>
    public int ConnectTimeoutSeconds { get; set; } = 35;

    public string RequestedObfuscationMode { get; set; } = string.Empty;

    public string ResolvedObfuscationMode { get; set; } = string.Empty;

    public string ResolvedObfuscationLabel { get; set; } = string.Empty;

    public string ObfuscationMode { get; set; } = string.Empty;

    public string ObfuscationType { get; set; } = string.Empty;

    public string ObfuscationEndpoint { get; set; } = string.Empty;

    public string ObfuscationWsHost { get; set; } = string.Empty;

    public string ObfuscationSniHost { get; set; } = string.Empty;

    public string ObfuscationPath { get; set; } = string.Empty;

    /// <summary>
    /// Passed to the relay; false installs a certificate callback that accepts the server
    /// certificate without checking it.
    /// </summary>
    public bool ObfuscationVerifyTls { get; set; } = true;

    /// <summary>
    /// Zero or negative becomes 443 when the relay options are built.
    /// </summary>
    public int ObfuscationEndpointPort { get; set; }

    /// <summary>
    /// Used only without the relay, and only when the profile has no remote line of its own and
    /// RemotePort is positive.
    /// </summary>
    public string RemoteHost { get; set; } = string.Empty;

    public int RemotePort { get; set; }
}

public sealed class OpenVpnOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Diagnostics { get; set; } = string.Empty;
}

/// <summary>
/// Snapshot built by GetStatus under the service lock. Fields not tied to a live process keep their
/// last session values until the next ConnectAsync resets them.
/// </summary>
public sealed class OpenVpnTunnelStatus
{
    public bool IsRunning { get; set; }

    public bool IsConnected { get; set; }

    /// <summary>
    /// True once a &gt;BYTECOUNT line reported any received bytes; bytes sent alone do not set it.
    /// </summary>
    public bool HasTraffic { get; set; }

    public long BytesIn { get; set; }

    public long BytesOut { get; set; }

    /// <summary>
    /// The pid parsed from the pid file, which can be nonzero even when that process is gone or is
    /// not openvpn; 0 when the file is missing or unparsable.
    /// </summary>
    public int PidFromFile { get; set; }

    /// <summary>
    /// Id of the process this service started, or 0 when there is none or it has exited.
    /// </summary>
    public int TrackedProcessId { get; set; }

    /// <summary>
    /// Zero after ResetSessionState until the next process is started.
    /// </summary>
    public int ManagementPort { get; set; }

    public string LastManagementStateLine { get; set; } = string.Empty;

    public string LastOutputLine { get; set; } = string.Empty;

    /// <summary>
    /// HOLD while a hold is pending; otherwise the state name from the last &gt;STATE line.
    /// </summary>
    public string RawState { get; set; } = string.Empty;

    /// <summary>
    /// Everything after the state name in the last &gt;STATE line, commas included.
    /// </summary>
    public string RawDetails { get; set; } = string.Empty;

    public string ToLogString()
    {
        return $"process_running={IsRunning}; connected={IsConnected}; has_traffic={HasTraffic}; bytes_in={BytesIn}; bytes_out={BytesOut}; pid_from_file={PidFromFile}; tracked_process_id={TrackedProcessId}; management_port={ManagementPort}; last_management_state={NormalizeInline(LastManagementStateLine)}; last_output={NormalizeInline(LastOutputLine)}";
    }

    private static string NormalizeInline(string value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Replace("\r", " ").Replace("\n", " ").Trim();
}

/// <summary>
/// Settings for OpenVpnWebSocketRelay. An empty WsHost falls back to EndpointHost, an empty SniHost
/// to the WS host, and an empty path to "/".
/// </summary>
public sealed class OpenVpnWebSocketRelayOptions
{
    public string EndpointHost { get; set; } = string.Empty;

    public int EndpointPort { get; set; } = 443;

    public string WsHost { get; set; } = string.Empty;

    public string SniHost { get; set; } = string.Empty;

    public string WsPath { get; set; } = "/";

    public bool VerifyTls { get; set; } = true;

    public int ConnectTimeoutSeconds { get; set; } = 15;
}

/// <summary>
/// One instance drives at most one openvpn.exe and one relay, held in _process and _relay; a new
/// ConnectAsync stops the previous ones first.
/// </summary>
public sealed class OpenVpnService
{
    private const string LogScope = "OpenVPN";
    /// <summary>
    /// Number of recent output lines kept in _outputTail for BuildDiagnostics; OnOutputLine drops
    /// older lines.
    /// </summary>
    private const int OutputTailLines = 15;
    /// <summary>
    /// UTF-8 without a byte-order mark, so no BOM bytes come before the first line of the profile,
    /// the credentials file or a management command.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    // Directives this service sets itself; the profile's own copies are dropped so they cannot
    // clash with the command line or point at files that do not exist here.
    private static readonly string[] ControlledDirectives = { "management", "management-hold", "writepid" };
    /// <summary>
    /// Lowercase mode names that select the relay; UsesHttpsWsRelay trims and lowercases the chosen
    /// value first, so "HTTPS_WS " matches.
    /// </summary>
    private static readonly string[] HttpsWsModes = { "https_ws", "https", "https-ws", "pure_ws", "websocket", "ws" };

    /// <summary>
    /// Guards every mutable field below. The output callbacks, the management reader task and
    /// callers all touch those fields from different threads.
    /// </summary>
    private readonly object _sync = new();
    private readonly Queue<string> _outputTail = new();
    /// <summary>
    /// The openvpn.exe this instance started; StopCore swaps it to null under the lock before
    /// ending it.
    /// </summary>
    private Process? _process;
    private OpenVpnWebSocketRelay? _relay;
    private TcpClient? _managementClient;
    private StreamWriter? _managementWriter;
    /// <summary>
    /// The loopback port openvpn.exe was told to open for management, reported in status and
    /// diagnostics.
    /// </summary>
    private int _managementPort;
    private string _stateName = string.Empty;
    private string _stateDetails = string.Empty;
    private string _lastStateLine = string.Empty;
    private string _lastOutputLine = string.Empty;
    /// <summary>
    /// Set by a &gt;HOLD line and cleared by the next &gt;STATE line; while it is set, the connect
    /// loop keeps sending hold release.
    /// </summary>
    private bool _holdPending;
    /// <summary>
    /// Set when openvpn.exe prints Initialization Sequence Completed; the connect loop treats this
    /// flag, like the CONNECTED state, as success.
    /// </summary>
    private bool _initializationCompleted;
    private bool _authFailed;
    /// <summary>
    /// Last totals from &gt;BYTECOUNT; each line replaces them rather than adding to them.
    /// </summary>
    private long _bytesIn;
    private long _bytesOut;

    /// <summary>
    /// Raised off the UI thread for every line openvpn.exe prints, and for the management
    /// interface's state and hold notifications (these start with "&gt;STATE:" / "&gt;HOLD:").
    /// </summary>
    public event EventHandler<string>? RuntimeLineReceived;

    /// <summary>
    /// Lives under the all-users application data folder; the work directory below holds the
    /// profile, credentials and pid file for each connect, and StopCore deletes them.
    /// </summary>
    public string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VellaVan");

    public string WorkDirectory => Path.Combine(DataDirectory, "openvpn");
    public string ProfilePath => Path.Combine(WorkDirectory, "vellavan.ovpn");
    public string CredentialsPath => Path.Combine(WorkDirectory, "auth.txt");
    public string PidFilePath => Path.Combine(WorkDirectory, "openvpn.pid");

    /// <summary>
    /// The registry and file checks run on the thread pool, so a caller on the UI thread does not
    /// block.
    /// </summary>
    public Task<OpenVpnInstallCheck> CheckInstallationAsync()
    {
        return Task.Run(() =>
        {
            var exe = ResolveOpenVpnExe();
            return new OpenVpnInstallCheck { IsInstalled = exe is not null, OpenVpnExePath = exe ?? string.Empty };
        });
    }

    /// <summary>
    /// Returns once the tunnel is connected, has failed or the deadline has passed. A failed result
    /// does not stop what was started; EnsureTunnelStoppedAsync or the next ConnectAsync does that.
    /// </summary>
    public async Task<OpenVpnOperationResult> ConnectAsync(OpenVpnConnectRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ProfileContent))
            return Fail("OpenVPN profile is empty.");

        var exe = ResolveOpenVpnExe();
        if (exe is null)
            return Fail("OpenVPN is not installed: openvpn.exe was not found.");

        // The adapter check comes before anything is stopped or written, so a failed check leaves
        // an existing tunnel untouched.
        var preflight = await RunAdapterPreflightAsync().ConfigureAwait(false);
        if (!preflight.Success)
            return Fail(preflight.Message, preflight.Diagnostics);

        // A tunnel left from an earlier attempt (or an earlier run of the app) would hold the
        // adapter, so it goes first.
        if (IsAlive(_process) || File.Exists(PidFilePath) || _relay is not null)
            await Task.Run(() => StopCore("stale tunnel before connect", TimeSpan.FromSeconds(5))).ConfigureAwait(false);

        // Clears the previous session's flags, so the poll loop below cannot see an old CONNECTED
        // or AUTH_FAILED.
        ResetSessionState();
        Directory.CreateDirectory(WorkDirectory);

        var useRelay = UsesHttpsWsRelay(request);
        var relayPort = 0;
        var bypassRoutes = new List<string>();
        if (useRelay)
        {
            // Checked only after the stale tunnel has been stopped and the state reset.
            if (string.IsNullOrWhiteSpace(request.ObfuscationEndpoint))
                return Fail("OpenVPN https_ws obfuscation was requested but the profile names no obfuscation endpoint.");

            // An endpoint port of 0 becomes 443 here, and the relay applies the same default
            // again.
            var relay = new OpenVpnWebSocketRelay(new OpenVpnWebSocketRelayOptions
            {
                EndpointHost = request.ObfuscationEndpoint.Trim(),
                EndpointPort = request.ObfuscationEndpointPort > 0 ? request.ObfuscationEndpointPort : 443,
                WsHost = request.ObfuscationWsHost,
                SniHost = request.ObfuscationSniHost,
                WsPath = request.ObfuscationPath,
                VerifyTls = request.ObfuscationVerifyTls
            });
            // Start binds the listener synchronously, so relay.Port is known before the profile
            // naming it is written.
            relay.Start();
            lock (_sync)
                _relay = relay;
            relayPort = relay.Port;
            // The bypass routes need the endpoint's IPv4 addresses; the relay resolves the name
            // again on its own each time it dials.
            bypassRoutes = await ResolveBypassRoutesAsync(request.ObfuscationEndpoint.Trim()).ConfigureAwait(false);
            ClientLogService.Info(LogScope, $"https_ws relay listening on 127.0.0.1:{relayPort} for {request.ObfuscationEndpoint}:{request.ObfuscationEndpointPort}; ws_host={request.ObfuscationWsHost}; sni_host={request.ObfuscationSniHost}; path={request.ObfuscationPath}; verify_tls={request.ObfuscationVerifyTls}; bypass_routes={bypassRoutes.Count}");
        }

        var hasCredentials = !string.IsNullOrWhiteSpace(request.AuthUsername);
        // Two lines: the trimmed username, then the password as given; a null password becomes an
        // empty second line.
        if (hasCredentials)
            File.WriteAllText(CredentialsPath, request.AuthUsername.Trim() + "\n" + (request.AuthPassword ?? string.Empty) + "\n", Utf8NoBom);

        File.WriteAllText(
            ProfilePath,
            BuildProfile(request.ProfileContent, hasCredentials ? CredentialsPath : null, relayPort, bypassRoutes, request.RemoteHost, request.RemotePort),
            Utf8NoBom);

        // The port is read from a listener that is closed again before openvpn.exe is asked to
        // bind it.
        var managementPort = GetFreeLoopbackPort();
        Process process;
        try
        {
            // On a start failure the relay and the written files stay in place until the next
            // stop.
            process = StartOpenVpnProcess(exe, managementPort);
        }
        catch (Exception ex)
        {
            ClientLogService.Error(LogScope, "openvpn.exe could not be started.", ex);
            return Fail("OpenVPN could not be started: " + ex.Message);
        }

        // Published under the lock so that GetStatus and StopCore see the new process and port
        // together.
        lock (_sync)
        {
            _process = process;
            _managementPort = managementPort;
        }

        ClientLogService.Info(LogScope, $"openvpn.exe started; pid={process.Id}; management_port={managementPort}; relay={useRelay}; relay_port={relayPort}");

        // The same deadline bounds the management connect loop and the state loop that follows.
        var timeoutSeconds = request.ConnectTimeoutSeconds > 0 ? request.ConnectTimeoutSeconds : 35;
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        // When the management port never answered, the message tells a process that exited apart
        // from one that is still running.
        if (!await ConnectManagementAsync(managementPort, process, deadline).ConfigureAwait(false))
        {
            return IsAlive(process)
                ? Fail($"OpenVPN management interface did not answer on 127.0.0.1:{managementPort} (timeout).", BuildDiagnostics())
                : Fail($"OpenVPN exited during start (exit code {SafeExitCode(process)}). Last output: {_lastOutputLine}", BuildDiagnostics());
        }

        // openvpn.exe waits in HOLD until released (--management-hold); the same hold comes back
        // after every internal restart, which is why passive recovery releases it as well.
        SendManagementCommand("state on");
        // bytecount 2 asks openvpn.exe for a >BYTECOUNT line every two seconds, and state on, sent
        // just before, makes it push >STATE lines. Both go out before hold release, so the first
        // states after the release are reported.
        SendManagementCommand("bytecount 2");
        SendManagementCommand("hold release");

        // Polls every 250 ms. Each round checks, in this order, AUTH_FAILED, then success, then an
        // exited process; a round where the auth failure and success both show up reports the
        // failure.
        while (DateTime.UtcNow < deadline)
        {
            if (_authFailed)
                return Fail("OpenVPN authentication failed (AUTH_FAILED).", BuildDiagnostics());

            // Either signal counts as connected: the printed init line or a CONNECTED state from
            // management.
            if (_initializationCompleted || string.Equals(_stateName, "CONNECTED", StringComparison.Ordinal))
            {
                ClientLogService.Info(LogScope, $"OpenVPN connected; last_state={_lastStateLine}");
                return new OpenVpnOperationResult { Success = true, Message = "OpenVPN connected.", Diagnostics = BuildDiagnostics() };
            }

            if (!IsAlive(process))
                return Fail($"OpenVPN exited during connect (exit code {SafeExitCode(process)}). Last state: {_lastStateLine}. Last output: {_lastOutputLine}", BuildDiagnostics());

            // A hold that comes back after an internal restart during connect is released here
            // again.
            if (_holdPending)
                SendManagementCommand("hold release");

            await Task.Delay(250).ConfigureAwait(false);
        }

        // The words "timeout", "HOLD" and "network" let the caller tell a tunnel that is still
        // waiting for the network (worth one retry) from a broken profile.
        var relayError = _relay?.LastError;
        // For example, after 35 s in state RESOLVE with no hold, the message reads "waiting on
        // network"; with no state line at all it reads "waiting on start".
        var waitingOn = _holdPending ? "HOLD" : IsNetworkWaitState(_stateName) ? "network" : _stateName;
        var message = $"OpenVPN connect timeout after {timeoutSeconds} seconds; waiting on {(string.IsNullOrEmpty(waitingOn) ? "start" : waitingOn)}. Last state: {_lastStateLine}."
                      + (string.IsNullOrWhiteSpace(relayError) ? string.Empty : " Relay: " + relayError);
        ClientLogService.Warn(LogScope, message);
        return Fail(message, BuildDiagnostics());
    }

    /// <summary>
    /// Runs on the thread pool because GetStatus reads the pid file from disk.
    /// </summary>
    public Task<OpenVpnTunnelStatus> GetStatusAsync() => Task.Run(GetStatus);

    /// <summary>
    /// Sends "hold release" over the management interface. False when there is no management
    /// connection to send it on.
    /// </summary>
    public Task<bool> ReleaseHoldAsync(string reason)
    {
        return Task.Run(() =>
        {
            // Returns false with no management connection or when the write fails; a pending hold
            // is not checked first.
            var sent = SendManagementCommand("hold release");
            ClientLogService.Info(LogScope, $"Hold release {(sent ? "sent" : "not sent: no management connection")}; reason={reason}; hold_pending={_holdPending}; last_state={_lastStateLine}");
            return sent;
        });
    }

    /// <summary>
    /// Uses a five-second grace period after SIGTERM before the kill.
    /// </summary>
    public Task<OpenVpnOperationResult> EnsureTunnelStoppedAsync(string reason = "")
        => Task.Run(() => StopCore(reason, TimeSpan.FromSeconds(5)));

    /// <summary>
    /// Synchronous stop for exit paths and the logon failsafe; a shorter grace period because the
    /// caller may be shutting down.
    /// </summary>
    public OpenVpnOperationResult EmergencyCleanupSync(string reason = "")
    {
        // Three seconds instead of five between SIGTERM and the kill.
        ClientLogService.Warn(LogScope, "Emergency OpenVPN cleanup requested: " + reason);
        return StopCore(reason, TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Detaches the process and the relay under the lock first, so other calls stop seeing them. It
    /// then asks for SIGTERM, kills whatever is still alive, closes management and the relay, and
    /// deletes the work files. It always reports success.
    /// </summary>
    private OpenVpnOperationResult StopCore(string reason, TimeSpan gracePeriod)
    {
        ClientLogService.Info(LogScope, "Stopping OpenVPN: " + reason);
        Process? tracked;
        OpenVpnWebSocketRelay? relay;
        lock (_sync)
        {
            tracked = _process;
            relay = _relay;
            _process = null;
            _relay = null;
        }

        // The pid file can find an openvpn.exe from an earlier run of the app that _process does
        // not know.
        var fromPidFile = FindOpenVpnProcessFromPidFile(out _);
        // SIGTERM goes out only over a live management connection; without one, or when the wait
        // runs out, the kill below ends the process.
        if ((IsAlive(tracked) || fromPidFile is not null) && SendManagementCommand("signal SIGTERM"))
        {
            // SIGTERM lets openvpn.exe remove its routes and release the adapter itself.
            var waitFor = IsAlive(tracked) ? tracked! : fromPidFile!;
            // Errors from the wait are ignored; the kill below decides what happens next.
            try { waitFor.WaitForExit((int)gracePeriod.TotalMilliseconds); } catch { }
        }

        // The non-short-circuit | runs both kills, so a process from the pid file is ended even
        // when the tracked one was also killed.
        var killed = KillIfAlive(tracked) | KillIfAlive(fromPidFile);
        CloseManagement();
        // Disposing the relay cancels its accept loop and any connections still relaying.
        relay?.Dispose();
        tracked?.Dispose();
        fromPidFile?.Dispose();

        // Removing the pid file also keeps the next ConnectAsync from treating this tunnel as
        // stale.
        foreach (var path in new[] { ProfilePath, CredentialsPath, PidFilePath })
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                ClientLogService.Warn(LogScope, $"Could not delete {path}: {ex.Message}");
            }
        }

        ClientLogService.Info(LogScope, $"OpenVPN stopped; killed={killed}; reason={reason}");
        return new OpenVpnOperationResult { Success = true, Message = "OpenVPN stopped." };
    }

    /// <summary>
    /// Reads the tracked process under the lock, checks the pid file outside it because that
    /// touches the disk, and then builds the snapshot under the lock again.
    /// </summary>
    private OpenVpnTunnelStatus GetStatus()
    {
        Process? tracked;
        lock (_sync)
            tracked = _process;

        // Disposed at return; only the pid and the liveness check are kept.
        using var fromPidFile = FindOpenVpnProcessFromPidFile(out var pidFromFile);
        var running = IsAlive(tracked) || fromPidFile is not null;
        lock (_sync)
        {
            // Connected needs all four at once: a running process, a live management writer, no
            // pending hold and state CONNECTED.
            return new OpenVpnTunnelStatus
            {
                IsRunning = running,
                IsConnected = running && _managementWriter is not null && !_holdPending &&
                              string.Equals(_stateName, "CONNECTED", StringComparison.Ordinal),
                HasTraffic = _bytesIn > 0,
                BytesIn = _bytesIn,
                BytesOut = _bytesOut,
                PidFromFile = pidFromFile,
                TrackedProcessId = IsAlive(tracked) ? tracked!.Id : 0,
                ManagementPort = _managementPort,
                LastManagementStateLine = _lastStateLine,
                LastOutputLine = _lastOutputLine,
                RawState = _holdPending ? "HOLD" : _stateName,
                RawDetails = _stateDetails
            };
        }
    }

    /// <summary>
    /// Closing management first ends the old reader; its final cleanup clears only fields that
    /// still point at its own client, so it leaves the new session alone.
    /// </summary>
    private void ResetSessionState()
    {
        CloseManagement();
        lock (_sync)
        {
            _outputTail.Clear();
            _stateName = _stateDetails = _lastStateLine = _lastOutputLine = string.Empty;
            _holdPending = _initializationCompleted = _authFailed = false;
            _bytesIn = _bytesOut = 0;
            _managementPort = 0;
        }
    }

    /// <summary>
    /// --management-hold keeps openvpn.exe from connecting until ConnectAsync sends hold release.
    /// BuildProfile has removed the profile's own management, management-hold and writepid lines,
    /// so these options are the only ones. ArgumentList quotes each path on its own.
    /// </summary>
    private Process StartOpenVpnProcess(string exe, int managementPort)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = WorkDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        foreach (var arg in new[]
                 {
                     "--config", ProfilePath,
                     "--management", "127.0.0.1", managementPort.ToString(),
                     "--management-hold",
                     "--writepid", PidFilePath
                 })
        {
            process.StartInfo.ArgumentList.Add(arg);
        }

        // Stdout and stderr feed the same handler on thread-pool threads; the null Data that marks
        // end of stream is dropped there as blank.
        process.OutputDataReceived += (_, e) => OnOutputLine(e.Data);
        process.ErrorDataReceived += (_, e) => OnOutputLine(e.Data);
        process.Start();
        // Reading starts only after Start; the events fire once these calls are made.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Keeps a rolling tail of output; for example, the 16th line pushes the first one out. It also
    /// raises the success and auth-failure flags from the text.
    /// </summary>
    private void OnOutputLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;

        lock (_sync)
        {
            _lastOutputLine = line;
            _outputTail.Enqueue(line);
            while (_outputTail.Count > OutputTailLines)
                _outputTail.Dequeue();
            // These two flags are what the connect loop polls; only ResetSessionState clears them.
            if (line.Contains("Initialization Sequence Completed", StringComparison.Ordinal))
                _initializationCompleted = true;
            if (line.Contains("AUTH_FAILED", StringComparison.Ordinal))
                _authFailed = true;
        }

        ClientLogService.Debug(LogScope, "openvpn: " + line);
        RaiseRuntimeLine(line);
    }

    /// <summary>
    /// A handler that throws is logged and swallowed, so it cannot end the output or management
    /// reader that raised the line.
    /// </summary>
    private void RaiseRuntimeLine(string line)
    {
        try
        {
            RuntimeLineReceived?.Invoke(this, line);
        }
        catch (Exception ex)
        {
            ClientLogService.Warn(LogScope, "RuntimeLineReceived handler failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Each attempt gets two seconds; a refused or timed-out connect disposes its client, waits 250
    /// ms and retries with a new one.
    /// </summary>
    private async Task<bool> ConnectManagementAsync(int port, Process process, DateTime deadline)
    {
        // openvpn.exe needs a moment to open the port, so the connect is retried until it exits or
        // the connect deadline passes.
        while (DateTime.UtcNow < deadline && IsAlive(process))
        {
            var client = new TcpClient();
            try
            {
                using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await client.ConnectAsync(IPAddress.Loopback, port, attempt.Token).ConfigureAwait(false);
                var stream = client.GetStream();
                lock (_sync)
                {
                    _managementClient = client;
                    // AutoFlush and a "\n" line ending send each WriteLine out at once as one
                    // complete management command.
                    _managementWriter = new StreamWriter(stream, Utf8NoBom) { NewLine = "\n", AutoFlush = true };
                }

                // The reader runs unobserved on the thread pool and owns the client from here: it
                // disposes it when the socket closes.
                _ = Task.Run(() => ReadManagementAsync(client, new StreamReader(stream, Utf8NoBom)));
                return true;
            }
            catch
            {
                client.Dispose();
                await Task.Delay(250).ConfigureAwait(false);
            }
        }

        return false;
    }

    private async Task ReadManagementAsync(TcpClient client, StreamReader reader)
    {
        try
        {
            // ReadLineAsync returns null at end of stream, which ends the loop normally.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
                HandleManagementLine(line);
        }
        catch
        {
            // The socket closes when openvpn.exe exits or the service stops it.
        }

        lock (_sync)
        {
            // Only the reader of the current connection clears the shared fields, so a reader left
            // from an earlier connection cannot null out a newer one.
            if (ReferenceEquals(_managementClient, client))
            {
                _managementWriter = null;
                _managementClient = null;
            }
        }

        client.Dispose();
    }

    /// <summary>
    /// Only &gt;BYTECOUNT, &gt;HOLD and &gt;STATE change state, and only the last two reach
    /// RuntimeLineReceived. Other lines are dropped, and ERROR: lines are logged as warnings.
    /// </summary>
    private void HandleManagementLine(string line)
    {
        if (line.StartsWith(">BYTECOUNT:", StringComparison.Ordinal))
        {
            // For example, ">BYTECOUNT:1024,512" gives 1024 bytes in and 512 out; a malformed line
            // keeps the previous totals.
            var parts = line[">BYTECOUNT:".Length..].Split(',');
            if (parts.Length >= 2 && long.TryParse(parts[0], out var bytesIn) && long.TryParse(parts[1], out var bytesOut))
            {
                lock (_sync)
                {
                    _bytesIn = bytesIn;
                    _bytesOut = bytesOut;
                }
            }

            return;
        }

        if (line.StartsWith(">HOLD:", StringComparison.Ordinal))
        {
            lock (_sync)
            {
                // The hold line doubles as the last state line, so diagnostics show it.
                _holdPending = true;
                _lastStateLine = line;
            }
        }
        else if (line.StartsWith(">STATE:", StringComparison.Ordinal))
        {
            // ">STATE:unix_time,NAME,description,local_ip,remote_ip,..."
            var parts = line[">STATE:".Length..].Split(',', 3);
            lock (_sync)
            {
                // Any state line means openvpn.exe has left the hold.
                _holdPending = false;
                _lastStateLine = line;
                _stateName = parts.Length > 1 ? parts[1] : string.Empty;
                _stateDetails = parts.Length > 2 ? parts[2] : string.Empty;
            }
        }
        else
        {
            if (line.StartsWith("ERROR:", StringComparison.Ordinal))
                ClientLogService.Warn(LogScope, "management: " + line);
            return;
        }

        ClientLogService.Debug(LogScope, "management: " + line);
        RaiseRuntimeLine(line);
    }

    /// <summary>
    /// Writes under the lock, so commands from ConnectAsync, ReleaseHoldAsync and StopCore never
    /// interleave. It returns false when there is no connection or the write throws.
    /// </summary>
    private bool SendManagementCommand(string command)
    {
        lock (_sync)
        {
            if (_managementWriter is null)
                return false;

            try
            {
                _managementWriter.WriteLine(command);
                return true;
            }
            catch (Exception ex)
            {
                ClientLogService.Warn(LogScope, $"Management command '{command}' failed: {ex.Message}");
                return false;
            }
        }
    }

    private void CloseManagement()
    {
        lock (_sync)
        {
            _managementWriter = null;
            // Disposing the client breaks the reader's pending read, and the reader then exits
            // through its catch.
            _managementClient?.Dispose();
            _managementClient = null;
        }
    }

    private string BuildDiagnostics()
    {
        lock (_sync)
        {
            // The tail lines are joined with " | " so the whole diagnostic stays on one line.
            return $"management_port={_managementPort}; state={_stateName}; hold_pending={_holdPending}; last_state={_lastStateLine}; relay_error={_relay?.LastError}; output_tail={string.Join(" | ", _outputTail)}";
        }
    }

    private static OpenVpnOperationResult Fail(string message, string diagnostics = "")
        => new() { Success = false, Message = message, Diagnostics = diagnostics };

    /// <summary>
    /// These states mean openvpn.exe is still trying to reach or authenticate with the server; the
    /// timeout message calls them "network".
    /// </summary>
    private static bool IsNetworkWaitState(string state)
        => state is "RECONNECTING" or "WAIT" or "RESOLVE" or "TCP_CONNECT" or "AUTH";

    /// <summary>
    /// The first non-blank of the resolved mode, the type and the mode decides. If that first value
    /// is not a relay name, no relay is used, even when a later value would match.
    /// </summary>
    private static bool UsesHttpsWsRelay(OpenVpnConnectRequest request)
    {
        var mode = new[] { request.ResolvedObfuscationMode, request.ObfuscationType, request.ObfuscationMode }
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return mode is not null && HttpsWsModes.Contains(mode.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// The profile as written to disk: the directives this service controls are dropped, the
    /// credentials file is named, and with the relay the remote becomes the local relay port over
    /// TCP, while the real endpoint gets a route outside the tunnel so the relay's own connection
    /// is not pulled into it once redirect-gateway applies.
    /// </summary>
    internal static string BuildProfile(
        string content,
        string? credentialsPath,
        int relayPort,
        IEnumerable<string> bypassRoutes,
        string? remoteHost,
        int remotePort)
    {
        // For example, with credentials and relay port 50000, the dropped set is management,
        // management-hold, writepid, auth-user-pass, remote and proto.
        var dropped = new HashSet<string>(ControlledDirectives, StringComparer.OrdinalIgnoreCase);
        if (credentialsPath is not null)
            dropped.Add("auth-user-pass");
        if (relayPort > 0)
        {
            dropped.Add("remote");
            dropped.Add("proto");
        }

        var lines = new List<string>();
        var hasRemote = false;
        // CRLF is normalised first. Each line's first word, split on space or tab, is its
        // directive; blank lines and comments never match and are kept, with only trailing
        // whitespace removed.
        foreach (var raw in content.Replace("\r\n", "\n").Split('\n'))
        {
            var directive = raw.Trim().Split(' ', '\t')[0];
            if (dropped.Contains(directive))
                continue;
            // Counts only remote lines that survived the filter, so with the relay it stays false;
            // it matters only in the branch without the relay.
            hasRemote |= string.Equals(directive, "remote", StringComparison.OrdinalIgnoreCase);
            lines.Add(raw.TrimEnd());
        }

        if (relayPort > 0)
        {
            // The relay listens on TCP, so the protocol is fixed whatever the profile asked for.
            lines.Add("proto tcp-client");
            lines.Add($"remote 127.0.0.1 {relayPort}");
            lines.AddRange(bypassRoutes.Select(ip => $"route {ip} 255.255.255.255 net_gateway"));
        }
        else if (!hasRemote && !string.IsNullOrWhiteSpace(remoteHost) && remotePort > 0)
        {
            // Used only when the profile kept no remote of its own and both host and port are set.
            lines.Add($"remote {remoteHost.Trim()} {remotePort}");
        }

        // openvpn reads backslashes in config files as escapes, so the path uses forward slashes.
        if (credentialsPath is not null)
            lines.Add($"auth-user-pass \"{credentialsPath.Replace('\\', '/')}\"");

        // Joined with "\n" and ending in a newline, so the last directive is terminated.
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// An IP literal is used as is, without DNS. Only IPv4, non-loopback addresses are kept,
    /// because the route lines use an IPv4 mask, and duplicates are removed. DNS lookup is cut off
    /// after 10 seconds.
    /// </summary>
    private static async Task<List<string>> ResolveBypassRoutesAsync(string host)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var addresses = IPAddress.TryParse(host, out var literal)
                ? new[] { literal }
                : await Dns.GetHostAddressesAsync(host, timeout.Token).ConfigureAwait(false);
            return addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }
        catch (Exception ex)
        {
            // Without the route the tunnel may still come up; the relay reports its own failure.
            ClientLogService.Warn(LogScope, $"Could not resolve https_ws endpoint {host} for the bypass route: {ex.Message}");
            return new List<string>();
        }
    }

    /// <summary>
    /// Fails only when the query worked and no adapter is usable; the message names the disabled
    /// adapters when there are any.
    /// </summary>
    private async Task<OpenVpnAdapterPreflightResult> RunAdapterPreflightAsync()
    {
        var query = await QueryTapAdaptersAsync().ConfigureAwait(false);
        var summary = string.Join(" | ", query.Adapters.Select(a => a.ToLogString()));
        ClientLogService.Info(LogScope, $"Adapter query: success={query.Success}; adapters={summary}; diagnostics={query.Diagnostics}");
        if (!query.Success)
        {
            // Without PowerShell's answer nothing is known either way; openvpn.exe reports a
            // missing adapter itself.
            return new OpenVpnAdapterPreflightResult { Success = true, Message = "Adapter query unavailable.", Diagnostics = query.Diagnostics };
        }

        // Any single usable adapter is enough.
        if (query.Adapters.Any(a => a.IsUsable))
            return new OpenVpnAdapterPreflightResult { Success = true, Message = "OpenVPN adapter available.", Diagnostics = summary };

        var disabled = query.Adapters.Where(a => a.IsDisabled).Select(a => a.Name).ToList();
        return new OpenVpnAdapterPreflightResult
        {
            Success = false,
            Message = disabled.Count > 0
                ? $"The OpenVPN network adapter is disabled ({string.Join(", ", disabled)}). Enable it in Network Connections and try again."
                : "No usable OpenVPN network adapter (TAP-Windows, Wintun or DCO) was found. Reinstall OpenVPN with its network adapter driver.",
            Diagnostics = summary
        };
    }

    /// <summary>
    /// Keeps only adapters whose description matches TAP-Windows, Wintun, OpenVPN or ovpn-dco, and
    /// prints each one as five tab-separated fields.
    /// </summary>
    private static async Task<OpenVpnTapAdapterQueryResult> QueryTapAdaptersAsync()
    {
        // -EncodedCommand avoids any quoting of the script on the command line.
        const string script =
            "Get-NetAdapter -ErrorAction Stop | Where-Object { $_.InterfaceDescription -match 'TAP-Windows|Wintun|OpenVPN|ovpn-dco' } | " +
            "ForEach-Object { \"$($_.Name)`t$($_.InterfaceDescription)`t$($_.Status)`t$($_.MacAddress)`t$($_.ifIndex)\" }";
        try
        {
            var result = await WireGuardService.RunProcessAsync(
                "powershell.exe",
                new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) },
                20000).ConfigureAwait(false);
            // -ErrorAction Stop makes a Get-NetAdapter error end the script, and a nonzero exit
            // code is treated as a failed query.
            if (result.ExitCode != 0)
                return new OpenVpnTapAdapterQueryResult { Success = false, Diagnostics = $"exit={result.ExitCode}; output={result.CombinedOutput}" };

            var adapters = new List<OpenVpnTapAdapterInfo>();
            // Lines with fewer than five fields are skipped, and an unparsable interface index
            // becomes 0.
            foreach (var line in result.StdOut.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = line.Split('\t');
                if (fields.Length < 5)
                    continue;
                adapters.Add(new OpenVpnTapAdapterInfo
                {
                    Name = fields[0].Trim(),
                    InterfaceDescription = fields[1].Trim(),
                    Status = fields[2].Trim(),
                    MacAddress = fields[3].Trim(),
                    IfIndex = int.TryParse(fields[4].Trim(), out var index) ? index : 0
                });
            }

            return new OpenVpnTapAdapterQueryResult { Success = true, Adapters = adapters };
        }
        catch (Exception ex)
        {
            return new OpenVpnTapAdapterQueryResult { Success = false, Diagnostics = ex.Message };
        }
    }

    /// <summary>
    /// The OpenVPN installer records its folder in HKLM\SOFTWARE\OpenVPN (default value) and the
    /// binary in "exe_path"; Program Files\OpenVPN\bin is the fallback for installs without it.
    /// </summary>
    private static string? ResolveOpenVpnExe()
    {
        // The order sets priority: registry exe_path, the registry install folder, Program Files,
        // then Program Files (x86). The first path that exists wins; if none exists the result is
        // null.
        var candidates = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN", writable: false);
                if (key?.GetValue("exe_path") is string exePath && !string.IsNullOrWhiteSpace(exePath))
                    candidates.Add(exePath);
                // GetValue with an empty name reads the key's default value.
                if (key?.GetValue(string.Empty) is string installDir && !string.IsNullOrWhiteSpace(installDir))
                    candidates.Add(Path.Combine(installDir, "bin", "openvpn.exe"));
            }
            catch
            {
            }
        }

        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                 })
        {
            if (!string.IsNullOrWhiteSpace(root))
                candidates.Add(Path.Combine(root, "OpenVPN", "bin", "openvpn.exe"));
        }

        // File.Exists returns false rather than throwing for a bad path, so one bad candidate does
        // not stop the search.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Port 0 lets the OS choose a free loopback port, which is read back before the listener
    /// stops.
    /// </summary>
    private static int GetFreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The pid file can outlive the app that wrote it (crash, logon failsafe), and Windows reuses
    /// process ids, so only a live process named openvpn counts.
    /// </summary>
    private Process? FindOpenVpnProcessFromPidFile(out int pid)
    {
        pid = 0;
        try
        {
            // A missing, unreadable or non-numeric file, or a value of 0 or less, gives null.
            if (!File.Exists(PidFilePath) || !int.TryParse(File.ReadAllText(PidFilePath).Trim(), out pid) || pid <= 0)
                return null;

            var process = Process.GetProcessById(pid);
            // A reused pid that belongs to another program fails the name check, is disposed and
            // gives null.
            if (!process.HasExited && string.Equals(process.ProcessName, "openvpn", StringComparison.OrdinalIgnoreCase))
                return process;
            process.Dispose();
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// HasExited throws for a Process with no associated process; that counts as not alive.
    /// </summary>
    private static bool IsAlive(Process? process)
    {
        try
        {
            return process is not null && !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Kills the whole process tree and then waits up to 5 seconds; true only when the kill was
    /// issued without error.
    /// </summary>
    private static bool KillIfAlive(Process? process)
    {
        if (!IsAlive(process))
            return false;

        try
        {
            process!.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
            return true;
        }
        catch (Exception ex)
        {
            ClientLogService.Warn(LogScope, "Could not kill openvpn.exe: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// ExitCode throws while the process is still running or has no handle; -1 stands in for that
    /// case.
    /// </summary>
    private static int SafeExitCode(Process process)
    {
        try
        {
            return process.ExitCode;
        }
        catch
        {
            return -1;
        }
    }
}

/// <summary>
/// Carries OpenVPN's TCP stream over a WebSocket: OpenVPN connects to a local port, and each of its
/// packets (a 2-byte big-endian length and the payload) goes out as one binary message; each
/// message that comes back is written to OpenVPN with its length in front again.
/// </summary>
internal sealed class OpenVpnWebSocketRelay : IDisposable
{
    private const string LogScope = "OpenVPN";
    private readonly OpenVpnWebSocketRelayOptions _options;
    /// <summary>
    /// Cancelled by Dispose; every accepted connection and its pumps share this token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;
    /// <summary>
    /// Written with Volatile by the connection tasks and read by the service for diagnostics and
    /// timeout messages; the latest error wins.
    /// </summary>
    private string _lastError = string.Empty;

    public OpenVpnWebSocketRelay(OpenVpnWebSocketRelayOptions options)
    {
        _options = options;
    }

    public int Port { get; private set; }

    public string LastError => Volatile.Read(ref _lastError);

    /// <summary>
    /// Binds a free loopback port and starts accepting in the background; Port is valid once Start
    /// returns.
    /// </summary>
    public void Start()
    {
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(_listener, _cts.Token);
    }

    public void Dispose()
    {
        // Cancellation ends each connection's pumps, and the listener stop makes the pending
        // accept fail.
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
    }

    /// <summary>
    /// Each accepted OpenVPN connection gets its own WebSocket on a pool task; any accept error,
    /// including the one Stop causes, ends the loop.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            // Not awaited, so the loop accepts the next connection at once.
            _ = Task.Run(() => RelayConnectionAsync(client, ct));
        }
    }

    /// <summary>
    /// The first pump to finish ends the connection. The WebSocket is then closed with
    /// NormalClosure within 2 seconds, the other pump is cancelled, and both are awaited before
    /// disposal.
    /// </summary>
    private async Task RelayConnectionAsync(TcpClient client, CancellationToken ct)
    {
        // The TcpClient is disposed when this method returns, whichever path it takes.
        using var connection = client;
        connection.NoDelay = true;
        HttpMessageInvoker? invoker = null;
        ClientWebSocket? webSocket = null;
        try
        {
            (webSocket, invoker) = await ConnectWebSocketAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Errors caused by Dispose are not recorded as LastError.
            if (!ct.IsCancellationRequested)
            {
                var message = $"network error: https_ws endpoint {_options.EndpointHost}:{_options.EndpointPort} unreachable: {ex.GetBaseException().Message}";
                Volatile.Write(ref _lastError, message);
                ClientLogService.Warn(LogScope, message);
            }

            webSocket?.Dispose();
            invoker?.Dispose();
            return;
        }

        using (invoker)
        using (webSocket)
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            var stream = connection.GetStream();
            var up = PumpToWebSocketAsync(stream, webSocket, linked.Token);
            var down = PumpToTcpAsync(webSocket, stream, linked.Token);
            var finished = await Task.WhenAny(up, down).ConfigureAwait(false);
            // A pump that ends normally, or ends because the relay is being disposed, is not
            // recorded as an error.
            if (finished.IsFaulted && !ct.IsCancellationRequested)
            {
                var message = "https_ws relay connection ended: " + finished.Exception!.GetBaseException().Message;
                Volatile.Write(ref _lastError, message);
                ClientLogService.Warn(LogScope, message);
            }

            if (webSocket.State == WebSocketState.Open)
            {
                try
                {
                    using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, closeTimeout.Token).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // Cancels the pump that is still running, so the WhenAll below cannot wait forever.
            linked.Cancel();
            try { await Task.WhenAll(up, down).ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// The HTTP layer sees plain ws:// to the WS host, so the Host header carries that name, while
    /// the connect callback dials the real endpoint and does TLS itself with the SNI host, which
    /// may differ from both.
    /// </summary>
    private async Task<(ClientWebSocket, HttpMessageInvoker)> ConnectWebSocketAsync(CancellationToken ct)
    {
        // Defaults chain: an empty WS host falls back to the endpoint host, and an empty SNI host
        // to the WS host. An empty path becomes "/", and a path without a leading slash gets one,
        // so "ws" becomes "/ws".
        var endpointHost = _options.EndpointHost.Trim();
        var port = _options.EndpointPort > 0 ? _options.EndpointPort : 443;
        var wsHost = string.IsNullOrWhiteSpace(_options.WsHost) ? endpointHost : _options.WsHost.Trim();
        var sniHost = string.IsNullOrWhiteSpace(_options.SniHost) ? wsHost : _options.SniHost.Trim();
        var path = string.IsNullOrWhiteSpace(_options.WsPath) ? "/" : _options.WsPath.Trim();
        if (!path.StartsWith('/'))
            path = "/" + path;

        var handler = new SocketsHttpHandler
        {
            // A system proxy would turn the request into proxy form, while the callback below
            // always dials the endpoint itself.
            UseProxy = false,
            ConnectCallback = async (_, token) =>
            {
                // Dials the endpoint by name, whatever the URI host says, and then wraps the
                // socket in TLS; the SslStream owns the socket through the NetworkStream.
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(endpointHost, port, token).ConfigureAwait(false);
                    var ssl = new SslStream(new NetworkStream(socket, ownsSocket: true));
                    // With VerifyTls false the callback returns true for every certificate; with
                    // true, no callback is set and the default checks apply.
                    await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    {
                        TargetHost = sniHost,
                        RemoteCertificateValidationCallback = _options.VerifyTls ? null : static (_, _, _, _) => true
                    }, token).ConfigureAwait(false);
                    return ssl;
                }
                catch
                {
                    // Covers both connect and handshake failures; the exception still reaches the
                    // WebSocket connect.
                    socket.Dispose();
                    throw;
                }
            }
        };
        var invoker = new HttpMessageInvoker(handler);
        var webSocket = new ClientWebSocket();
        // The port is left out of Host only for 443; for example, the WS host example.com on port
        // 8443 sends "example.com:8443".
        webSocket.Options.SetRequestHeader("Host", port == 443 ? wsHost : $"{wsHost}:{port}");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Linked to the relay token, so Dispose also aborts a connect in progress.
            timeout.CancelAfter(TimeSpan.FromSeconds(_options.ConnectTimeoutSeconds > 0 ? _options.ConnectTimeoutSeconds : 15));
            // The ws scheme keeps the HTTP layer from adding TLS itself; the SslStream from the
            // callback already carries it.
            await webSocket.ConnectAsync(new UriBuilder("ws", wsHost, port, path).Uri, invoker, timeout.Token).ConfigureAwait(false);
            return (webSocket, invoker);
        }
        catch
        {
            webSocket.Dispose();
            invoker.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads one length-prefixed OpenVPN packet at a time and sends its payload as one binary
    /// message; for example, the header 0x00 0x2A reads 42 bytes. End of stream at a header ends
    /// the pump normally, while end of stream inside a payload throws.
    /// </summary>
    private static async Task PumpToWebSocketAsync(NetworkStream stream, WebSocket webSocket, CancellationToken ct)
    {
        var header = new byte[2];
        // A 16-bit length is at most 65535, so this one buffer fits every packet.
        var packet = new byte[ushort.MaxValue];
        while (true)
        {
            try
            {
                await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
            }
            catch (EndOfStreamException)
            {
                return;
            }

            var length = BinaryPrimitives.ReadUInt16BigEndian(header);
            await stream.ReadExactlyAsync(packet.AsMemory(0, length), ct).ConfigureAwait(false);
            await webSocket.SendAsync(packet.AsMemory(0, length), WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Collects the frames of one message after a 2-byte gap at the front, then writes the
    /// big-endian length into that gap and sends header and payload in one write. For example, a
    /// 300-byte message goes out as 0x01 0x2C followed by the payload.
    /// </summary>
    private static async Task PumpToTcpAsync(WebSocket webSocket, NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[2 + ushort.MaxValue];
        while (true)
        {
            var count = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                // The room after the header is exactly 65535 bytes; a message that fills it with
                // more frames still to come is too large to frame.
                if (count == ushort.MaxValue)
                    throw new InvalidDataException("WebSocket message is larger than an OpenVPN packet.");
                result = await webSocket.ReceiveAsync(buffer.AsMemory(2 + count), ct).ConfigureAwait(false);
                // A Close frame from the server ends the pump without an error.
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                count += result.Count;
            }
            while (!result.EndOfMessage);

            // An empty message carries no packet and is skipped.
            if (count == 0)
                continue;
            BinaryPrimitives.WriteUInt16BigEndian(buffer, (ushort)count);
            await stream.WriteAsync(buffer.AsMemory(0, 2 + count), ct).ConfigureAwait(false);
        }
    }
}
