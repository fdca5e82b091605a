/*
 * Tests for ApiClient that run against real sockets on the loopback address instead of a mocked
 * handler. Each test points a ClientConfig's primary and fallback base URLs at some mix of dead
 * ports, a silent listener and a LoopbackServer. It then calls one client method and checks the
 * returned envelope, LastUsedBaseUrl, or the request body the server recorded. FreePort supplies
 * unused ports both for dead URLs and for LoopbackServer's own prefix.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using VellaVan.App.Models;
using VellaVan.App.Services;
using Xunit;

namespace VellaVan.App.Tests;

public sealed class ApiClientTests
{
    private const string Refusal = """{"status":"error","code":"license_not_found","message":"License key not found"}""";

    [Fact]
    public async Task FallsBackPastARefusedConnection_AndStopsAtTheFirstHttpAnswer()
    {
        using var server = new LoopbackServer(404, Refusal);
        var deadUrl = $"http://127.0.0.1:{FreePort()}";
        // Before the live server come a whitespace-padded, slash-ended copy of the dead URL and an
        // empty entry, so the client has to get past a refused port and both odd entries to reach
        // it.
        var config = new ClientConfig { PrimaryApiBaseUrl = deadUrl, FallbackApiBaseUrls = [$" {deadUrl}/ ", "", server.BaseUrl] };
        var client = new ApiClient();

        var envelope = await client.GetLicenseStatusAsync(config, "KEY");

        Assert.Equal("error", envelope.Status);
        Assert.Equal("license_not_found", envelope.Code);
        // A 404 refusal counts as an answer: the server is recorded as the last base used and saw
        // exactly one request, so the client did not retry after it.
        Assert.Equal(server.BaseUrl, client.LastUsedBaseUrl);
        Assert.Single(server.Bodies);
    }

    [Fact]
    public async Task BootstrapAnswer_BecomesBootstrapDataWithServersAndTransports()
    {
        const string answer = """
            {"status":"ok","data":{"network":{"active_api_base_url":"http://127.0.0.1:1"},
             "public_trial_servers":[{"id":7,"country_code":"nl","available_transports":[
               {"transport_code":"wireguard","is_enabled":1},
               {"transport_code":"openvpn_tcp","is_enabled":1,"obfuscation":{"enabled":true,"type":"ws","default":1}}]}]}}
            """;
        using var server = new LoopbackServer(200, answer);

        var envelope = await new ApiClient().GetBootstrapAsync(new ClientConfig { PrimaryApiBaseUrl = server.BaseUrl, FallbackApiBaseUrls = [] });

        Assert.Equal("ok", envelope.Status);
        var item = Assert.Single(envelope.Data!.PublicTrialServers);
        Assert.Equal(7, item.Id);
        Assert.Equal(["wireguard", "openvpn_tcp"], item.AvailableTransports.Select(x => x.EffectiveTransportCode));
        Assert.Equal("https_ws", item.AvailableTransports[1].EffectiveObfuscationType);
        Assert.Equal("http://127.0.0.1:1", envelope.Data.Network.ActiveApiBaseUrl);
    }

    [Fact]
    public async Task UnreachableBackend_GivesANetworkErrorEnvelope_ForRefusalsAndTimeouts()
    {
        // A listener that never accepts: the connection opens, but no answer ever comes.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var silentUrl = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}";
            // The primary refuses at once while the fallback accepts and never replies, so one
            // call covers both a refused connection and a timeout.
            var config = new ClientConfig { PrimaryApiBaseUrl = $"http://127.0.0.1:{FreePort()}", FallbackApiBaseUrls = [silentUrl] };
            var client = new ApiClient();

            var envelope = await client.StopSessionAsync(config, "token", 1);

            Assert.NotEqual("ok", envelope.Status);
            Assert.Equal("network_error", envelope.Code);
            Assert.StartsWith("Network error:", envelope.Message);
            // The timed-out fallback must be named in the message, after the "Network error:"
            // prefix.
            Assert.Contains($"{silentUrl} timed out", envelope.Message);
            // With no base URL answering at all, LastUsedBaseUrl is expected to stay empty.
            Assert.Equal(string.Empty, client.LastUsedBaseUrl);
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public async Task UnparseableAnswer_IsANotOkEnvelopeWithAMessage()
    {
        // A 502 with an HTML body gives an answer that cannot be parsed as JSON.
        using var server = new LoopbackServer(502, "<html>Bad gateway</html>");

        var envelope = await new ApiClient().SendHeartbeatAsync(new ClientConfig { PrimaryApiBaseUrl = server.BaseUrl, FallbackApiBaseUrls = [] }, "t");

        Assert.Equal("error", envelope.Status);
        Assert.Contains("HTTP 502", envelope.Message);
        // An HTTP status did arrive, so the failure must not be reported as a network error.
        Assert.DoesNotContain("Network error:", envelope.Message);
    }

    [Fact]
    public async Task Request_CarriesLicenceKeyAndDeviceFields()
    {
        using var server = new LoopbackServer(404, Refusal);
        var config = new ClientConfig { PrimaryApiBaseUrl = server.BaseUrl, FallbackApiBaseUrls = [], DeviceUid = "win-1", DeviceName = "Desk" };

        await new ApiClient().ActivateLicenseAsync(config, "VV-KEY-1");

        // Exactly one request body is expected, and it must be JSON with snake_case field names.
        using var body = JsonDocument.Parse(Assert.Single(server.Bodies));
        var root = body.RootElement;
        Assert.Equal("VV-KEY-1", root.GetProperty("license_key").GetString());
        Assert.Equal("win-1", root.GetProperty("device_uid").GetString());
        Assert.Equal("Desk", root.GetProperty("device_name").GetString());
        Assert.Equal(AppMetadataService.CurrentVersion, root.GetProperty("app_version").GetString());
    }

    [Fact]
    public async Task ProfileAnswer_KeepsOlderTransportFieldsThatComeBeforeConfig()
    {
        // transport_config_json is a JSON string inside the JSON, holding one more object.
        const string answer = """
            {"status":"ok","data":{"transport":{"transport_code":"openvpn_tcp","bind_host":"relay.example",
             "transport_config_json":"{\"ws_path\":\"/tunnel\"}","config":{"port":443}}}}
            """;
        using var server = new LoopbackServer(200, answer);
        var config = new ClientConfig { PrimaryApiBaseUrl = server.BaseUrl, FallbackApiBaseUrls = [] };

        var envelope = await new ApiClient().GetVpnProfileAsync(config, "VV-KEY-1", 7, "openvpn_tcp", null, null);

        var transport = envelope.Data!.Transport;
        Assert.Equal("openvpn_tcp", transport.Type);
        // The expected key order is the top-level bind_host first, then ws_path from the parsed
        // transport_config_json string, then port from the config object.
        Assert.Equal(["bind_host", "ws_path", "port"], transport.Config.Keys);
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS choose a free port, which is read back and released. Another
        // process could take it before the caller binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Answers every request with one fixed status and body, and keeps the request bodies.
    /// </summary>
    private sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// A loopback listener on a port from FreePort. Its prefix needs the trailing slash that
        /// HttpListener requires.
        /// </summary>
        private readonly HttpListener _listener = new();

        public LoopbackServer(int status, string body)
        {
            BaseUrl = $"http://127.0.0.1:{FreePort()}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // The serving loop runs in the background and is never awaited. Each request body is
            // read to its end and stored before the fixed status and body are written.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = await _listener.GetContextAsync();
                        using (var reader = new StreamReader(context.Request.InputStream))
                        {
                            var text = await reader.ReadToEndAsync();
                            // The loop adds bodies from a pool thread, so each add is made under a
                            // lock on the list.
                            lock (Bodies)
                                Bodies.Add(text);
                        }

                        var bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        context.Response.ContentType = "application/json";
                        await context.Response.OutputStream.WriteAsync(bytes);
                        context.Response.Close();
                    }
                    catch
                    {
                        // Once Dispose closes the listener, the pending GetContextAsync throws,
                        // and this exit ends the loop.
                        return;
                    }
                }
            });
        }

        public string BaseUrl { get; }

        public List<string> Bodies { get; } = new();

        public void Dispose() => _listener.Close();
    }
}
