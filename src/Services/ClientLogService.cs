using System.IO;
using System.Text;

namespace VellaVan.App.Services;

/// <summary>
/// The client's own log: one file for the current run (client.log) plus archives of earlier runs
/// (client-&lt;utc time&gt;.log). Every member is thread-safe and swallows its own failures, because
/// logging is called from exit, crash and system-event paths where a throw would do harm.
/// </summary>
public static class ClientLogService
{
    private const int DefaultRetentionMb = 10;
    private const int DefaultMaxArchives = 5;
    private const string CurrentLogName = "client.log";
    private const string ArchivePattern = "client-*.log";

    private static readonly object Sync = new();
    private static string _logsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VellaVan",
        "logs");
    private static volatile bool _debugEnabled;
    private static volatile bool _debugForced;
    private static int _retentionMb = DefaultRetentionMb;
    private static int _maxArchives = DefaultMaxArchives;

    /// <summary>
    /// Under the same data root as RuntimeStateService, so the failsafe cleanup run (a separate
    /// process at logon) writes to the same place.
    /// </summary>
    public static string LogsDirectory => _logsDirectory;

    private static string CurrentLogPath => Path.Combine(_logsDirectory, CurrentLogName);

    /// <summary>
    /// Called once by the primary instance at start: rolls the previous run's log into an archive
    /// and starts this run's file. Only this creates the folder, so processes that log without
    /// preparing (the failsafe cleanup run, a second instance) never create it on their own.
    /// </summary>
    /// <param name="directory">Only tests pass a folder; the app uses the default.</param>
    public static void PrepareSessionLogs(string? directory = null)
    {
        lock (Sync)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(directory))
                    _logsDirectory = directory;
                Directory.CreateDirectory(_logsDirectory);
                RollCurrentLog();
            }
            catch
            {
            }
        }

        Info("App", $"Session log started; version={AppMetadataService.CurrentVersion}; pid={Environment.ProcessId}");
    }

    /// <summary>
    /// Forced debug logging (from the backend) writes debug lines even when the user's setting is
    /// off. Non-positive limits fall back to the defaults.
    /// </summary>
    public static void UpdateSettings(bool debugEnabled, bool debugForced, int retentionMb, int maxArchives)
    {
        lock (Sync)
        {
            _debugEnabled = debugEnabled;
            _debugForced = debugForced;
            _retentionMb = retentionMb > 0 ? retentionMb : DefaultRetentionMb;
            _maxArchives = maxArchives > 0 ? maxArchives : DefaultMaxArchives;
        }
    }

    public static void Debug(string scope, string message)
    {
        if (_debugEnabled || _debugForced)
            Write("DEBUG", scope, message, null);
    }

    public static void Info(string scope, string message) => Write("INFO", scope, message, null);

    public static void Warn(string scope, string message) => Write("WARN", scope, message, null);

    public static void Error(string scope, string message, Exception? ex = null) => Write("ERROR", scope, message, ex);

    private static void Write(string level, string scope, string message, Exception? ex)
    {
        try
        {
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] [{scope}] {message}";
            if (ex is not null)
                line += Environment.NewLine + ex;
            var bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);

            lock (Sync)
            {
                long length;
                // Shared access lets the failsafe cleanup process append while the app runs, and
                // lets the user open the file while it is being written.
                using (var stream = new FileStream(CurrentLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Write(bytes);
                    length = stream.Length;
                }

                // A long run with debug logging on is cut into archives instead of growing past
                // the retention size.
                if (length > _retentionMb * 1024L * 1024L)
                    RollCurrentLog();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Caller holds Sync. Archives the current file (if it has anything) and prunes the archives,
    /// newest first: at most _maxArchives are kept, and older ones go once the total passes the
    /// retention size, though the newest archive is always kept so the previous run survives.
    /// </summary>
    private static void RollCurrentLog()
    {
        var current = new FileInfo(CurrentLogPath);
        if (current.Exists && current.Length > 0)
            current.MoveTo(Path.Combine(_logsDirectory, $"client-{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.log"));

        var retentionBytes = _retentionMb * 1024L * 1024L;
        long total = 0;
        var kept = 0;
        // The UTC time stamp in the name sorts archives oldest to newest.
        foreach (var archive in new DirectoryInfo(_logsDirectory).GetFiles(ArchivePattern).OrderByDescending(f => f.Name, StringComparer.Ordinal))
        {
            if (kept >= _maxArchives || (kept > 0 && total + archive.Length > retentionBytes))
            {
                try { archive.Delete(); } catch { }
                continue;
            }

            total += archive.Length;
            kept++;
        }
    }
}
