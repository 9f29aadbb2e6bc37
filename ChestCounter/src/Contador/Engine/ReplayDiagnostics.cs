/*
 * Reduces the tracker's per-replay status strings to coarse categories and builds an indented JSON
 * report on the watched replay folder. Export lists the folder's .replay files, probes each for a
 * live header marker, looks up its status by file key and maps it through Category, falling back
 * to pending when no entry exists.
 */
using ChestCounter;
using System.Text.Json;

namespace Contador.Engine;
public static class ReplayDiagnostics
{
    /// <summary>
    /// Checks run in order and the first match wins, so "error: incomplete" yields incomplete
    /// rather than unreadable; only the error prefix check is case-sensitive.
    /// </summary>
    public static string Category(string value)
    {
        if (value.Contains("identificar al jugador", StringComparison.OrdinalIgnoreCase)) return "player_identity";
        if (value.Contains("demasiado largo", StringComparison.OrdinalIgnoreCase)) return "timeout";
        if (value.Contains("incomplete", StringComparison.OrdinalIgnoreCase)) return "incomplete";
        if (value.StartsWith("error:", StringComparison.Ordinal)) return "unreadable";
        return "processed";
    }
    public static string Export(TrackerData data, Config config, string appVersion)
    {
        var folder = new DirectoryInfo(config.DemosFolder);
        var files = folder.Exists ? folder.EnumerateFiles("*.replay").ToArray() : [];
        var recent = files.Select(file => new
        {
            sizeBytes = file.Length,
            modifiedUtc = file.LastWriteTimeUtc,
            liveHeaderMarker = ReplayHeaderProbe.IsLive(file.FullName),
            category = data.ProcessedFiles.TryGetValue(Tracker.FileKey(file), out var value) ? Category(value) : "pending"
        }).ToArray();
        // errorCount scans every tracker entry, including files no longer in the folder, so it can
        // differ from the unreadable count in recent.
        return JsonSerializer.Serialize(new
        {
            format = 1,
            appVersion,
            contractVersion = 20,
            generatedUtc = DateTime.UtcNow,
            watchFolderExists = folder.Exists,
            discoveredCandidateCount = files.Length,
            recent,
            errorCount = data.ProcessedFiles.Values.Count(value => value.StartsWith("error:", StringComparison.Ordinal))
        }, new JsonSerializerOptions { WriteIndented = true });
    }
}
