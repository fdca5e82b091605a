/*
 * Tests covering localisation coverage, version parsing, config persistence and log settings. The
 * first test walks up to the solution root and scans the source files under src for text keys,
 * then checks that both dictionaries have each one. The others call static helpers or services
 * that work in their own temp directories, and they delete those directories afterwards.
 */
using System.Text.RegularExpressions;
using VellaVan.App.Models;
using VellaVan.App.Services;
using Xunit;

namespace VellaVan.App.Tests;

public class CoreServicesTests
{
    [Fact]
    public void EveryTextKeyReadInSrcExistsInBothLanguages()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walk up from the test output folder until the directory holding VellaVan.sln is found.
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "VellaVan.sln")))
            root = root.Parent;
        Assert.NotNull(root);

        // The regex takes the key from Texts[key] or Texts["key"], since the quotes are optional.
        // Only lowercase letters, digits and underscores count as key characters, and obj and bin
        // folders are skipped.
        var keys = Directory.EnumerateFiles(Path.Combine(root!.FullName, "src"), "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Texts\[""?([a-z0-9_]+)""?\]").Select(m => m.Groups[1].Value))
            .Distinct()
            .ToList();
        // A lower bound on the key count shows the scan really found the source files.
        Assert.True(keys.Count >= 71);

        var service = new LocalizationService();
        var ru = service.GetTexts("ru");
        // The request is for "fr", yet the test expects English strings, such as "Disconnect"
        // below, in place of a missing language.
        var en = service.GetTexts("fr");
        var missing = keys.Where(k => !ru.ContainsKey(k) || !en.ContainsKey(k)).ToList();
        Assert.Empty(missing);
        Assert.Equal("VPN отключен", ru["status_disconnected"]);
        Assert.Equal("Disconnect", en["disconnect"]);
        // These texts are format strings, so each translation must keep its {0} placeholder.
        foreach (var key in new[] { "connected_for", "session_stopped_ip", "trial_left", "vip_left", "paid_left", "update_available_message" })
        {
            Assert.Contains("{0}", ru[key]);
            Assert.Contains("{0}", en[key]);
        }
    }

    /// <summary>
    /// The cases expect that missing parts count as zero ("1.0" equals "1.0.0"), that parts compare
    /// as numbers (10 beats 9), that a "v" prefix and a "-beta" suffix are ignored, and that null
    /// sorts below any version.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.0", 1)]
    [InlineData("1.2", "1.3", -1)]
    [InlineData("1.0", "1.0.0", 0)]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("v2.0.1-beta", "2.0.1", 0)]
    [InlineData(null, "0.0.1", -1)]
    public void CompareVersionsComparesNumericParts(string? a, string? b, int expected)
    {
        Assert.Equal(expected, AppMetadataService.CompareVersions(a, b));
    }

    /// <summary>
    /// The cases expect blank or non-numeric input to give null, surrounding spaces and a leading
    /// "v" to be stripped, and a "+abc" build suffix to be dropped.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("  ", null)]
    [InlineData("latest", null)]
    [InlineData(" v1.4.2 ", "1.4.2")]
    [InlineData("1.4.2+abc", "1.4.2")]
    public void NormalizeVersionStringKeepsThePlainDottedVersion(string? input, string? expected)
    {
        Assert.Equal(expected, AppMetadataService.NormalizeVersionString(input));
    }

    [Fact]
    public async Task ConfigSurvivesSaveAndLoadAndBrokenFileGivesDefaults()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vellavan-config-" + Guid.NewGuid().ToString("N"));
        try
        {
            var service = new ConfigService(dir);
            var saved = new ClientConfig { Language = "en", KillSwitchEnabled = true, FallbackApiBaseUrls = new() { "http://127.0.0.1:5000" } };
            service.SaveSync(saved);

            var loaded = service.LoadSync();
            Assert.Equal("en", loaded.Language);
            Assert.True(loaded.KillSwitchEnabled);
            // DeviceUid was never set by hand, so a default one must be persisted and read back
            // unchanged.
            Assert.Equal(saved.DeviceUid, loaded.DeviceUid);
            Assert.Equal(new[] { "http://127.0.0.1:5000" }, loaded.FallbackApiBaseUrls);

            // A corrupt config.json must load as defaults: Russian language and the kill switch
            // off.
            File.WriteAllText(Path.Combine(dir, "config.json"), "{ not json");
            var fallback = await service.LoadAsync();
            Assert.Equal("ru", fallback.Language);
            Assert.False(fallback.KillSwitchEnabled);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void LogWritesDebugOnlyWhenEnabledOrForcedAndCapsArchives()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vellavan-logs-" + Guid.NewGuid().ToString("N"));
        try
        {
            ClientLogService.PrepareSessionLogs(dir);

            // With debug off and not forced, the first line must not be written. Forcing alone, or
            // enabling alone, is enough for a line to appear. The last argument, 2, is the archive
            // cap checked below.
            ClientLogService.UpdateSettings(false, false, 10, 2);
            ClientLogService.Debug("Test", "debug-off-line");
            ClientLogService.UpdateSettings(false, true, 10, 2);
            ClientLogService.Debug("Test", "debug-forced-line");
            ClientLogService.UpdateSettings(true, false, 10, 2);
            ClientLogService.Debug("Test", "debug-enabled-line");

            var current = File.ReadAllText(Path.Combine(dir, "client.log"));
            Assert.DoesNotContain("debug-off-line", current);
            Assert.Contains("[DEBUG] [Test] debug-forced-line", current);
            Assert.Contains("debug-enabled-line", current);

            // Each start rolls the previous run's non-empty log into an archive.
            for (var i = 0; i < 4; i++)
                ClientLogService.PrepareSessionLogs(dir);
            // Repeated starts must leave no more than two archives, however many rolls take place.
            Assert.Equal(2, Directory.GetFiles(dir, "client-*.log").Length);
        }
        finally
        {
            // The settings are put back with a cap of 5, since the log service holds them
            // statically for the whole process.
            ClientLogService.UpdateSettings(false, false, 10, 5);
            // Later log lines from other tests then fail silently instead of landing anywhere.
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
