/*
 * Decides by file name alone, ignoring folders: a fixed list plus any name ending in .log.
 */
namespace QuaroFen.Core.Update;

/// <summary>
/// Classifies files that Lineage II and bundled runtimes may rewrite after install.
/// </summary>
public static class FileIntegrityPolicy
{
    private static readonly HashSet<string> RuntimeMutableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "ErrorCode.txt",
        "L2CompiledShader.bin",
        "L2PreCompiledShader.bin",
        "CheckGrp.log",
        "l2.log",
        "l2Second.log",
        "chatfilter.ini",
        "s_info.ini",
    };

    public static bool IsRuntimeMutable(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // Slashes become the platform separator so GetFileName strips folders from manifest paths;
        // "system/l2.log" yields "l2.log". Blank input gives false.
        var name = Path.GetFileName(relativePath.Replace('/', Path.DirectorySeparatorChar));
        return RuntimeMutableNames.Contains(name) || name.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
    }
}
