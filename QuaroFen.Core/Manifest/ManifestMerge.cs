/*
 * Loads the client inventory bundled beside the executable and merges it with the remote manifest.
 * Merge keys entries by path with backslashes turned into forward slashes and compares them
 * case-insensitively, so remote entries replace inventory entries for the same file. It returns
 * the merged files sorted by path and reports which paths came from the remote manifest.
 */
using System.Text.Json;

namespace QuaroFen.Core.Manifest;

public static class ManifestMerge
{
    public static string BundledInventoryName => "client-inventory.json";

    /// <summary>
    /// Returns null when the file is absent or holds the JSON literal null.
    /// </summary>
    public static ClientManifest? LoadBundled(string exeDirectory)
    {
        var path = Path.Combine(exeDirectory, BundledInventoryName);
        if (!File.Exists(path))
            return null;
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<ClientManifest>(json);
    }

    /// <summary>
    /// Merges the remote manifest with the bundled inventory.
    /// </summary>
    public static ClientManifest Merge(ClientManifest? inventory, ClientManifest remote, out HashSet<string> remotePatchPaths)
    {
        // Holds only the remote manifest's normalized paths, letting the caller tell remote patch
        // files apart from inventory-only files.
        remotePatchPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in remote.Files)
        {
            if (!string.IsNullOrWhiteSpace(f.Path))
                remotePatchPaths.Add(f.Path.Replace('\\', '/'));
        }

        var byPath = new Dictionary<string, ManifestFileEntry>(StringComparer.OrdinalIgnoreCase);
        if (inventory != null)
        {
            foreach (var f in inventory.Files)
            {
                if (!string.IsNullOrWhiteSpace(f.Path))
                    byPath[f.Path.Replace('\\', '/')] = f;
            }
        }

        // Runs after the inventory loop so the remote entry wins; for example, inventory
        // "System\l2.ini" and remote "system/L2.ini" collapse to the remote object, which keeps
        // its own Path text.
        foreach (var f in remote.Files)
        {
            if (!string.IsNullOrWhiteSpace(f.Path))
                byPath[f.Path.Replace('\\', '/')] = f;
        }

        // Throws only when there are no files and no base client from either source.
        var baseClient = remote.BaseClient ?? inventory?.BaseClient;
        if (byPath.Count == 0 && baseClient == null)
            throw new InvalidOperationException("Merged client inventory contains no files.");

        // A blank remote version falls back to the inventory's version, then to "0.0.0"; sorting
        // uses each entry's original Path, not the normalized key.
        return new ClientManifest
        {
            ClientVersion = !string.IsNullOrWhiteSpace(remote.ClientVersion)
                ? remote.ClientVersion
                : inventory?.ClientVersion ?? "0.0.0",
            LauncherMinVersion = !string.IsNullOrWhiteSpace(remote.LauncherMinVersion)
                ? remote.LauncherMinVersion
                : inventory?.LauncherMinVersion ?? "0.0.0",
            Launcher = remote.Launcher ?? inventory?.Launcher,
            BaseClient = baseClient,
            Files = byPath.Values.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList()
        };
    }
}
