/*
 * Installs an update by copying the source tree over the install directory, guarded by a
 * machine-wide mutex keyed on that directory. It first waits for the old process and for the
 * launcher exe to be released, then copies files into a staging folder. It backs up each existing
 * target file, overwrites the targets from staging, and starts the restart exe. Preserved config
 * files and top-level data folders are never staged, overwritten or restored. On failure it
 * restores the backup and removes staging. It returns 0 on success, 1 on failure and 3 when
 * another run holds the lock.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace CyroMex;

public static class UpdateApply
{
    /// <summary>
    /// These file names are matched at any depth, while PreserveDirNames are matched only against
    /// the first segment of a relative path.
    /// </summary>
    private static readonly string[] PreserveFileNames = ["launcher-config.json", "launcher-config.dev.json"];
    private static readonly string[] PreserveDirNames = ["Game", "updates", ".update-backup", ".selrerex-rollback", ".selrerex-staging", "LauncherLogs"];

    public static int Run(int waitPid, string from, string to, string restart)
    {
        // This is the normalized install root with exactly one trailing separator, so "C:\App" and
        // "C:\App\" give the same mutex. It also serves as the containment root for IsInside.
        var lockKey = Path.GetFullPath(to).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The first 16 hex characters of the SHA-256 keep the name short and free of path
        // characters. The Global\ prefix makes the mutex visible across sessions.
        var mutexName = @"Global\CyroMex." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lockKey))).Substring(0, 16);
        using var mutex = new Mutex(true, mutexName, out var acquired);
        // The out value is false when the named mutex already existed, meaning another run is
        // applying to the same directory.
        if (!acquired)
        {
            Console.Error.WriteLine("Another launcher update is already running.");
            return 3;
        }

        if (waitPid > 0)
        {
            try
            {
                using var proc = Process.GetProcessById(waitPid);
                // The wait is capped at two minutes, and the update continues even if the process
                // is still running.
                proc.WaitForExit(120_000);
            }
            catch (ArgumentException)
            {
                // Already exited.
            }
        }

        var rollback = Path.Combine(to, ".update-backup");
        var staging = Path.Combine(to, ".selrerex-staging");
        var backedUp = false;
        try
        {
            // After the 30 s timeout this returns silently, so any lock that remains is left to
            // CopyWithRetry.
            WaitUntilUnlocked(to, 30_000);
            // Leftover staging from an earlier run is removed so that stale files are not applied.
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);

            Directory.CreateDirectory(staging);
            foreach (var source in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(from, source);
                // Paths with a ".." segment are skipped so no staged file can land outside the
                // staging folder.
                if (ShouldPreserve(rel) || rel.Split(Path.DirectorySeparatorChar).Contains(".."))
                    continue;

                var stagedPath = Path.GetFullPath(Path.Combine(staging, rel));
                // This second check runs after full-path resolution, catching any combination that
                // escapes staging.
                if (!IsInside(stagedPath, Path.GetFullPath(staging)))
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);
                File.Copy(source, stagedPath, true);
            }

            var replacements = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).ToList();

            // Only this run's backup is kept, so a restore never brings back files from an older
            // update.
            if (Directory.Exists(rollback))
                Directory.Delete(rollback, true);

            Directory.CreateDirectory(rollback);
            // The flag is set before any backup copy, so a failure partway through the backup
            // still restores what was saved.
            backedUp = true;
            foreach (var stagedPath in replacements)
            {
                var rel = Path.GetRelativePath(staging, stagedPath);
                var targetPath = Path.GetFullPath(Path.Combine(to, rel));
                if (!IsInside(targetPath, lockKey) || ShouldPreserve(rel))
                    continue;

                // Files that don't exist yet get no backup, which is why a restore leaves newly
                // added files in place.
                if (!File.Exists(targetPath))
                    continue;

                var backupPath = Path.Combine(rollback, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                CopyWithRetry(targetPath, backupPath);
            }

            foreach (var stagedPath in replacements)
            {
                var rel = Path.GetRelativePath(staging, stagedPath);
                var targetPath = Path.GetFullPath(Path.Combine(to, rel));
                if (!IsInside(targetPath, lockKey) || ShouldPreserve(rel))
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                ClearReadOnly(targetPath);
                CopyWithRetry(stagedPath, targetPath);
            }

            // The backup folder is kept after a successful update.
            TryDeleteDirectory(staging);

            // A missing restart exe is skipped and still yields exit code 0.
            if (!string.IsNullOrWhiteSpace(restart) && File.Exists(restart))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = restart,
                    WorkingDirectory = to,
                    UseShellExecute = true
                });
            }

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            // Restore copies this run's backed-up files back but leaves files that the update newly
            // added; a failure before the backup restores nothing.
            if (backedUp)
                TryRestore(rollback, to, lockKey);
            TryDeleteDirectory(staging);
            return 1;
        }
    }

    /// <summary>
    /// Each file under rollback is copied to the same relative path under to. Files that are
    /// preserved or that resolve outside destRoot are skipped.
    /// </summary>
    public static void TryRestore(string rollback, string to, string destRoot)
    {
        if (!Directory.Exists(rollback))
            return;

        foreach (var source in Directory.EnumerateFiles(rollback, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(rollback, source);
            if (ShouldPreserve(rel))
                continue;

            var dest = Path.GetFullPath(Path.Combine(to, rel));
            if (!IsInside(dest, destRoot))
                continue;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                CopyWithRetry(source, dest);
            }
            catch (Exception ex)
            {
                // A file that still can't be restored is reported; the others are restored anyway.
                Console.Error.WriteLine(ex.Message);
            }
        }
    }

    /// <summary>
    /// For example, "Game/maps/a.pak" has the root "Game" and is preserved, as is
    /// "bin/launcher-config.json", but "bin/Game/x" is not.
    /// </summary>
    public static bool ShouldPreserve(string relativePath)
    {
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var name = Path.GetFileName(normalized);
        if (PreserveFileNames.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return true;

        // An empty path gives "", which matches no directory name.
        var root = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return PreserveDirNames.Any(d => d.Equals(root, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsInside(string path, string root)
    {
        var full = Path.GetFullPath(path);
        // Comparing against the root plus a separator stops "C:\AppOld" from counting as inside
        // "C:\App\". The root itself is accepted by the equality test.
        var rootFull = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ||
               full.Equals(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static void CopyWithRetry(string source, string dest)
    {
        Exception? last = null;
        // There are up to 20 attempts 250 ms apart, about five seconds in all, and only
        // IOException is retried. Other exceptions, such as UnauthorizedAccessException, propagate
        // at once.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                ClearReadOnly(dest);
                File.Copy(source, dest, true);
                return;
            }
            catch (IOException ex)
            {
                last = ex;
                Thread.Sleep(250);
            }
        }

        throw last ?? new IOException("Could not replace " + dest);
    }

    private static void WaitUntilUnlocked(string directory, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The exe is polled every 200 ms until it is absent, can be opened exclusively, or the
        // deadline passes.
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                const string launcherExe = "QuaroFen.exe";
                var exePath = Path.Combine(directory, launcherExe);
                if (!File.Exists(exePath))
                    return;

                // Opening without sharing fails while another process, such as the running
                // launcher, still holds the exe open.
                using var stream = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.None);
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(200);
            }
        }
    }

    private static void ClearReadOnly(string path)
    {
        // Failures are swallowed so that the following copy reports the real error.
        try
        {
            if (!File.Exists(path))
                return;

            var attr = File.GetAttributes(path);
            if ((attr & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
        }
        catch
        {
            // Best-effort.
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        // This is called from both the success and failure paths and must not throw, because in
        // the catch block an exception would replace the return value 1.
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }
}
