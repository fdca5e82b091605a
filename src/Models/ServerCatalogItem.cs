/*
 * Describes one server entry from a JSON server catalog, plus client-side flags for locking and
 * the active connection. The derived transport properties and the three matching methods work from
 * the same list: the enabled entries of AvailableTransports, ordered by SortOrder and then by
 * transport code ignoring case. When no entry is enabled, they fall back to TransportType and then
 * to "wireguard". User preferences pass through the two Normalize helpers, which turn blank input
 * into "auto" so that it matches anything. Values in TransportConfigJson are parsed again on each
 * read rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaVan.App.Models;

public sealed class ServerCatalogItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("country_id")]
    public int CountryId { get; set; }

    [JsonPropertyName("country_code")]
    public string CountryCode { get; set; } = string.Empty;

    [JsonPropertyName("country_name")]
    public string CountryName { get; set; } = string.Empty;

    /// <summary>
    /// Worked out from the country code and name on every read, and excluded from JSON in both
    /// directions.
    /// </summary>
    [JsonIgnore]
    public string FlagImagePath => CountryFlagAssets.GetFlagImagePath(CountryCode, CountryName);

    [JsonPropertyName("city")]
    public string City { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("endpoint_host")]
    public string EndpointHost { get; set; } = string.Empty;

    [JsonPropertyName("endpoint_port")]
    public int EndpointPort { get; set; }

    [JsonPropertyName("is_enabled")]
    public bool IsEnabled { get; set; }

    [JsonPropertyName("is_trial_enabled")]
    public bool IsTrialEnabled { get; set; }

    [JsonPropertyName("server_group_code")]
    public string ServerGroupCode { get; set; } = string.Empty;

    [JsonPropertyName("transport_type")]
    public string TransportType { get; set; } = "wireguard";

    [JsonPropertyName("transport_config_json")]
    public string TransportConfigJson { get; set; } = string.Empty;

    [JsonPropertyName("default_transport_code")]
    public string DefaultTransportCode { get; set; } = string.Empty;

    [JsonPropertyName("available_transports")]
    public List<ServerTransportCatalogItem> AvailableTransports { get; set; } = new();

    /// <summary>
    /// Not part of the catalog JSON; callers set this and IsActiveConnection after loading.
    /// </summary>
    [JsonIgnore]
    public bool IsLocked { get; set; }

    [JsonIgnore]
    public bool IsActiveConnection { get; set; }

    [JsonIgnore]
    public string CountryTitle => CountryName;

    /// <summary>
    /// Falls back to Name when City is null, empty or whitespace, so City "" and Name "Node-1" give
    /// "Node-1".
    /// </summary>
    [JsonIgnore]
    public string CityTitle => string.IsNullOrWhiteSpace(City) ? Name : City;

    /// <summary>
    /// Choice order is: the enabled entry whose code equals DefaultTransportCode, then the first
    /// enabled entry with a non-blank code, then TransportType, then "wireguard". For example,
    /// enabled [openvpn_tcp sort 1, wireguard sort 2] with DefaultTransportCode "WireGuard" gives
    /// "wireguard"; with DefaultTransportCode "xray_vless" it gives "openvpn_tcp". The result is
    /// always trimmed and lowercased.
    /// </summary>
    [JsonIgnore]
    public string EffectiveTransportType
    {
        get
        {
            var enabled = AvailableTransports
                .Where(x => x.IsEnabled)
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.EffectiveTransportCode, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (enabled.Count > 0)
            {
                if (!string.IsNullOrWhiteSpace(DefaultTransportCode))
                {
                    var preferred = enabled.FirstOrDefault(x =>
                        string.Equals(x.EffectiveTransportCode, DefaultTransportCode, StringComparison.OrdinalIgnoreCase));
                    // A matching default entry with a blank code is skipped, so selection falls
                    // through to the first usable entry.
                    if (preferred is not null && !string.IsNullOrWhiteSpace(preferred.EffectiveTransportCode))
                    {
                        return preferred.EffectiveTransportCode.Trim().ToLowerInvariant();
                    }
                }

                var first = enabled.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.EffectiveTransportCode));
                if (first is not null)
                {
                    return first.EffectiveTransportCode.Trim().ToLowerInvariant();
                }
            }

            if (!string.IsNullOrWhiteSpace(TransportType))
            {
                return TransportType.Trim().ToLowerInvariant();
            }

            return "wireguard";
        }
    }

    [JsonIgnore]
    public string TransportLabel
    {
        get
        {
            // Blank labels are replaced by the fixed label for the entry's code, and duplicates
            // are dropped ignoring case. Enabled entries labelled "OpenVPN TCP" and "" (code
            // wireguard) give "OpenVPN TCP / WireGuard".
            var enabled = AvailableTransports
                .Where(x => x.IsEnabled)
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.EffectiveTransportCode, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (enabled.Count > 0)
            {
                var labels = enabled
                    .Select(x => string.IsNullOrWhiteSpace(x.EffectiveTransportLabel)
                        ? TransportLabelForCode(x.EffectiveTransportCode)
                        : x.EffectiveTransportLabel.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (labels.Count == 1) return labels[0];
                if (labels.Count > 1) return string.Join(" / ", labels);
            }

            // Reached only when no transport is enabled, so the label comes from TransportType or
            // the "wireguard" default.
            return TransportLabelForCode(EffectiveTransportType);
        }
    }

    /// <summary>
    /// Empty when TransportConfigJson is blank, malformed, not an object or lacks the key.
    /// </summary>
    [JsonIgnore]
    public string ObfuscationType => GetTransportConfigString("obfuscation_type");

    [JsonIgnore]
    public string ObfuscationLabel
    {
        get
        {
            // An explicit label from the config takes precedence over the mapping below.
            var explicitLabel = GetTransportConfigString("obfuscation_label");
            if (!string.IsNullOrWhiteSpace(explicitLabel)) return explicitLabel;

            // Known types map to fixed labels, "none" and empty give no label, and any other type
            // is shown as its trimmed lowercase code, e.g. "Custom " gives "custom".
            var type = ObfuscationType.Trim().ToLowerInvariant();
            return type switch
            {
                "pure_ws" => "HTTPS / WebSocket",
                "ws" => "WebSocket",
                "https_ws" => "HTTPS / WebSocket",
                "chameleon_1|pure_ws" => "Chameleon + HTTPS WS",
                "vless" => "VLESS",
                "tls" => "TLS",
                "none" or "" => string.Empty,
                _ => type
            };
        }
    }

    /// <summary>
    /// Blank or "auto" matches every server. Otherwise the normalized code must equal an enabled
    /// entry's code, or EffectiveTransportType when none is enabled.
    /// </summary>
    public bool SupportsTransport(string transportCode)
    {
        var normalized = NormalizeTransportCode(transportCode);
        if (normalized == "auto") return true;

        var enabled = AvailableTransports
            .Where(x => x.IsEnabled)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.EffectiveTransportCode, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (enabled.Count > 0)
        {
            return enabled.Any(x => string.Equals(NormalizeTransportCode(x.EffectiveTransportCode), normalized, StringComparison.OrdinalIgnoreCase));
        }

        return string.Equals(EffectiveTransportType, normalized, StringComparison.OrdinalIgnoreCase);
    }

    public bool SupportsObfuscation(string obfuscationCode, string preferredTransportCode = null)
    {
        var normalizedObfuscation = NormalizeObfuscationCode(obfuscationCode);
        if (normalizedObfuscation == "auto" || normalizedObfuscation == "none" || string.IsNullOrWhiteSpace(normalizedObfuscation))
        {
            return true;
        }

        var enabled = AvailableTransports
            .Where(x => x.IsEnabled)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.EffectiveTransportCode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (enabled.Count == 0)
        {
            return string.Equals(NormalizeObfuscationCode(ObfuscationType), normalizedObfuscation, StringComparison.OrdinalIgnoreCase);
        }

        // If the preferred transport matches no enabled entry, the search widens to all enabled
        // entries instead of failing.
        var normalizedTransport = NormalizeTransportCode(preferredTransportCode);
        var transportScoped = normalizedTransport == "auto"
            ? enabled
            : enabled.Where(x => string.Equals(NormalizeTransportCode(x.EffectiveTransportCode), normalizedTransport, StringComparison.OrdinalIgnoreCase)).ToList();
        if (transportScoped.Count == 0) transportScoped = enabled;

        return transportScoped.Any(x => string.Equals(x.EffectiveObfuscationType, normalizedObfuscation, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Picks a transport code for a connection attempt in this order: the entry that carries the
    /// requested mode within the preferred transport, then any enabled entry with that mode, then a
    /// default-flagged entry (scoped first), then the first scoped entry. Example: preferred
    /// "wireguard" with mode "ws" (normalized "https_ws") against [wireguard with no mode,
    /// openvpn_tcp with https_ws] finds nothing in scope and returns "openvpn_tcp".
    /// </summary>
    public string ResolvePreferredTransportType(string preferredTransportCode, string preferredObfuscationCode)
    {
        var enabled = AvailableTransports
            .Where(x => x.IsEnabled)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.EffectiveTransportCode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (enabled.Count == 0)
        {
            return EffectiveTransportType;
        }

        var normalizedTransport = NormalizeTransportCode(preferredTransportCode);
        var normalizedObfuscation = NormalizeObfuscationCode(preferredObfuscationCode);

        var transportScoped = normalizedTransport == "auto"
            ? enabled
            : enabled.Where(x => string.Equals(NormalizeTransportCode(x.EffectiveTransportCode), normalizedTransport, StringComparison.OrdinalIgnoreCase)).ToList();
        if (transportScoped.Count == 0) transportScoped = enabled;

        if (normalizedObfuscation != "auto" && normalizedObfuscation != "none" && !string.IsNullOrWhiteSpace(normalizedObfuscation))
        {
            var byObfuscation = transportScoped.FirstOrDefault(x => string.Equals(x.EffectiveObfuscationType, normalizedObfuscation, StringComparison.OrdinalIgnoreCase))
                ?? enabled.FirstOrDefault(x => string.Equals(x.EffectiveObfuscationType, normalizedObfuscation, StringComparison.OrdinalIgnoreCase));
            if (byObfuscation is not null && !string.IsNullOrWhiteSpace(byObfuscation.EffectiveTransportCode))
            {
                return NormalizeTransportCode(byObfuscation.EffectiveTransportCode);
            }
        }

        var defaultTransport = transportScoped.FirstOrDefault(x => x.EffectiveIsDefault)
            ?? enabled.FirstOrDefault(x => x.EffectiveIsDefault);
        if (defaultTransport is not null && !string.IsNullOrWhiteSpace(defaultTransport.EffectiveTransportCode))
        {
            return NormalizeTransportCode(defaultTransport.EffectiveTransportCode);
        }

        // transportScoped is never empty here, because it falls back to enabled, which is
        // non-empty. A blank code on that entry normalizes to "auto".
        return NormalizeTransportCode((transportScoped.FirstOrDefault() ?? enabled.First()).EffectiveTransportCode);
    }

    /// <summary>
    /// Blank input becomes "auto"; any other code comes back trimmed and lowercased.
    /// </summary>
    private static string NormalizeTransportCode(string code)
    {
        var normalized = string.IsNullOrWhiteSpace(code) ? "auto" : code.Trim().ToLowerInvariant();
        return normalized switch
        {
            "wireguard" or "openvpn_tcp" or "xray_vless" => normalized,
            _ => normalized
        };
    }

    /// <summary>
    /// Folds "https", "https-ws", "pure_ws", "websocket" and "ws" into "https_ws"; blank becomes
    /// "auto".
    /// </summary>
    private static string NormalizeObfuscationCode(string code)
    {
        var normalized = string.IsNullOrWhiteSpace(code) ? "auto" : code.Trim().ToLowerInvariant();
        return normalized switch
        {
            "https" or "https-ws" or "pure_ws" => "https_ws",
            "websocket" or "ws" => "https_ws",
            _ => normalized
        };
    }

    /// <summary>
    /// Any code without its own label, including "auto" and unknown codes, is shown as "WireGuard".
    /// </summary>
    private static string TransportLabelForCode(string code)
    {
        return NormalizeTransportCode(code) switch
        {
            "openvpn_tcp" => "OpenVPN TCP",
            "xray_vless" => "Xray VLESS",
            _ => "WireGuard"
        };
    }


    /// <summary>
    /// Reads one top-level key from TransportConfigJson. Strings are returned as-is and booleans as
    /// "true" or "false". Numbers, objects, arrays and JSON null come back as raw JSON text, so a
    /// null value yields "null". Any parse error gives an empty string.
    /// </summary>
    private string GetTransportConfigString(string key)
    {
        if (string.IsNullOrWhiteSpace(TransportConfigJson) || string.IsNullOrWhiteSpace(key)) return string.Empty;

        try
        {
            using var document = JsonDocument.Parse(TransportConfigJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return string.Empty;
            if (!document.RootElement.TryGetProperty(key, out var element)) return string.Empty;

            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => element.GetRawText()
            };
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Fixed message text while locked, empty otherwise.
    /// </summary>
    [JsonIgnore]
    public string LockTitle => IsLocked ? "Доступно после активации" : "";
}
