/*
 * Holds the result of applying a peer: the license key, whether an existing peer was reused, the
 * server description, and the peer's name, public key and IPv4 address, each bound to a snake_case
 * JSON key.
 */
using System.Text.Json.Serialization;

namespace VellaVan.App.Models;

public sealed class ApplyPeerData
{
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = string.Empty;

    [JsonPropertyName("reused")]
    public bool Reused { get; set; }

    [JsonPropertyName("server")]
    public VpnServerInfo Server { get; set; } = new();

    [JsonPropertyName("peer")]
    public ApplyPeerInfo Peer { get; set; } = new();
}

public sealed class ApplyPeerInfo
{
    [JsonPropertyName("peer_name")]
    public string PeerName { get; set; } = string.Empty;

    [JsonPropertyName("client_public_key")]
    public string ClientPublicKey { get; set; } = string.Empty;

    [JsonPropertyName("client_ipv4")]
    public string ClientIpv4 { get; set; } = string.Empty;
}
