/*
 * Tests for the OpenVPN side. They run OpenVpnWebSocketRelay against an in-process TLS WebSocket
 * server, cover an unreachable upstream, check installation detection off Windows, and check how
 * BuildProfile rewrites a profile. The relay test's server records the SNI name, the Host header
 * and the request line. It completes the WebSocket handshake by hand and then trades binary
 * messages that the relay has to turn into length-prefixed packets on its plain TCP side.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using VellaVan.App.Services;
using Xunit;

namespace VellaVan.App.Tests;

public class OpenVpnServiceTests
{
    /// <summary>
    /// Bounds every wait, so a stalled relay fails a test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Relay_CarriesFramedPacketsBothWays()
    {
        using var cert = CreateSelfSignedCertificate();
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var serverPort = ((IPEndPoint)server.LocalEndpoint).Port;
        string? sni = null;
        string? hostHeader = null;
        string? requestLine = null;
        var received = new List<byte[]>();

        var serverTask = Task.Run(async () =>
        {
            using var tcp = await server.AcceptTcpClientAsync();
            using var ssl = new SslStream(tcp.GetStream());
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificateSelectionCallback = (_, name) => { sni = name; return cert; }
            });
            // The Sec-WebSocket-Accept value follows RFC 6455: the client key joined with the
            // fixed GUID, then SHA-1, then Base64.
            var request = await ReadHttpHeadAsync(ssl);
            var lines = request.Split("\r\n");
            requestLine = lines[0];
            hostHeader = HeaderValue(lines, "Host");
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(
                HeaderValue(lines, "Sec-WebSocket-Key") + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await ssl.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\n\r\n"));

            using var ws = WebSocket.CreateFromStream(ssl, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.Zero);
            // Larger than any packet that a 16-bit length prefix can describe, which is at most
            // 65535 bytes.
            var buffer = new byte[70000];
            for (var i = 0; i < 2; i++)
            {
                var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                Assert.True(result.EndOfMessage);
                received.Add(buffer[..result.Count]);
            }

            // These two messages must reach the client as 0,3,9,8,7 and then a 300-byte packet
            // behind its own two-byte prefix.
            await ws.SendAsync(new byte[] { 9, 8, 7 }, WebSocketMessageType.Binary, true, CancellationToken.None);
            await ws.SendAsync(new byte[300], WebSocketMessageType.Binary, true, CancellationToken.None);
            // Keeps the server open until the relay closes its side after the client disconnects.
            await ws.ReceiveAsync(buffer, CancellationToken.None);
        });

        // WsHost goes into the Host header together with the endpoint port, and SniHost goes into
        // the TLS handshake. The path "tunnel" is expected as "/tunnel" in the request line, and
        // VerifyTls false lets the self-signed certificate through.
        using var relay = new OpenVpnWebSocketRelay(new OpenVpnWebSocketRelayOptions
        {
            EndpointHost = "127.0.0.1",
            EndpointPort = serverPort,
            WsHost = "ws.example.test",
            SniHost = "sni.example.test",
            WsPath = "tunnel",
            VerifyTls = false
        });
        relay.Start();

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, relay.Port);
        var stream = client.GetStream();
        // Two packets in one write: the relay must split them at the length prefixes.
        await stream.WriteAsync(new byte[] { 0, 3, 1, 2, 3, 0, 2, 4, 5 });

        // Two big-endian length bytes before each of the 3-byte and 300-byte packets: 2+3+2+300 =
        // 307 bytes.
        var back = new byte[2 + 3 + 2 + 300];
        await stream.ReadExactlyAsync(back).AsTask().WaitAsync(Timeout);
        client.Close();
        await serverTask.WaitAsync(Timeout);

        Assert.Equal(new byte[] { 1, 2, 3 }, received[0]);
        Assert.Equal(new byte[] { 4, 5 }, received[1]);
        Assert.Equal(new byte[] { 0, 3, 9, 8, 7 }, back[..5]);
        // 300 is 0x01 0x2C, read back from the second packet's length prefix at offset 5.
        Assert.Equal(300, BinaryPrimitives.ReadUInt16BigEndian(back.AsSpan(5)));
        Assert.Equal("sni.example.test", sni);
        Assert.Equal($"ws.example.test:{serverPort}", hostHeader);
        Assert.Equal("GET /tunnel HTTP/1.1", requestLine);
        server.Stop();
    }

    [Fact]
    public async Task Relay_UnreachableEndpoint_ClosesClientAndReportsError()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Binding and releasing a port leaves an address that should refuse connections.
        var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var relay = new OpenVpnWebSocketRelay(new OpenVpnWebSocketRelayOptions
        {
            EndpointHost = "127.0.0.1",
            EndpointPort = closedPort,
            VerifyTls = false,
            ConnectTimeoutSeconds = 5
        });
        relay.Start();

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, relay.Port);
        // The relay accepts the local client, and once the upstream connect fails it closes that
        // client, so the read returns 0 bytes.
        var read = await client.GetStream().ReadAsync(new byte[16]).AsTask().WaitAsync(Timeout);

        Assert.Equal(0, read);
        Assert.Contains("network error", relay.LastError);
    }

    [Fact]
    public async Task CheckInstallation_WithoutOpenVpnExe_ReportsNotInstalled()
    {
        // Skipped on Windows, where OpenVPN may really be installed. Elsewhere no openvpn.exe is
        // expected, and the path must come back empty.
        if (OperatingSystem.IsWindows())
            return;

        var check = await new OpenVpnService().CheckInstallationAsync();

        Assert.False(check.IsInstalled);
        Assert.Equal(string.Empty, check.OpenVpnExePath);
    }

    [Fact]
    public void BuildProfile_WithRelay_PointsRemoteAtRelayAndNamesCredentials()
    {
        var profile = OpenVpnService.BuildProfile(
            "client\r\nproto udp\r\nremote vpn.example.test 1194\r\nauth-user-pass\r\nmanagement 0.0.0.0 7505\r\n",
            @"C:\ProgramData\VellaVan\openvpn\auth.txt",
            40000,
            new[] { "203.0.113.7" },
            "vpn.example.test",
            1194);

        // The lines are compared exactly, so no carriage return may survive from the CRLF input.
        var lines = profile.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[]
        {
            "client",
            "proto tcp-client",
            "remote 127.0.0.1 40000",
            "route 203.0.113.7 255.255.255.255 net_gateway",
            "auth-user-pass \"C:/ProgramData/VellaVan/openvpn/auth.txt\""
        }, lines);
    }

    private static X509Certificate2 CreateSelfSignedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=relay-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from five minutes back, which tolerates small clock skew.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        // Re-import so the private key is usable by SslStream on every platform.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }

    private static async Task<string> ReadHttpHeadAsync(Stream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        // The head is read one byte at a time up to CRLFCRLF or 8 KB, so no WebSocket frame bytes
        // after the head are taken from the TLS stream.
        while (head.Count < 8192 && !(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            await stream.ReadExactlyAsync(one);
            head.Add(one[0]);
        }

        return Encoding.ASCII.GetString(head.ToArray());
    }

    private static string HeaderValue(string[] lines, string name)
        => lines.First(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))[(name.Length + 1)..].Trim();
}
