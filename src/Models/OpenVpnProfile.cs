/*
 * Carries an OpenVPN profile as received in JSON: the config file name and text, credentials,
 * remote endpoint and protocol, plus requested and resolved transport mode fields with their
 * labels and optional settings.
 */
using System.Text.Json.Serialization;

namespace VellaVan.App.Models;

public sealed class OpenVpnProfile
{
    [JsonPropertyName("filename")]
    public string Filename { get; set; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("auth_username")]
    public string AuthUsername { get; set; } = string.Empty;

    [JsonPropertyName("auth_password")]
    public string AuthPassword { get; set; } = string.Empty;

    [JsonPropertyName("remote_host")]
    public string RemoteHost { get; set; } = string.Empty;

    /// <summary>
    /// Zero when the key is absent.
    /// </summary>
    [JsonPropertyName("remote_port")]
    public int RemotePort { get; set; }

    [JsonPropertyName("proto")]
    public string Proto { get; set; } = string.Empty;

    [JsonPropertyName("obfuscation_type")]
    public string ObfuscationType { get; set; } = string.Empty;

    [JsonPropertyName("obfuscation_label")]
    public string ObfuscationLabel { get; set; } = string.Empty;

    /// <summary>
    /// These two C# names differ from their JSON keys, so renaming the properties leaves the wire
    /// format unchanged, but editing the attribute strings changes it.
    /// </summary>
    [JsonPropertyName("requested_obfuscation")]
    public string RequestedObfuscationMode { get; set; } = string.Empty;

    [JsonPropertyName("resolved_obfuscation")]
    public string ResolvedObfuscationMode { get; set; } = string.Empty;

    [JsonPropertyName("resolved_obfuscation_label")]
    public string ResolvedObfuscationLabel { get; set; } = string.Empty;

    [JsonPropertyName("obfuscation")]
    public TransportObfuscationSettings? Obfuscation { get; set; }
}
