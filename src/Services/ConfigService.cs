using System.IO;
using System.Text.Json;
using VellaVan.App.Models;

namespace VellaVan.App.Services;

/// <summary>
/// The user's settings, kept per user in LocalApplicationData (the runtime state lives machine-wide
/// in ProgramData instead).
/// </summary>
public sealed class ConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _directory;

    /// <param name="directory">Only tests pass a folder; the app uses the default.</param>
    public ConfigService(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VellaVan");
    }

    private string ConfigPath => Path.Combine(_directory, "config.json");

    /// <summary>
    /// Never throws on a missing, unreadable or malformed file; each gives the ClientConfig
    /// defaults. Properties absent from the file keep their defaults as well.
    /// </summary>
    public async Task<ClientConfig> LoadAsync()
    {
        try
        {
            if (!File.Exists(ConfigPath))
                return new ClientConfig();
            var json = await File.ReadAllTextAsync(ConfigPath).ConfigureAwait(false);
            return JsonSerializer.Deserialize<ClientConfig>(json, JsonOptions) ?? new ClientConfig();
        }
        catch
        {
            return new ClientConfig();
        }
    }

    /// <summary>
    /// Same behavior as LoadAsync, for callers that cannot await.
    /// </summary>
    public ClientConfig LoadSync()
    {
        try
        {
            if (!File.Exists(ConfigPath))
                return new ClientConfig();
            var json = File.ReadAllText(ConfigPath);
            return JsonSerializer.Deserialize<ClientConfig>(json, JsonOptions) ?? new ClientConfig();
        }
        catch
        {
            return new ClientConfig();
        }
    }

    /// <summary>
    /// Write failures propagate; callers serialize saves under their own lock and catch.
    /// </summary>
    public async Task SaveAsync(ClientConfig config)
    {
        Directory.CreateDirectory(_directory);
        await File.WriteAllTextAsync(ConfigPath, JsonSerializer.Serialize(config, JsonOptions)).ConfigureAwait(false);
    }

    public void SaveSync(ClientConfig config)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, JsonOptions));
    }
}
