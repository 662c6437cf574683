/*
 * Starts the game client and reports whether it is already running. Start builds the start info
 * with CreateStartInfo, logs it and launches it; on Win32 error 740, elevation required, it
 * retries once through the shell with the runas verb. Both attempts go through StartExact, which
 * re-checks that the file is l2.exe inside a folder named system and refuses any arguments.
 */
using System.Diagnostics;
using QuaroFen.Core.Logging;

namespace QuaroFen.Core.Game;

public sealed class GameLauncher
{
    private readonly string _clientRoot;
    private readonly LauncherLog _log;

    public GameLauncher(string clientRoot, LauncherLog log)
    {
        _clientRoot = clientRoot;
        _log = log;
    }

    public bool IsGameRunning()
    {
        // Names are given without extension, as GetProcessesByName expects; one match of either
        // name counts as running.
        return CountProcesses("l2") + CountProcesses("L2.bin") > 0;
    }

    private static int CountProcesses(string name)
    {
        // Process objects are disposed at once because only the count is needed.
        var list = Process.GetProcessesByName(name);
        foreach (var p in list)
            p.Dispose();
        return list.Length;
    }

    public void Start()
    {
        var start = CreateStartInfo(_clientRoot);
        LogPlay(start);

        try
        {
            StartExact(start);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 740)
        {
            // The runas verb only takes effect through shell execute, so both settings change
            // together before the retry.
            start.UseShellExecute = true;
            start.Verb = "runas";
            _log.Info($"[PLAY] retry elevation FileName={start.FileName} UseShellExecute=true Verb=runas");
            LogPlay(start);
            StartExact(start);
        }
    }

    private void StartExact(ProcessStartInfo start)
    {
        // Checked again right before launch because the start info is mutable and was changed for
        // the elevated retry.
        EnsureOfficialGameExecutable(start.FileName);
        if (!string.IsNullOrWhiteSpace(start.Arguments))
            throw new InvalidOperationException("Game launch arguments are not allowed.");

        // With shell execute, Process.Start may return null, so the pid is logged only when a
        // handle came back.
        using var process = Process.Start(start);
        if (process != null)
            _log.Info($"[PLAY] started pid={process.Id} processName={process.ProcessName}");
    }

    private void LogPlay(ProcessStartInfo start)
    {
        _log.Info($"[PLAY] ClientRoot={Path.GetFullPath(_clientRoot)}");
        _log.Info($"[PLAY] ExePath={start.FileName}");
        _log.Info($"[PLAY] WorkingDirectory={start.WorkingDirectory}");
        _log.Info($"[PLAY] Exists={File.Exists(start.FileName)}");
        _log.Info($"[PLAY] FileName={start.FileName}");
        _log.Info($"[PLAY] UseShellExecute={start.UseShellExecute}");
        _log.Info($"[PLAY] Arguments={start.Arguments}");
    }

    public static ProcessStartInfo CreateStartInfo(string clientRoot)
    {
        var exe = GameLaunchTargets.ResolveExecutable(clientRoot);
        // The name check runs before the existence check, so a wrong path fails with
        // InvalidOperationException even when the file is absent.
        EnsureOfficialGameExecutable(exe);
        if (!File.Exists(exe))
            throw new FileNotFoundException("Game executable was not found.", exe);

        return new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = GameLaunchTargets.ResolveWorkingDirectory(clientRoot),
            UseShellExecute = false,
            Arguments = "",
            ErrorDialog = false
        };
    }

    /// <summary>
    /// Example: C:\Game\system\l2.exe passes, while C:\Game\bin\l2.exe or C:\Game\system\game.exe
    /// throws; both name comparisons ignore case.
    /// </summary>
    private static void EnsureOfficialGameExecutable(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe))
            throw new FileNotFoundException("Game executable was not found.");
        var full = Path.GetFullPath(exe);
        var name = Path.GetFileName(full);
        var parent = Path.GetFileName(Path.GetDirectoryName(full) ?? "");
        if (!name.Equals("l2.exe", StringComparison.OrdinalIgnoreCase) ||
            !parent.Equals("system", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Refusing to launch a non-game executable: {full}");
    }
}
