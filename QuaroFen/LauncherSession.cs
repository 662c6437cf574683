/*
 * Runs the launcher for one UI: it loads the configuration, resolves the game folder and builds
 * the download, update, bootstrap and game-start helpers around that folder. On start it tries a
 * launcher self-update, then runs the check pipeline. The pipeline merges the bundled inventory
 * with the remote manifest and checks files. It then offers a full install, repairs broken files
 * from the base archive or from per-file URLs, or marks the client ready. All state lives in
 * private fields and reaches the UI only as UiMessage snapshots passed to the constructor's
 * callback, while a guard client reports its own status in the background.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;

using QuaroFen.Core;
using QuaroFen.Core.Configuration;
using QuaroFen.Core.Game;
using QuaroFen.Core.Guard;
using QuaroFen.Core.Logging;
using QuaroFen.Core.Manifest;
using QuaroFen.Core.Net;
using QuaroFen.Core.Status;
using QuaroFen.Core.Update;

namespace QuaroFen;

public sealed class LauncherSession
{
    private readonly LauncherConfig _config;
    /// <summary>
    /// The path that TrySetClientRoot saves to: the dev file when it exists beside the executable,
    /// otherwise launcher-config.json. Which file was actually read is decided inside
    /// LoadFromDirectory.
    /// </summary>
    private readonly string _configPath;
    private readonly string _exeDir;
    /// <summary>
    /// The root and the helpers below it are not readonly because TrySetClientRoot rebuilds all of
    /// them; each helper is bound to the root and log it was created with.
    /// </summary>
    private string _clientRoot;
    private LauncherLog _log;
    private readonly HttpClient _http;
    private readonly ManifestClient _manifestClient;
    private DownloadManager _downloads;
    private UpdateEngine _engine;
    private GameLauncher _game;
    private BaseClientBootstrap _bootstrap;
    private readonly ServerStatusChecker _status;
    private readonly SelfUpdateService _selfUpdate;
    private readonly Action<UiMessage> _emit;
    /// <summary>
    /// _manifest is the merge of the bundled inventory and the remote manifest, _inventory is the
    /// bundled one loaded on each run, and _remote is the downloaded one. Only runs whose remote
    /// download succeeds set _manifest and _remote.
    /// </summary>
    private ClientManifest? _manifest;
    private ClientManifest? _inventory;
    private ClientManifest? _remote;
    /// <summary>
    /// Forward-slash paths that the merge took from the remote manifest, compared
    /// case-insensitively. Broken files in this set are repaired by per-file download and all
    /// others from the base client archive.
    /// </summary>
    private HashSet<string> _remotePatchPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _busy keeps pipeline runs and folder changes from overlapping. _ready, _installRequired and
    /// _updateAvailable pick the last message a run pushes, in that order of priority.
    /// </summary>
    private bool _busy;
    private bool _ready;
    /// <summary>
    /// True only after the remote manifest downloaded on the latest run; both PLAY and ReadyPolicy
    /// require it.
    /// </summary>
    private bool _remoteSynced;
    private bool _updateAvailable;
    private bool _installRequired;
    private bool _installResume;
    /// <summary>
    /// Only a mandatory launcher update sets this, and nothing in this class clears it, so once set
    /// it keeps PLAY disabled for the rest of the session.
    /// </summary>
    private bool _launcherUpdateBlocking;
    private string _phase = "CHECKING";
    private string _statusText = "CHECKING...";
    private string _detail = "";
    private string _serverMode = "unknown";
    private int? _players;
    /// <summary>
    /// Package sizes come from the BaseClient entry of the latest manifest captured. The disk
    /// figures are in bytes and are shown by the UI and in the install text.
    /// </summary>
    private long _packageBytes;
    private long _uncompressedBytes;
    private long _requiredDisk;
    private long _availableDisk;
    private string _errorCode = "";
    /// <summary>
    /// These stay null until StartGuard creates them, and remain null when the guard is disabled or
    /// its URL is rejected.
    /// </summary>
    private GuardClient _guard;
    private CancellationTokenSource _guardCts;
    private HttpClient _guardHttp;

    public LauncherSession(Action<UiMessage> emit)
    {
        _emit = emit;
        // AppContext.BaseDirectory ends with a separator; trimming it gives a plain folder path
        // for the Path.Combine calls and relative client roots.
        _exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var devPath = Path.Combine(_exeDir, "launcher-config.dev.json");
        _configPath = File.Exists(devPath) ? devPath : Path.Combine(_exeDir, "launcher-config.json");
        _config = LauncherConfig.LoadFromDirectory(_exeDir);
        // _localVersion is readonly but declared below the constructor, so it can only be assigned
        // here, before the log line that reports it.
        _localVersion = ResolveLocalVersion(_config.LauncherVersion);
        _clientRoot = ResolveClientRoot(_exeDir, _config.ClientRoot);
        // Logs are written under the client root, so the root has to be resolved before the log
        // exists.
        _log = new LauncherLog(Path.Combine(_clientRoot, "LauncherLogs"));
        _log.Info($"Launcher started version={_localVersion} clientRoot={_clientRoot}");
        // This client and its six-hour timeout value are shared by the manifest, download and
        // self-update helpers, so long base-package downloads run on the same connection settings.
        _http = Ipv4Http.Create(TimeSpan.FromHours(6));
        _manifestClient = new ManifestClient(_http, _log);
        _downloads = new DownloadManager(_http, _log);
        _engine = new UpdateEngine(_clientRoot, _log, _downloads);
        _game = new GameLauncher(_clientRoot, _log);
        _bootstrap = new BaseClientBootstrap(_clientRoot, _exeDir, _config.GameExecutable, _downloads, _log);
        _status = new ServerStatusChecker();
        _selfUpdate = new SelfUpdateService(_http, _log);
    }

    private readonly string _localVersion;

    private static string ResolveLocalVersion(string? configured)
    {
        var asm = typeof(App).Assembly.GetName().Version;
        if (asm is { Major: >= 0 } && asm.Major + asm.Minor + asm.Build > 0)
            return $"{asm.Major}.{asm.Minor}.{asm.Build}";
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;
        return "0.0.0";
    }

    public string ClientRoot => _clientRoot;
    public LauncherConfig Config => _config;

    /// <summary>
    /// Refused while a pipeline run is busy, because the helpers being replaced may be in use. The
    /// config is saved before any field changes. Ready and synced are then cleared, so PLAY stays
    /// off until the caller runs a new check; this method does not start one.
    /// </summary>
    public bool TrySetClientRoot(string folder, out string error)
    {
        error = "";
        if (_busy)
        {
            error = "Wait for the current check to finish.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            error = "Choose an existing folder for the game files.";
            return false;
        }

        var root = Path.GetFullPath(folder);
        _config.ClientRoot = root;
        LauncherConfig.Save(_configPath, _config);
        _clientRoot = root;
        // The log moves into the new root, and the download manager is rebuilt so it and the other
        // helpers write to the new log.
        _log = new LauncherLog(Path.Combine(_clientRoot, "LauncherLogs"));
        _downloads = new DownloadManager(_http, _log);
        _engine = new UpdateEngine(_clientRoot, _log, _downloads);
        _game = new GameLauncher(_clientRoot, _log);
        _bootstrap = new BaseClientBootstrap(_clientRoot, _exeDir, _config.GameExecutable, _downloads, _log);
        _ready = false;
        _remoteSynced = false;
        _log.Info($"ClientRoot set to {_clientRoot}");
        Push("STATUS_CHANGED");
        return true;
    }

    /// <summary>
    /// Joins the configured path to the executable folder. For example, with the launcher in
    /// C:\L\Launcher and no setting, "..\Game" resolves to C:\L\Game. A rooted configured path
    /// replaces the executable folder entirely, because Path.Combine discards the first part.
    /// </summary>
    private static string ResolveClientRoot(string exeDir, string? configured)
    {
        var relative = string.IsNullOrWhiteSpace(configured) ? @"..\Game" : configured;
        return Path.GetFullPath(Path.Combine(exeDir, relative));
    }

    /// <summary>
    /// Order matters here. Leftover self-update backups are cleaned, the server status refresh runs
    /// without being awaited, and the guard starts. Then a pending launcher update may shut the app
    /// down before any file check. The check that follows is Quick without auto-repair, so startup
    /// only reports state and never downloads game files.
    /// </summary>
    public async Task StartAsync()
    {
        SelfUpdateService.CleanupBackup(_exeDir);
        _ = RefreshServerStatusAsync();
        StartGuard();

        if (await TryApplyLauncherUpdateAsync())
            return;

        await RunPipelineAsync(CheckMode.Quick, autoRepair: false);
    }

    /// <summary>
    /// Returns true only when a new launcher executable was extracted, handed to the external
    /// updater and the app asked to shut down. A missing URL, an unreachable endpoint or a remote
    /// version that is not newer all return false, so the normal check continues.
    /// </summary>
    private async Task<bool> TryApplyLauncherUpdateAsync()
    {
        if (string.IsNullOrWhiteSpace(_config.LauncherVersionUrl))
            return false;

        LauncherVersionInfo? remote;
        try
        {
            remote = await _selfUpdate.FetchAsync(_config.LauncherVersionUrl, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.Warn($"Launcher version endpoint unavailable: {ex.Message}");
            return false;
        }

        if (remote is null || !VersionUtil.IsNewer(remote.Version, _localVersion))
        {
            _log.Info($"Launcher version current local={_localVersion} remote={remote?.Version ?? "none"}");
            return false;
        }

        // The blocking flag is set before the download, so a failed mandatory update leaves PLAY
        // disabled.
        if (remote.Mandatory)
            _launcherUpdateBlocking = true;

        _phase = "UPDATING_LAUNCHER";
        _statusText = "UPDATE AVAILABLE";
        _detail = $"New version available: {remote.Version}\nDownloading launcher update...";
        Push("UPDATING_LAUNCHER");

        try
        {
            var newExe = await _selfUpdate.DownloadAndExtractAsync(
                remote,
                _exeDir,
                new Progress<UpdateProgress>(OnProgress),
                CancellationToken.None);

            _selfUpdate.StartExternalUpdater(newExe, _exeDir);
            Application.Current.Shutdown();
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Launcher self-update failed", ex);
            // A failed optional update only changes the status text, and startup continues with
            // the current version.
            if (remote.Mandatory)
                Fail("LAUNCHER_UPDATE", "A required launcher update could not be installed. PLAY is disabled until the update succeeds.");
            else
            {
                _statusText = "Launcher update skipped";
                _detail = $"Could not install launcher {remote.Version}. Continuing with {_localVersion}.";
                Push("STATUS_CHANGED");
            }
            return false;
        }
    }

    /// <summary>
    /// Runs at most once, guarded by the null check on _guard. The fingerprint lambda reads
    /// _clientRoot each time it is called, so it follows a later folder change. The loop runs on
    /// the thread pool until StopGuard cancels its token.
    /// </summary>
    private void StartGuard()
    {
        if (_guard != null || !_config.Guard.Enabled)
        {
            if (!_config.Guard.Enabled)
                _log.Info("[GUARD] disabled by launcher-config.json");
            return;
        }

        var baseUrl = ResolveGuardUrl();
        if (baseUrl == null)
        {
            // With the URL rejected, no guard client exists, and PushGuardStatus reports the
            // disabled state instead.
            _log.Warn("[GUARD] GuardApiUrl rejected (must be https on game.example)");
            return;
        }

        _guardHttp = Ipv4Http.Create(TimeSpan.FromSeconds(15));
        _guardCts = new CancellationTokenSource();
        _guard = new GuardClient(
            _guardHttp,
            baseUrl,
            _localVersion,
            MachineId.GetHash,
            () => ClientFingerprint.Compute(_clientRoot),
            CountGameProcesses,
            _log,
            PushGuardStatus);

        var ct = _guardCts.Token;
        _ = Task.Run(() => _guard.RunAsync(ct));
        PushGuardStatus(_guard.Status);
    }

    /// <summary>
    /// The environment variable wins when its trimmed value passes IsAllowedBaseUrl. An env value
    /// that fails the check falls through to the config value or the built-in default, and null is
    /// returned only when that also fails.
    /// </summary>
    private string? ResolveGuardUrl()
    {
        var env = Environment.GetEnvironmentVariable("L2BRISATO_GUARD_API");
        if (!string.IsNullOrWhiteSpace(env) && GuardClient.IsAllowedBaseUrl(env.Trim()))
            return env.Trim();

        var configured = string.IsNullOrWhiteSpace(_config.GuardApiUrl)
            ? "https://api.game.example/api/v1/guard/"
            : _config.GuardApiUrl.Trim();
        return GuardClient.IsAllowedBaseUrl(configured) ? configured : null;
    }

    /// <summary>
    /// Process names are given without the .exe extension, as GetProcessesByName expects. The
    /// counts for both names are added together, and each Process object is disposed because only
    /// the count is needed.
    /// </summary>
    private static int CountGameProcesses()
    {
        var count = 0;
        foreach (var name in new[] { "l2", "L2.bin" })
        {
            var procs = Process.GetProcessesByName(name);
            count += procs.Length;
            foreach (var p in procs)
                p.Dispose();
        }
        return count;
    }

    /// <summary>
    /// Called by the UI to ask for the current guard state; without a guard client it reports
    /// Disabled.
    /// </summary>
    public void PushGuardStatus()
    {
        var status = _guard?.Status ?? new GuardStatus(GuardState.Disabled, "disabled");
        PushGuardStatus(status);
    }

    private void PushGuardStatus(GuardStatus status)
    {
        // Once StopGuard has cancelled the token, late status callbacks are dropped, so nothing is
        // emitted to the UI after shutdown begins.
        if (_guardCts?.IsCancellationRequested == true)
            return;

        _emit(new UiMessage
        {
            Type = "GUARD_STATUS",
            Status = status.State.ToString().ToLowerInvariant(),
            Detail = status.Detail,
            Version = _localVersion
        });
    }

    /// <summary>
    /// Cancels first, then gives CloseAsync 1500 ms and waits at most 1800 ms in total. Any
    /// exception is swallowed so the caller's shutdown path continues.
    /// </summary>
    public void StopGuard()
    {
        try
        {
            _guardCts?.Cancel();
            _guard?.CloseAsync(TimeSpan.FromMilliseconds(1500)).Wait(TimeSpan.FromMilliseconds(1800));
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Any error while looking for the process counts as not running.
    /// </summary>
    public bool IsGameRunning()
    {
        try { return _game.IsGameRunning(); }
        catch { return false; }
    }

    /// <summary>
    /// Control characters are removed before the 200-character cap, so a UI message cannot break a
    /// log entry across lines, and the length limit applies to the cleaned text.
    /// </summary>
    public void LogUi(string tag, string message)
    {
        var safe = new string((message ?? "").Where(c => !char.IsControl(c)).Take(200).ToArray());
        _log.Info($"[{tag}] {safe}");
    }

    /// <summary>
    /// Quick mode with auto-repair; the startup check is the same mode without repair.
    /// </summary>
    public Task CheckForUpdatesAsync() => RunPipelineAsync(CheckMode.Quick, autoRepair: true);

    /// <summary>
    /// Repair and install start the same Full, auto-repairing run; the pipeline itself decides
    /// whether a full package install is needed.
    /// </summary>
    public Task RepairAsync() => RunPipelineAsync(CheckMode.Full, autoRepair: true);

    public Task InstallGameAsync() => RunPipelineAsync(CheckMode.Full, autoRepair: true);

    /// <summary>
    /// Returns silently unless the last run ended ready, the remote manifest was synced and no
    /// launcher update is blocking, which matches the PlayEnabled flag in Snapshot. Each failure
    /// below is reported through Fail with its own error code.
    /// </summary>
    public void Play()
    {
        try
        {
            if (!_ready || !_remoteSynced || _launcherUpdateBlocking)
                return;

            var pkg = _manifest?.BaseClient;
            // A real base package (size above zero) also requires the install state on disk to say
            // complete; RememberVerifiedInstall writes that state.
            if (pkg is { SizeBytes: > 0 } && !InstallState.Load(_clientRoot).IsComplete)
            {
                Fail("CLIENT_NOT_FOUND", "The game is not fully installed yet.");
                return;
            }

            var gameExe = GameLaunchTargets.ResolveExecutable(_clientRoot);
            if (!File.Exists(gameExe))
            {
                Fail("CLIENT_NOT_FOUND", "Game executable not found. Run Check Files.");
                return;
            }

            // Missing seed files are put back before every launch, not only during checks.
            GameClientSeeds.RestoreMissing(_clientRoot, _exeDir, _log);

            _log.Info($"[PLAY] ClientRoot={Path.GetFullPath(_clientRoot)}");
            _log.Info($"[PLAY] ExePath={gameExe}");
            _log.Info($"[PLAY] WorkingDirectory={GameLaunchTargets.ResolveWorkingDirectory(_clientRoot)}");
            _log.Info($"[PLAY] Exists={File.Exists(gameExe)}");
            _game.Start();
            _detail = "Game started. Log in with your Lineage II account in the client.";
            Push("READY_TO_PLAY");
        }
        catch (FileNotFoundException ex)
        {
            _log.Error("Play failed", ex);
            Fail("CLIENT_NOT_FOUND", "Game executable not found. Run Check Files.");
        }
        catch (InvalidOperationException ex)
        {
            _log.Error("Play failed", ex);
            Fail("GAME_LAUNCH_FAILED", "Game executable not found. Run Check Files.");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _log.Error("Play failed", ex);
            Fail("GAME_LAUNCH_FAILED", "The game executable could not be started. Confirm system\\l2.exe and try again.");
        }
        catch (Exception ex)
        {
            _log.Error("Play failed", ex);
            Fail("GAME_LAUNCH_FAILED", UserMessages.For(ex));
        }
    }

    /// <summary>
    /// Maps a UI link name to a URL. Website, forum and account fall back to built-in addresses
    /// when their settings are blank. "events" and unknown names map to an empty string, which
    /// OpenHttpsBrisatoUrl ignores. "website", "register" and "discord" use the raw settings, so a
    /// null setting also opens nothing.
    /// </summary>
    public void OpenOfficialLink(string kind)
    {
        var website = (_config.WebsiteUrl ?? "https://game.example").TrimEnd('/');
        var forum = string.IsNullOrWhiteSpace(_config.ForumUrl)
            ? "https://forum.game.example/"
            : _config.ForumUrl.TrimEnd('/');
        var account = string.IsNullOrWhiteSpace(_config.AccountUrl)
            ? "https://account.game.example/"
            : _config.AccountUrl;

        var official = kind switch
        {
            "website" => _config.WebsiteUrl,
            "register" => _config.RegisterUrl,
            "account" => account,
            "discord" => _config.DiscordUrl,
            "forum" => forum,
            "tvt" => "https://forum.game.example/viewtopic.php?t=4",
            "dm" => "https://forum.game.example/viewtopic.php?t=5",
            "redlight" => "https://forum.game.example/viewtopic.php?t=6",
            "fortress" => "https://forum.game.example/viewtopic.php?t=7",
            "opening" => "https://forum.game.example/viewtopic.php?t=8",
            "events" => "",
            "ranking" => website + "/#rankings",
            "bosses" => website + "/#bosses",
            "support" => forum,
            _ => ""
        };
        OpenHttpsBrisatoUrl(official ?? "");
    }

    public void OpenHttpsBrisatoUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps ||
            (!u.Host.Equals("game.example", StringComparison.OrdinalIgnoreCase) &&
             !u.Host.EndsWith(".game.example", StringComparison.OrdinalIgnoreCase)))
        {
            _log.Warn($"Blocked unofficial link: {url}");
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = u.AbsoluteUri,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// No exception handling here; StartAsync discards this task, so a failure there is not
    /// reported through the UI.
    /// </summary>
    public async Task RefreshServerStatusAsync()
    {
        var result = await _status.GetAsync(_config);
        _serverMode = result.Mode;
        _players = result.PlayersOnline;
        Push("STATUS_CHANGED");
    }

    /// <summary>
    /// A call made while a run is in progress returns at once. Otherwise, every run resets its
    /// result flags and required disk first, so the final push reflects only this run. The try
    /// block can end early through Fail or an offline branch, and the finally block always clears
    /// _busy and sends one closing message.
    /// </summary>
    private async Task RunPipelineAsync(CheckMode mode, bool autoRepair)
    {
        if (_busy)
            return;

        _busy = true;
        _ready = false;
        _updateAvailable = false;
        _installRequired = false;
        _installResume = false;
        _errorCode = "";
        _requiredDisk = 0;
        _log.Info($"Pipeline start mode={mode} autoRepair={autoRepair}");
        Push("CHECKING");

        try
        {
            // A Quick check without repair only reads files, so it may run while the game is open;
            // Full mode or any auto-repair is refused.
            if (_game.IsGameRunning() && (mode == CheckMode.Full || autoRepair))
            {
                Fail("FILE_LOCKED", "Please close Lineage II before repairing files.");
                return;
            }

            // The bundled inventory is reloaded and its package sizes captured before the remote
            // fetch, so the install text has sizes even when offline.
            _inventory = ManifestMerge.LoadBundled(_exeDir);
            CapturePackage(_inventory);
            _statusText = "CHECKING...";
            _detail = "Fetching update information...";
            Push("CHECKING");

            ClientManifest? remote = null;
            try
            {
                remote = await _manifestClient.DownloadAsync(_config.ManifestUrl);
                _remoteSynced = true;
            }
            catch (Exception ex)
            {
                _remoteSynced = false;
                _log.Warn($"Remote manifest unavailable: {ex.Message}");
            }

            // Without a remote manifest, _remoteSynced is false, so this run cannot end ready; the
            // offline branch at most installs the base package.
            if (remote is null)
            {
                await HandleOfflineRemoteAsync(autoRepair);
                return;
            }

            _manifest = ManifestMerge.Merge(_inventory, remote, out _remotePatchPaths);
            _remote = remote;
            CapturePackage(_manifest);

            _log.Info($"Inventory merge files={_manifest.Files.Count} remotePatches={_remotePatchPaths.Count} bundled={_inventory is not null}");

            // An outdated launcher only stops the run when a mandatory launcher update is pending;
            // otherwise it is just logged.
            if (!VersionUtil.IsAtLeast(_localVersion, _manifest.LauncherMinVersion))
            {
                _log.Warn($"Game manifest launcherMinVersion={_manifest.LauncherMinVersion} local={_localVersion}");
                if (_launcherUpdateBlocking)
                {
                    Fail("LAUNCHER_UPDATE",
                        "A required launcher update must finish before PLAY.");
                    return;
                }
            }

            await SyncFilesAsync(mode, autoRepair);
        }
        catch (Exception ex)
        {
            _log.Error("Pipeline failed", ex);
            var (code, message) = UserMessages.Classify(ex);
            Fail(code, message);
        }
        finally
        {
            // _busy is cleared before this push because Snapshot disables every action while busy;
            // this last message carries the real button states. When the run ended in Fail, this
            // still pushes again, and an earlier _installRequired or _updateAvailable outranks
            // ERROR.
            _busy = false;
            if (_ready)
                Push("READY_TO_PLAY");
            else if (_installRequired)
                Push("INSTALL_REQUIRED");
            else if (_updateAvailable)
                Push("UPDATE_AVAILABLE");
            else
                Push("ERROR");
        }
    }

    /// <summary>
    /// Runs when the remote manifest is unavailable. If the bundled inventory shows the base client
    /// must be installed, a run without auto-repair just offers the install; with auto-repair it
    /// installs from the inventory's package. In every case the run then ends in PATCH_UNAVAILABLE,
    /// since remote patches cannot be checked.
    /// </summary>
    private async Task HandleOfflineRemoteAsync(bool autoRepair)
    {
        if (_bootstrap.NeedsFullPackage(_inventory))
        {
            _installResume = _bootstrap.HasIncompleteInstall();
            if (!autoRepair)
            {
                OfferInstall(_installResume
                    ? "Installation was interrupted. Click INSTALL GAME to continue."
                    : "GAME NOT INSTALLED. Click INSTALL GAME to download the official client.");
                return;
            }

            if (_inventory?.BaseClient is null)
            {
                Fail("DOWNLOAD_FAILED", "The full game package is not listed in the launcher inventory.");
                return;
            }

            await InstallBaseAsync(_inventory.BaseClient);
            Fail("PATCH_UNAVAILABLE", UserMessages.PatchUnavailable);
            return;
        }

        Fail("PATCH_UNAVAILABLE", UserMessages.PatchUnavailable);
    }

    /// <summary>
    /// Decides how much to check, then repairs and verifies. A Quick run may skip hashing entirely
    /// or check only the remote patch list. Any run that finds broken files splits them into
    /// archive repairs and per-file patch downloads, then re-checks the full merged manifest before
    /// marking ready.
    /// </summary>
    private async Task SyncFilesAsync(CheckMode mode, bool autoRepair)
    {
        var progress = new Progress<UpdateProgress>(OnProgress);
        var fingerprint = _remote is null ? "" : ManifestFingerprint.ForRemote(_remote);
        var sync = SyncState.Load(_clientRoot);
        var installState = InstallState.Load(_clientRoot);
        var incompleteInstall = _bootstrap.HasIncompleteInstall();
        var exeExists = File.Exists(GameLaunchTargets.ResolveExecutable(_clientRoot));

        // The fast path applies only in Quick mode, so Repair and Install always run a full scan.
        // It skips hashing when the recorded fingerprint of the last applied remote manifest still
        // matches and the install is complete.
        if (mode == CheckMode.Quick
            && StartupFastPath.CanSkipFullScan(
                installState.IsComplete,
                incompleteInstall,
                exeExists,
                fingerprint,
                sync.LastAppliedFingerprint))
        {
            _log.Info($"Startup fast path version={_remote?.ClientVersion} fingerprint={fingerprint}");
            GameClientSeeds.RestoreMissing(_clientRoot, _exeDir, _log);
            if (!CanMarkReady(_manifest))
            {
                Fail("CLIENT_NOT_FOUND", "The game is not fully installed yet.");
                return;
            }

            MarkReady("READY TO PLAY", 0);
            return;
        }

        // When a complete install sees a changed remote fingerprint in Quick mode, only the remote
        // file list is checked instead of the whole merged manifest. The later verify still uses
        // the full manifest.
        var checkManifest = _manifest;
        if (mode == CheckMode.Quick
            && installState.IsComplete
            && exeExists
            && !incompleteInstall
            && _remote?.Files is { Count: > 0 } remoteFiles
            && !string.Equals(fingerprint, sync.LastAppliedFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            _log.Info($"Remote manifest changed. Checking patch files only count={_remote.Files.Count}");
            checkManifest = new ClientManifest
            {
                ClientVersion = _remote.ClientVersion,
                Files = remoteFiles
            };
        }

        // With no file entries there is nothing to check, and an empty result counts as nothing
        // broken.
        var checks = checkManifest is { Files.Count: > 0 } manifestWithFiles
            ? await _engine.CheckAsync(manifestWithFiles, mode, progress)
            : new List<FileCheckResult>();
        var broken = checks.Where(r => r.NeedsRepair).ToList();
        _log.Info($"Check complete. needUpdate={broken.Count} of {checks.Count}");
        foreach (var issue in broken)
        {
            // Each failure is logged with expected and actual size and hash, plus whether the
            // entry came from the remote manifest or the bundled inventory.
            _log.Warn(
                $"Integrity fail path={issue.Entry.Path} reason={issue.Reason} " +
                $"expectedSize={issue.Entry.Size} actualSize={issue.ActualSize} " +
                $"expectedSHA256={issue.Entry.Sha256} actualSHA256={issue.ActualSha256} " +
                $"source={(_remotePatchPaths.Contains(issue.Entry.Path.Replace('\\', '/')) ? "remote-manifest" : "inventory")}");
        }

        // The bootstrap decides from the merged manifest and the check results whether the whole
        // base package is needed rather than single-file repairs.
        if (_bootstrap.NeedsFullPackage(_manifest, checks))
        {
            _installResume = _bootstrap.HasIncompleteInstall();
            if (!autoRepair)
            {
                OfferInstall(_installResume
                    ? "Installation was interrupted. Click INSTALL GAME to continue."
                    : "GAME NOT INSTALLED. Click INSTALL GAME to download the official client.");
                return;
            }

            if (_manifest?.BaseClient is null)
            {
                Fail("DOWNLOAD_FAILED", "The full game package is not listed in the update manifest.");
                return;
            }

            await InstallBaseAsync(_manifest.BaseClient);
            // After a base install the full manifest is rechecked in Full mode, so files
            // replaced by the archive are verified before anything is marked ready.
            checks = _manifest.Files.Count > 0
                ? await _engine.CheckAsync(_manifest, CheckMode.Full, progress)
                : new List<FileCheckResult>();
            broken = checks.Where(r => r.NeedsRepair).ToList();
        }

        // Nothing broken: missing seed files are restored, and the install is recorded as complete
        // before the ready policy is asked.
        if (broken.Count == 0)
        {
            var restored = GameClientSeeds.RestoreMissing(_clientRoot, _exeDir, _log);
            if (restored > 0)
                _log.Info($"Check Files restored {restored} missing client seed file(s).");

            RememberVerifiedInstall();
            _requiredDisk = 0;
            _availableDisk = DiskSpace.AvailableBytes(_clientRoot);
            if (!CanMarkReady(_manifest))
            {
                Fail("CLIENT_NOT_FOUND", "The game is not fully installed yet.");
                return;
            }

            MarkReady(mode == CheckMode.Full ? "Client files are up to date. No additional download required." : "READY TO PLAY", checks.Count);
            return;
        }

        // Files not listed by the remote manifest are repaired from the base archive, and remote
        // patch files by per-file download. The disk requirement is computed for both lists
        // together.
        var patchBroken = broken.Where(b => _remotePatchPaths.Contains(b.Entry.Path.Replace('\\', '/'))).ToList();
        var repairList = broken.Where(b => !_remotePatchPaths.Contains(b.Entry.Path.Replace('\\', '/'))).ToList();
        _requiredDisk = DiskSpace.RequiredForRepair(_clientRoot, _manifest?.BaseClient, repairList, patchBroken);
        _availableDisk = DiskSpace.AvailableBytes(_clientRoot);
        _updateAvailable = true;
        _statusText = "UPDATE AVAILABLE";
        _detail = $"{broken.Count} file(s) need update.\nRepair required: {DiskSpace.FormatBytes(_requiredDisk)}\nAvailable: {DiskSpace.FormatBytes(_availableDisk)}";
        Push("UPDATE_AVAILABLE");

        // Without auto-repair, the run stops here and ends with UPDATE_AVAILABLE.
        if (!autoRepair)
            return;

        // Checked again because the game may have been started while files were being hashed, and
        // repairs replace its files.
        if (_game.IsGameRunning())
        {
            Fail("FILE_LOCKED", "Please close Lineage II before updating.");
            return;
        }

        // The disk space check runs before any download starts.
        DiskSpace.EnsureEnough(_clientRoot, _requiredDisk);

        _phase = "DOWNLOADING";
        _statusText = mode == CheckMode.Full ? "Repairing..." : "Updating...";
        Push("DOWNLOAD_STARTED");

        if (repairList.Count > 0)
        {
            if (_manifest?.BaseClient is null)
            {
                Fail("DOWNLOAD_FAILED", "Missing base game files cannot be repaired without the client package.");
                return;
            }

            var baseRepairPaths = repairList.Select(b => b.Entry.Path).ToList();
            await _bootstrap.RepairFromArchiveAsync(_manifest.BaseClient, baseRepairPaths, progress);
        }

        if (patchBroken.Count > 0)
        {
            await _engine.RepairAsync(
                patchBroken,
                entry => ManifestClient.ResolveFileUrl(_config, entry),
                _config.MaxConcurrentDownloads,
                progress);
        }

        // The whole merged manifest is verified in Full mode, so any file that is still wrong
        // fails the run with a count.
        var verify = await _engine.CheckAsync(_manifest, CheckMode.Full, progress);
        var remainingBroken = verify.Count(v => v.NeedsRepair);
        if (remainingBroken == 0)
        {
            GameClientSeeds.RestoreMissing(_clientRoot, _exeDir, _log);
            RememberVerifiedInstall();
            _requiredDisk = 0;
            _availableDisk = DiskSpace.AvailableBytes(_clientRoot);
            if (!CanMarkReady(_manifest))
            {
                Fail("CLIENT_NOT_FOUND", "The game is not fully installed yet.");
                return;
            }

            MarkReady(mode == CheckMode.Full ? "Client files are up to date. No additional download required." : "READY TO PLAY", verify.Count);
        }
        else
            Fail("DOWNLOAD_FAILED", $"{remainingBroken} files still need repair.");
    }

    /// <summary>
    /// Fills the disk figures for the UI before checking space. A failed install is recorded on
    /// disk with its message and then rethrown, so the pipeline's catch classifies it and the next
    /// run can see the interrupted install.
    /// </summary>
    private async Task InstallBaseAsync(BaseClientPackage package)
    {
        _requiredDisk = DiskSpace.RequiredBytes(package);
        _availableDisk = DiskSpace.AvailableBytes(_clientRoot);
        DiskSpace.EnsureEnough(_clientRoot, package);

        _phase = "DOWNLOADING";
        _statusText = "Downloading game files...";
        Push("DOWNLOAD_STARTED");
        try
        {
            await _bootstrap.InstallAsync(package, new Progress<UpdateProgress>(OnProgress));
        }
        catch (Exception ex)
        {
            BaseClientBootstrap.MarkFailed(_clientRoot, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Only sets state and does not push; the pipeline's final push sends INSTALL_REQUIRED. The
    /// merged manifest's package is preferred over the bundled one when both exist.
    /// </summary>
    private void OfferInstall(string detail)
    {
        _installRequired = true;
        _ready = false;
        _updateAvailable = false;
        var pkg = _manifest?.BaseClient ?? _inventory?.BaseClient;
        if (pkg is not null)
        {
            _requiredDisk = DiskSpace.RequiredBytes(pkg);
            _availableDisk = DiskSpace.AvailableBytes(_clientRoot);
        }

        _phase = "INSTALL_REQUIRED";
        _statusText = "GAME NOT INSTALLED";
        _detail = BuildInstallDetail(detail);
        _log.Info($"Install required clientRoot={_clientRoot}");
    }

    /// <summary>
    /// Builds newline-joined text that leaves out any size that is zero. For example, a 3 GB
    /// package with no extracted size and no disk figure gives three lines: the lead, the install
    /// folder and the download size.
    /// </summary>
    private string BuildInstallDetail(string lead)
    {
        var lines = new List<string> { lead, $"Install folder: {_clientRoot}" };
        if (_packageBytes > 0)
            lines.Add($"Download size: {DiskSpace.FormatBytes(_packageBytes)}");
        if (_uncompressedBytes > 0)
            lines.Add($"Extracted size: {DiskSpace.FormatBytes(_uncompressedBytes)}");
        if (_requiredDisk > 0)
        {
            lines.Add($"Disk required (with margin): {DiskSpace.FormatBytes(_requiredDisk)}");
            lines.Add($"Disk available: {DiskSpace.FormatBytes(_availableDisk)}");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Called first for the inventory and then for the merged manifest, so merged sizes replace
    /// bundled ones. A manifest without a base client leaves the earlier values in place.
    /// </summary>
    private void CapturePackage(ClientManifest? manifest)
    {
        if (manifest?.BaseClient is not { } pkg)
            return;

        _packageBytes = pkg.SizeBytes;
        _uncompressedBytes = pkg.UncompressedBytes;
        _availableDisk = DiskSpace.AvailableBytes(_clientRoot);
    }

    /// <summary>
    /// A blank progress status keeps the previous text. FilesRemaining is clamped at zero; for
    /// example, 10 files at index 3 gives 7. Percent uses bytes when the total is known, capped at
    /// 100 (for example, 50 of 200 bytes gives 25), otherwise the file index, otherwise it is left
    /// unset.
    /// </summary>
    private void OnProgress(UpdateProgress p)
    {
        _statusText = string.IsNullOrWhiteSpace(p.Status) ? _statusText : p.Status;
        _detail = p.CurrentFile;
        var msg = Snapshot("DOWNLOAD_PROGRESS");
        msg.CurrentFile = p.CurrentFile;
        msg.FilesTotal = p.TotalFiles;
        msg.CurrentIndex = p.CurrentIndex;
        msg.FilesRemaining = Math.Max(0, p.TotalFiles - Math.Max(0, p.CurrentIndex));
        msg.BytesDone = p.BytesDone;
        msg.BytesTotal = p.BytesTotal;
        msg.BytesPerSecond = p.BytesPerSecond;
        if (p.BytesTotal > 0)
            msg.Percent = Math.Min(100, p.BytesDone * 100.0 / p.BytesTotal);
        else if (p.TotalFiles > 0 && p.CurrentIndex > 0)
            msg.Percent = p.CurrentIndex * 100.0 / p.TotalFiles;
        _emit(msg);
    }

    private bool CanMarkReady(ClientManifest? manifest) =>
        ReadyPolicy.CanMarkReady(_remoteSynced, _clientRoot, GameLaunchTargets.RelativeExecutable, manifest);

    /// <summary>
    /// Writes the complete install state only for a real base package (size above zero) whose game
    /// executable exists. Play and the startup fast path read this state.
    /// </summary>
    private void RememberVerifiedInstall()
    {
        var pkg = _manifest?.BaseClient;
        if (pkg is null || pkg.SizeBytes <= 0 ||
            !File.Exists(GameLaunchTargets.ResolveExecutable(_clientRoot)))
            return;

        InstallState.Save(_clientRoot, new InstallState
        {
            Status = "complete",
            BaseVersion = pkg.Version,
            PackageSha256 = pkg.Sha256
        });
    }

    /// <summary>
    /// Saving the remote fingerprint lets the next Quick start take the fast path when the remote
    /// manifest has not changed. The ready push here is followed by the pipeline's final push.
    /// </summary>
    private void MarkReady(string detail, int files)
    {
        _ready = true;
        _updateAvailable = false;
        _installRequired = false;
        _phase = "READY";
        _statusText = "READY TO PLAY";
        _detail = files > 0 ? $"{detail} ({files} files verified)" : detail;

        if (_remote is not null)
        {
            SyncState.Save(_clientRoot, new SyncState
            {
                LastAppliedClientVersion = _remote.ClientVersion,
                LastAppliedFingerprint = ManifestFingerprint.ForRemote(_remote),
                LastSuccessUtc = DateTime.UtcNow.ToString("o")
            });
            _log.Info($"Persisted sync-state version={_remote.ClientVersion} fingerprint={ManifestFingerprint.ForRemote(_remote)}");
        }

        Push("READY_TO_PLAY");
    }

    /// <summary>
    /// Only _ready is cleared, so a failure after an update or install was found still ends the run
    /// with that message from the final push. The error code stays set until the next run resets
    /// it.
    /// </summary>
    private void Fail(string code, string text)
    {
        _ready = false;
        _errorCode = code;
        _log.Warn($"UI error {code}: {text}");
        _phase = "ERROR";
        _statusText = text;
        _detail = text;
        var msg = Snapshot("ERROR");
        msg.ErrorCode = code;
        _emit(msg);
    }

    private void Push(string type)
    {
        _emit(Snapshot(type));
    }

    /// <summary>
    /// Every action flag is gated on !_busy, so during a run the UI shows PLAY, update and install
    /// as unavailable. For example, ready with _busy true gives PlayEnabled false.
    /// </summary>
    private UiMessage Snapshot(string type) => new()
    {
        Type = type,
        Phase = _phase,
        Status = _statusText,
        Detail = _detail,
        PlayEnabled = _ready && !_busy && _remoteSynced && !_launcherUpdateBlocking,
        UpdateAvailable = _updateAvailable && !_busy && !_installRequired,
        InstallRequired = _installRequired && !_busy,
        InstallResume = _installResume,
        Busy = _busy,
        ServerMode = _serverMode,
        PlayersOnline = _players,
        Version = _localVersion,
        ClientRoot = _clientRoot,
        WebsiteUrl = _config.WebsiteUrl,
        RegisterUrl = _config.RegisterUrl,
        DiscordUrl = _config.DiscordUrl,
        ForumUrl = _config.ForumUrl,
        ErrorCode = _errorCode,
        PackageBytes = _packageBytes,
        UncompressedBytes = _uncompressedBytes,
        RequiredDiskBytes = _requiredDisk,
        AvailableDiskBytes = _availableDisk
    };
}
