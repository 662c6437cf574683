/*
 * Caches each file's SHA-256 under its relative path together with its size and last-write ticks,
 * so an unchanged file can reuse its hash instead of being rehashed. LoadAsync replaces the whole
 * in-memory map from JSON, and Put changes memory only until SaveAsync writes the map back.
 */
using System.Text.Json;

namespace QuaroFen.Core.Hashing;

public sealed class QuickCheckCache
{
    public sealed class CacheEntry
    {
        public long Size { get; set; }
        public long LastWriteUtcTicks { get; set; }
        public string Sha256 { get; set; } = "";
    }

    private readonly string _path;
    private Dictionary<string, CacheEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public QuickCheckCache(string path) => _path = path;

    public async Task LoadAsync()
    {
        if (!File.Exists(_path))
            return;

        var json = await File.ReadAllTextAsync(_path);
        // The deserialized dictionary uses the default comparer, so lookups after loading match
        // paths case-sensitively, unlike the empty map built at construction.
        _entries = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(json) ?? new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
    }

    public async Task SaveAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_path, json);
    }

    /// <summary>
    /// A hit needs both the size and the exact tick value to match; for example, a 1024-byte file
    /// rewritten at the same size but a new timestamp misses. An empty stored hash also counts as a
    /// miss.
    /// </summary>
    public bool TryGetValid(string relativePath, long size, DateTime lastWriteUtc, out string sha256)
    {
        sha256 = "";
        if (!_entries.TryGetValue(relativePath, out var e))
            return false;
        if (e.Size != size || e.LastWriteUtcTicks != lastWriteUtc.Ticks)
            return false;

        sha256 = e.Sha256;
        return !string.IsNullOrWhiteSpace(sha256);
    }

    /// <summary>
    /// Replaces any earlier entry for the same path.
    /// </summary>
    public void Put(string relativePath, long size, DateTime lastWriteUtc, string sha256)
    {
        _entries[relativePath] = new CacheEntry
        {
            Size = size,
            LastWriteUtcTicks = lastWriteUtc.Ticks,
            Sha256 = sha256
        };
    }
}
