/*
 * Persists the app's runtime state as indented JSON under the machine-wide common application data
 * folder, with async and blocking twins of load and save that follow the same steps. Loading
 * creates the folders first and falls back to a fresh state when the file is missing, unreadable
 * or deserializes to null. Saving stamps the time, writes the last WireGuard profile text to its
 * own file, turns transport config values into plain .NET values and, on Windows, locks down
 * permissions before the JSON goes in. Static helpers keep a capped, de-duplicated list of pending
 * session stops on a state object that the caller then saves.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using VellaVan.App.Models;

namespace VellaVan.App.Services;

public sealed class RuntimeStateService
{
    /// <summary>
    /// Case-insensitive names let a file whose property casing differs from the model still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VellaVan");

    public string StatePath => Path.Combine(DataDirectory, "runtime-state.json");
    public string ProfilesDirectory => Path.Combine(DataDirectory, "profiles");

    public async Task<LocalRuntimeState> LoadAsync()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ProfilesDirectory);
        if (!File.Exists(StatePath))
            return new LocalRuntimeState();

        // Any read or parse failure is swallowed, so a corrupt file quietly yields an empty state
        // that the next save writes over.
        try
        {
            var json = await File.ReadAllTextAsync(StatePath).ConfigureAwait(false);
            return JsonSerializer.Deserialize<LocalRuntimeState>(json, JsonOptions) ?? new LocalRuntimeState();
        }
        catch
        {
            return new LocalRuntimeState();
        }
    }

    /// <summary>
    /// Blocking twin of LoadAsync; a change to either should be made to both.
    /// </summary>
    public LocalRuntimeState LoadSync()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ProfilesDirectory);
        if (!File.Exists(StatePath))
            return new LocalRuntimeState();

        try
        {
            var json = File.ReadAllText(StatePath);
            return JsonSerializer.Deserialize<LocalRuntimeState>(json, JsonOptions) ?? new LocalRuntimeState();
        }
        catch
        {
            return new LocalRuntimeState();
        }
    }

    public async Task SaveAsync(LocalRuntimeState state)
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ProfilesDirectory);
        // The folder is restricted before the profile file is written, so a newly created profile
        // file inherits the restricted rules rather than the defaults.
        RestrictToAdministrators(ProfilesDirectory);
        state.UpdatedAt = DateTimeOffset.UtcNow;

        var profile = state.LastProfile?.WgProfile;
        if (profile is not null && !string.IsNullOrEmpty(profile.Content))
        {
            // Splitting on invalid characters and joining the pieces drops them, e.g.
            // "home/vpn.conf" becomes "homevpn.conf"; an existing file with the same name is
            // overwritten.
            var filename = string.Concat((string.IsNullOrWhiteSpace(profile.Filename) ? "last-profile.conf" : profile.Filename)
                .Split(Path.GetInvalidFileNameChars()));
            // A name made only of invalid characters joins to an empty string and takes the
            // default name.
            if (string.IsNullOrWhiteSpace(filename))
                filename = "last-profile.conf";
            await File.WriteAllTextAsync(Path.Combine(ProfilesDirectory, filename), profile.Content).ConfigureAwait(false);
        }

        // This changes the caller's state object in place, not a copy.
        NormalizeStateForPersistence(state);
        var json = JsonSerializer.Serialize(state, JsonOptions);
        // The state holds the same profile, so its file is restricted before the text goes in.
        if (!File.Exists(StatePath))
            await File.WriteAllTextAsync(StatePath, string.Empty).ConfigureAwait(false);
        RestrictToAdministrators(StatePath);
        await File.WriteAllTextAsync(StatePath, json).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocking twin of SaveAsync, with the same order of steps.
    /// </summary>
    public void SaveSync(LocalRuntimeState state)
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ProfilesDirectory);
        RestrictToAdministrators(ProfilesDirectory);
        state.UpdatedAt = DateTimeOffset.UtcNow;

        var profile = state.LastProfile?.WgProfile;
        if (profile is not null && !string.IsNullOrEmpty(profile.Content))
        {
            var filename = string.Concat((string.IsNullOrWhiteSpace(profile.Filename) ? "last-profile.conf" : profile.Filename)
                .Split(Path.GetInvalidFileNameChars()));
            if (string.IsNullOrWhiteSpace(filename))
                filename = "last-profile.conf";
            File.WriteAllText(Path.Combine(ProfilesDirectory, filename), profile.Content);
        }

        NormalizeStateForPersistence(state);
        var json = JsonSerializer.Serialize(state, JsonOptions);
        if (!File.Exists(StatePath))
            File.WriteAllText(StatePath, string.Empty);
        RestrictToAdministrators(StatePath);
        File.WriteAllText(StatePath, json);
    }

    /// <summary>
    /// Entries are matched by trimmed token with ordinal comparison. For an existing entry, the
    /// server id is filled only if it is not yet positive, the transport code only if it is blank,
    /// and the reason is replaced whenever a non-blank one is given. Negative server ids are stored
    /// as 0.
    /// </summary>
    public static void AddPendingSessionStop(LocalRuntimeState state, string sessionToken, int serverId = 0, string? transportCode = null, string? reason = null)
    {
        if (state is null || string.IsNullOrWhiteSpace(sessionToken))
            return;

        state.PendingSessionStops ??= new List<PendingSessionStop>();
        var token = sessionToken.Trim();
        var existing = state.PendingSessionStops.FirstOrDefault(x => string.Equals(x.SessionToken, token, StringComparison.Ordinal));
        if (existing is null)
        {
            // New entries go to the front, so the list runs newest first.
            state.PendingSessionStops.Insert(0, new PendingSessionStop
            {
                SessionToken = token,
                ServerId = Math.Max(0, serverId),
                TransportCode = transportCode ?? string.Empty,
                Reason = reason ?? string.Empty,
                CreatedAtUtc = DateTimeOffset.UtcNow
            });
        }
        else
        {
            existing.ServerId = existing.ServerId > 0 ? existing.ServerId : Math.Max(0, serverId);
            if (string.IsNullOrWhiteSpace(existing.TransportCode) && !string.IsNullOrWhiteSpace(transportCode))
                existing.TransportCode = transportCode.Trim();
            if (!string.IsNullOrWhiteSpace(reason))
                existing.Reason = reason.Trim();
        }

        // Because the newest entries sit at the front, Take(20) drops the oldest from the tail;
        // with 21 entries, the last one is removed.
        if (state.PendingSessionStops.Count > 20)
            state.PendingSessionStops = state.PendingSessionStops.Take(20).ToList();
    }

    public static void RemovePendingSessionStop(LocalRuntimeState state, string sessionToken)
    {
        if (state?.PendingSessionStops is null || string.IsNullOrWhiteSpace(sessionToken))
            return;
        // The token is trimmed the same way as when it was added, so a token passed with
        // surrounding spaces still matches its entry.
        var token = sessionToken.Trim();
        state.PendingSessionStops.RemoveAll(x => string.Equals(x.SessionToken, token, StringComparison.Ordinal));
    }

    /// <summary>
    /// The profile text and the state hold the WireGuard private key, and ProgramData is readable
    /// by every local user. Only SYSTEM and Administrators keep access to the profiles folder (its
    /// files inherit it) and to the state file; the app and its logon tasks run elevated.
    /// </summary>
    private static void RestrictToAdministrators(string path)
    {
        // On other platforms the files keep their default permissions.
        if (!OperatingSystem.IsWindows())
            return;

        // Any path that is not an existing directory is treated as a file, which is why the save
        // methods create an empty state file before calling this.
        var isDirectory = Directory.Exists(path);
        FileSystemSecurity security = isDirectory ? new DirectorySecurity() : new FileSecurity();
        // Inherited rules from the parent are dropped rather than copied, so after this call the
        // explicit SYSTEM and Administrators rules are the only ones that apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        if (security is DirectorySecurity directorySecurity)
            new DirectoryInfo(path).SetAccessControl(directorySecurity);
        else
            new FileInfo(path).SetAccessControl((FileSecurity)security);
    }

    private static void NormalizeStateForPersistence(LocalRuntimeState state)
    {
        var transportConfig = state.LastProfile?.Transport?.Config;
        if (transportConfig is null || transportConfig.Count == 0)
            return;

        // The keys are copied to a list first, because assigning to the dictionary while
        // enumerating its live key collection would throw.
        foreach (var key in transportConfig.Keys.ToList())
        {
            transportConfig[key] = NormalizeValue(transportConfig[key]);
        }
    }

    private static object? NormalizeValue(object? value)
    {
        if (value is null)
            return null;

        if (value is JsonElement element)
            return NormalizeJsonElement(element);

        // Only this exact dictionary type is matched, and it is rebuilt with case-insensitive
        // keys.
        if (value is Dictionary<string, object?> dictionary)
        {
            var normalized = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in dictionary)
            {
                normalized[item.Key] = NormalizeValue(item.Value);
            }

            return normalized;
        }

        // A string is an IEnumerable<char>, not an IEnumerable<object?>, so strings fall through
        // unchanged.
        if (value is IEnumerable<object?> list)
            return list.Select(NormalizeValue).ToList();

        return value;
    }

    /// <summary>
    /// Objects become case-insensitive dictionaries and arrays become lists, recursively. Whole
    /// numbers that fit a long become long (51820 → 51820L), others become decimal (0.5 → 0.5m),
    /// and numbers too large for decimal, such as 1e400, are kept as raw text. Kinds not matched by
    /// the switch are also kept as raw text.
    /// </summary>
    private static object? NormalizeJsonElement(JsonElement json)
    {
        return json.ValueKind switch
        {
            JsonValueKind.Object => json.EnumerateObject().ToDictionary(
                x => x.Name,
                x => NormalizeJsonElement(x.Value),
                StringComparer.OrdinalIgnoreCase),
            JsonValueKind.Array => json.EnumerateArray().Select(NormalizeJsonElement).ToList(),
            JsonValueKind.String => json.GetString(),
            JsonValueKind.Number => json.TryGetInt64(out var longValue)
                ? longValue
                : json.TryGetDecimal(out var decimalValue) ? decimalValue : json.GetRawText(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => json.GetRawText()
        };
    }
}
