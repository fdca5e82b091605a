/*
 * Plain result types that tunnel code fills in and hands back: an installation check with tool
 * paths and the outcome of any bundled install, a snapshot of tunnel service state and traffic,
 * and outcomes for tunnel operations and key-pair generation. They hold data only, with no
 * behaviour.
 */
using System;
using Microsoft.Win32;

namespace VellaVan.App.Services;

public sealed class WireGuardInstallCheck
{
    public bool IsInstalled { get; set; }
    public string WireGuardExePath { get; set; } = string.Empty;
    public string WgExePath { get; set; } = string.Empty;

    /// <summary>
    /// Both flags start false, so a check that never tried the bundled installer reads as not
    /// attempted and not succeeded.
    /// </summary>
    public bool AttemptedBundledInstall { get; set; }
    public bool BundledInstallSucceeded { get; set; }
    public string BundledInstallerPath { get; set; } = string.Empty;
    public string BundledInstallMessage { get; set; } = string.Empty;
}

public sealed class WireGuardTunnelStatus
{
    public bool IsInstalled { get; set; }
    public bool ServiceExists { get; set; }
    public bool IsRunning { get; set; }
    public bool IsStopped { get; set; }
    public bool HasHandshake { get; set; }
    public bool HasRecentHandshake { get; set; }
    /// <summary>
    /// Nullable, so the absence of a handshake age is distinct from a zero age.
    /// </summary>
    public TimeSpan? LatestHandshakeAge { get; set; }
    public bool HasTransfer { get; set; }
    public bool HasReceivedTraffic { get; set; }
    public long BytesReceived { get; set; }
    public long BytesSent { get; set; }
    /// <summary>
    /// Kept as unsigned integers; ServiceStartType is a nullable int so an unknown start type can
    /// be left null.
    /// </summary>
    public uint ServiceStateCode { get; set; }
    public uint ServiceProcessId { get; set; }
    public int? ServiceStartType { get; set; }
    public int NativeErrorCode { get; set; }
    public string TunnelName { get; set; } = string.Empty;
    public string ProfilePath { get; set; } = string.Empty;
    public string ServiceStateName { get; set; } = string.Empty;
    /// <summary>
    /// Unparsed text, empty by default, kept next to the parsed fields above.
    /// </summary>
    public string RawState { get; set; } = string.Empty;
    public string RawWgShow { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of a tunnel operation. Diagnostics carries raw tool output for the log when there is
/// any.
/// </summary>
public sealed class WireGuardOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string TunnelName { get; set; } = string.Empty;
    public string ProfilePath { get; set; } = string.Empty;
    public string Diagnostics { get; set; } = string.Empty;
}

/// <summary>
/// The keys are only set when Success is true; otherwise ErrorMessage says what failed.
/// </summary>
public sealed class WireGuardKeyPairResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string PrivateKey { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
}
