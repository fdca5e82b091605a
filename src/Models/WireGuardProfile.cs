/*
 * Carries a WireGuard profile as received in JSON: the config file name and text, the server
 * public key, a server-side peer snippet and apply hint, and two readiness flags.
 */
using System.Text.Json.Serialization;

namespace VellaVan.App.Models;

public sealed class WireGuardProfile
{
    [JsonPropertyName("filename")]
    public string Filename { get; set; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("server_public_key")]
    public string ServerPublicKey { get; set; } = string.Empty;

    /// <summary>
    /// Both flags read false when their keys are absent.
    /// </summary>
    [JsonPropertyName("server_public_key_is_placeholder")]
    public bool ServerPublicKeyIsPlaceholder { get; set; }

    [JsonPropertyName("server_peer_snippet")]
    public string ServerPeerSnippet { get; set; } = string.Empty;

    [JsonPropertyName("server_apply_hint")]
    public string ServerApplyHint { get; set; } = string.Empty;

    [JsonPropertyName("server_config_ready")]
    public bool ServerConfigReady { get; set; }
}
