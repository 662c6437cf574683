/*
 * Hosts a WebView2 page inside a WPF window and bridges it to a LauncherSession. JSON messages
 * from the page carry an "action" field, which is routed either to window operations or to session
 * calls. Session messages, game state, window state and remote-data replies go back to the page as
 * camel-cased JSON. Startup runs on Loaded: it prepares a per-install browser profile, limits
 * navigation to one virtual host, creates the session and then applies command-line flags. A
 * two-second timer polls whether the game is running and pushes only changes. Win32 interop
 * removes resizing and maximizing and starts native drags.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace QuaroFen;

/// <summary>
/// Native window that hosts the HTML/CSS/JS launcher UI (WebView2).
/// Maps web message actions to LauncherSession and posts UI messages back.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Camel-case naming turns C# properties such as RequestId into requestId, so the page reads
    /// JavaScript-style keys from every serialized reply.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Created only after the WebView is ready, so handlers check it for null; session actions that
    /// arrive earlier are dropped.
    /// </summary>
    private LauncherSession? _session;
    private DispatcherTimer? _gameWatch;
    /// <summary>
    /// Last running state sent to the page. It is null until the first poll, so the first result
    /// never equals it and is always posted.
    /// </summary>
    private bool? _gameRunning;
    /// <summary>
    /// Reentrancy flag: a tick or forced request that arrives while a poll is still awaiting is
    /// skipped, not queued.
    /// </summary>
    private bool _gameWatchBusy;

    // Win32 window styles and messages.
    private const int GWL_STYLE = -16;
    /// <summary>
    /// Style bits are 64-bit values because the style word is read and written through the
    /// pointer-sized accessors and widened with ToInt64.
    /// </summary>
    private const long WS_MAXIMIZEBOX = 0x00010000L;
    private const long WS_MINIMIZEBOX = 0x00020000L;
    private const long WS_THICKFRAME  = 0x00040000L;
    private const long WS_SYSMENU     = 0x00080000L;
    private const int WM_SYSCOMMAND = 0x0112;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int WM_NCLBUTTONDBLCLK = 0x00A3;
    /// <summary>
    /// These are compared after wParam is masked with 0xFFF0 in WndProc, because the low four bits
    /// of a system command are used by the system.
    /// </summary>
    private const int SC_SIZE = 0xF000;
    private const int SC_MAXIMIZE = 0xF030;
    private const int HTCAPTION = 0x0002;
    private const int VK_LBUTTON = 0x01;

    // Rounded corners for the window.
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    const int DWMWCP_ROUND = 2;

    /// <summary>
    /// Set in OnSourceInitialized. While it stays zero, BeginWindowDrag does nothing.
    /// </summary>
    private IntPtr _hwnd;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// The returned HRESULT is ignored, and the caller wraps the call in try/catch. An exception
    /// from the native call therefore leaves square corners instead of breaking initialization.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Sizes the window before it is shown, then wires events. SourceInitialized needs the native
    /// handle, Loaded starts the WebView, and Closing stops the session's guard.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        FitToWorkArea();
        SourceInitialized += OnSourceInitialized;
        Loaded += async (_, _) => await StartAsync();
        StateChanged += OnWindowStateChanged;
        Closing += (_, _) => _session?.StopGuard();
    }

    /// <summary>
    /// Runs startup in a fixed order: profile folder, WebView2 environment, settings and navigation
    /// lock, page load, then the session, the game poll and the command-line actions.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            // An environment variable can name an explicit profile folder. Empty or whitespace
            // text falls back to the hashed default.
            var userDataFolder = Environment.GetEnvironmentVariable("L2BRISATO_WEBVIEW_USER_DATA");
            if (string.IsNullOrWhiteSpace(userDataFolder))
            {
                // Hash by app root so separate installs never share a profile.
                var appHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(AppContext.BaseDirectory)))
                    [..16];
                // Convert.ToHexString yields uppercase hex, and the [..16] slice keeps 16
                // characters (the first 8 bytes of the hash) as the folder name under local
                // application data.
                userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "L2Brisato", "webview", appHash);
            }

            // CreateDirectory does nothing when the folder exists, so repeated launches reuse the
            // same profile.
            Directory.CreateDirectory(userDataFolder);

            // Lets the page start audio without a prior click.
            var environmentOptions = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
            };
            var environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: environmentOptions);

            // Only a missing runtime is caught below. After the message box the window closes and
            // the rest of startup is skipped.
            await WebView.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                "Microsoft Edge WebView2 Runtime is required to display the L2BRISATO launcher.\n\n" +
                "Install it from https://aka.ms/webview2runtime then open the launcher again.\n" +
                "Windows 11 usually already includes it.",
                "L2BRISATO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Close();
            return;
        }

        // Page files are served from the Ui folder next to the executable through a virtual host,
        // so the page loads over an https origin instead of file paths.
        var uiRoot = Path.Combine(AppContext.BaseDirectory, "Ui");
        // Turns off the context menu, developer tools, status bar and host objects, leaving web
        // messages as the only channel between page and host.
        WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        WebView.CoreWebView2.Settings.AreHostObjectsAllowed = false;
        WebView.CoreWebView2.Settings.IsWebMessageEnabled = true;
        WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "app.l2nyra.local",
            uiRoot,
            CoreWebView2HostResourceAccessKind.Allow);
        // Any navigation outside the virtual host root is cancelled, so the view can only show the
        // local UI.
        WebView.CoreWebView2.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith("https://app.l2nyra.local/", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
            }
        };
        // Every window-open request is suppressed and replaced by the session's "website" link,
        // whatever URL the page asked for.
        WebView.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            _session?.OpenOfficialLink("website");
        };
        WebView.CoreWebView2.WebMessageReceived += OnWebMessage;

        // Navigation starts before the session exists. In between, only window actions from the
        // page take effect.
        WebView.CoreWebView2.Navigate("https://app.l2nyra.local/index.html");

        // The callback goes through Dispatcher.Invoke, so messages raised on other threads still
        // reach CoreWebView2 on the UI thread.
        _session = new LauncherSession(msg => Dispatcher.Invoke(() => Post(msg)));
        StartGameWatch();

        var args = Environment.GetCommandLineArgs();
        // --repair replaces the normal start and also skips the --update check; --play is honored
        // in either case.
        if (args.Any(a => a.Equals("--repair", StringComparison.OrdinalIgnoreCase)))
            await _session.RepairAsync();
        else
        {
            await _session.StartAsync();

            if (args.Any(a => a.Equals("--update", StringComparison.OrdinalIgnoreCase)))
                await _session.CheckForUpdatesAsync();
        }

        if (args.Any(a => a.Equals("--play", StringComparison.OrdinalIgnoreCase)))
        {
            // A fixed 800 ms pause before Play, after the startup calls have completed.
            await Task.Delay(800);
            _session.Play();
        }
    }

    // Polls whether the game is running and pushes GAME_STATE on a change
    // (or always when forced). Failures are ignored.
    private void StartGameWatch()
    {
        _gameWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Ticks run on the UI thread, and the async handler returns at its first await. The busy
        // flag in PushGameStateAsync is what keeps polls from overlapping.
        _gameWatch.Tick += async (_, _) => await PushGameStateAsync(force: false);
        _gameWatch.Start();
        // A second Closing handler besides the constructor's; it stops the timer when the window
        // starts closing.
        Closing += (_, _) => _gameWatch?.Stop();
    }

    /// <summary>
    /// Checks the game on a thread-pool thread, then resumes on the UI thread to update state and
    /// post. Example: previous true, poll true. With force false it returns without posting; with
    /// force true it posts GAME_STATE again but logs nothing.
    /// </summary>
    private async Task PushGameStateAsync(bool force)
    {
        // Skips when startup has not finished or a previous poll is still in flight.
        if (_session is null || WebView.CoreWebView2 is null || _gameWatchBusy)
            return;
        _gameWatchBusy = true;
        try
        {
            // Local copy, so the background call and the later logging use the same session
            // instance.
            var session = _session;
            var running = await Task.Run(session.IsGameRunning);
            if (!force && running == _gameRunning)
                return;
            // Logging only on a real change keeps forced refreshes out of the log.
            if (running != _gameRunning)
                session.LogUi("GAME", $"running={running.ToString().ToLowerInvariant()}");
            _gameRunning = running;
            // Checked again after the await because the poll resumes later.
            if (WebView.CoreWebView2 is not { } core)
                return;
            var msg = new { type = "GAME_STATE", running };
            core.PostWebMessageAsJson(JsonSerializer.Serialize(msg, Json));
        }
        catch
        {
            // Failures are ignored; the UI keeps the last value.
        }
        finally
        {
            _gameWatchBusy = false;
        }
    }

    // Maximizing is not supported: restore instead.
    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Setting WindowState raises StateChanged again with Normal. That second pass posts
        // WINDOW_STATE with isMinimized false.
        if (WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Normal;
            return;
        }

        if (WebView.CoreWebView2 is null)
            return;
        var msg = new { type = "WINDOW_STATE", isMinimized = WindowState == WindowState.Minimized };
        WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(msg, Json));
    }

    /// <summary>
    /// Reads the "action" string from the page's JSON; a missing or null action becomes empty and
    /// matches no case. Window actions are tried first so they work before the session exists. Most
    /// session calls are started without awaiting, so their results come back later through the
    /// session callback.
    /// </summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        var root = doc.RootElement;
        var action = root.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";

        if (HandleWindowAction(action))
            return;

        if (_session is null)
            return;

        switch (action)
        {
            case "checkForUpdates":
                _ = _session.CheckForUpdatesAsync();
                break;
            case "repair":
                _ = _session.RepairAsync();
                break;
            case "installGame":
                _ = _session.InstallGameAsync();
                break;
            case "pickFolder":
                PickFolder();
                break;
            case "play":
                _session.Play();
                break;
            case "openOfficialLink":
                // A missing parameter is passed on as an empty string instead of being rejected
                // here.
                var kind = root.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "";
                _session.OpenOfficialLink(kind);
                break;
            case "openUrl":
                var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                _session.OpenHttpsBrisatoUrl(url);
                break;
            case "refreshStatus":
                _ = _session.RefreshServerStatusAsync();
                break;
            case "guardStatus":
                _session.PushGuardStatus();
                break;
            case "gameState":
                // Lets the page request the current state on demand; force makes it post even when
                // nothing changed.
                _ = PushGameStateAsync(force: true);
                break;
            case "audioLog":
                // Only here is the value's kind checked, so a number or object logs as empty text.
                var audioMsg = root.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : "";
                _session.LogUi("AUDIO", audioMsg);
                break;
            case "getRemoteData":
                // The request id is echoed back in the reply so the page can match it to its
                // request.
                _ = PostRemoteDataAsync(
                    root.TryGetProperty("kind", out var rk) ? rk.GetString() ?? "" : "",
                    root.TryGetProperty("requestId", out var rr) ? rr.GetString() ?? "" : "");
                break;
        }
    }

    /// <summary>
    /// Shows a modal folder dialog; cancelling or a blank choice changes nothing. A rejected folder
    /// shows the session's error text, and an accepted one reruns the session's StartAsync against
    /// the new root.
    /// </summary>
    private void PickFolder()
    {
        if (_session is null)
            return;

        var dialog = new OpenFolderDialog
        {
            Title = "Choose the L2Brisato game folder"
        };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName))
            return;

        if (!_session.TrySetClientRoot(dialog.FolderName, out var error))
        {
            MessageBox.Show(error, "L2BRISATO", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _ = _session.StartAsync();
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the UI thread, where CoreWebView2 must be used. FetchAsync
    /// turns fetch failures into a reply with Ok false, so a failed fetch still produces an answer.
    /// </summary>
    private async Task PostRemoteDataAsync(string kind, string requestId)
    {
        var reply = await RemoteData.FetchAsync(kind, requestId).ConfigureAwait(true);

        if (WebView.CoreWebView2 is null)
            return;

        WebView.CoreWebView2.PostWebMessageAsJson(
            JsonSerializer.Serialize(reply, Json));
    }

    /// <summary>
    /// Session messages are dropped while the WebView is not yet created; nothing is queued for
    /// later.
    /// </summary>
    private void Post(UiMessage msg)
    {
        if (WebView.CoreWebView2 is null)
            return;

        WebView.CoreWebView2.PostWebMessageAsJson(
            JsonSerializer.Serialize(msg, Json));
    }

    // Clamp the window to the work area and lower the Min* floors so it
    // still fits on smaller screens.
    private void FitToWorkArea()
    {
        // Example: a window 1200 units wide on a 1024-wide work area. MinWidth first drops to at
        // most 1024, then Width becomes 1024, so the width never falls below the floor.
        var work = SystemParameters.WorkArea;
        if (Width > work.Width)
        {
            MinWidth = Math.Min(MinWidth, work.Width);
            Width = work.Width;
        }

        if (Height > work.Height)
        {
            MinHeight = Math.Min(MinHeight, work.Height);
            Height = work.Height;
        }
    }

    /// <summary>
    /// Runs once the native handle exists, which the style change, the message hook and the corner
    /// preference all need.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new WindowInteropHelper(this).Handle;
        if (_hwnd == IntPtr.Zero)
            return;

        // Keep the system menu and minimize box; drop the resize frame and
        // the maximize box.
        var style = GetWindowLongPtr(_hwnd, GWL_STYLE).ToInt64();
        // The OR keeps the system menu and minimize box whatever the XAML set. The AND-NOT clears
        // the resize frame and maximize bits, so the edges cannot be dragged to resize.
        style |= WS_SYSMENU | WS_MINIMIZEBOX;
        style &= ~(WS_THICKFRAME | WS_MAXIMIZEBOX);
        SetWindowLongPtr(_hwnd, GWL_STYLE, new IntPtr(style));

        // Swallow maximize/size system commands and caption double-clicks.
        HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);

        try
        {
            // Passed by reference, as the native signature takes a pointer to the value.
            int pref = DWMWCP_ROUND;
            DwmSetWindowAttribute(_hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
        }
        catch { }
    }

    /// <summary>
    /// Setting handled stops WPF's default processing, so a caption double-click or a maximize or
    /// size system command does nothing. Other messages pass through untouched.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_SYSCOMMAND)
        {
            // Example: wParam 0xF032 masks to 0xF030 and counts as maximize.
            var sys = (int)(wParam.ToInt64() & 0xFFF0);
            if (sys == SC_MAXIMIZE || sys == SC_SIZE)
                handled = true;
        }
        else if (msg == WM_NCLBUTTONDBLCLK)
        {
            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Returns true for the three window actions, so OnWebMessage stops there without needing a
    /// session.
    /// </summary>
    private bool HandleWindowAction(string action)
    {
        switch (action)
        {
            case "windowMinimize":
                WindowState = WindowState.Minimized;
                return true;
            case "windowClose":
                // Close and the drag start are deferred with BeginInvoke, so they run after the
                // web-message handler returns rather than inside it.
                Dispatcher.BeginInvoke(Close);
                return true;
            case "windowDrag":
                Dispatcher.BeginInvoke(BeginWindowDrag);
                return true;
            default:
                return false;
        }
    }

    // Start a native caption move only while the primary mouse button is
    // physically down, so a stale drag request is ignored.
    private void BeginWindowDrag()
    {
        if (_hwnd == IntPtr.Zero || WindowState != WindowState.Normal)
            return;
        // The high bit of GetAsyncKeyState is set while the key is down.
        if ((GetAsyncKeyState(VK_LBUTTON) & 0x8000) == 0)
            return;
        // Releasing capture and sending a caption button-down hands the move to the system's own
        // drag loop, which follows the mouse until the button is released.
        ReleaseCapture();
        SendMessage(_hwnd, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
    }
}
