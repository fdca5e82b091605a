using System.IO;
using System.Security;
using System.Text;

namespace VellaVan.App.Services;

/// <summary>
/// Autostart and the kill switch failsafe are Task Scheduler logon tasks, not Run-key entries: the
/// app's manifest requires administrator rights, so a Run-key start would raise a UAC prompt at
/// every logon, while a task with the highest run level starts elevated without one.
/// </summary>
public sealed class AutoStartService
{
    private const string AutoStartTaskName = "VellaVan Autostart";
    private const string FailsafeTaskName = "VellaVan Kill Switch Failsafe";
    private const int SchtasksTimeoutMs = 30000;

    public bool IsEnabled()
    {
        return RunSchtasks("/Query", "/TN", AutoStartTaskName).ExitCode == 0;
    }

    /// <summary>
    /// Throws when schtasks fails; callers log the failure and carry on.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            EnsureLogonTask(AutoStartTaskName, "--tray", "Starts VellaVan in the tray at logon.");
            return;
        }

        if (!IsEnabled())
            return;

        var result = RunSchtasks("/Delete", "/TN", AutoStartTaskName, "/F");
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"schtasks /Delete failed ({result.ExitCode}): {result.CombinedOutput}");

        ClientLogService.Info("AutoStart", "Autostart task removed.");
    }

    /// <summary>
    /// Runs at every start so that a moved or updated executable still gets its cleanup at the
    /// next logon when the app itself does not run (crash, power loss with the kill switch on).
    /// </summary>
    public void EnsureKillSwitchFailsafeTask()
    {
        EnsureLogonTask(FailsafeTaskName, "--cleanup-killswitch", "Restores the firewall if VellaVan left its kill switch on.");
    }

    private static void EnsureLogonTask(string taskName, string arguments, string description)
    {
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
            throw new InvalidOperationException("The executable path of this process is unknown.");

        var command = SecurityElement.Escape(executablePath);
        var escapedArguments = SecurityElement.Escape(arguments);

        // Task Scheduler rewrites the XML it returns, so the existing task is compared on the parts
        // that matter rather than as a whole. Some schtasks builds write the XML as UTF-16 into a
        // pipe read as OEM text; dropping the NULs makes both forms comparable.
        var existing = RunSchtasks("/Query", "/TN", taskName, "/XML");
        if (existing.ExitCode == 0)
        {
            var xml = existing.StdOut.Replace("\0", string.Empty);
            if (xml.Contains($"<Command>{command}</Command>", StringComparison.OrdinalIgnoreCase)
                && xml.Contains($"<Arguments>{escapedArguments}</Arguments>", StringComparison.OrdinalIgnoreCase)
                && xml.Contains("<RunLevel>HighestAvailable</RunLevel>", StringComparison.OrdinalIgnoreCase))
            {
                ClientLogService.Debug("AutoStart", $"Scheduled task is up to date; task={taskName}");
                return;
            }
        }

        var userId = SecurityElement.Escape($"{Environment.UserDomainName}\\{Environment.UserName}");
        var workingDirectory = SecurityElement.Escape(Path.GetDirectoryName(executablePath) ?? string.Empty);
        // The defaults of "schtasks /SC ONLOGON" would stop the task on battery power and after
        // three days, which would kill a tray app that runs for the whole session.
        var taskXml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Description>{SecurityElement.Escape(description)}</Description>
              </RegistrationInfo>
              <Triggers>
                <LogonTrigger>
                  <Enabled>true</Enabled>
                  <UserId>{userId}</UserId>
                </LogonTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{userId}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Enabled>true</Enabled>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{command}</Command>
                  <Arguments>{escapedArguments}</Arguments>
                  <WorkingDirectory>{workingDirectory}</WorkingDirectory>
                </Exec>
              </Actions>
            </Task>
            """;

        var xmlPath = Path.Combine(Path.GetTempPath(), $"vellavan-task-{Guid.NewGuid():N}.xml");
        try
        {
            // schtasks reads the file by its declared encoding, so it is written as UTF-16.
            File.WriteAllText(xmlPath, taskXml, Encoding.Unicode);
            var result = RunSchtasks("/Create", "/TN", taskName, "/XML", xmlPath, "/F");
            if (result.ExitCode != 0)
                throw new InvalidOperationException($"schtasks /Create failed ({result.ExitCode}): {result.CombinedOutput}");
        }
        finally
        {
            try
            {
                File.Delete(xmlPath);
            }
            catch
            {
            }
        }

        ClientLogService.Info("AutoStart", $"Scheduled task created or updated; task={taskName}; command={executablePath} {arguments}");
    }

    private static WireGuardService.ProcessExecutionResult RunSchtasks(params string[] arguments)
    {
        // The full path keeps an elevated process from picking up another schtasks on PATH. The
        // async runner drains both pipes while waiting (a task's XML can be larger than the pipe
        // buffer) and does not resume on the caller's context, so blocking on it here is safe.
        var result = WireGuardService.RunProcessAsync(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), arguments, SchtasksTimeoutMs)
            .GetAwaiter().GetResult();
        // A hung schtasks must not read as "no such task" (IsEnabled, the query before /Create).
        if (result.ExitCode == -1 && result.StdErr.EndsWith("Timed out.", StringComparison.Ordinal))
            throw new TimeoutException("schtasks " + string.Join(' ', arguments) + " timed out.");

        return result;
    }
}
