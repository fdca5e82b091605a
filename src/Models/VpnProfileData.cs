/*
 * Models the profile response the client receives for one device on one server: license, device,
 * server, peer, lease and transport sections, plus WireGuard and OpenVPN profile blocks. Besides
 * the separate "wg_profile" and "openvpn_profile" keys, a single "profile" object is accepted
 * through the write-only ProfileCompat setter, which fills both profile properties from it. The
 * private Get helpers read loosely typed JSON, accepting numbers, booleans and numeric strings,
 * and fall back to empty, zero or false instead of throwing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaVan.App.Models;

public sealed class VpnProfileData
{
    [JsonPropertyName("reused")]
    public bool Reused { get; set; }

    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = string.Empty;

    [JsonPropertyName("device")]
    public DeviceInfo Device { get; set; } = new();

    [JsonPropertyName("server")]
    public VpnServerInfo Server { get; set; } = new();

    [JsonPropertyName("peer")]
    public VpnPeerInfo Peer { get; set; } = new();

    [JsonPropertyName("lease")]
    public LeaseInfo Lease { get; set; } = new();

    [JsonPropertyName("transport")]
    public TransportInfo Transport { get; set; } = new();

    [JsonPropertyName("wg_profile")]
    public WireGuardProfile WgProfile { get; set; } = new();

    [JsonPropertyName("openvpn_profile")]
    public OpenVpnProfile OpenVpnProfile { get; set; } = new();

    /// <summary>
    /// The serializer invokes this setter only when the key is present. If "profile" appears after
    /// "wg_profile" or "openvpn_profile" in the payload, it replaces what those keys set.
    /// </summary>
    [JsonPropertyName("profile")]
    public JsonElement ProfileCompat
    {
        set
        {
            // Only objects are used, so null, arrays and scalars leave both profiles untouched;
            // this also keeps the TryGetProperty calls below from throwing.
            if (value.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            try
            {
                // A failed WireGuard parse is swallowed and the previous WgProfile is kept.
                var parsedWg = JsonSerializer.Deserialize<WireGuardProfile>(value.GetRawText());
                if (parsedWg is not null) WgProfile = parsedWg;
            }
            catch
            {
            }

            // OpenVpnProfile is always replaced here, with empty fields when the object has no
            // OpenVPN keys.
            OpenVpnProfile = ParseOpenVpnProfile(value);
        }
    }

    private static OpenVpnProfile ParseOpenVpnProfile(JsonElement value)
    {
        var parsed = new OpenVpnProfile
        {
            Filename = GetJsonString(value, "filename"),
            Content = GetJsonString(value, "content"),
            AuthUsername = GetJsonString(value, "auth_username"),
            AuthPassword = GetJsonString(value, "auth_password"),
            RemoteHost = GetJsonString(value, "remote_host"),
            RemotePort = GetJsonInt(value, "remote_port"),
            Proto = GetJsonString(value, "proto"),
            ObfuscationType = GetJsonString(value, "obfuscation_type"),
            ObfuscationLabel = GetJsonString(value, "obfuscation_label"),
            RequestedObfuscationMode = EmptyToNull(GetJsonString(value, "requested_obfuscation")) ?? GetJsonString(value, "requested_obfuscation_mode"),
            ResolvedObfuscationMode = EmptyToNull(GetJsonString(value, "resolved_obfuscation")) ?? GetJsonString(value, "resolved_obfuscation_mode"),
            ResolvedObfuscationLabel = GetJsonString(value, "resolved_obfuscation_label")
        };

        if (value.TryGetProperty("obfuscation", out var obfuscationElement) && obfuscationElement.ValueKind == JsonValueKind.Object)
        {
            parsed.Obfuscation = new TransportObfuscationSettings
            {
                Enabled = GetJsonBool(obfuscationElement, "enabled"),
                Mode = GetJsonString(obfuscationElement, "mode"),
                Default = GetJsonRawString(obfuscationElement, "default"),
                Type = GetJsonString(obfuscationElement, "type"),
                Label = GetJsonString(obfuscationElement, "label"),
                Domain = GetJsonString(obfuscationElement, "domain"),
                EndpointHost = GetJsonString(obfuscationElement, "endpoint_host"),
                EndpointPort = GetJsonInt(obfuscationElement, "endpoint_port"),
                SniHost = GetJsonString(obfuscationElement, "sni_host"),
                WsHost = GetJsonString(obfuscationElement, "ws_host"),
                WsPath = GetJsonString(obfuscationElement, "ws_path"),
                VerifyTls = GetJsonBool(obfuscationElement, "verify_tls"),
                ProfileProto = GetJsonString(obfuscationElement, "profile_proto")
            };
        }

        return parsed;
    }

    /// <summary>
    /// Turning "" into null lets the ?? operator above fall through to the alternate key.
    /// Whitespace-only strings are kept as they are.
    /// </summary>
    private static string? EmptyToNull(string value)
    {
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// The element must be a JSON object, which both callers check first. Strings pass through,
    /// numbers keep their raw text, booleans become "true" or "false", and null, arrays and objects
    /// give "".
    /// </summary>
    private static string GetJsonString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
        {
            return string.Empty;
        }

        return prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString() ?? string.Empty,
            JsonValueKind.Number => prop.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Used for "default" so that a numeric or boolean default is still kept as text, e.g. true
    /// becomes "true".
    /// </summary>
    private static string GetJsonRawString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
        {
            return string.Empty;
        }

        return prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString() ?? string.Empty,
            JsonValueKind.Number => prop.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Accepts an Int32 number or a numeric string, so 1194 and "1194" both give 1194. Fractional
    /// or out-of-range numbers, unparsable strings and a missing key give 0.
    /// </summary>
    private static int GetJsonInt(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
        {
            return 0;
        }

        if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var intValue))
        {
            return intValue;
        }

        if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out var parsedInt))
        {
            return parsedInt;
        }

        return 0;
    }

    /// <summary>
    /// Any non-zero integer counts as true (2 gives true); fractional numbers, null, arrays and a
    /// missing key give false.
    /// </summary>
    private static bool GetJsonBool(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
        {
            return false;
        }

        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => prop.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => ParseStringBool(prop.GetString()),
            _ => false
        };
    }

    /// <summary>
    /// Only "1", "true", "yes" and "on" are true, after trimming and ignoring case; every other
    /// string, including "0" and "no", is false.
    /// </summary>
    private static bool ParseStringBool(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        return string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "on", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class VpnServerInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("country_code")]
    public string CountryCode { get; set; } = string.Empty;

    [JsonPropertyName("country_name")]
    public string CountryName { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the catalog item, only the country code is passed, with no name to fall back on.
    /// </summary>
    [JsonIgnore]
    public string FlagImagePath => CountryFlagAssets.GetFlagImagePath(CountryCode, null);

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonPropertyName("public_ip")]
    public string PublicIp { get; set; } = string.Empty;

    [JsonPropertyName("wg_endpoint")]
    public string WgEndpoint { get; set; } = string.Empty;

    [JsonPropertyName("transport_type")]
    public string TransportType { get; set; } = "wireguard";
}

public sealed class VpnPeerInfo
{
    [JsonPropertyName("peer_name")]
    public string PeerName { get; set; } = string.Empty;

    [JsonPropertyName("client_public_key")]
    public string ClientPublicKey { get; set; } = string.Empty;

    [JsonPropertyName("client_ipv4")]
    public string ClientIpv4 { get; set; } = string.Empty;

    [JsonPropertyName("dns_servers")]
    public string DnsServers { get; set; } = string.Empty;

    [JsonPropertyName("mtu")]
    public int Mtu { get; set; }

    [JsonPropertyName("persistent_keepalive")]
    public int PersistentKeepalive { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// A missing "last_issued_at" leaves the default DateTimeOffset value.
    /// </summary>
    [JsonPropertyName("last_issued_at")]
    public DateTimeOffset LastIssuedAt { get; set; }
}
