/*
 * Enforces size limits while a replay is read: ReadInput caps the raw bytes taken from a stream,
 * and Reserve checks a declared collection count and charges count times element size against a
 * per-thread budget. Begin installs a fresh budget and returns a scope whose Dispose restores the
 * previous one, so scopes nest.
 */
using System;
using System.IO;

namespace Unreal.Core;

public static class ReplayLimits
{
    public const int MaxInputBytes = 512 << 20;
    public const int MaxChunkBytes = 64 << 20;
    public const int MaxElements = 262_144;
    private const long MetadataBudget = 256L << 20;
    /// <summary>
    /// Thread-static, so each thread keeps its own remaining budget.
    /// </summary>
    [ThreadStatic] private static Budget? current;

    public static IDisposable Begin()
    {
        var previous = current;
        current = new Budget();
        return new Scope(previous);
    }

    public static int Reserve(uint count, int elementBytes = 64)
    {
        if (count > MaxElements || elementBytes < 1)
            throw new InvalidDataException("Replay collection exceeds the element limit.");

        // Charge the allocation a malicious replay can force (declared count
        // times element size) against a per-replay budget, so a burst of
        // in-range collections cannot amplify into unbounded aggregate memory.
        long cost = checked(count * elementBytes);
        // Without an active Begin scope, a budget is created lazily and stays on this thread
        // across later calls.
        var budget = current ??= new Budget();
        // For example, count 1000 at the default 64 bytes charges 64,000; a charge above what
        // remains throws and leaves Remaining unchanged.
        if (cost > budget.Remaining)
            throw new InvalidDataException("Replay exceeds the metadata allocation budget.");
        budget.Remaining -= cost;
        return (int)count;
    }

    public static byte[] ReadInput(System.IO.Stream stream)
    {
        if (stream.CanSeek)
        {
            // Only bytes after the current position count toward the limit.
            var length = stream.Length - stream.Position;
            if (length is < 0 or > MaxInputBytes)
                throw new InvalidDataException("Replay exceeds the 512 MiB input limit.");
            var data = new byte[(int)length];
            stream.ReadExactly(data);
            return data;
        }
        using var stored = new System.IO.MemoryStream();
        var buffer = new byte[8192];
        for (int read; (read = stream.Read(buffer)) > 0;)
        {
            // Checked before each write, so the buffered copy never exceeds MaxInputBytes.
            if (stored.Length + read > MaxInputBytes)
                throw new InvalidDataException("Replay exceeds the 512 MiB input limit.");
            stored.Write(buffer, 0, read);
        }
        return stored.ToArray();
    }

    private sealed class Budget { public long Remaining = MetadataBudget; }

    private sealed class Scope(Budget? previous) : IDisposable
    {
        public void Dispose() => current = previous;
    }
}
