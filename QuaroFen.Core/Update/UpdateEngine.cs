/*
 * Checks installed client files against a manifest and repairs failing ones by downloading them,
 * keeping a hash cache inside the client root. CheckAsync loads the cache, classifies each file as
 * missing, runtime-mutable, size, hash or ok, and caches hashes it verifies; RepairAsync downloads
 * the given results with bounded concurrency and caches the installed files' hashes. Both save the
 * cache when they finish normally.
 */
using QuaroFen.Core.Hashing;
using QuaroFen.Core.Logging;
using QuaroFen.Core.Manifest;
using QuaroFen.Core.Security;
namespace QuaroFen.Core.Update;
public sealed class UpdateEngine
{
    private readonly string _clientRoot; private readonly LauncherLog _log; private readonly DownloadManager _downloads; private readonly QuickCheckCache _cache;
    /// <summary>
    /// The cache path is resolved, and the file possibly copied, during construction.
    /// </summary>
    public UpdateEngine(string clientRoot, LauncherLog log, DownloadManager downloads) { _clientRoot=clientRoot; _log=log; _downloads=downloads; _cache=new(ResolveCachePath(clientRoot)); }
    public async Task<List<FileCheckResult>> CheckAsync(ClientManifest manifest, CheckMode mode, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken = default)
    {
        await _cache.LoadAsync();
        var results=new List<FileCheckResult>(manifest.Files.Count); int i=0;
        foreach(var f in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested(); i++;
            // Every manifest path is confined to the client root and checked for reparse points
            // before it is read.
            var dest=PathGuard.ResolveInsideRoot(_clientRoot,f.Path); PathGuard.EnsureNotReparse(dest);
            progress?.Report(new UpdateProgress{Status=mode==CheckMode.Full?"Full check":"Checking files...",CurrentFile=f.Path,CurrentIndex=i,TotalFiles=manifest.Files.Count});
            if(!File.Exists(dest)) results.Add(new(){Entry=f,Exists=false,SizeMatches=false,HashMatches=false,Reason="missing"});
            else {
                var fi=new FileInfo(dest);
                // Runtime-mutable files count as matching with no size or hash check.
                if(FileIntegrityPolicy.IsRuntimeMutable(f.Path)) {
                    results.Add(new(){Entry=f,Exists=true,SizeMatches=true,HashMatches=true,ActualSize=fi.Length,Reason="runtime-mutable"});
                    continue;
                }
                var size=fi.Length==f.Size;
                bool hashOk=false; string actual="";
                if(size)
                {
                    // The cache is used only in Quick mode, for non-critical files, when the entry
                    // matches the current length and write time and its hash equals the
                    // manifest's; otherwise the file is hashed.
                    string cached=""; bool fast=mode==CheckMode.Quick && !CriticalFilePolicy.IsCritical(f.Path) && _cache.TryGetValid(f.Path,fi.Length,fi.LastWriteTimeUtc,out cached) && HashService.EqualsHex(cached,f.Sha256);
                    // Only matching hashes are cached, and fi is refreshed first so the entry
                    // records the file's state after hashing.
                    if(fast) {hashOk=true;actual=cached;} else {actual=await HashService.ComputeSha256Async(dest,cancellationToken);hashOk=HashService.EqualsHex(actual,f.Sha256);if(hashOk){fi.Refresh();_cache.Put(f.Path,fi.Length,fi.LastWriteTimeUtc,actual);}}
                }
                // Size failure wins: a wrong-size file reports size and is never hashed, leaving
                // ActualSha256 empty.
                var reason=!size?"size":hashOk?"ok":"hash";
                results.Add(new(){Entry=f,Exists=true,SizeMatches=size,HashMatches=hashOk,ActualSize=fi.Length,ActualSha256=actual,Reason=reason});
            }
        }
        // If cancellation throws earlier, this save is skipped and entries added during the run
        // are not written.
        await _cache.SaveAsync(); return results;
    }
    public async Task RepairAsync(IReadOnlyList<FileCheckResult> broken, Func<ManifestFileEntry,string> urlFor, int maxConcurrent, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken = default)
    {
        // Concurrency is clamped to 1-8.
        using var gate=new SemaphoreSlim(Math.Clamp(maxConcurrent,1,8));
        var totalBytes=broken.Sum(b=>b.Entry.Size); long done=0;
        await Task.WhenAll(broken.Select(async item=>{
            await gate.WaitAsync(cancellationToken);
            try {
                var dest=PathGuard.ResolveInsideRoot(_clientRoot,item.Entry.Path); PathGuard.EnsureNotReparse(dest);
                var url=urlFor(item.Entry); _log.Info("Downloading "+item.Entry.Path);
                // BytesDone adds finished files' manifest sizes to the bytes received by the
                // reporting download; e.g. with 300 bytes finished and one download at 50, it
                // reports 350 even while other downloads are in flight.
                await _downloads.DownloadAndInstallAsync(url,dest,item.Entry.Sha256,item.Entry.Size,new Progress<DownloadProgress>(p=>progress?.Report(new(){Status="Downloading...",CurrentFile=item.Entry.Path,CurrentIndex=0,TotalFiles=broken.Count,BytesDone=Interlocked.Read(ref done)+p.BytesReceived,BytesTotal=totalBytes,BytesPerSecond=p.BytesPerSecond})),cancellationToken);
                Interlocked.Add(ref done,item.Entry.Size);
                var fi = new FileInfo(dest);
                // The installed file is hashed again and cached without comparison here; the
                // expected hash and size go to DownloadAndInstallAsync.
                var actual = await HashService.ComputeSha256Async(dest, cancellationToken);
                _cache.Put(item.Entry.Path,fi.Length,fi.LastWriteTimeUtc,actual);
            } finally {gate.Release();}
        }));
        await _cache.SaveAsync();
    }
    /// <summary>
    /// If filecache.json exists only under .l2teon, it is copied to .l2nyra; the .l2nyra path is
    /// returned either way.
    /// </summary>
    private static string ResolveCachePath(string clientRoot){var current=Path.Combine(clientRoot,".l2nyra","filecache.json");var legacy=Path.Combine(clientRoot,".l2teon","filecache.json");if(!File.Exists(current)&&File.Exists(legacy)){Directory.CreateDirectory(Path.GetDirectoryName(current)!);File.Copy(legacy,current,false);}return current;}
}
