/*
 * Tests for the replay tracker, using xUnit. Each test gets its own temporary folder with Demos
 * replays and an App store, and the folder is deleted afterwards. The tests cover scanning and
 * live tracking through the Tracker, how processed files are saved by the Store, and analyzer
 * upgrades. They also check two helpers on their own: the retry policy and the file stability
 * check.
 */
using ChestCounter;

namespace Contador.Tests;

public sealed class TrackerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh root folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("contador-").FullName;
    string Demos => Path.Combine(root, "Demos");
    readonly Store store;
    readonly Config config;

    public TrackerTests()
    {
        store = new Store(Path.Combine(root, "App"));
        config = new Config { DemosFolder = Path.Combine(root, "Demos") };
    }

    /// <summary>
    /// The recursive delete removes the App store and the Demos replays together.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The Tracker starts from whatever the Store has already saved. Reports and compaction are off
    /// here, but the upgrade test builds its Tracker directly.
    /// </summary>
    Tracker NewTracker() => new(store, config, store.LoadData()) { WriteReports = false, CompactAfterAnalysis = false };

    [Fact]
    public void ScanCountsNewFinishedReplaysAndSavesThem()
    {
        config.ArchiveReplays = true;
        var path = Replays.Write(Demos, "a.replay", Replays.Match());
        var tracker = NewTracker();

        // The second scan finds nothing because the file's key is already recorded.
        Assert.Equal(1, tracker.Scan());
        Assert.Equal(0, tracker.Scan());
        var saved = store.LoadData();
        Assert.Equal(3, saved.Matches.Single().ChestsOpened);
        // A processed file maps its FileKey to the session id of its match.
        Assert.Equal("sess-1", saved.ProcessedFiles[Tracker.FileKey(new FileInfo(path))]);
        Assert.Equal("e1", store.LoadConfig()!.Profile);
        Assert.Single(Directory.GetFiles(Path.Combine(store.Folder, "ReplayArchive"), "*.replay"));

        var output = new StringWriter();
        Console.SetOut(output);
        tracker.PrintSummary();
        Assert.Contains("Coffres : 3", output.ToString());

        // The same file grown since: a new state, analysed again, still one match.
        File.AppendAllText(path, "\n");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-5));
        // After the size change the file gets a new FileKey, so it counts as unprocessed again.
        // Scan still returns 0 and adds no second match.
        Assert.Single(tracker.UnprocessedFiles());
        Assert.Equal(0, tracker.Scan());
        Assert.Single(tracker.Data.Matches);
    }

    [Fact]
    public void ALiveReplayIsCountedLiveButNotStoredAndALeftOverOneIsIncomplete()
    {
        // A live replay only five seconds old is held as pending. UpdateLive exposes its 3 chests,
        // but nothing is saved.
        Replays.Write(Demos, "live.replay", Replays.Match(), live: true, age: TimeSpan.FromSeconds(5));
        var tracker = NewTracker();

        Assert.Equal(0, tracker.Scan());
        Assert.True(tracker.HasPending);
        Assert.True(tracker.UpdateLive());
        Assert.Equal(3, tracker.LiveMatch!.ChestsOpened);
        Assert.Empty(store.LoadData().Matches);

        // A live file twenty minutes old with no key is recorded as "incomplete" instead.
        var leftOver = Replays.Write(Demos, "old.replay", Replays.Match("sess-2"), live: true, key: false, age: TimeSpan.FromMinutes(20));
        tracker.Scan();
        Assert.Equal("incomplete", tracker.Data.ProcessedFiles[Tracker.FileKey(new FileInfo(leftOver))]);
    }

    [Fact]
    public void UnreadableReplaysAreStoredAsErrorsUntilRetried()
    {
        Replays.Write(Demos, "bad.replay", ["{not json"]);
        var tracker = NewTracker();

        tracker.Scan();
        // A failure is stored as an "error: " entry. RetryFailedFiles removes it and returns how
        // many it cleared.
        Assert.StartsWith("error: ", store.LoadData().ProcessedFiles.Values.Single());
        Assert.Equal(1, tracker.RetryFailedFiles());
        Assert.Empty(store.LoadData().ProcessedFiles);

        tracker.MarkSkipped(tracker.UnprocessedFiles());
        Assert.Equal("skipped", store.LoadData().ProcessedFiles.Values.Single());
    }

    [Fact]
    public void AnOlderAnalyzerVersionIsUpgradedWithABackup()
    {
        // The seeded entries stand for results from an older analyzer. After the upgrade, only the
        // "skipped" entry survives, and a backup file is written. A second call returns false.
        var data = new TrackerData { Matches = [new MatchRecord { SessionId = "old", ChestsOpened = 2 }] };
        data.ProcessedFiles["a|1|1"] = "old";
        data.ProcessedFiles["b|1|1"] = "skipped";
        store.SaveData(data);
        var tracker = new Tracker(store, config, store.LoadData());

        Assert.True(tracker.UpgradeIfNeeded());
        Assert.True(File.Exists(Path.Combine(store.Folder, "data.before-analysis-20.json")));
        Assert.Equal(["b|1|1"], store.LoadData().ProcessedFiles.Keys);
        Assert.False(tracker.UpgradeIfNeeded());
    }

    [Fact]
    public void TransientReadFailuresWaitAndAreDroppedAfterThreeOrAtOnceWhenNotTransient()
    {
        var policy = new ReplayRetryPolicy();
        var now = DateTime.UtcNow;

        // An IOException is retried after two minutes, not one. The third transient failure
        // returns false, and an InvalidDataException is dropped at once, so nothing is pending.
        Assert.True(policy.Schedule("a", new IOException(), now));
        Assert.False(policy.IsDue("a", now.AddMinutes(1)));
        Assert.True(policy.IsDue("a", now.AddMinutes(2)));
        Assert.True(policy.Schedule("a", new TimeoutException(), now));
        Assert.False(policy.Schedule("a", new IOException(), now));
        Assert.False(policy.Schedule("b", new InvalidDataException(), now));
        Assert.False(policy.HasPending);
    }

    [Fact]
    public void AFileIsStableOnlyOnceItsSizeAndTimeHaveNotMovedForTheQuietPeriod()
    {
        var stability = new ReplayFileStability();
        var written = DateTime.UtcNow.AddSeconds(-5);
        var now = DateTime.UtcNow;
        var quiet = TimeSpan.FromSeconds(1);

        // The first sighting only starts the timer. The same size one quiet period later counts as
        // stable, but a size change resets it, so half a second is not enough.
        Assert.False(stability.Observe("x", 10, written, now, quiet));
        Assert.True(stability.Observe("x", 10, written, now.AddSeconds(1), quiet));
        Assert.False(stability.Observe("x", 11, written, now.AddSeconds(2), quiet));
        Assert.False(stability.Observe("x", 11, written, now.AddSeconds(2.5), quiet));
    }
}
