/*
 * Keeps map tile images in a memory cache backed by a disk folder and, optionally, by HTTP
 * downloads. Request records which tiles are currently wanted and starts a background Load for
 * each tile that is not in memory, not already loading and not within its two-minute failure wait,
 * as long as fewer than 48 loads are pending. Load takes one of four connection slots, then uses
 * the disk copy or downloads, checks and saves the tile, stores it in memory with a sequence
 * number and, unless disposed, calls the changed callback. Get returns a cached image and
 * refreshes its sequence, so the least recently used tiles are evicted once there are more than
 * 96. Status reports the last error, loads still in progress or a failed disk save, in that order
 * of priority.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using Contador.Engine;

namespace Contador;

public sealed class MapTileCache : IDisposable
{
    /// <summary>
    /// One client is shared by every instance. A request that exceeds the 8-second timeout ends as
    /// an OperationCanceledException, which Load treats as a failure.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private readonly Action changed;
    private readonly string folder;
    private readonly bool allowNetwork;
    /// <summary>
    /// Sequence values come from clock, and a higher value means more recently used; eviction
    /// removes the lowest ones.
    /// </summary>
    private readonly ConcurrentDictionary<MapTile, (BitmapSource Image, long Sequence)> memory = new();
    /// <summary>
    /// Used as a concurrent set of tiles with a Load in flight, so each tile has only one Load at a
    /// time; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<MapTile, byte> pending = new();
    /// <summary>
    /// Holds the time until which Request will not retry a tile; the entry is removed only by a
    /// later successful load.
    /// </summary>
    private readonly ConcurrentDictionary<MapTile, DateTime> failed = new();
    private readonly SemaphoreSlim connections = new(4);
    /// <summary>
    /// Cancelled only by Dispose; Load treats a cancellation from this token as shutdown, not as a
    /// failed tile.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private long clock;
    private int disposed;
    private bool diskFailed;
    /// <summary>
    /// Request replaces the whole set with Volatile.Write instead of changing it, so background
    /// loads always read a complete set.
    /// </summary>
    private HashSet<MapTile> wanted = [];
    private string error = "";
    public string Status => error.Length > 0 && Volatile.Read(in wanted).Any(failed.ContainsKey) ? error : pending.Count > 0 ? "Terreno HD: cargando piezas · Fortnite.GG" : diskFailed ? "Terreno HD disponible; no se pudo guardar la caché." : "Terreno HD · Fortnite.GG · caché local";

    public MapTileCache(Action changed, string? folder = null, bool allowNetwork = true)
    {
        this.changed = changed;
        this.folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ContadorModern", "MapTiles", "43");
        this.allowNetwork = allowNetwork;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Contador/{ChestCounter.AppInfo.VersionText}");
        return client;
    }

    public void Request(IReadOnlyList<MapTile> tiles)
    {
        if (Volatile.Read(in disposed) != 0)
            return;
        Volatile.Write(ref wanted, tiles.ToHashSet());
        // TryAdd is checked last, so a tile is claimed only after the other checks pass, and
        // duplicate tiles start just one Load. Load catches its own expected errors, so its task
        // is not awaited.
        foreach (var tile in tiles)
            if (tile.IsValid && !memory.ContainsKey(tile) && pending.Count < 48 && (!failed.TryGetValue(tile, out var until) || until <= DateTime.UtcNow) && pending.TryAdd(tile, 0))
                _ = Load(tile);
    }

    /// <summary>
    /// On a hit the tile gets a new sequence: if clock is 10, the tile is stamped 11 and becomes
    /// the newest entry.
    /// </summary>
    public BitmapSource? Get(MapTile tile) => memory.TryGetValue(tile, out var cached) ? (memory[tile] = (cached.Image, Interlocked.Increment(ref clock))).Image : null;

    private async Task Load(MapTile tile)
    {
        // Set only after WaitAsync succeeds, so the finally block releases a slot only if one was
        // taken.
        var entered = false;
        try
        {
            await connections.WaitAsync(lifetime.Token).ConfigureAwait(false);
            entered = true;
            // The view may have moved while this load waited for a slot; tiles no longer wanted
            // are skipped.
            if (!Volatile.Read(in wanted).Contains(tile))
                return;
            var path = Path.Combine(folder, tile.FileName);
            byte[]? bytes = null;
            // A disk file is used only if it holds between 1 and 2,000,000 bytes; a read error
            // falls through to a download.
            if (File.Exists(path) && new FileInfo(path).Length is > 0 and <= 2_000_000)
                try { bytes = await File.ReadAllBytesAsync(path, lifetime.Token).ConfigureAwait(false); } catch (IOException) { }
            BitmapSource? image = null;
            if (bytes is not null)
                try { image = Decode(bytes); }
                catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException or FormatException or COMException)
                {
                    // A cached file that fails to decode is downloaded again, and the new copy
                    // replaces it on disk.
                    bytes = null;
                }
            if (image is null)
            {
                if (!allowNetwork)
                    throw new IOException("No hay una pieza HD en la caché de pruebas.");
                // Reading only the headers lets the Content-Length limit be checked before any of
                // the body is read.
                using var response = await Http.GetAsync(tile.Url, HttpCompletionOption.ResponseHeadersRead, lifetime.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new IOException($"El proveedor HD respondió {(int)response.StatusCode}.");
                var length = response.Content.Headers.ContentLength;
                if (length is > 2_000_000) throw new IOException("La pieza HD supera el tamaño permitido.");
                var stream = await response.Content.ReadAsStreamAsync(lifetime.Token).ConfigureAwait(false);
                await using (stream.ConfigureAwait(false))
                {
                    using var buffer = new MemoryStream();
                    var block = new byte[8192];
                    int read;
                    while ((read = await stream.ReadAsync(block, lifetime.Token).ConfigureAwait(false)) > 0)
                    {
                        // The header can be missing, so the limit is also checked on the bytes
                        // received: 1,995,000 buffered plus an 8192-byte read gives 2,003,192,
                        // which throws.
                        if (buffer.Length + read > 2_000_000) throw new IOException("Pieza HD demasiado grande.");
                        buffer.Write(block, 0, read);
                    }
                    bytes = buffer.ToArray();
                    // Decoding happens before the save, so data that fails the checks is never
                    // written to disk.
                    image = Decode(bytes);
                    try
                    {
                        Directory.CreateDirectory(folder);
                        // Writing to a temporary file and then moving it means the tile name never
                        // points to a half-written file.
                        var temporary = path + ".tmp";
                        await File.WriteAllBytesAsync(temporary, bytes, lifetime.Token).ConfigureAwait(false);
                        File.Move(temporary, path, true);
                        TrimDisk();
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        // La imagen es usable aunque el almacenamiento local no esté disponible.
                        diskFailed = true;
                    }
                }
            }
            memory[tile] = (image, Interlocked.Increment(ref clock));
            failed.TryRemove(tile, out _);
            // For example, with 98 entries the two with the lowest sequence are removed; the tile
            // just stored has the highest sequence and stays.
            foreach (var old in memory.OrderBy(static pair => pair.Value.Sequence).Take(Math.Max(0, memory.Count - 96)).Select(static pair => pair.Key).ToArray())
                memory.TryRemove(old, out _);
        }
        catch (OperationCanceledException)
        {
            // Separates an HttpClient timeout, which starts a two-minute wait, from cancellation
            // by Dispose, which records nothing.
            if (!lifetime.IsCancellationRequested)
            {
                failed[tile] = DateTime.UtcNow.AddMinutes(2);
                error = "El terreno HD tardó demasiado; se mantiene el mapa integrado.";
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or FormatException or COMException)
        {
            failed[tile] = DateTime.UtcNow.AddMinutes(2);
            error = exception is NotSupportedException or COMException ? "HD no compatible con este Windows; se mantiene el mapa integrado." : "HD incompleto o sin conexión; las zonas pendientes usan el mapa integrado.";
        }
        finally
        {
            // Removing the tile from pending lets a later Request try it again once any failure
            // wait ends.
            if (entered) connections.Release();
            pending.TryRemove(tile, out _);
            if (Volatile.Read(in disposed) == 0)
                changed();
        }
    }

    /// <summary>
    /// Accepts only data with "RIFF" at bytes 0 to 3 and "WEBP" at bytes 8 to 11 that decodes to
    /// 256 by 256 pixels. The CachedBitmap with OnLoad reads the pixels before the stream is
    /// closed, and freezing it lets the UI thread use an image built on a background thread.
    /// </summary>
    public static BitmapSource Decode(byte[] bytes)
    {
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8))
            throw new IOException("La respuesta no es una imagen WebP.");
        using var stream = new MemoryStream(bytes);
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        if (frame.PixelWidth != 256 || frame.PixelHeight != 256)
            throw new IOException("Las dimensiones de la pieza HD no coinciden.");
        var cached = new CachedBitmap(frame, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        cached.Freeze();
        return cached;
    }

    /// <summary>
    /// Deletes the files with the oldest write times first until the tiles matching the pattern
    /// total no more than 128 MiB; with 130 MiB, the oldest files are removed until 128 MiB or less
    /// is left.
    /// </summary>
    private void TrimDisk()
    {
        const long LimitBytes = 128L * 1024 * 1024;
        var files = new DirectoryInfo(folder).GetFiles("43-*.webp").OrderBy(f => f.LastWriteTimeUtc).ToList();
        var length = files.Sum(f => f.Length);
        foreach (var file in files)
        {
            if (length <= LimitBytes) return;
            length -= file.Length;
            file.Delete();
        }
    }

    public void Dispose()
    {
        // Exchange makes a second Dispose do nothing; after this point finished loads no longer
        // call changed.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        lifetime.Cancel();
        memory.Clear();
    }
}
