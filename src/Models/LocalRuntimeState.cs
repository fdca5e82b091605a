/*
 * Mutable holders for local runtime state: license details, the selected server and session,
 * cached server lists, and pending session stops, each carrying its server, token, transport,
 * reason and attempt bookkeeping.
 */
namespace VellaVan.App.Models;

public sealed class PendingSessionStop
{
    public int ServerId { get; set; }

    public string SessionToken { get; set; } = string.Empty;

    public string TransportCode { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the moment the object is constructed unless it is assigned.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public int Attempts { get; set; }

    /// <summary>
    /// Null until an attempt time is assigned; Attempts starts at zero.
    /// </summary>
    public DateTimeOffset? LastAttemptAtUtc { get; set; }
}

public sealed class LocalRuntimeState
{
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseStatus { get; set; } = string.Empty;
    public string PlanType { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public int SelectedServerId { get; set; }
    public string SessionToken { get; set; } = string.Empty;
    /// <summary>
    /// Initialized empty so the lists can be appended to without null checks.
    /// </summary>
    public List<PendingSessionStop> PendingSessionStops { get; set; } = new();
    public int ActiveSessions { get; set; }
    public int MaxConcurrentSessions { get; set; }
    public LeaseInfo? Lease { get; set; }
    public VpnProfileData? LastProfile { get; set; }
    public DateTimeOffset? ConnectedAtUtc { get; set; }
    public string CurrentCountry { get; set; } = string.Empty;
    public string CurrentCity { get; set; } = string.Empty;
    public string CurrentVpnIp { get; set; } = string.Empty;
    public string ConnectionStatus { get; set; } = string.Empty;
    public List<ServerCatalogItem> CachedPublicTrialServers { get; set; } = new();
    public List<ServerCatalogItem> CachedLicensedServers { get; set; } = new();
    /// <summary>
    /// Defaults to construction time, like CreatedAtUtc; nothing here refreshes it.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
