using System.Collections.Concurrent;
using System.Globalization;

namespace IxveRo.Services;

/// <summary>
/// Imágenes de producto en disco (FileSystem.AppDataDirectory/product-images). Clave en SQLite: Prefix + guid.
/// </summary>
public static class ProductImageStore
{
    /// <summary>
    /// Keys stored in SQLite start with this prefix; any other path is treated as an app asset or
    /// external URL and returned unchanged by the URL helpers.
    /// </summary>
    public const string Prefix = "appdata:";
    /// <summary>
    /// Serve URLs use this path; TryParseServeFileName only accepts request URLs whose absolute
    /// path starts with it, compared case-insensitively.
    /// </summary>
    public const string ServePathPrefix = "/_melvotro_img/";
    /// <summary>
    /// Limit for imports, cloud caches and reads: 4 * 1024 * 1024 = 4194304 bytes.
    /// </summary>
    private const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>Copia el archivo elegido; devuelve valor para guardar en BD o null si falló.</summary>
    public static async Task<string?> ImportAsync(FileResult file)
    {
        // Unknown or missing extensions fall back to ".jpg", and ".jpeg" is folded into ".jpg", so
        // MimeFromPath only ever sees the extensions it maps.
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (ext is not (".jpg" or ".jpeg" or ".png" or ".webp" or ".gif" or ".bmp"))
            ext = ".jpg";
        if (ext == ".jpeg") ext = ".jpg";
        var name = Guid.NewGuid().ToString("N") + ext;
        var dir = Path.Combine(FileSystem.AppDataDirectory, "product-images");
        Directory.CreateDirectory(dir);
        var full = Path.Combine(dir, name);
        await using var src = await file.OpenReadAsync();
        await using var dst = File.Create(full);
        var buf = new byte[80 * 1024];
        int total = 0, n;
        // The size is checked while copying because the source length may not be known in advance;
        // a file just over 4 MiB fails on the chunk that crosses the limit.
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            total += n;
            if (total > MaxBytes)
            {
                // The stream is closed before deleting, since the file cannot be removed reliably
                // while it is still open; the later "await using" dispose then has nothing left to
                // do.
                await dst.DisposeAsync();
                File.Delete(full);
                throw new InvalidOperationException("large");
            }
            await dst.WriteAsync(buf.AsMemory(0, n));
        }
        return Prefix + name;
    }

    /// <summary>True si el archivo de caché corresponde a la versión indicada por <paramref name="updatedUtc"/>.</summary>
    public static bool IsCurrentCloudCache(string? imagePath, Guid productId, DateTime updatedUtc)
    {
        var token = CloudCacheToken(productId, updatedUtc);
        // The match is by prefix, so the extension is ignored: a key with any extension and the
        // same product and tick counts as current.
        return !string.IsNullOrWhiteSpace(imagePath) && imagePath.StartsWith(Prefix + token, StringComparison.Ordinal);
    }

    /// <summary>True si la clave Prefix apunta a caché de imagen remota (puede ser versión vieja).</summary>
    public static bool IsCloudCache(string? imagePath, Guid productId)
    {
        // The trailing "-" stops one product's id from matching as the start of a longer name.
        var marker = Prefix + "c-" + productId.ToString("N") + "-";
        return !string.IsNullOrWhiteSpace(imagePath) && imagePath.StartsWith(marker, StringComparison.Ordinal);
    }

    /// <summary>
    /// Caché local de imagen remota. Un archivo por producto ("c-{guid}-{tick}.ext"): al cambiar la
    /// versión se borra el anterior, así no se acumula; el tick asegura que una versión nueva nunca
    /// reuse el nombre del cacheado. A diferencia de <see cref="ImportAsync"/> la escritura va a .tmp,
    /// se verifica el tamaño y luego se mueve.
    /// </summary>
    public static string? SaveCloudImage(Guid productId, DateTime updatedUtc, byte[] bytes)
    {
        if (productId == Guid.Empty ||
            bytes.Length == 0 ||
            bytes.Length > MaxBytes)
            return null;

        // Only the first two PNG signature bytes are checked; anything else, including GIF or WebP
        // data, is saved as ".jpg" and served as image/jpeg.
        var ext = bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50
            ? ".png"
            : ".jpg";

        var name = CloudCacheToken(productId, updatedUtc) + ext;

        // The token is built only from hex digits and a tick, so this guards the name before it is
        // combined into a path.
        if (name.Contains('/') ||
            name.Contains('\\') ||
            name.Contains(".."))
            return null;

        var dir = Path.Combine(FileSystem.AppDataDirectory, "product-images");
        Directory.CreateDirectory(dir);
        var full = Path.Combine(dir, name);
        var tempFull = full + ".tmp";

        try
        {
            File.WriteAllBytes(tempFull, bytes);

            // The temp file's length is checked against the buffer before the real name is
            // replaced, so a short write never overwrites a good cached file.
            if (!File.Exists(tempFull) || new FileInfo(tempFull).Length != bytes.Length)
            {
                try { File.Delete(tempFull); } catch { }
                return null;
            }

            // File.Move without overwrite throws if the target exists; the old file is deleted
            // first, and if that delete fails the Move throws and the catch returns null.
            if (File.Exists(full))
            {
                try { File.Delete(full); } catch { }
            }

            File.Move(tempFull, full);

            // Here the temp file has already become the final file, so a failed check returns null
            // without deleting it.
            if (!File.Exists(full) || new FileInfo(full).Length != bytes.Length)
                return null;
        }
        catch
        {
            try
            {
                if (File.Exists(tempFull))
                    File.Delete(tempFull);
            }
            catch { }

            return null;
        }

        // Solo hay una versión por producto en disco: borrar las previas y quitar sus claves de caché.
        foreach (var stale in Directory.EnumerateFiles(dir, "c-" + productId.ToString("N") + "-*"))
        {
            // Names are compared without case so that, on case-insensitive file systems, the file
            // just written is never deleted as stale.
            if (string.Equals(stale, full, StringComparison.OrdinalIgnoreCase)) continue;
            // A file in use stays on disk, but its key is still evicted so the memory caches stop
            // serving it.
            try { File.Delete(stale); } catch { /* sigue en uso, queda huérfano */ }
            EvictKey(Prefix + Path.GetFileName(stale));
        }

        var clave = Prefix + name;
        // The new key is evicted too, because a file may have been rewritten under the same name
        // and a cached data URL or serve URL would show the old bytes.
        EvictKey(clave);

        return clave;
    }

    private static string CloudCacheToken(Guid productId, DateTime updatedUtc)
    {
        // The time is normalised to UTC so the same moment gives the same tick whatever Kind it
        // has. An Unspecified value is treated as local time.
        var utc = updatedUtc.Kind == DateTimeKind.Utc ? updatedUtc : updatedUtc.ToUniversalTime();
        return "c-" + productId.ToString("N") + "-" + utc.Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Borra la caché local de la imagen remota de un producto.
    /// Además de la ruta indicada, borra todo archivo de caché que corresponda al id del producto.
    /// </summary>
    public static void ClearCloudCache(Guid productId, string? imagePath)
    {
        // Only a path that is this product's cloud cache is deleted, so a user-imported image
        // passed in here is left alone.
        if (IsCloudCache(imagePath, productId))
            TryDelete(imagePath);

        if (productId == Guid.Empty) return;
        var dir = Path.Combine(FileSystem.AppDataDirectory, "product-images");
        if (!Directory.Exists(dir)) return;

        foreach (var file in Directory.EnumerateFiles(dir, "c-" + productId.ToString("N") + "-*"))
        {
            try { File.Delete(file); } catch { }
            EvictKey(Prefix + Path.GetFileName(file));
        }
    }

    /// <summary>Borra toda la caché de imágenes remotas y vacía las cachés en memoria.</summary>
    public static void ClearAllCloudImageCaches()
    {
        var dir = Path.Combine(FileSystem.AppDataDirectory, "product-images");
        if (!Directory.Exists(dir)) { ClearMemoryCaches(); return; }

        // Imported images use bare GUID names and never match "c-*", so only cloud caches are
        // removed.
        foreach (var file in Directory.EnumerateFiles(dir, "c-*"))
        {
            try { File.Delete(file); } catch { }
            EvictKey(Prefix + Path.GetFileName(file));
        }

        ClearMemoryCaches();
    }

    private static void ClearMemoryCaches()
    {
        DisplayCache.Clear();
        ServeUrlCache.Clear();
        ServeKnown.Clear();
        lock (LruGate)
            LruOrder.Clear();
    }

    /// <summary>
    /// Busca en disco una caché remota existente del producto, aunque aún no conste en SQLite.
    /// Devuelve la más reciente, por el tick estampado en el nombre.
    /// </summary>
    public static string? TryFindExistingCloudCache(Guid productId)
    {
        if (productId == Guid.Empty) return null;

        var dir = Path.Combine(FileSystem.AppDataDirectory, "product-images");
        if (!Directory.Exists(dir)) return null;

        string? mejor = null;
        long mejorTick = long.MinValue;
        var marca = "c-" + productId.ToString("N") + "-";

        foreach (var file in Directory.EnumerateFiles(dir, marca + "*"))
        {
            var baseName = Path.GetFileNameWithoutExtension(file);
            // Names such as "c-{guid}-" with no tick, or with a tick that does not parse, are
            // skipped.
            if (baseName.Length <= marca.Length) continue;

            if (!long.TryParse(baseName.AsSpan(marca.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var tick))
                continue;

            // On equal ticks the file seen later wins, for example when both a .png and a .jpg
            // exist for the same version.
            if (tick < mejorTick) continue;

            mejorTick = tick;
            mejor = Prefix + Path.GetFileName(file);
        }

        return mejor;
    }

    public static void TryDelete(string? path)
    {
        // The memory entries are evicted even when the path cannot be resolved, so a stale URL is
        // never kept.
        if (!string.IsNullOrWhiteSpace(path))
            EvictKey(path);

        var full = Resolve(path);
        if (full == null) return;
        try
        {
            if (File.Exists(full)) File.Delete(full);
        }
        catch { /* archivo ausente o en uso: no frena el guardado */ }
    }

    /// <summary>Lee los bytes de la imagen referenciada por una clave Prefix, o null si falta o está vacía o excede el tamaño máximo.</summary>
    public static byte[]? TryReadBytes(string? path)
    {
        var full = Resolve(path);
        if (full == null || !File.Exists(full)) return null;

        try
        {
            var bytes = File.ReadAllBytes(full);
            return bytes.Length == 0 || bytes.Length > MaxBytes ? null : bytes;
        }
        catch
        {
            return null;
        }
    }

    public static string GetServeUrl(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "images/no-image-icon-4.png";

        if (!path.StartsWith(Prefix, StringComparison.Ordinal))
            return path;

        if (ServeUrlCache.TryGetValue(path, out var hit))
        {
            TouchLru(path);
            return hit;
        }

        var name = path[Prefix.Length..];
        // This path check is repeated before the file lookup because anything that fails it must
        // never get a cache entry.
        if (name.Length == 0 || name.Contains('/') || name.Contains('\\') || name.Contains(".."))
            return "images/no-image-icon-4.png";

        var full = Resolve(path);
        if (full == null || !File.Exists(full))
            return "images/no-image-icon-4.png";

        // The file length goes into "?v=" so the URL changes when a rewritten file has a new size;
        // a rewrite of the same size keeps the same URL.
        long fingerprint = 0;
        try { fingerprint = new FileInfo(full).Length; } catch { }

        ServeKnown[path] = 0;
        var serve = ServePathPrefix + Uri.EscapeDataString(name) + "?v=" + fingerprint.ToString(CultureInfo.InvariantCulture);
        ServeUrlCache[path] = serve;
        TouchLru(path);
        return serve;
    }

    /// <summary>
    /// Devuelve la URL de sirve (<c>/_melvotro_img/…</c>) si ya fue resuelta, o la resuelve con
    /// <see cref="GetServeUrl"/> si la clave ya es conocida. Si no, devuelve null.
    /// </summary>
    public static string? TryGetCachedServeUrl(string? path)
    {
        // Null or blank paths give the placeholder image and non-prefixed paths are returned as
        // they are, the same as in GetServeUrl; null only means "not yet known".
        if (string.IsNullOrWhiteSpace(path))
            return "images/no-image-icon-4.png";

        if (!path.StartsWith(Prefix, StringComparison.Ordinal))
            return path;

        if (ServeUrlCache.TryGetValue(path, out var hit))
            return hit;

        if (!ServeKnown.ContainsKey(path))
            return null;

        return GetServeUrl(path);
    }

    /// <summary>
    /// Marca la clave como conocida si el archivo existe en disco, sin leerlo, para que
    /// <see cref="TryGetCachedServeUrl"/> pueda resolverla después.
    /// </summary>
    public static bool TryPrefetchServeUrl(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        if (ServeUrlCache.ContainsKey(path))
            return true;

        var full = Resolve(path);
        if (full == null || !File.Exists(full))
            return false;

        // No serve URL is built here; TryGetCachedServeUrl builds it on first use once the key is
        // marked known.
        ServeKnown[path] = 0;
        TouchLru(path);
        return true;
    }

    private static readonly ConcurrentDictionary<string, (long Fingerprint, string Url)> DisplayCache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, string> ServeUrlCache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> ServeKnown = new(StringComparer.Ordinal);
    private static readonly LinkedList<string> LruOrder = new();
    private static readonly object LruGate = new();
    /// <summary>
    /// All three dictionaries are trimmed together using one LRU list. When it passes 1000 keys,
    /// the oldest key is removed from every cache.
    /// </summary>
    private const int LruCapacity = 1000;

    /// <summary>Devuelve el URL cacheado en memoria de la imagen serializada, o null si aún no se serializó.</summary>
    public static string? TryGetCachedDisplayUrl(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "images/no-image-icon-4.png";
        if (!path.StartsWith(Prefix, StringComparison.Ordinal)) return path;
        if (!DisplayCache.TryGetValue(path, out var hit)) return null;
        return hit.Url;
    }

    public static string DisplayUrl(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "images/no-image-icon-4.png";

        if (!path.StartsWith(Prefix, StringComparison.Ordinal))
            return path;

        if (DisplayCache.TryGetValue(path, out var hit))
        {
            TouchLru(path);
            return hit.Url;
        }

        var full = Resolve(path);
        if (full == null || !File.Exists(full))
            return "images/no-image-icon-4.png";

        // The stored length is saved with the data URL, but lookups here return the cached URL
        // without comparing it to the file on disk.
        long fi;
        try { fi = new FileInfo(full).Length; } catch { return "images/no-image-icon-4.png"; }

        byte[] bytes;
        try { bytes = File.ReadAllBytes(full); } catch { return "images/no-image-icon-4.png"; }

        var mime = MimeFromPath(full);
        // Base64 grows the size by about a third, so a 3 MB image becomes a data URL of about 4 MB
        // held in memory.
        var b64 = Convert.ToBase64String(bytes);
        var data = "data:" + mime + ";base64," + b64;
        DisplayCache[path] = (fi, data);
        TouchLru(path);
        return data;
    }

    /// <summary>
    /// Calienta <see cref="DisplayCache"/> para la clave indicada. Solo lee el archivo la primera vez
    /// por <c>path</c>; las demás llamadas no hacen nada.
    /// </summary>
    public static bool TryPrefetchDisplayUrl(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        if (DisplayCache.ContainsKey(path))
            return true;

        // Success is shown by a "data:" result; a placeholder result means the file was missing or
        // could not be read.
        return DisplayUrl(path).StartsWith("data:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Abre el archivo por <c>/_melvotro_img/&lt;nombre&gt;</c> si existe.
    /// </summary>
    public static bool TryOpenServeStream(string? requestUrl, out Stream stream, out string mime)
    {
        stream = null!;
        mime = "image/jpeg";
        if (string.IsNullOrWhiteSpace(requestUrl))
            return false;

        string safe;
        if (!TryParseServeFileName(requestUrl, out safe))
            return false;

        // The name comes from TryParseServeFileName, which rejects separators and "..", so the
        // path stays inside product-images.
        var full = Path.Combine(FileSystem.AppDataDirectory, "product-images", safe);
        if (!File.Exists(full))
            return false;

        try
        {
            stream = File.OpenRead(full);
            mime = MimeFromPath(full);
            return true;
        }
        catch
        {
            stream?.Dispose();
            stream = null!;
            return false;
        }
    }

    private static bool TryParseServeFileName(string requestUrl, out string name)
    {
        name = "";
        try
        {
            var u = new Uri(requestUrl, UriKind.Absolute);
            var path = u.AbsolutePath;
            if (!path.StartsWith(ServePathPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            // The name is checked after unescaping, so encoded separators such as "%2F" are caught
            // too.
            name = Uri.UnescapeDataString(path[ServePathPrefix.Length..]);
            if (name.Length == 0 || name.Contains('/') || name.Contains('\\') || name.Contains("..", StringComparison.Ordinal))
                return false;

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TouchLru(string key)
    {

        lock (LruGate)
        {
            // LinkedList.Find is a linear search, so each touch costs up to 1000 comparisons while
            // holding the lock.
            var node = LruOrder.Find(key);
            if (node != null)
                LruOrder.Remove(node);
            LruOrder.AddLast(node ?? new LinkedListNode<string>(key));
            while (LruOrder.Count > LruCapacity)
            {
                var oldKey = LruOrder.First!.Value;
                LruOrder.RemoveFirst();
                DisplayCache.TryRemove(oldKey, out _);
                ServeUrlCache.TryRemove(oldKey, out _);
                ServeKnown.TryRemove(oldKey, out _);
            }
        }
    }

    private static void EvictKey(string key)
    {
        DisplayCache.TryRemove(key, out _);
        ServeUrlCache.TryRemove(key, out _);
        ServeKnown.TryRemove(key, out _);
        lock (LruGate)
        {
            var node = LruOrder.Find(key);
            if (node != null)
                LruOrder.Remove(node);
        }
    }

    private static string MimeFromPath(string full) =>
        Path.GetExtension(full).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            _ => "image/jpeg"
        };

    private static string? Resolve(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var name = path[Prefix.Length..];
        if (name.Length == 0 || name.Contains('/') || name.Contains('\\') || name.Contains("..")) return null;
        return Path.Combine(FileSystem.AppDataDirectory, "product-images", name);
    }
}
