/*
 * Describes a VPN transport by type, label and a free-form config map, and folds older flat JSON
 * fields into that same shape during deserialization. The write-only legacy properties route their
 * values into the type, the label or a config key. The nested legacy config may arrive as a JSON
 * object or as a JSON-encoded string. Because several setters write the same backing fields, the
 * order of keys in the JSON decides which value wins.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaVan.App.Models;

public sealed class TransportInfo
{
    /// <summary>
    /// Starts as "wireguard" and keeps that value unless a non-blank type or transport_code is
    /// read.
    /// </summary>
    private string _type = "wireguard";
    private string _label = string.Empty;
    private Dictionary<string, object?> _config = new();

    [JsonPropertyName("type")]
    public string Type
    {
        get => _type;
        set
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                _type = value;
            }
        }
    }

    [JsonPropertyName("label")]
    public string Label
    {
        get => _label;
        // Null becomes empty, and a blank label still overwrites, unlike transport_label, which
        // only fills an empty one.
        set => _label = value ?? string.Empty;
    }

    [JsonPropertyName("config")]
    public Dictionary<string, object?> Config
    {
        get => _config;
        set
        {
            // Merged rather than replaced: the deserializer sets a fresh dictionary here, and the
            // older fields read before "config" have already folded their keys in.
            foreach (var pair in value ?? new Dictionary<string, object?>())
            {
                _config[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// Overwrites the type just as "type" does, so whichever of the two keys comes later in the
    /// JSON wins.
    /// </summary>
    [JsonPropertyName("transport_code")]
    public string? LegacyTransportCode
    {
        set
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                _type = value!;
            }
        }
    }

    [JsonPropertyName("transport_label")]
    public string? LegacyTransportLabel
    {
        set
        {
            // Only fills a blank label, so a non-empty "label" wins whether it comes before or
            // after this key.
            if (string.IsNullOrWhiteSpace(_label))
            {
                _label = value ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// An object-typed property receives a JsonElement from the deserializer, which
    /// MergeLegacyConfig unpacks.
    /// </summary>
    [JsonPropertyName("transport_config_json")]
    public object? LegacyTransportConfig
    {
        set => MergeLegacyConfig(value);
    }

    [JsonPropertyName("bind_host")]
    public string? BindHost
    {
        set => SetConfig("bind_host", value);
    }

    [JsonPropertyName("bind_port")]
    public int BindPort
    {
        set => SetConfig("bind_port", value);
    }

    [JsonPropertyName("obfuscation_type")]
    public string? LegacyObfuscationType
    {
        set => SetConfig("obfuscation_type", value);
    }

    [JsonPropertyName("obfuscation_label")]
    public string? LegacyObfuscationLabel
    {
        set => SetConfig("obfuscation_label", value);
    }

    [JsonPropertyName("auth_mode")]
    public string? AuthMode
    {
        set => SetConfig("auth_mode", value);
    }

    [JsonPropertyName("status")]
    public string? LegacyStatus
    {
        set => SetConfig("status", value);
    }

    private void SetConfig(string key, object? value)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Stores nulls too, so "bind_host": null still adds the key with a null value.
        _config[key] = value;
    }

    private void MergeLegacyConfig(object? value)
    {
        if (value is null)
        {
            return;
        }

        // A parse error throws before any key is merged and the catch discards it, so a malformed
        // payload leaves the config as it was.
        try
        {
            switch (value)
            {
                // A string element holds JSON text such as {"a":1}, so it re-enters as a string
                // and is parsed into key a.
                case JsonElement element:
                    if (element.ValueKind == JsonValueKind.String)
                    {
                        MergeLegacyConfig(element.GetString());
                        return;
                    }
                    // Array, number and boolean elements fall through and are dropped.
                    if (element.ValueKind == JsonValueKind.Object)
                    {
                        // Values come back as JsonElement while the flat setters store strings and
                        // ints, so readers of Config must handle both kinds.
                        var map = JsonSerializer.Deserialize<Dictionary<string, object?>>(element.GetRawText());
                        if (map is not null)
                        {
                            foreach (var pair in map)
                            {
                                _config[pair.Key] = pair.Value;
                            }
                        }
                    }
                    return;
                case string text:
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return;
                    }
                    var parsed = JsonSerializer.Deserialize<Dictionary<string, object?>>(text);
                    if (parsed is not null)
                    {
                        foreach (var pair in parsed)
                        {
                            _config[pair.Key] = pair.Value;
                        }
                    }
                    return;
                // Covers a dictionary passed in from code; the deserializer hands this property a
                // JsonElement instead.
                case Dictionary<string, object?> dict:
                    foreach (var pair in dict)
                    {
                        _config[pair.Key] = pair.Value;
                    }
                    return;
            }
        }
        catch
        {
            // Ignore malformed legacy compatibility payloads.
        }
    }
}
