using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;

namespace VellaVan.App.Services;

public sealed class OpenVpnInstallCheck
{
    public bool IsInstalled { get; set; }
    public string OpenVpnExePath { get; set; } = string.Empty;
}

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
    /// Usable means a non-blank name and a status that is neither "Disabled" nor "Not Present",
    /// ignoring case. Any other status, including an empty one, still counts as usable, so this is
    /// broader than IsUp.
    /// </summary>
    public bool IsUsable => !string.IsNullOrWhiteSpace(Name) &&
                            !string.Equals(Status, "Disabled", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(Status, "Not Present", StringComparison.OrdinalIgnoreCase);

    public string ToLogString()
    {
        // The summary is key=value pairs separated by "; ". A value that itself holds "; " will
        // make the line ambiguous to parse.
        return $"name={Normalize(Name)}; description={Normalize(InterfaceDescription)}; status={Normalize(Status)}; if_index={IfIndex}; mac={Normalize(MacAddress)}";
    }

    /// <summary>
    /// Turns carriage returns and newlines into spaces so a multi-line value cannot split the
    /// one-line log entry. A null or whitespace value becomes empty.
    /// </summary>
    private static string Normalize(string value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Replace("\r", " ", StringComparison.Ordinal)
                   .Replace("\n", " ", StringComparison.Ordinal)
                   .Trim();
}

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

public sealed class OpenVpnConnectRequest
{
    public string ProfileContent { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other strings these have no default and stay null unless set, so readers must
    /// handle null.
    /// </summary>
    public string AuthUsername { get; set; }

    public string AuthPassword { get; set; }

    /// <summary>
    /// Defaults to 35 seconds, which is longer than the relay's own 15-second connect default.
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
    /// TLS verification is on unless a caller turns it off.
    /// </summary>
    public bool ObfuscationVerifyTls { get; set; } = true;

    public int ObfuscationEndpointPort { get; set; }

    public string RemoteHost { get; set; } = string.Empty;

    public int RemotePort { get; set; }
}

public sealed class OpenVpnOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Diagnostics { get; set; } = string.Empty;
}

public sealed class OpenVpnTunnelStatus
{
    public bool IsRunning { get; set; }

    public bool IsConnected { get; set; }

    public bool HasTraffic { get; set; }

    public long BytesIn { get; set; }

    public long BytesOut { get; set; }

    public int PidFromFile { get; set; }

    public int TrackedProcessId { get; set; }

    public int ManagementPort { get; set; }

    public string LastManagementStateLine { get; set; } = string.Empty;

    public string LastOutputLine { get; set; } = string.Empty;

    public string RawState { get; set; } = string.Empty;

    public string RawDetails { get; set; } = string.Empty;

    public string ToLogString()
    {
        // RawState and RawDetails are left out of the summary, so multi-line management output
        // never reaches this log line.
        return $"process_running={IsRunning}; connected={IsConnected}; has_traffic={HasTraffic}; bytes_in={BytesIn}; bytes_out={BytesOut}; pid_from_file={PidFromFile}; tracked_process_id={TrackedProcessId}; management_port={ManagementPort}; last_management_state={NormalizeInline(LastManagementStateLine)}; last_output={NormalizeInline(LastOutputLine)}";
    }

    /// <summary>
    /// Same flattening as the adapter summary: line breaks become spaces, and null or blank becomes
    /// empty, so the summary always stays on a single line.
    /// </summary>
    private static string NormalizeInline(string value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Replace("\r", " ").Replace("\n", " ").Trim();
}

public sealed class OpenVpnWebSocketRelayOptions
{
    public string EndpointHost { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 443 and WsPath to "/", so an options object that only sets the hosts still names
    /// a complete endpoint.
    /// </summary>
    public int EndpointPort { get; set; } = 443;

    public string WsHost { get; set; } = string.Empty;

    public string SniHost { get; set; } = string.Empty;

    public string WsPath { get; set; } = "/";

    public bool VerifyTls { get; set; } = true;

    public int ConnectTimeoutSeconds { get; set; } = 15;
}
public sealed class OpenVpnService { }
