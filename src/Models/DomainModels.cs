/*
 * Data-transfer types for the backend's JSON, each property tied to a snake_case field by
 * JsonPropertyName and given a default, so an absent field still leaves a usable value.
 * ApiEnvelope wraps every payload. BootstrapData carries startup settings, links, network
 * addresses, version policy and trial servers. LicenseStatusData carries the licence, its device,
 * servers, lease and traffic. ServerTransportCatalogItem accepts two spellings of several fields
 * and exposes JsonIgnore getters that merge them, and its nested settings block reads a loosely
 * typed default flag through FlexibleStringConverter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using VellaVan.App.Services;

namespace VellaVan.App.Models
{
    public sealed class BootstrapData
    {
        [JsonPropertyName("app_name")]
        public string AppName { get; set; } = "VellaVan";

        [JsonPropertyName("api_version")]
        public string ApiVersion { get; set; } = string.Empty;

        [JsonPropertyName("support_email")]
        public string SupportEmail { get; set; } = string.Empty;

        [JsonPropertyName("client_min_version")]
        public string ClientMinVersion { get; set; } = string.Empty;

        [JsonPropertyName("client_recommended_version")]
        public string ClientRecommendedVersion { get; set; } = string.Empty;

        [JsonPropertyName("client_platform")]
        public string ClientPlatform { get; set; } = string.Empty;

        /// <summary>
        /// These are top-level update flags; the per-platform ClientVersions block below can carry
        /// its own values, and nothing in these types decides which one wins.
        /// </summary>
        [JsonPropertyName("force_update")]
        public bool ForceUpdate { get; set; } = false;

        [JsonPropertyName("update_check_enabled")]
        public bool UpdateCheckEnabled { get; set; } = true;

        [JsonPropertyName("client_versions")]
        public ClientVersionsByPlatform? ClientVersions { get; set; }

        [JsonPropertyName("links")]
        public BootstrapLinks Links { get; set; } = new();

        [JsonPropertyName("network")]
        public BootstrapNetwork Network { get; set; } = new();

        [JsonPropertyName("public_trial_servers")]
        public List<ServerCatalogItem> PublicTrialServers { get; set; } = new();
        /// <summary>
        /// Defaults to an IANA time zone name when the field is absent.
        /// </summary>
        [JsonPropertyName("timezone")]
        public string Timezone { get; set; } = "Europe/Moscow";

        [JsonPropertyName("trial_enabled")]
        public bool TrialEnabled { get; set; } = false;
        /// <summary>
        /// The three numbers below have no initializer, so a missing field reads as 0.
        /// </summary>
        [JsonPropertyName("lease_hours_trial")]
        public int LeaseHoursTrial { get; set; }
        [JsonPropertyName("lease_hours_paid")]
        public int LeaseHoursPaid { get; set; }
        [JsonPropertyName("heartbeat_ttl_seconds")]
        public int HeartbeatTtlSeconds { get; set; }
        /// <summary>
        /// These flat diagnostics switches have plain bool defaults; the Diagnostics block below
        /// repeats them as nullable values, so there an absent field stays null instead of becoming
        /// false.
        /// </summary>
        [JsonPropertyName("debug_logging_default")]
        public bool DebugLoggingDefault { get; set; } = false;
        [JsonPropertyName("debug_logging_force")]
        public bool DebugLoggingForce { get; set; } = false;
        [JsonPropertyName("client_open_logs_button_enabled")]
        public bool ClientOpenLogsButtonEnabled { get; set; } = true;
        /// <summary>
        /// Used as 10 MB and 5 archives when the backend sends nothing.
        /// </summary>
        [JsonPropertyName("debug_log_retention_mb")]
        public int DebugLogRetentionMb { get; set; } = 10;
        [JsonPropertyName("debug_log_max_archives")]
        public int DebugLogMaxArchives { get; set; } = 5;
        [JsonPropertyName("diagnostics")]
        public BootstrapDiagnostics? Diagnostics { get; set; }
    }

    public sealed class ClientVersionsByPlatform
    {
        [JsonPropertyName("windows")]
        public ClientUpdatePolicy? Windows { get; set; }

        [JsonPropertyName("android")]
        public ClientUpdatePolicy? Android { get; set; }

        [JsonPropertyName("ios")]
        public ClientUpdatePolicy? Ios { get; set; }
    }

    public sealed class ClientUpdatePolicy
    {
        [JsonPropertyName("min_version")]
        public string MinVersion { get; set; } = string.Empty;

        [JsonPropertyName("recommended_version")]
        public string RecommendedVersion { get; set; } = string.Empty;

        /// <summary>
        /// Nullable so a platform policy can leave the force flag unset rather than saying false.
        /// </summary>
        [JsonPropertyName("force_update")]
        public bool? ForceUpdate { get; set; }
    }

    public sealed class BootstrapDiagnostics
    {
        [JsonPropertyName("debug_logging_default")]
        public bool? DebugLoggingDefault { get; set; }
        [JsonPropertyName("debug_logging_force")]
        public bool? DebugLoggingForce { get; set; }
        [JsonPropertyName("open_logs_button_enabled")]
        public bool? OpenLogsButtonEnabled { get; set; }
    }

    public sealed class BootstrapNetwork
    {
        [JsonPropertyName("active_api_base_url")]
        public string ActiveApiBaseUrl { get; set; } = string.Empty;

        [JsonPropertyName("fallback_api_base_urls")]
        public List<string> FallbackApiBaseUrls { get; set; } = new();

        [JsonPropertyName("domain_generation")]
        public int DomainGeneration { get; set; } = 0;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;
    }

    public sealed class LicenseStatusData
    {
        [JsonPropertyName("license_key")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("plan_type")]
        public string PlanType { get; set; } = string.Empty;

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Expiry and server time arrive both with and without a _utc suffix as separate fields;
        /// DaysLeft below reads only ExpiresAt.
        /// </summary>
        [JsonPropertyName("first_activated_at")]
        public DateTimeOffset? FirstActivatedAt { get; set; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset? ExpiresAt { get; set; }

        [JsonPropertyName("expires_at_utc")]
        public DateTimeOffset? ExpiresAtUtc { get; set; }

        [JsonPropertyName("server_time")]
        public DateTimeOffset? ServerTime { get; set; }

        [JsonPropertyName("server_time_utc")]
        public DateTimeOffset? ServerTimeUtc { get; set; }

        [JsonPropertyName("remaining_seconds")]
        public long? RemainingSeconds { get; set; }

        [JsonPropertyName("remaining_days")]
        public int? RemainingDays { get; set; }

        /// <summary>
        /// Recomputed on every read from ExpiresAt and the current UTC clock, rounded up to whole
        /// days, and never serialized. An expiry 36 hours ahead gives 1.5, shown as 2; one that
        /// passed 12 hours ago gives -0.5, which rounds to 0; one 36 hours ago gives -1. Null when
        /// ExpiresAt is null, independent of the server's RemainingDays.
        /// </summary>
        [JsonIgnore]
        public int? DaysLeft => ExpiresAt == null
            ? null
            : (int)Math.Ceiling((ExpiresAt.Value.UtcDateTime - DateTime.UtcNow).TotalDays);

        [JsonPropertyName("max_concurrent_sessions")]
        public int MaxConcurrentSessions { get; set; }

        [JsonPropertyName("active_sessions")]
        public int ActiveSessions { get; set; }

        [JsonPropertyName("allowed_server_group_code")]
        public string AllowedServerGroupCode { get; set; } = string.Empty;

        [JsonPropertyName("device")]
        public DeviceInfo? Device { get; set; }

        /// <summary>
        /// Starts as an empty list, so a response without servers yields no entries rather than
        /// null, unless the JSON sends an explicit null.
        /// </summary>
        [JsonPropertyName("servers")]
        public List<ServerCatalogItem> Servers { get; set; } = new();

        [JsonPropertyName("lease")]
        public LeaseInfo? Lease { get; set; }

        [JsonPropertyName("traffic")]
        public TrafficStatusData? Traffic { get; set; }

        [JsonPropertyName("force_disconnect")]
        public bool ForceDisconnect { get; set; } = false;

        [JsonPropertyName("disconnect_reason")]
        public string DisconnectReason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Lease fields are kept exactly as received; the token, validity window, permitted server IDs
    /// and signature are not checked here.
    /// </summary>
    public sealed class LeaseInfo
    {
        [JsonPropertyName("lease_token")]
        public string LeaseToken { get; set; } = string.Empty;

        [JsonPropertyName("issued_at")]
        public DateTimeOffset IssuedAt { get; set; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset ExpiresAt { get; set; }

        [JsonPropertyName("server_ids")]
        public List<int> ServerIds { get; set; } = new();

        [JsonPropertyName("signature")]
        public string Signature { get; set; } = string.Empty;
    }

    /// <summary>
    /// One transport offered by a server. The backend may use either of two field names for code,
    /// label, enabled and default, so both are bound and the JsonIgnore getters pick one.
    /// </summary>
    public sealed class ServerTransportCatalogItem
    {
        [JsonPropertyName("transport_code")]
        public string TransportCode { get; set; } = string.Empty;

        [JsonPropertyName("transport_label")]
        public string TransportLabel { get; set; } = string.Empty;

        [JsonPropertyName("transport")]
        public string? TransportCodeAlt { get; set; }

        [JsonPropertyName("label")]
        public string? TransportLabelAlt { get; set; }

        /// <summary>
        /// Integer flag; only 1 counts as true in IsEnabled.
        /// </summary>
        [JsonPropertyName("is_enabled")]
        public int IsEnabledRaw { get; set; }

        [JsonPropertyName("enabled")]
        public bool? IsEnabledAlt { get; set; }

        /// <summary>
        /// The boolean enabled field wins when present; otherwise the integer must be exactly 1.
        /// For example, is_enabled 1 with enabled false gives false, and is_enabled 2 alone gives
        /// false.
        /// </summary>
        [JsonIgnore]
        public bool IsEnabled => IsEnabledAlt ?? (IsEnabledRaw == 1);

        [JsonPropertyName("is_default")]
        public int IsDefaultRaw { get; set; }

        [JsonPropertyName("default")]
        public bool? IsDefaultAlt { get; set; }

        /// <summary>
        /// Same rule as IsEnabled, applied to the default and is_default fields.
        /// </summary>
        [JsonIgnore]
        public bool IsDefault => IsDefaultAlt ?? (IsDefaultRaw == 1);

        /// <summary>
        /// Returns IsDefault unchanged.
        /// </summary>
        [JsonIgnore]
        public bool EffectiveIsDefault => IsDefault;

        [JsonPropertyName("sort_order")]
        public int SortOrder { get; set; } = 0;

        [JsonPropertyName("obfuscation_enabled")]
        public bool ObfuscationEnabled { get; set; } = false;

        [JsonPropertyName("obfuscation_type")]
        public string ObfuscationType { get; set; } = string.Empty;

        [JsonPropertyName("obfuscation_label")]
        public string ObfuscationLabel { get; set; } = string.Empty;

        [JsonPropertyName("obfuscation")]
        public TransportObfuscationSettings? Obfuscation { get; set; }

        /// <summary>
        /// Falls back to the transport field only when transport_code is null, empty or whitespace;
        /// the fallback is returned as sent, so it may itself be blank, but never null.
        /// </summary>
        [JsonIgnore]
        public string EffectiveTransportCode =>
            !string.IsNullOrWhiteSpace(TransportCode) ? TransportCode : (TransportCodeAlt ?? string.Empty);

        [JsonIgnore]
        public string EffectiveTransportLabel =>
            !string.IsNullOrWhiteSpace(TransportLabel) ? TransportLabel : (TransportLabelAlt ?? string.Empty);

        /// <summary>
        /// True if either the flat flag or the nested block's Enabled is set; a missing block
        /// counts as false.
        /// </summary>
        [JsonIgnore]
        public bool EffectiveObfuscationEnabled =>
            ObfuscationEnabled || (Obfuscation?.Enabled ?? false);

        /// <summary>
        /// Tries the flat type field, then the nested Type, then the nested Mode, normalizing each
        /// first, and returns the first that is not blank. For example, a flat field of "  " with a
        /// nested Type of " WS " yields "https_ws"; if all three are blank the result is null.
        /// </summary>
        [JsonIgnore]
        public string? EffectiveObfuscationType =>
            FirstNonEmpty(
                NormalizeObfuscationCodeOrNull(ObfuscationType),
                NormalizeObfuscationCodeOrNull(Obfuscation?.Type),
                NormalizeObfuscationCodeOrNull(Obfuscation?.Mode));

        /// <summary>
        /// Unlike the type, nothing here is normalized: the label falls back to the raw nested type
        /// or mode text, returned untrimmed.
        /// </summary>
        [JsonIgnore]
        public string? EffectiveObfuscationLabel =>
            FirstNonEmpty(ObfuscationLabel, Obfuscation?.Label, Obfuscation?.Type, Obfuscation?.Mode);

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, unchanged; null when
        /// none qualifies.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return null;
        }

        /// <summary>
        /// Trims and lower-cases with the invariant culture, then folds the five listed aliases
        /// into the single code https_ws; other values pass through lower-cased, so "TCP" becomes
        /// "tcp". Blank input gives null so FirstNonEmpty skips it.
        /// </summary>
        private static string? NormalizeObfuscationCodeOrNull(string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;

            var value = code.Trim().ToLowerInvariant();

            return value switch
            {
                "https" or "https-ws" or "pure_ws" or "websocket" or "ws" => "https_ws",
                _ => value
            };
        }
    }

    /// <summary>
    /// Nested per-transport settings block holding endpoint, SNI and web-socket hosts, path and TLS
    /// verification, all optional.
    /// </summary>
    public sealed class TransportObfuscationSettings
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; } = false;

        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("mode")]
        public string? Mode { get; set; }

        [JsonPropertyName("domain")]
        public string? Domain { get; set; }

        [JsonPropertyName("endpoint_host")]
        public string? EndpointHost { get; set; }

        /// <summary>
        /// Null when the backend gives no port; no fallback port is chosen here.
        /// </summary>
        [JsonPropertyName("endpoint_port")]
        public int? EndpointPort { get; set; }

        [JsonPropertyName("sni_host")]
        public string? SniHost { get; set; }

        [JsonPropertyName("ws_host")]
        public string? WsHost { get; set; }

        [JsonPropertyName("ws_path")]
        public string? WsPath { get; set; }

        /// <summary>
        /// Nullable, so an absent value is distinct from an explicit false.
        /// </summary>
        [JsonPropertyName("verify_tls")]
        public bool? VerifyTls { get; set; }

        [JsonPropertyName("profile_proto")]
        public string? ProfileProto { get; set; }

        /// <summary>
        /// Bound through FlexibleStringConverter so this field lands in a string, which
        /// IsDefaultEnabled interprets.
        /// </summary>
        [JsonPropertyName("default")]
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Default { get; set; }

        /// <summary>
        /// True only when the trimmed text equals 1, true or yes, ignoring case; " TRUE " is true,
        /// while 0, no, on or a blank value are false.
        /// </summary>
        [JsonIgnore]
        public bool IsDefaultEnabled
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Default))
                    return false;

                var value = Default.Trim();

                return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Every API answer comes in this shape. Status is "ok" on success; otherwise Message and Code
    /// say why. ForceDisconnect and DisconnectReason ask the client to drop its tunnel.
    /// </summary>
    public sealed class ApiEnvelope<T>
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }

        /// <summary>
        /// Left null when the JSON has no data field; for a value-type T the unconstrained T? is
        /// just T, so it is default(T) instead.
        /// </summary>
        [JsonPropertyName("data")]
        public T? Data { get; set; }

        [JsonPropertyName("force_disconnect")]
        public bool ForceDisconnect { get; set; }

        [JsonPropertyName("disconnect_reason")]
        public string? DisconnectReason { get; set; }
    }

    public sealed class BootstrapLinks
    {
        [JsonPropertyName("site")]
        public string? Site { get; set; }
    }

    /// <summary>
    /// The device the backend has linked to a licence or a profile.
    /// </summary>
    public sealed class DeviceInfo
    {
        [JsonPropertyName("device_id")]
        public string DeviceId { get; set; } = string.Empty;

        [JsonPropertyName("device_name")]
        public string DeviceName { get; set; } = string.Empty;
    }

    /// <summary>
    /// The caller's address as the backend sees it.
    /// </summary>
    public sealed class PublicIpData
    {
        [JsonPropertyName("ip")]
        public string Ip { get; set; } = string.Empty;
    }
}
