// A stand-in for the VellaVan backend, which cannot be had. It answers the client's API
// (src/Services/ApiClient.cs) only as far as a backend without licences can:
// - bootstrap: the public catalogue from catalog.json beside this file, with its own address as
//   the active API base URL;
// - client/ip: the caller's address as this server sees it;
// - every call behind a licence: refused, with the envelope a real refusal has. No key can pass.
// Start: dotnet run --project stubs/VellaVan.Backend.Stub -- --urls http://127.0.0.1:5080
using System.Net;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var catalogPath = Path.Combine(AppContext.BaseDirectory, "catalog.json");
string[] anyMethod = ["GET", "POST"];

// Read on each call, so an edited catalogue applies without a restart.
app.MapMethods("/api/v1/bootstrap", anyMethod, async (HttpRequest request) =>
{
    var data = JsonNode.Parse(await File.ReadAllTextAsync(catalogPath))!;
    data["network"]!["active_api_base_url"] = $"{request.Scheme}://{request.Host}";
    return Results.Json(new JsonObject { ["status"] = "ok", ["data"] = data });
});

app.MapMethods("/api/v1/client/ip", anyMethod, (HttpContext context) =>
{
    var address = context.Connection.RemoteIpAddress ?? IPAddress.None;
    var ip = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    return Results.Json(new { status = "ok", data = new { ip = ip.ToString() } });
});

string[] licenseBound =
[
    "license/activate", "license/trial", "license/status", "license/unlink",
    "vpn/profile", "vpn/apply-peer",
    "session/start", "session/heartbeat", "session/traffic", "session/stop"
];

foreach (var path in licenseBound)
{
    app.MapMethods($"/api/v1/{path}", anyMethod, () => Results.Json(
        new { status = "error", code = "license_not_found", message = "License key not found", data = (object?)null },
        statusCode: StatusCodes.Status404NotFound));
}

app.Run();
