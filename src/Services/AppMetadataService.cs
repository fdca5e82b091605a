using System.Reflection;

namespace VellaVan.App.Services;

public static class AppMetadataService
{
    /// <summary>
    /// The build's version (the csproj's Version, e.g. "1.0.0"), in the same three-part form the
    /// backend's update policy uses.
    /// </summary>
    public static string CurrentVersion { get; } = ReadCurrentVersion();

    /// <summary>
    /// Null for blank or version-less input. Otherwise the leading dotted number only, so "v1.2.3",
    /// "1.2.3-beta" and "1.2.3+abc" all become "1.2.3".
    /// </summary>
    public static string? NormalizeVersionString(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;

        var text = version.Trim().TrimStart('v', 'V');
        var end = 0;
        while (end < text.Length && (char.IsAsciiDigit(text[end]) || text[end] == '.'))
            end++;

        var normalized = text[..end].Trim('.');
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Compares part by part as numbers; a missing part counts as 0, so "1.0" equals "1.0.0" and
    /// "1.10" is newer than "1.9". Blank input counts as "0". Returns -1, 0 or 1.
    /// </summary>
    public static int CompareVersions(string? a, string? b)
    {
        var left = SplitParts(a);
        var right = SplitParts(b);
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var x = i < left.Length ? left[i] : 0;
            var y = i < right.Length ? right[i] : 0;
            if (x != y)
                return x < y ? -1 : 1;
        }

        return 0;
    }

    private static long[] SplitParts(string? version)
    {
        var normalized = NormalizeVersionString(version);
        if (normalized is null)
            return Array.Empty<long>();

        // Empty parts ("1..2") count as 0 like missing ones; absurdly long parts saturate.
        return normalized.Split('.')
            .Select(part => long.TryParse(part, out var value) ? value : (part.Length == 0 ? 0 : long.MaxValue))
            .ToArray();
    }

    private static string ReadCurrentVersion()
    {
        var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }
}
