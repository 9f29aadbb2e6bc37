using System.IO;

namespace Contador.Engine;

/// <summary>In-match presence read from the replay header: the newest replay
/// written in the last three minutes whose header reports a live recording.</summary>
public static class MatchPresence
{
    public static bool IsRecording(string folder, DateTime nowUtc)
        => FindRecording(folder, nowUtc) is not null;

    public static string? FindRecording(string folder, DateTime nowUtc)
    {
        if (!Directory.Exists(folder)) return null;
        try
        {
            return Directory.EnumerateFiles(folder, "*.replay")
                .Select(path => new FileInfo(path))
                .Where(file => nowUtc - file.LastWriteTimeUtc <= TimeSpan.FromMinutes(3))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault(file => ChestCounter.ReplayHeaderProbe.IsLive(file.FullName) == true)?.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
