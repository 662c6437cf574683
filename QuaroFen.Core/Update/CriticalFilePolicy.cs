/*
 * Picks out the manifest entries treated as critical: files with the .exe, .dll, .u, .dat or .xdat
 * extensions, plus two fixed paths under system/.
 */
using QuaroFen.Core.Manifest;

namespace QuaroFen.Core.Update;

public static class CriticalFilePolicy
{
    public static bool IsCritical(string path)
    {
        // Backslashes become forward slashes so "System\L2.ini" matches the fixed path; the
        // comparison ignores case.
        var normalized = path.Replace('\\', '/');
        var ext = Path.GetExtension(normalized);

        return ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".u", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".dat", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".xdat", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("system/l2.ini", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("system/l2.bin", StringComparison.OrdinalIgnoreCase);
    }

    public static ClientManifest Select(ClientManifest manifest)
    {
        // Only the two version fields and the filtered file list are set; any other manifest
        // property is left at its default.
        return new ClientManifest
        {
            ClientVersion = manifest.ClientVersion,
            LauncherMinVersion = manifest.LauncherMinVersion,
            Files = manifest.Files.Where(f => IsCritical(f.Path)).ToList(),
        };
    }
}
