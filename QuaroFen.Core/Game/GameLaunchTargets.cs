/*
 * Resolves system/l2.exe under the client root through PathGuard, and takes the folder holding it
 * as the game's working directory.
 */
using QuaroFen.Core.Security;

namespace QuaroFen.Core.Game;

public static class GameLaunchTargets
{
    public static readonly string RelativeExecutable = Path.Combine("system", "l2.exe");

    public static string ResolveExecutable(string clientRoot) =>
        Path.GetFullPath(PathGuard.ResolveInsideRoot(clientRoot, RelativeExecutable));

    public static string ResolveWorkingDirectory(string clientRoot) =>
        Path.GetDirectoryName(ResolveExecutable(clientRoot))
        ?? throw new InvalidOperationException("Game working directory could not be resolved.");
}
