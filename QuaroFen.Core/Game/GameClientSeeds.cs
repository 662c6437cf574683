/*
 * Restores three client settings files from the launcher's ClientSeeds folder when they are
 * missing from the client, never overwriting files that already exist.
 */
using QuaroFen.Core.Logging;
using QuaroFen.Core.Security;

namespace QuaroFen.Core.Game;

public static class GameClientSeeds
{
    public static readonly string[] RelativePaths =
    {
        Path.Combine("system", "User.ini"),
        Path.Combine("system", "Option.ini"),
        Path.Combine("system", "WindowsInfo.ini")
    };

    /// <summary>
    /// Returns how many files were copied; a seed missing from the bundle is logged as a warning
    /// and skipped, not counted.
    /// </summary>
    public static int RestoreMissing(string clientRoot, string launcherDirectory, LauncherLog? log = null)
    {
        var restored = 0;
        var seedRoot = Path.Combine(launcherDirectory, "ClientSeeds");
        foreach (var rel in RelativePaths)
        {
            // Each target is resolved inside the client root and rejected if it is a reparse point
            // before its existence is checked.
            var target = PathGuard.ResolveInsideRoot(clientRoot, rel);
            PathGuard.EnsureNotReparse(target);
            if (File.Exists(target))
                continue;

            var seed = Path.Combine(seedRoot, rel);
            if (!File.Exists(seed))
            {
                log?.Warn($"Client seed not bundled: {rel}");
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Because overwrite is false, a file created between the existence check and this copy
            // makes File.Copy throw rather than replace it.
            File.Copy(seed, target, overwrite: false);
            log?.Info($"Restored missing client seed: {target}");
            restored++;
        }

        return restored;
    }
}
