/*
 * Merges match history from the ChestCounter and ChestTracker app-data folders into the current
 * tracker data, keyed by session id. Each folder's data.json is read, validated and checked for
 * account conflicts before its battle royale matches are added, or replace an existing record
 * analyzed with a lower analyzer version. A folder that fails to import is skipped with a warning
 * and a log entry, while an invalid current history throws to the caller. When anything was added
 * or corrected, the existing data and config files and the contributing raw JSON are backed up
 * before the merged data is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ChestCounter;

namespace Contador.Engine;

public static class HistoryImporter
{
    public static HistoryImportResult Import(Store destination, TrackerData current,
        string applicationData)
    {
        var warnings = new List<string>();
        // The ordinal comparer matches the one Validate uses, so session ids differing only in
        // case stay separate keys.
        var merged = new Dictionary<string, MatchRecord>(StringComparer.Ordinal);
        Validate(current);
        // Validate has already rejected duplicate ids, so Add cannot throw here.
        foreach (var match in current.Matches) merged.Add(match.SessionId, match);
        var imported = new List<(string Folder, string Json)>();

        foreach (var folder in new[] { "ChestCounter", "ChestTracker" })
        {
            var path = Path.Combine(applicationData, folder, "data.json");
            if (!File.Exists(path)) continue;
            try
            {
                // Sharing ReadWrite and Delete lets the file be read while another process still
                // holds it open.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                var incoming = JsonSerializer.Deserialize<TrackerData>(json) ??
                               throw new InvalidDataException("Historial vacío.");
                Validate(incoming);
                // Every incoming match is checked before any merge, so a file with a conflicting
                // account leaves merged untouched, including against matches taken from the
                // earlier folder.
                foreach (var match in incoming.Matches)
                    if (merged.TryGetValue(match.SessionId, out var old) &&
                        !string.IsNullOrEmpty(old.EpicId) &&
                        !string.IsNullOrEmpty(match.EpicId) && old.EpicId != match.EpicId)
                        throw new InvalidDataException(
                            "Una partida pertenece a cuentas distintas.");
                var changed = false;
                // An equal analyzer version keeps the existing record: with an existing 3, an
                // incoming 3 is ignored and an incoming 4 replaces it.
                foreach (var match in incoming.Matches.Where(m => m.IsBattleRoyale))
                    if (!merged.TryGetValue(match.SessionId, out var old) ||
                        match.AnalyzerVersion > old.AnalyzerVersion)
                    {
                        merged[match.SessionId] = match;
                        changed = true;
                    }

                // Only files that contributed a match have their raw JSON copied into the backup.
                if (changed) imported.Add((folder, json));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or
                                           UnauthorizedAccessException or JsonException or
                                           NotSupportedException)
            {
                warnings.Add("No se pudo importar " + folder +
                             ". Se volverá a intentar al abrir la app.");
                ErrorLog.Write("Import history: " + folder, ex);
            }
        }

        var added = merged.Values.Count(m => !current.Matches.Any(old =>
            old.SessionId == m.SessionId));
        // A current match counts as corrected when merged now holds a different object for its id.
        var corrected = current.Matches.Count(m => !ReferenceEquals(m, merged[m.SessionId]));
        if (added + corrected == 0)
            return new HistoryImportResult(0, 0, warnings);
        // Millisecond UTC time plus a GUID keeps each backup folder name unique.
        var backup = Path.Combine(destination.Folder, "Backups",
            "import-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" +
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup);
        if (File.Exists(destination.DataPath))
            File.Copy(destination.DataPath,
                Path.Combine(backup, "ContadorModern-data.json"));
        if (File.Exists(destination.ConfigPath))
            File.Copy(destination.ConfigPath,
                Path.Combine(backup, "ContadorModern-config.json"));
        foreach (var item in imported)
            File.WriteAllText(Path.Combine(backup, item.Folder + "-data.json"), item.Json);
        var data = new TrackerData
        {
            Version = current.Version,
            AnalyzerVersion = current.AnalyzerVersion,
            CreatedUtc = current.CreatedUtc,
            Matches = merged.Values.ToList(),
            TeamReplaySources = current.TeamReplaySources,
            ProcessedFiles = new Dictionary<string, string>(current.ProcessedFiles)
        };
        destination.SaveData(data);
        // The caller's matches change only after SaveData returns without throwing.
        current.Matches = data.Matches;
        return new HistoryImportResult(added, corrected, warnings);
    }

    static void Validate(TrackerData data)
    {
        if (data.Version != 1 || data.Matches is null || data.ProcessedFiles is null)
            throw new InvalidDataException("Formato de historial incompatible.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var match in data.Matches)
            if (match is null || string.IsNullOrWhiteSpace(match.SessionId) ||
                !ids.Add(match.SessionId) || match.ChestsOpened < 0 ||
                match.TeammateChestsOpened < 0 || match.Chests is null ||
                match.TreasureFinds is null || match.TeamTreasureFinds is null)
                throw new InvalidDataException(
                    "El historial contiene partidas incompletas o duplicadas.");
    }
}
