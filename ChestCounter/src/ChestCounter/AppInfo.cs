/*
 * Supplies process-wide identity values: the assembly version and its display text, session-local
 * kernel object names for standby coordination, project links, the executable path and a
 * per-data-directory instance mutex name. Everything is static and computed from the running
 * assembly, the process path or the given directory, with no shared mutable state.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ChestCounter;

public static class AppInfo
{
    public static Version Version { get; } = typeof(AppInfo).Assembly.GetName().Version ?? new Version(1, 0, 0);
    /// <summary>
    /// A version with only two parts reports Build as -1, so it is clamped to 0, for example 1.2
    /// shows as "1.2.0".
    /// </summary>
    public static string VersionText => $"{Version.Major}.{Version.Minor}.{Math.Max(0, Version.Build)}";
    public const string Repo = "example-dev/contador-cofres-fornite";
    public const string StandbyMutex = @"Local\ChestCounter.Standby";
    public const string StandbyStopEvent = @"Local\ChestCounter.StandbyStop";
    public static string RepoUrl => $"https://github.com/{Repo}";
    public static string IssuesUrl => RepoUrl + "/issues";

    public static string? ExePath
    {
        get
        {
            var path = Environment.ProcessPath;
            // Returns null whenever the process runs under any other file name, compared
            // case-insensitively.
            return path != null && Path.GetFileName(path).Equals("ChestCounter.exe", StringComparison.OrdinalIgnoreCase) ? path : null;
        }
    }

    /// <summary>Mutex per data directory, so separate installs can coexist while one copy cannot run the same data twice.</summary>
    public static string InstanceMutexFor(string dataDir)
    {
        // The path is made absolute, stripped of trailing separators and lowercased, so "C:\Data\"
        // and "c:\data" hash to the same name.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDir).TrimEnd('\\', '/').ToLowerInvariant()));
        // Only the first 8 hash bytes are used, giving 16 hex characters after the prefix.
        return @"Local\ChestCounter.Instance." + Convert.ToHexString(bytes, 0, 8);
    }
}
