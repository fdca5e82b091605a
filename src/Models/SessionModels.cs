/*
 * Defines JSON payload shapes for the session lifecycle and traffic accounting: starting a
 * session, heartbeats, traffic counters and throttling policy, traffic reports, stopping a
 * session, and unlinking a key from a device. The start and heartbeat payloads nest the same
 * traffic status type, which in turn nests counters and policy. A change to those shared types
 * therefore affects every payload that carries them.
 */
using System.Text.Json.Serialization;

namespace VellaVan.App.Models;

public sealed class SessionStartData
{
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = string.Empty;

    [JsonPropertyName("session_token")]
    public string SessionToken { get; set; } = string.Empty;

    [JsonPropertyName("active_sessions")]
    public int ActiveSessions { get; set; }

    [JsonPropertyName("max_concurrent_sessions")]
    public int MaxConcurrentSessions { get; set; }

    [JsonPropertyName("reused")]
    public bool Reused { get; set; }

    /// <summary>
    /// Server and Lease start as empty objects, so they are non-null when the JSON omits them,
    /// unlike the nullable Traffic below.
    /// </summary>
    [JsonPropertyName("server")]
    public VpnServerInfo Server { get; set; } = new();

    [JsonPropertyName("lease")]
    public LeaseInfo Lease { get; set; } = new();

    [JsonPropertyName("traffic")]
    public TrafficStatusData? Traffic { get; set; }
}

public sealed class SessionHeartbeatData
{
    [JsonPropertyName("session_token")]
    public string SessionToken { get; set; } = string.Empty;

    /// <summary>
    /// System.Text.Json parses this as ISO 8601, and a string in another format makes the whole
    /// deserialization throw, whereas the traffic timestamps below are kept as plain strings.
    /// </summary>
    [JsonPropertyName("last_heartbeat_at")]
    public DateTimeOffset? LastHeartbeatAt { get; set; }

    [JsonPropertyName("traffic")]
    public TrafficStatusData? Traffic { get; set; }

    [JsonPropertyName("license")]
    public LicenseStatusData? License { get; set; }

    /// <summary>
    /// False when the key is absent; DisconnectReason likewise defaults to an empty string.
    /// </summary>
    [JsonPropertyName("force_disconnect")]
    public bool ForceDisconnect { get; set; }

    [JsonPropertyName("disconnect_reason")]
    public string DisconnectReason { get; set; } = string.Empty;
}

public sealed class TrafficStatusData
{
    [JsonPropertyName("license_id")]
    public int LicenseId { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("counters")]
    public TrafficCountersData? Counters { get; set; }

    [JsonPropertyName("policy")]
    public TrafficPolicyData? Policy { get; set; }
}

public sealed class TrafficCountersData
{
    /// <summary>
    /// Byte counters are long because int tops out at 2,147,483,647, and a 3 GiB total is
    /// 3,221,225,472 bytes, which would not fit.
    /// </summary>
    [JsonPropertyName("lifetime_rx_bytes")]
    public long LifetimeRxBytes { get; set; }

    [JsonPropertyName("lifetime_tx_bytes")]
    public long LifetimeTxBytes { get; set; }

    [JsonPropertyName("lifetime_total_bytes")]
    public long LifetimeTotalBytes { get; set; }

    [JsonPropertyName("period_rx_bytes")]
    public long PeriodRxBytes { get; set; }

    [JsonPropertyName("period_tx_bytes")]
    public long PeriodTxBytes { get; set; }

    [JsonPropertyName("period_total_bytes")]
    public long PeriodTotalBytes { get; set; }

    [JsonPropertyName("period_key")]
    public string PeriodKey { get; set; } = string.Empty;

    /// <summary>
    /// Kept as raw strings, so no date format is enforced while parsing and readers must parse them
    /// themselves.
    /// </summary>
    [JsonPropertyName("period_started_at")]
    public string? PeriodStartedAt { get; set; }

    [JsonPropertyName("last_reported_at")]
    public string? LastReportedAt { get; set; }
}

public sealed class TrafficPolicyData
{
    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("reset_period")]
    public string ResetPeriod { get; set; } = string.Empty;

    /// <summary>
    /// Limits are byte counts held as long, while the kbps rates below are int, which still reaches
    /// about 2.1 billion kbps.
    /// </summary>
    [JsonPropertyName("period_limit_bytes")]
    public long PeriodLimitBytes { get; set; }

    [JsonPropertyName("throttle_after_bytes")]
    public long ThrottleAfterBytes { get; set; }

    [JsonPropertyName("throttle_down_kbps")]
    public int ThrottleDownKbps { get; set; }

    [JsonPropertyName("throttle_up_kbps")]
    public int ThrottleUpKbps { get; set; }

    [JsonPropertyName("stage2_down_kbps")]
    public int Stage2DownKbps { get; set; }

    [JsonPropertyName("stage2_up_kbps")]
    public int Stage2UpKbps { get; set; }

    [JsonPropertyName("cap_action")]
    public string CapAction { get; set; } = string.Empty;

    [JsonPropertyName("temporary_throttle_active")]
    public bool TemporaryThrottleActive { get; set; }

    [JsonPropertyName("temporary_throttle_reason")]
    public string TemporaryThrottleReason { get; set; } = string.Empty;

    /// <summary>
    /// Another raw-string timestamp, null when it is absent or null in the JSON.
    /// </summary>
    [JsonPropertyName("temporary_throttle_until")]
    public string? TemporaryThrottleUntil { get; set; }

    [JsonPropertyName("effective_down_kbps")]
    public int EffectiveDownKbps { get; set; }

    [JsonPropertyName("effective_up_kbps")]
    public int EffectiveUpKbps { get; set; }
}

public sealed class TrafficReportData
{
    [JsonPropertyName("license_id")]
    public int LicenseId { get; set; }

    /// <summary>
    /// Nullable, so a report may carry no session, while LicenseId is a plain int that reads 0 when
    /// absent.
    /// </summary>
    [JsonPropertyName("session_id")]
    public int? SessionId { get; set; }

    [JsonPropertyName("counters")]
    public TrafficCountersData? Counters { get; set; }

    [JsonPropertyName("policy")]
    public TrafficPolicyData? Policy { get; set; }
}

public sealed class SessionStopData
{
    [JsonPropertyName("session_token")]
    public string SessionToken { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Stopped and Status are separate fields, and Stopped is false when absent.
    /// </summary>
    [JsonPropertyName("stopped")]
    public bool Stopped { get; set; }
}

public sealed class UnlinkKeyData
{
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = string.Empty;

    [JsonPropertyName("device_uid")]
    public string DeviceUid { get; set; } = string.Empty;

    /// <summary>
    /// Counts of removed items, each reading 0 when its key is absent.
    /// </summary>
    [JsonPropertyName("sessions_ended")]
    public int SessionsEnded { get; set; }

    [JsonPropertyName("device_links_removed")]
    public int DeviceLinksRemoved { get; set; }

    [JsonPropertyName("leases_removed")]
    public int LeasesRemoved { get; set; }

    [JsonPropertyName("peers_revoked")]
    public int PeersRevoked { get; set; }
}
