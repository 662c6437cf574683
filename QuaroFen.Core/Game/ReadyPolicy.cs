/*
 * Decides whether the client may be marked ready: the remote sync must have succeeded, the
 * executable under the client root must exist, and a manifest base client with a positive size
 * also requires InstallState to be complete.
 */
using QuaroFen.Core.Manifest;
using QuaroFen.Core.Update;

namespace QuaroFen.Core.Game;

public static class ReadyPolicy
{
    public static bool CanMarkReady(bool remoteSynced, string clientRoot, string gameExecutable, ClientManifest? manifest)
    {
        if (!remoteSynced)
            return false;

        var gameExe = Path.Combine(clientRoot, gameExecutable);
        if (!File.Exists(gameExe))
            return false;

        var baseClient = manifest?.BaseClient;
        // A null manifest, null base client or zero size skips the install-state check.
        if (baseClient != null && baseClient.SizeBytes > 0)
        {
            var install = InstallState.Load(clientRoot);
            if (!install.IsComplete)
                return false;
        }

        return true;
    }
}
