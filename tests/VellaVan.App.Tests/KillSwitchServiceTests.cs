/*
 * Tests that KillSwitchService parses endpoint strings into a deduplicated list, and that
 * deactivation and failsafe cleanup succeed without creating the data directory when nothing was
 * recorded.
 */
using VellaVan.App.Services;
using Xunit;

namespace VellaVan.App.Tests;

public class KillSwitchServiceTests
{
    [Fact]
    public void ParseEndpoints_ReadsEachFormAndDropsBadAndDuplicateEntries()
    {
        var parsed = KillSwitchService.ParseEndpoints(new[]
        {
            "vpn.example.com:51820",
            " VPN.Example.com:51820 ",
            "127.0.0.1:1194",
            "[::1]:443",
            "::1",
            "127.0.0.1",
            "host:notaport",
            "host:70000",
            "[::1",
            "",
            null,
        });

        Assert.Equal(new[]
        {
            new KillSwitchEndpoint("vpn.example.com", 51820),
            new KillSwitchEndpoint("127.0.0.1", 1194),
            new KillSwitchEndpoint("::1", 443),
            new KillSwitchEndpoint("::1", 0),
            new KillSwitchEndpoint("127.0.0.1", 0),
        }, parsed);
    }

    [Fact]
    public async Task DeactivateAndFailsafe_WithNothingRecorded_SucceedWithoutTouchingTheFirewall()
    {
        var dataDirectory = Path.Combine(Path.GetTempPath(), "vellavan-killswitch-" + Guid.NewGuid().ToString("N"));
        var service = new KillSwitchService(dataDirectory);

        // There is no PowerShell here, so any attempt to change the firewall would come back failed.
        Assert.True((await service.DeactivateAsync("test")).Success);
        Assert.True((await service.FailsafeCleanupAsync("test")).Success);
        Assert.False(Directory.Exists(dataDirectory));
    }
}
