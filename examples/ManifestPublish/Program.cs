using QuaroFen.Core.Manifest;

namespace ManifestPublish;

/// <summary>
/// What a publisher does before uploading to the patch server: build a manifest for a client
/// folder, write it to &lt;output&gt;/manifest.json and copy the managed files to &lt;output&gt;/files/.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("ManifestPublish <clientFolder> <outputFolder> [--version V] [--launcher-min V] [--include list.txt] [--exclude folder]...");
            return 2;
        }

        var source = args[0];
        var output = args[1];
        var version = "1.0.0";
        var launcherMin = "1.0.6";
        string? include = null;
        var exclusions = new List<string>();
        for (var i = 2; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--version": version = args[i + 1]; break;
                case "--launcher-min": launcherMin = args[i + 1]; break;
                case "--include": include = args[i + 1]; break;
                case "--exclude": exclusions.Add(args[i + 1]); break;
            }
        }

        var manifest = include is null
            ? await ManifestBuilder.BuildAsync(source, version, launcherMin, exclusions)
            : await ManifestBuilder.BuildFromIncludeListAsync(source, include, version, launcherMin);
        await ManifestBuilder.WriteAsync(Path.Combine(output, "manifest.json"), manifest);
        ManifestBuilder.CopyManagedFiles(source, Path.Combine(output, "files"), manifest);

        foreach (var file in manifest.Files)
            Console.WriteLine($"{file.Sha256}  {file.Size,10}  {file.Path}");
        Console.WriteLine($"{manifest.Files.Count} file(s) published to {Path.GetFullPath(output)}");
        return 0;
    }
}
