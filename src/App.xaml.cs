/*
 * Runs the WPF application, and a second launch never becomes a second live copy. A named mutex
 * marks the primary instance, and a named auto-reset event lets a later launch bring the existing
 * window forward. Launched with a cleanup argument, it runs without a window: it removes the kill
 * switch, cleans up any leftover WireGuard and OpenVPN transports, and then exits. Fatal
 * exceptions from every hook end in one path: log the error, tear down the tunnels once, show one
 * dialog, then shut down. When the system session ends, the code only records the backend session
 * as pending stop and skips the slow teardown on exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VellaVan.App.Models;
using VellaVan.App.Services;

namespace VellaVan.App;

public partial class App : Application
{
    /// <summary>
    /// These services are created along with the App. They are used by startup, the failsafe
    /// cleanup mode and the emergency teardown.
    /// </summary>
    private readonly WireGuardService _wireGuardService = new();
    private readonly OpenVpnService _openVpnService = new();
    private readonly KillSwitchService _killSwitchService = new();
    private readonly AutoStartService _autoStartService = new();
    private readonly RuntimeStateService _runtimeStateService = new();
    private readonly ConfigService _configService = new();
    private readonly ApiClient _apiClient = new();

    /// <summary>
    /// The int fields below act as thread-safe booleans (0 or 1) through Interlocked, because the
    /// exception and session handlers can run on threads other than the UI thread.
    /// _isPrimaryInstance is set only when this process created the mutex.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    private bool _isPrimaryInstance;
    private EventWaitHandle? _showRunningInstanceEvent;
    private RegisteredWaitHandle? _showRunningInstanceRegistration;
    private int _fatalErrorDialogShown;
    private int _emergencyTunnelCleanupStarted;
    private int _systemSessionEnding;

    /// <summary>
    /// The Local\ prefix limits both names to the current logon session, so instances in other user
    /// sessions do not see each other.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\VellaVan_SingleInstance";
    private const string ShowRunningInstanceEventName = @"Local\VellaVan_ShowRunningInstance";

    /// <summary>
    /// CompareExchange with 0 and 0 is an atomic read that never changes the stored value.
    /// </summary>
    public bool IsSystemSessionEnding => Interlocked.CompareExchange(ref _systemSessionEnding, 0, 0) == 1;

    public void MarkSystemSessionEnding()
    {
        Interlocked.Exchange(ref _systemSessionEnding, 1);
    }

    /// <summary>
    /// The match ignores case, so "--TRAY" and "/tray" both return true. Empty args return false.
    /// </summary>
    private static bool ShouldStartInTray(IEnumerable<string> args)
    {
        return args.Any(arg =>
            string.Equals(arg, "--tray", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "--minimized", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "--minimized-to-tray", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "/tray", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any single matching argument switches the whole process into failsafe cleanup mode before
    /// the single-instance check.
    /// </summary>
    private static bool ShouldRunKillSwitchCleanup(IEnumerable<string> args)
    {
        return args.Any(arg =>
            string.Equals(arg, "--cleanup-killswitch", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "--cleanup-kill-switch", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This only tests whether the mutex exists, and it exists while any process in this session
    /// holds a handle to it. Every failure other than "not found", such as access denied, also
    /// returns false, so the failsafe cleanup goes ahead.
    /// </summary>
    private static bool IsPrimaryInstanceAlreadyRunning()
    {
        try
        {
            using var mutex = Mutex.OpenExisting(SingleInstanceMutexName);
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The handlers are wired in the constructor so exceptions thrown during OnStartup are already
    /// caught.
    /// </summary>
    public App()
    {
        try
        {
            // SetUnhandledExceptionMode throws if WinForms windows already exist. That failure is
            // only logged, and the remaining handlers are still installed.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += (_, e) =>
            {
                HandleUnhandledException("WinFormsThreadException", e.Exception, showMessage: true, requestShutdown: true);
            };
        }
        catch (System.Exception exception)
        {
            ClientLogService.Error("App", "WinFormsUnhandledExceptionSetupFailed", exception);
        }

        DispatcherUnhandledException += (_, e) =>
        {
            HandleUnhandledException("DispatcherUnhandledException", e.Exception, showMessage: true, requestShutdown: true);
            // Marking the exception handled stops WPF from tearing the process down. Shutdown is
            // requested by HandleUnhandledException instead.
            e.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Non-terminating AppDomain exceptions are only logged. The cleanup, dialog and
            // shutdown happen only when the runtime is terminating.
            HandleUnhandledException("AppDomainUnhandledException", e.ExceptionObject as Exception, showMessage: e.IsTerminating, requestShutdown: e.IsTerminating);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            HandleUnhandledException("TaskSchedulerUnobservedTaskException", e.Exception, showMessage: false, requestShutdown: false);
            // SetObserved keeps an unobserved task exception from escalating. The app keeps
            // running, so neither cleanup nor shutdown is requested for these.
            e.SetObserved();
        };

        // Both session-ending sources are hooked because either may be raised on logoff or
        // shutdown. Each one only sets the flag and records the pending stop.
        SessionEnding += OnApplicationSessionEnding;
        Microsoft.Win32.SystemEvents.SessionEnding += OnSystemSessionEnding;

        // Exit is raised from base.OnExit, so this runs after the mutex and the event have been
        // released. During a session end the blocking cleanup is skipped so the process can exit
        // quickly.
        Exit += (_, _) =>
        {
            if (_isPrimaryInstance && !IsSystemSessionEnding)
            {
                TryEmergencyTunnelCleanup("app exit");
            }
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // This check comes before the mutex is created, so the cleanup process never becomes the
        // primary instance or shows a window.
        if (ShouldRunKillSwitchCleanup(e.Args))
        {
            RunKillSwitchFailsafeCleanupAndExit();
            return;
        }

        bool createdNew;
        // With initiallyOwned true, createdNew true means this process created the mutex and owns
        // it. When createdNew is false, the mutex already existed and this thread does not own it.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
        _showRunningInstanceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowRunningInstanceEventName);

        bool startInTray = ShouldStartInTray(e.Args);

        if (!createdNew)
        {
            // A tray launch of a second copy, such as an autostart, exits quietly instead of
            // surfacing the running window.
            if (!startInTray)
            {
                try
                {
                    _showRunningInstanceEvent.Set();
                }
                catch
                {
                }
            }

            // _isPrimaryInstance stays false here, so neither the Exit handler nor the exception
            // handlers run the tunnel cleanup for this secondary process.
            Shutdown();
            return;
        }

        _isPrimaryInstance = true;
        ClientLogService.PrepareSessionLogs();

        try
        {
            // A failure to register the failsafe task is logged and does not block startup.
            _autoStartService.EnsureKillSwitchFailsafeTask();
        }
        catch (System.Exception exception)
        {
            ClientLogService.Warn("App", "Unable to ensure Kill switch failsafe task: " + exception.Message);
        }

        // The wait has an infinite timeout and is not single-shot, so every Set by a later launch
        // runs the callback on the thread pool. Because the event is auto-reset, one Set produces
        // one callback. The window call is marshalled to the UI thread, and a signal is ignored if
        // no MainWindow exists yet.
        _showRunningInstanceRegistration = ThreadPool.RegisterWaitForSingleObject(
            _showRunningInstanceEvent,
            (_, _) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (Current.MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.PresentFromSecondLaunch();
                    }
                }));
            },
            null,
            Timeout.Infinite,
            false);

        base.OnStartup(e);

        MainWindow startupWindow = new(startInTray);
        MainWindow = startupWindow;

        if (startInTray)
        {
            // A tray start still shows the window, but without taking focus. MainWindow receives
            // the tray flag through its constructor.
            startupWindow.ShowActivated = false;
        }

        startupWindow.Show();
    }

    /// <summary>
    /// This runs synchronously on the UI thread and blocks on the async kill switch call. The
    /// finally block requests shutdown on every path, including exceptions.
    /// </summary>
    private void RunKillSwitchFailsafeCleanupAndExit()
    {
        try
        {
            ClientLogService.Info("KillSwitch", "Failsafe cleanup process started.");

            // While the main instance is running it owns the live tunnels, so the failsafe leaves
            // them alone.
            if (IsPrimaryInstanceAlreadyRunning())
            {
                ClientLogService.Info("KillSwitch", "Failsafe cleanup skipped because main VellaVan instance is already running.");
                Shutdown();
                return;
            }

            var killSwitchResult = _killSwitchService
                .FailsafeCleanupAsync("scheduled logon failsafe")
                .GetAwaiter()
                .GetResult();

            // A kill switch warning is only logged, and the orphan transport cleanup still runs.
            if (!killSwitchResult.Success)
            {
                ClientLogService.Warn("KillSwitch", "Failsafe cleanup process finished with warning: " + killSwitchResult.Message);
            }

            RunOrphanTransportFailsafeCleanup();
        }
        catch (System.Exception exception)
        {
            ClientLogService.Error("KillSwitch", "Failsafe cleanup process failed.", exception);
        }
        finally
        {
            Shutdown();
        }
    }

    /// <summary>
    /// Each transport has its own try block, so a WireGuard failure does not stop the OpenVPN
    /// cleanup.
    /// </summary>
    private void RunOrphanTransportFailsafeCleanup()
    {
        ClientLogService.Info("App", "Failsafe orphan transport cleanup started.");

        try
        {
            WireGuardOperationResult wireGuardResult = _wireGuardService.EmergencyCleanupSync("scheduled logon failsafe orphan cleanup");
            if (wireGuardResult.Success)
            {
                ClientLogService.Info("WireGuard", $"Failsafe orphan WireGuard cleanup completed. Tunnel={wireGuardResult.TunnelName}; Profile={wireGuardResult.ProfilePath}");
            }
            else
            {
                ClientLogService.Warn("WireGuard", "Failsafe orphan WireGuard cleanup warning: " + wireGuardResult.Message);
            }
        }
        catch (System.Exception exception)
        {
            ClientLogService.Warn("WireGuard", "Failsafe orphan WireGuard cleanup failed: " + exception.Message);
        }

        try
        {
            _openVpnService.EmergencyCleanupSync("scheduled logon failsafe orphan cleanup");
            ClientLogService.Info("OpenVPN", "Failsafe orphan OpenVPN cleanup completed.");
        }
        catch (System.Exception exception)
        {
            ClientLogService.Warn("OpenVPN", "Failsafe orphan OpenVPN cleanup failed: " + exception.Message);
        }

        ClientLogService.Info("App", "Failsafe orphan transport cleanup completed.");
    }

    /// <summary>
    /// SystemEvents is static and would keep a reference to this App if its handler stayed
    /// attached. Unregister(null) signals no handle when the wait is removed.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        SessionEnding -= OnApplicationSessionEnding;
        Microsoft.Win32.SystemEvents.SessionEnding -= OnSystemSessionEnding;

        _showRunningInstanceRegistration?.Unregister(null);
        _showRunningInstanceRegistration = null;

        _showRunningInstanceEvent?.Dispose();
        _showRunningInstanceEvent = null;

        if (_singleInstanceMutex is not null)
        {
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex, for example
                // in a secondary instance where createdNew was false. That exception is swallowed
                // so the handle is still disposed.
                _singleInstanceMutex.ReleaseMutex();
            }
            catch
            {
            }

            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }

        base.OnExit(e);
    }

    private void OnApplicationSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        MarkSystemSessionEnding();
        // The logoff is explicitly allowed. Only the flag and the pending-stop record are written,
        // with no network call or tunnel teardown.
        e.Cancel = false;
        MarkCurrentBackendSessionPendingStop($"application session ending: {e.ReasonSessionEnding}");
        ClientLogService.Warn("App", $"System session ending detected: {e.ReasonSessionEnding}. Fast shutdown path selected.");
    }

    private void OnSystemSessionEnding(object? sender, Microsoft.Win32.SessionEndingEventArgs e)
    {
        MarkSystemSessionEnding();
        MarkCurrentBackendSessionPendingStop($"system session ending: {e.Reason}");
        ClientLogService.Warn("App", $"System session ending detected: {e.Reason}. Fast shutdown path selected.");
    }

    private void TryEmergencyTunnelCleanup(string reason)
    {
        if (!_isPrimaryInstance)
        {
            return;
        }

        // Exchange returns the old value, so the exit handler and the exception handlers together
        // run the teardown at most once, even if they race.
        if (Interlocked.Exchange(ref _emergencyTunnelCleanupStarted, 1) == 1)
        {
            return;
        }

        // An empty token at the end means no backend stop is attempted.
        string pendingSessionToken = string.Empty;

        try
        {
            // The pending stop is written to disk before any teardown, so the record survives if
            // the process dies partway through.
            pendingSessionToken = MarkCurrentBackendSessionPendingStop(reason);
            ClientLogService.Warn("App", "Emergency VPN cleanup requested: " + reason);
            // An exception from either transport call goes to the outer catch and skips the
            // remaining steps. Only the kill switch step has its own catch.
            _wireGuardService.EmergencyCleanupSync(reason);
            _openVpnService.EmergencyCleanupSync(reason);

            try
            {
                _killSwitchService
                    .DeactivateAsync(reason)
                    .GetAwaiter()
                    .GetResult();
            }
            catch (System.Exception killSwitchException)
            {
                ClientLogService.Warn("App", "Emergency Kill switch cleanup failed: " + killSwitchException.Message);
            }

            // The backend stop comes last, after the local network state has been torn down.
            TryStopPendingBackendSessionSync(pendingSessionToken, reason);
        }
        catch (System.Exception exception)
        {
            ClientLogService.Warn("App", "Emergency VPN cleanup failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Returns the trimmed session token that was saved as pending stop, for example "  abc "
    /// becomes "abc". It returns empty when there is no token or when loading or saving fails, and
    /// the caller then skips the backend stop.
    /// </summary>
    private string MarkCurrentBackendSessionPendingStop(string reason)
    {
        try
        {
            LocalRuntimeState runtimeState = _runtimeStateService.LoadSync();
            string sessionToken = (runtimeState.SessionToken ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(sessionToken))
            {
                return string.Empty;
            }

            RuntimeStateService.AddPendingSessionStop(
                runtimeState,
                sessionToken,
                runtimeState.SelectedServerId,
                runtimeState.LastProfile?.Transport?.Type,
                reason);

            _runtimeStateService.SaveSync(runtimeState);
            ClientLogService.Warn("App", $"Backend session marked pending stop before emergency cleanup. Reason={reason}; ServerId={runtimeState.SelectedServerId};");
            return sessionToken;
        }
        catch (System.Exception exception)
        {
            ClientLogService.Warn("App", "Unable to mark backend session pending stop: " + exception.Message);
            return string.Empty;
        }
    }

    private void TryStopPendingBackendSessionSync(string sessionToken, string reason)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            return;
        }

        try
        {
            // The loaded config is changed only in memory: the primary URL is replaced by the last
            // working URL when one exists, and the fallback list is emptied, so the stop call goes
            // to a single endpoint.
            ClientConfig clientConfig = _configService.LoadSync();
            if (!string.IsNullOrWhiteSpace(clientConfig.LastWorkingApiBaseUrl))
            {
                clientConfig.PrimaryApiBaseUrl = clientConfig.LastWorkingApiBaseUrl;
            }

            clientConfig.FallbackApiBaseUrls = new System.Collections.Generic.List<string>();
            ApiEnvelope<SessionStopData> stopEnvelope = _apiClient
                .StopSessionAsync(clientConfig, sessionToken, 2)
                .GetAwaiter()
                .GetResult();

            // The status check ignores case. Any other status leaves the pending-stop record in
            // place.
            if (!string.Equals(stopEnvelope.Status, "ok", System.StringComparison.OrdinalIgnoreCase))
            {
                ClientLogService.Warn("App", "Emergency backend /session/stop did not return ok; reason=" + reason + "; message=" + stopEnvelope.Message);
                return;
            }

            // The state is reloaded so the latest saved copy is edited, including the pending
            // entry that was just added.
            LocalRuntimeState runtimeState = _runtimeStateService.LoadSync();
            RuntimeStateService.RemovePendingSessionStop(runtimeState, sessionToken);

            // The token is cleared only if it still matches. If the state now holds a different
            // token "xyz" while "abc" is being stopped, "xyz" is kept.
            if (string.Equals(runtimeState.SessionToken, sessionToken, System.StringComparison.Ordinal))
            {
                runtimeState.SessionToken = string.Empty;
            }

            runtimeState.ConnectedAtUtc = null;
            runtimeState.ConnectionStatus = string.Empty;
            _runtimeStateService.SaveSync(runtimeState);
            ClientLogService.Warn("App", "Emergency backend /session/stop completed after local cleanup. Reason=" + reason + ";");
        }
        catch (System.Exception exception)
        {
            // Any exception here leaves the pending-stop entry saved on disk.
            ClientLogService.Warn("App", "Emergency backend /session/stop failed; it will be retried on next client start. Reason=" + reason + "; Error=" + exception.Message);
        }
    }

    private void HandleUnhandledException(string source, Exception? exception, bool showMessage, bool requestShutdown)
    {
        // Only the first unhandled exception that asks for the dialog shows it. Later ones are
        // still logged and still request shutdown.
        bool isFirstFatalDialog = showMessage && Interlocked.Exchange(ref _fatalErrorDialogShown, 1) == 0;

        try
        {
            if (exception is not null)
            {
                ClientLogService.Error("App", source, exception);
            }
            else
            {
                ClientLogService.Error("App", source + ": no exception details", null);
            }

            // The tunnels and the kill switch are torn down only when the app is going away; an
            // exception it survives leaves the connection as it is.
            if (requestShutdown)
            {
                TryEmergencyTunnelCleanup(source);
            }

            if (isFirstFatalDialog && showMessage)
            {
                TryShowFatalErrorMessage();
            }
        }
        catch
        {
        }
        finally
        {
            // The finally block requests shutdown even if logging, cleanup or the dialog throws.
            if (requestShutdown)
            {
                RequestSafeShutdown();
            }
        }
    }

    /// <summary>
    /// From a background thread, Invoke blocks until the user closes the dialog, so the shutdown
    /// request that follows waits for it.
    /// </summary>
    private void TryShowFatalErrorMessage()
    {
        try
        {
            if (Dispatcher.CheckAccess())
            {
                MessageBox.Show("VellaVan encountered an internal error and will close. Details were written to the log file.", "VellaVan", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                Dispatcher.Invoke(() => MessageBox.Show("VellaVan encountered an internal error and will close. Details were written to the log file.", "VellaVan", MessageBoxButton.OK, MessageBoxImage.Error));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Off the UI thread, Shutdown is queued on the dispatcher. If even that fails,
    /// Environment.Exit(1) ends the process with exit code 1.
    /// </summary>
    private void RequestSafeShutdown()
    {
        try
        {
            if (Dispatcher.CheckAccess())
            {
                Shutdown();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Shutdown();
                    }
                    catch
                    {
                    }
                }));
            }
        }
        catch
        {
            try
            {
                Environment.Exit(1);
            }
            catch
            {
            }
        }
    }

    public void ApplyTheme(string theme)
    {
        // Any value other than "dark" in any case, including null, selects the light theme.
        var themePath = string.Equals(theme, "dark", System.StringComparison.OrdinalIgnoreCase)
            ? "Themes/DarkTheme.xaml"
            : "Themes/LightTheme.xaml";

        var appResources = Resources.MergedDictionaries;
        // Only the first merged dictionary whose Source ends with either theme file name is
        // treated as the current theme.
        var existingThemeDictionary = appResources
            .FirstOrDefault(x => x.Source != null &&
                                 (x.Source.OriginalString.EndsWith("LightTheme.xaml", System.StringComparison.OrdinalIgnoreCase) ||
                                  x.Source.OriginalString.EndsWith("DarkTheme.xaml", System.StringComparison.OrdinalIgnoreCase)));

        var newThemeDictionary = new ResourceDictionary
        {
            Source = new System.Uri(themePath, System.UriKind.Relative)
        };

        if (existingThemeDictionary is null)
        {
            appResources.Add(newThemeDictionary);
            return;
        }

        // The new theme goes in at the same index, so dictionaries merged after it keep their
        // precedence. With no existing theme it is appended at the end.
        var index = appResources.IndexOf(existingThemeDictionary);
        appResources[index] = newThemeDictionary;
    }
}
