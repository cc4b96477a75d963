/*
 * Stores string bodies as files named key plus ".json" in one directory, reached through the
 * single Shared instance. IO errors are swallowed: writes and removals fail silently and reads
 * return null. Age is checked only when reading.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace GalmeZo.Network;

/// <summary>Cache JSON persistente em CacheRoot/IxneTia/cache (TTL opcional).</summary>
public sealed class DiskCache {
    public static DiskCache Shared { get; } = new();

    private readonly string _dir;

    private DiskCache() {
        _dir = Path.Combine(Store.AppPlatform.CacheRoot, "IxneTia", "cache");
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// The same key always maps to the same file, so a write replaces the earlier body.
    /// </summary>
    private string PathFor(string key) => Path.Combine(_dir, key + ".json");

    public async Task WriteAsync(string key, string body) {
        try { await File.WriteAllTextAsync(PathFor(key), body); } catch { }
    }

    /// <summary>Lê cache; maxAge null = aceita sempre. Devolve null se ausente/expirado/erro.</summary>
    public async Task<string?> ReadAsync(string key, TimeSpan? maxAge = null) {
        try {
            string p = PathFor(key);
            if (!File.Exists(p)) return null;
            // With a maxAge of 10 minutes, a file last written 11 minutes ago returns null but
            // stays on disk.
            if (maxAge is TimeSpan age && (DateTime.UtcNow - File.GetLastWriteTimeUtc(p)) > age) return null;
            return await File.ReadAllTextAsync(p);
        } catch { return null; }
    }

    public void Remove(string key) {
        try {
            string p = PathFor(key);
            if (File.Exists(p)) File.Delete(p);
        } catch { }
    }

    /// <summary>Tamanho total do cache em bytes.</summary>
    public long SizeInBytes() {
        long s = 0;
        try {
            // Only files directly in the directory are counted.
            foreach (string f in Directory.EnumerateFiles(_dir)) s += new FileInfo(f).Length;
        } catch { }
        return s;
    }

    /// <summary>Apaga todo o cache de disco.</summary>
    public void Clear() {
        try {
            foreach (string f in Directory.EnumerateFiles(_dir)) File.Delete(f);
        } catch { }
    }
}
