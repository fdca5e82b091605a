/*
 * Ties the main window to a notification-area icon. The view model drives the tray icon, tooltip
 * and menu labels, and the window hides to the tray on close or minimize instead of exiting. A
 * real close happens only after an exit request from the view model or a Windows session-end
 * message; both set flags that OnClosing reads before it saves geometry and disposes the tray.
 * Window size and position are restored from a JSON file in local app data on load. They are
 * fitted to the current monitor's work area on every move or resize and written back after each
 * change.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using DrawingIcon = System.Drawing.Icon;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsMouseEventArgs = System.Windows.Forms.MouseEventArgs;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsScreen = System.Windows.Forms.Screen;
using WinFormsToolStripItem = System.Windows.Forms.ToolStripItem;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using VellaVan.App.Models;
using VellaVan.App.Services;
using VellaVan.App.ViewModels;

namespace VellaVan.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created in the constructor and used as DataContext; its commands and text table feed both
    /// the XAML bindings and the tray menu.
    /// </summary>
    private readonly MainViewModel _vm;
    private WinFormsNotifyIcon? _trayIcon;
    private WinFormsToolStripMenuItem? _trayConnectItem;
    private WinFormsToolStripMenuItem? _traySettingsItem;
    private WinFormsToolStripMenuItem? _trayExitItem;
    private DrawingIcon? _trayDefaultIcon;
    private DrawingIcon? _trayConnectedIcon;
    /// <summary>
    /// Fixed by the constructor argument and read again in OnContentRendered to hide the window
    /// after its first render.
    /// </summary>
    private readonly bool _startHiddenToTray;
    /// <summary>
    /// Set only by an exit request or a session-end message; while it is false and no shutdown is
    /// under way, OnClosing cancels the close and hides to the tray.
    /// </summary>
    private bool _allowClose;
    private bool _isSystemShutdown;
    /// <summary>
    /// Stays false until OnLoaded has restored and clamped the bounds, so the size and position
    /// changes made during startup are not written back to the file.
    /// </summary>
    private bool _windowBoundsReady;
    private static readonly string WindowStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VellaVan",
        "window-state.json");
    private static readonly JsonSerializerOptions WindowStateJsonOptions = new()
    {
        WriteIndented = true
    };
    private const int WM_QUERYENDSESSION = 0x0011;
    private const int WM_ENDSESSION = 0x0016;
    /// <summary>
    /// Shape of the saved JSON; the values are the window's device-independent Width, Height, Left
    /// and Top.
    /// </summary>
    private sealed class WindowBoundsState
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left { get; set; }
        public double Top { get; set; }
    }
    public MainWindow(bool startHiddenToTray = false)
    {
        _startHiddenToTray = startHiddenToTray;
        InitializeComponent();
        // An autostart launch keeps the window fully transparent and off the taskbar, so it can be
        // created and rendered without being seen; OnContentRendered hides it afterwards.
        if (_startHiddenToTray)
        {
            Opacity = 0;
            ShowInTaskbar = false;
            WindowState = WindowState.Normal;
        }

        _vm = new MainViewModel();
        // Theme changes are applied app-wide through the App instance; the cast throws if
        // Application.Current is not that App type.
        _vm.ThemeChanged += theme =>
        {
            ((App)System.Windows.Application.Current).ApplyTheme(theme);
        };
        _vm.ExitRequested += OnExitRequested;
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        DataContext = _vm;

        Loaded += OnLoaded;
        ContentRendered += OnContentRendered;
        LocationChanged += OnWindowBoundsChanged;
        SizeChanged += OnWindowBoundsChanged;
        StateChanged += OnStateChanged;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook needs the window's Win32 handle, which exists once the source is initialized,
        // so it is attached here rather than in the constructor.
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            source.AddHook(WindowMessageHook);
        }
    }

    private IntPtr WindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Both session-end messages mark the close as forced so OnClosing lets it through;
        // returning zero with handled left false lets WPF still process the message normally.
        if (msg == WM_QUERYENDSESSION || msg == WM_ENDSESSION)
        {
            _isSystemShutdown = true;
            _allowClose = true;
            if (System.Windows.Application.Current is App app)
            {
                app.MarkSystemSessionEnding();
            }

            ClientLogService.Warn("MainWindow", $"Windows shutdown/logoff message received: msg=0x{msg:X}; wParam={wParam}. Close-to-tray disabled for this close.");
        }

        return IntPtr.Zero;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Saved bounds are applied first; the clamp sets the preferred size only when nothing was
        // restored, otherwise it just fits the restored size and position into the current
        // monitor.
        var restored = RestoreWindowBounds();
        ApplyCurrentScreenBounds(adjustInitialSize: !restored);
        _windowBoundsReady = true;
        // The tray is built once the window has loaded; InitializeTray returns early on any repeat
        // call.
        InitializeTray();
    }

    private void OnContentRendered(object? sender, EventArgs e)
    {
        if (!_startHiddenToTray)
        {
            return;
        }

        // Autostart launch: the window stays transparent until after its first
        // render, then it is hidden to the tray.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // ApplicationIdle priority defers this until pending layout and render work has run;
            // opacity is restored before hiding so the window is visible when it is later shown.
            Opacity = 1;
            HideToTray();
            ClientLogService.Info("MainWindow", "Started hidden to tray from autostart argument after first render.");
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Returns true only when a readable file holds a positive width and height; a missing file,
    /// bad JSON or any read error counts as no saved state.
    /// </summary>
    private bool RestoreWindowBounds()
    {
        try
        {
            if (!File.Exists(WindowStatePath))
            {
                return false;
            }

            var json = File.ReadAllText(WindowStatePath);
            var state = JsonSerializer.Deserialize<WindowBoundsState>(json, WindowStateJsonOptions);
            if (state is null || state.Width <= 0 || state.Height <= 0)
            {
                return false;
            }

            // Manual placement stops the startup location setting from overriding the stored Left
            // and Top; an off-screen stored position is pulled back by ApplyCurrentScreenBounds
            // afterwards.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = state.Width;
            Height = state.Height;
            Left = state.Left;
            Top = state.Top;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void SaveWindowBounds()
    {
        try
        {
            // When maximized or minimized, RestoreBounds holds the normal-state rectangle, so the
            // next launch gets the size the user had before maximizing rather than the full-screen
            // size.
            var bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;

            // A rectangle without a positive width and height is not written, so the file keeps
            // its last usable values.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            var directory = Path.GetDirectoryName(WindowStatePath);
            // Creates the folder under local app data on the first save; it does nothing if the
            // folder already exists.
            Directory.CreateDirectory(directory!);
            var state = new WindowBoundsState
            {
                Width = bounds.Width,
                Height = bounds.Height,
                Left = bounds.Left,
                Top = bounds.Top
            };
            var json = JsonSerializer.Serialize(state, WindowStateJsonOptions);
            File.WriteAllText(WindowStatePath, json);
        }
        catch
        {
            // Window geometry persistence is best-effort and must not block shutdown.
        }
    }

    /// <summary>
    /// Runs on every move and resize: the window is first fitted to the monitor it is on, then
    /// saved once startup is done.
    /// </summary>
    private void OnWindowBoundsChanged(object? sender, EventArgs e)
    {
        ApplyCurrentScreenBounds();
        if (_windowBoundsReady)
        {
            SaveWindowBounds();
        }
    }

    /// <summary>
    /// Limits come from the work area in device-independent units. For a 1366x728 area: MinWidth =
    /// max(380, min(460, 1326)) = 460, MinHeight = max(460, min(560, 688)) = 560, MaxWidth = 1346,
    /// MaxHeight = 708, and the preferred size is 520x708. On a 400-wide area MinWidth drops to 380
    /// and MaxWidth = max(380, 380) = 380.
    /// </summary>
    private void ApplyCurrentScreenBounds(bool adjustInitialSize = false)
    {
        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            // Before the handle exists, the primary screen stands in for the window's monitor.
            var screen = handle != IntPtr.Zero
                ? WinFormsScreen.FromHandle(handle)
                : WinFormsScreen.PrimaryScreen;

            if (screen is null)
            {
                return;
            }

            var workArea = GetWorkAreaDip(screen);
            var minWidth = Math.Max(380, Math.Min(460, workArea.Width - 40));
            var minHeight = Math.Max(460, Math.Min(560, workArea.Height - 40));

            // Keep the app usable on small/high-DPI displays without forcing it
            // to overlap the taskbar or extend outside the current monitor.
            MinWidth = minWidth;
            MinHeight = minHeight;
            var maxWidth = Math.Max(minWidth, workArea.Width - 20);
            var maxHeight = Math.Max(minHeight, workArea.Height - 20);
            var preferredWidth = Math.Min(520, maxWidth);
            var preferredHeight = Math.Min(760, maxHeight);

            MaxWidth = maxWidth;
            MaxHeight = maxHeight;

            // The preferred size is set only on a first layout without saved bounds; otherwise an
            // oversized window is only shrunk, never enlarged.
            if (adjustInitialSize)
            {
                Width = preferredWidth;
                Height = preferredHeight;
            }
            else
            {
                if (Width > maxWidth)
                {
                    Width = maxWidth;
                }

                if (Height > maxHeight)
                {
                    Height = maxHeight;
                }
            }

            // Maximized and minimized windows keep the placement the system gives them; only a
            // normal window is moved.
            if (WindowState != WindowState.Normal)
            {
                return;
            }

            // Keeps a 10-unit margin inside the work area. With Left 0, Right 1366 and Width 520,
            // Left is held within 10..836; if the window is wider than the area, maxLeft equals
            // minLeft and the window sits at the left margin.
            var minLeft = workArea.Left + 10;
            var minTop = workArea.Top + 10;
            var maxLeft = Math.Max(minLeft, workArea.Right - Width - 10);
            var maxTop = Math.Max(minTop, workArea.Bottom - Height - 10);

            Left = Math.Min(Math.Max(Left, minLeft), maxLeft);
            Top = Math.Min(Math.Max(Top, minTop), maxTop);
        }
        catch
        {
            // Layout clamping is best-effort; startup must not fail on unusual display drivers.
        }
    }

    /// <summary>
    /// Screen.WorkingArea is in device pixels and TransformFromDevice scales it to WPF units, so at
    /// 150% scaling a 1920-pixel-wide area becomes 1280 units. Without a presentation source the
    /// pixel values are returned unchanged.
    /// </summary>
    private Rect GetWorkAreaDip(WinFormsScreen screen)
    {
        var area = screen.WorkingArea;
        var topLeft = new System.Windows.Point(area.Left, area.Top);
        var bottomRight = new System.Windows.Point(area.Right, area.Bottom);

        if (PresentationSource.FromVisual(this)?.CompositionTarget is { } target)
        {
            var transform = target.TransformFromDevice;
            topLeft = transform.Transform(topLeft);
            bottomRight = transform.Transform(bottomRight);
        }

        return new Rect(topLeft, bottomRight);
    }

    private void InitializeTray()
    {
        // Keeps a second call from creating a second notification icon.
        if (_trayIcon is not null)
        {
            return;
        }

        _trayDefaultIcon = LoadIconFromResource("pack://application:,,,/Assets/app.ico");
        // If the connected icon can't be loaded, the default icon serves for both states.
        _trayConnectedIcon = LoadIconFromResource("pack://application:,,,/Assets/app-success.ico") ?? _trayDefaultIcon;

        _trayConnectItem = new WinFormsToolStripMenuItem();
        // Menu clicks arrive as Windows Forms events; each handler runs its work through the
        // window's Dispatcher and checks CanExecute before running a view-model command.
        _trayConnectItem.Click += (_, _) => Dispatcher.Invoke(() =>
        {
            if (_vm.MainActionCommand.CanExecute(null))
                _vm.MainActionCommand.Execute(null);
        });

        _traySettingsItem = new WinFormsToolStripMenuItem();
        _traySettingsItem.Click += (_, _) => Dispatcher.Invoke(() =>
        {
            ShowFromTray();
            _vm.IsSettingsOpen = true;
        });

        _trayExitItem = new WinFormsToolStripMenuItem();
        _trayExitItem.Click += (_, _) => Dispatcher.Invoke(() =>
        {
            if (_vm.ExitProgramCommand.CanExecute(null))
                _vm.ExitProgramCommand.Execute(null);
        });

        var contextMenu = new WinFormsContextMenuStrip();
        // Labels are refreshed each time the menu opens, so they match the current connection
        // state and language.
        contextMenu.Opening += (_, _) => UpdateTrayAppearance();
        contextMenu.Items.AddRange(new WinFormsToolStripItem[]
        {
            _trayConnectItem,
            _traySettingsItem,
            new WinFormsToolStripSeparator(),
            _trayExitItem
        });

        _trayIcon = new WinFormsNotifyIcon
        {
            Visible = true,
            Text = "VellaVan",
            Icon = _trayDefaultIcon,
            ContextMenuStrip = contextMenu
        };
        _trayIcon.MouseClick += TrayIcon_MouseClick;

        UpdateTrayAppearance();
    }

    private void TrayIcon_MouseClick(object? sender, WinFormsMouseEventArgs e)
    {
        if (e.Button != System.Windows.Forms.MouseButtons.Left)
        {
            return;
        }

        Dispatcher.Invoke(() =>
        {
            // Left click toggles: a window that is shown and on the taskbar is hidden; any other
            // state, including hidden in the tray, brings it back.
            if (IsVisible && ShowInTaskbar)
            {
                HideToTray();
            }
            else
            {
                ShowFromTray();
            }
        });
    }

    private void UpdateTrayAppearance()
    {
        if (_trayIcon is null || _trayConnectItem is null || _traySettingsItem is null || _trayExitItem is null)
        {
            return;
        }

        // The connect item switches between its connect and disconnect labels with the session
        // state; all four labels are read from the view model's text table by key.
        _trayIcon.Icon = _vm.HasConnectedSession ? _trayConnectedIcon ?? _trayDefaultIcon : _trayDefaultIcon;
        _trayIcon.Text = _vm.HasConnectedSession ? "VellaVan - connected" : "VellaVan";
        _trayConnectItem.Text = _vm.HasConnectedSession ? _vm.Texts["disconnect"] : _vm.Texts["connect"];
        _traySettingsItem.Text = _vm.Texts["settings"];
        _trayExitItem.Text = _vm.Texts["exit_program"];
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only session state and language affect the tray, so other property changes are ignored;
        // Dispatcher.Invoke moves the update onto the UI thread when the event is raised
        // elsewhere.
        if (e.PropertyName is nameof(MainViewModel.HasConnectedSession) or nameof(MainViewModel.Language))
        {
            Dispatcher.Invoke(UpdateTrayAppearance);
        }
    }

    /// <summary>
    /// The resource is copied into memory and the icon cloned before the using blocks end, so the
    /// caller owns the returned icon while the stream and temporary icon are disposed here.
    /// </summary>
    private static DrawingIcon? LoadIconFromResource(string uriString)
    {
        var resource = System.Windows.Application.GetResourceStream(new Uri(uriString));
        if (resource is null)
        {
            return null;
        }

        using var stream = new MemoryStream();
        resource.Stream.CopyTo(stream);
        stream.Position = 0;
        using var icon = new DrawingIcon(stream);
        return (DrawingIcon)icon.Clone();
    }

    // Clicking empty client area gives keyboard focus to a tiny invisible
    // button.
    private void Window_PreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (SearchTextBox is null)
        {
            return;
        }

        // Let form controls keep normal mouse/keyboard semantics.
        if (ShouldPreserveFocusForClick(e.OriginalSource as DependencyObject))
        {
            return;
        }

        // The search box drops its selection and moves its caret to the start before it loses
        // focus, so it is left without highlighted text.
        SearchTextBox.SelectionLength = 0;
        SearchTextBox.CaretIndex = 0;
        // Focus is cleared and then handed to the focus sink, so typing no longer goes to the
        // control that had it.
        Keyboard.ClearFocus();
        if (FocusSink is not null)
        {
            FocusSink.Focus();
            Keyboard.Focus(FocusSink);
        }
    }

    private static bool ShouldPreserveFocusForClick(DependencyObject? source)
    {
        while (source is not null)
        {
            // Any Control or Hyperlink on the path up from the clicked element keeps its own focus
            // behaviour. The window, scroll viewers and plain item lists are Controls that only hold
            // the layout, so they don't count. Only clicks on bare layout or text take focus away.
            if ((source is System.Windows.Controls.Control and not Window and not ScrollViewer && source.GetType() != typeof(ItemsControl)) || source is Hyperlink)
            {
                return true;
            }

            // Walks up through content elements and visuals until the root, whose parent is null;
            // reaching it means the click landed on bare layout.
            source = GetParentObject(source);
        }

        return false;
    }

    /// <summary>
    /// Content elements such as Run and Hyperlink are not Visuals, so their logical parent is used;
    /// VisualTreeHelper.GetParent throws for them.
    /// </summary>
    private static DependencyObject? GetParentObject(DependencyObject source)
    {
        if (source is FrameworkContentElement contentElement)
        {
            return contentElement.Parent;
        }

        return VisualTreeHelper.GetParent(source);
    }

    private void SearchTextBox_GotKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        // Whenever focus enters or leaves, the caret goes to the start with nothing selected, so
        // the field never gains or loses focus with text highlighted.
        SearchTextBox.CaretIndex = 0;
        SearchTextBox.SelectionLength = 0;
    }

    private void SearchTextBox_LostKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        SearchTextBox.SelectionLength = 0;
        SearchTextBox.CaretIndex = 0;
    }

    private void DomainMessageTextBlock_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // Double-clicking a client message must not select the text.
        if (e.ClickCount > 1)
            e.Handled = true;
    }

    private void DomainMessageHyperlink_Click(object? sender, RoutedEventArgs e)
    {
        // Hyperlinks are intentionally disabled in client messages.
        e.Handled = true;
    }

    private void CountryCard_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        // Only cards for groups with more than one server expand; single-server cards ignore the
        // click.
        if (sender is not FrameworkElement fe
            || fe.DataContext is not CountryServerGroup { HasMultipleServers: true } group)
        {
            return;
        }

        // A click inside a button on the card is left to that button, so it does not also toggle
        // the group.
        if (HasAncestor<System.Windows.Controls.Button>(e.OriginalSource as DependencyObject))
        {
            return;
        }

        if (_vm.ToggleGroupExpandCommand.CanExecute(group))
        {
            _vm.ToggleGroupExpandCommand.Execute(group);
            // Marked handled once the group is toggled, so parent elements don't act on the same
            // release.
            e.Handled = true;
        }
    }

    private static bool IsDescendantOf(DependencyObject? source, DependencyObject ancestor)
    {
        var current = source;
        while (current is not null)
        {
            if (ReferenceEquals(current, ancestor))
                return true;
            current = GetLogicalOrVisualParent(current);
        }

        return false;
    }

    /// <summary>
    /// Visual and Visual3D nodes follow the visual tree; other nodes, such as text elements, follow
    /// the logical tree, so a walk that starts at a Run still reaches its containing control.
    /// </summary>
    private static DependencyObject? GetLogicalOrVisualParent(DependencyObject source)
    {
        if (source is Visual || source is Visual3D)
            return VisualTreeHelper.GetParent(source);

        return System.Windows.LogicalTreeHelper.GetParent(source);
    }

    /// <summary>
    /// Stops at the first node of type T while walking the same mixed tree as
    /// GetLogicalOrVisualParent up to the root.
    /// </summary>
    private static bool HasAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        var current = source;
        while (current is not null)
        {
            if (current is T)
                return true;
            current = GetLogicalOrVisualParent(current);
        }

        return false;
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Minimizing hides to the tray only when the setting is on; otherwise the window minimizes
        // to the taskbar as usual.
        if (WindowState == WindowState.Minimized && _vm.IsMinimizeToTrayEnabled)
        {
            HideToTray();
        }
    }

    /// <summary>
    /// TrayIcon_MouseClick reads ShowInTaskbar being false as the window sitting in the tray.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        ShowInTaskbar = false;
    }

    private void ShowFromTray()
    {
        // Opacity is reset in case the window is still transparent from an autostart launch.
        Opacity = 1;
        Show();
        ShowInTaskbar = true;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        else
        {
            WindowState = WindowState.Normal;
        }

        // A redraw and layout pass run before Activate, so the window is laid out when it takes
        // focus.
        InvalidateVisual();
        UpdateLayout();
        Activate();
    }

    /// <summary>
    /// Setting and then clearing Topmost raises the window above the others once without leaving it
    /// always on top.
    /// </summary>
    public void PresentFromSecondLaunch()
    {
        ShowFromTray();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void OnExitRequested()
    {
        // Runs on the UI thread whatever thread raised the request; _allowClose is set before
        // Close so OnClosing performs the real shutdown instead of hiding.
        Dispatcher.Invoke(() =>
        {
            _allowClose = true;
            Close();
        });
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing hides the window to the tray unless the app is really
        // exiting or Windows is shutting down.
        var isAppSessionEnding = System.Windows.Application.Current is App { IsSystemSessionEnding: true };
        // A close is forced when the message hook saw a session-end message, the runtime has begun
        // shutting down, or the App reports its session ending.
        var isForceClosing = _isSystemShutdown || Environment.HasShutdownStarted || isAppSessionEnding;
        if (!_allowClose && !isForceClosing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        // Real close: geometry is saved, and the view-model handler is removed so no tray update
        // reaches a disposed icon. The icon and its images are then disposed, and the view model
        // shuts down last.
        SaveWindowBounds();
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _trayIcon?.Dispose();
        _trayIcon = null;
        _trayDefaultIcon?.Dispose();
        _trayConnectedIcon?.Dispose();
        _trayDefaultIcon = null;
        _trayConnectedIcon = null;
        _vm.Shutdown();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The null-conditional calls do nothing when the fields are already null, as they are
        // after OnClosing's cleanup.
        _trayIcon?.Dispose();
        _trayIcon = null;
        _trayDefaultIcon?.Dispose();
        _trayConnectedIcon?.Dispose();
        _trayDefaultIcon = null;
        _trayConnectedIcon = null;
    }
}
