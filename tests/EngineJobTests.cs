/*
 * Runs the engine's jobs on small in-memory data and on replay files that Replays writes into a
 * temporary folder. The jobs are importing an older history, reconciling a teammate's replay,
 * finding a replay still being recorded, counting a session, exporting diagnostics and filtering
 * the view by profile and period. Each test instance gets its own folder, and Dispose deletes that
 * folder with everything in it.
 */
using System.Text.Json;
using ChestCounter;
using Contador.Engine;

namespace Contador.Tests;

public sealed class EngineJobTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("contador-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Builds a minimal record: the player name doubles as the account id and the analysis time
    /// equals the start. Only session, account, start and chest count vary between tests.
    /// </summary>
    static MatchRecord Match(string session, string epicId, DateTime start, int chests = 1) =>
        new() { SessionId = session, EpicId = epicId, PlayerName = epicId, MatchStartUtc = start, AnalyzedAtUtc = start, ChestsOpened = chests };

    [Fact]
    public void ImportTakesTheOlderAppsHistoryAndBacksUp()
    {
        // Lays out the older app's folder with one match in its data.json, beside a separate store
        // folder, so the importer finds it when searching from root.
        var old = Path.Combine(root, "ChestCounter");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "data.json"), JsonSerializer.Serialize(new TrackerData { Matches = [Match("old", "e1", Replays.Start)] }));
        var store = new Store(Path.Combine(root, "ContadorModern"));
        var current = new TrackerData { Matches = [Match("new", "e1", Replays.Start.AddDays(1))] };

        var result = HistoryImporter.Import(store, current, root);

        // The "old" session differs from the current "new" one, so one record is added and none
        // updated; the store then holds both.
        Assert.Equal((1, 0), (result.Added, result.Updated));
        Assert.Equal(2, store.LoadData().Matches.Count);
        // The old data file is copied somewhere below Backups, named with its folder as prefix.
        Assert.Single(Directory.GetFiles(Path.Combine(store.Folder, "Backups"), "ChestCounter-data.json", SearchOption.AllDirectories));
        // Importing again with the same inputs adds nothing, so repeated imports don't duplicate
        // matches.
        Assert.Equal(0, HistoryImporter.Import(store, current, root).Added);
    }

    [Fact]
    public void ATeammatesReplaySupplementsTheTeamTotalOrConflicts()
    {
        // Own analysis: recorder 500 (Yo) sees Compa open mateChests chests.
        MatchRecord Own(int mateChests) =>
            new ReplayAnalyzer().Analyze(new MemoryStream(Replays.Bytes(Replays.Match(mateChests: mateChests))), "own.replay", "");
        // The same match as recorded by Compa (recorder 501), written to disk and read back, with
        // Compa opening the given number of chests.
        MatchRecord Source(int chests) =>
            TeamReplayReconciliation.ReadSource(Replays.Write(root, $"mate{chests}.replay", Replays.Match(recorder: 501, mateChests: chests)));

        // The teammate's replay reports 3 against own 1: the higher count is taken, as one used
        // source and no conflict.
        var more = TeamReplayReconciliation.Resolve(Own(1), [Source(3)]);
        Assert.Equal((3L, 1, 0), (more.TeammateChests, more.Sources, more.Conflicts));

        // The teammate's replay reports 1 against own 3: own 3 stays and the source counts as a
        // conflict, not as used.
        var fewer = TeamReplayReconciliation.Resolve(Own(3), [Source(1)]);
        Assert.Equal((3L, 0, 1), (fewer.TeammateChests, fewer.Sources, fewer.Conflicts));

        // A replay still flagged live is rejected as a source.
        Assert.Throws<InvalidDataException>(() => TeamReplayReconciliation.ReadSource(Replays.Write(root, "live.replay", Replays.Match(recorder: 501), live: true)));
    }

    [Fact]
    public void PresenceFindsTheReplayBeingRecorded()
    {
        // A finished replay written 10 s ago and a live one written 20 s ago: the live flag, not
        // recency, decides which one is being recorded.
        Replays.Write(root, "done.replay", Replays.Match(), age: TimeSpan.FromSeconds(10));
        var live = Replays.Write(root, "live.replay", Replays.Match(), live: true, age: TimeSpan.FromSeconds(20));

        Assert.Equal(live, MatchPresence.FindRecording(root, DateTime.UtcNow));
        // Ten minutes on, the live file is over ten minutes old and no longer counts as recording.
        Assert.False(MatchPresence.IsRecording(root, DateTime.UtcNow.AddMinutes(10)));
    }

    [Fact]
    public void TheSessionCountsOnlyMatchesEndedSinceStartAndNotHistory()
    {
        var now = DateTime.UtcNow;
        // The session started 30 minutes ago; the 20-minute-old match is loaded before
        // ExcludeHistory, so it counts as history even though it falls inside the session.
        var counter = new SessionCounter(now.AddMinutes(-30));
        var data = new TrackerData { Matches = [Match("history", "e1", now.AddMinutes(-20), 5)] };
        counter.ExcludeHistory(data);
        // Both matches are added after the exclusion: "today" starts after the session start and
        // counts, "before" starts three hours earlier and doesn't.
        data.Matches.Add(Match("today", "e1", now.AddMinutes(-25), 2));
        data.Matches.Add(Match("before", "e1", now.AddHours(-3), 4));

        var view = counter.Overlay(data, recording: false);

        Assert.Equal(["today"], counter.Matches(data).Select(m => m.SessionId));
        // The session shows only the 2 chests of "today", while the total adds up every match: 5 +
        // 2 + 4 = 11.
        Assert.Equal("2", view.Session);
        Assert.Equal("11", view.Total);
    }

    [Fact]
    public void DiagnosticsExportCategorisesEachReplayWithoutItsText()
    {
        var path = Replays.Write(root, "a.replay", Replays.Match());
        Replays.Write(root, "b.replay", Replays.Match());
        var data = new TrackerData();
        // Marks a.replay as processed with an error text; b.replay has no entry.
        data.ProcessedFiles[Tracker.FileKey(new FileInfo(path))] = "error: análisis demasiado largo";

        var json = ReplayDiagnostics.Export(data, new Config { DemosFolder = root }, "1.0.0");

        // The error is reported by category ("timeout") and b.replay as "pending", but the error's
        // own words are left out.
        Assert.Contains("\"timeout\"", json);
        Assert.Contains("\"pending\"", json);
        Assert.DoesNotContain("demasiado", json);
    }

    [Fact]
    public void TheViewKeepsTheChosenProfileWithinThePeriod()
    {
        var data = new TrackerData
        {
            Matches = [Match("a", "e1", Replays.Start), Match("b", "e2", Replays.Start), Match("c", "e2", Replays.Start.AddDays(-10))]
        };
        // Profile e2, from two days before Start: "a" belongs to e1 and "c" is ten days earlier,
        // so only "b" remains.
        var config = new Config { Profile = "e2", MatchDateFrom = Replays.Start.AddDays(-2).Date };

        Assert.Equal(["b"], Profiles.View(data, config).Matches.Select(m => m.SessionId));
        Assert.Empty(Profiles.View(data, config).TeamReplaySources);
        Assert.Equal("e2", Profiles.Current(data, config)!.Key);
        // With the period's start set after its end, the match at Start is not included.
        Assert.False(MatchPeriod.Includes(data.Matches[0], new Config { MatchDateFrom = Replays.Start.AddDays(1), MatchDateThrough = Replays.Start }));
    }
}
