/*
 * Checks the models behind the app's pages, using replays analysed from Replays: the history
 * report, the team totals that fold in teammates' replays, the treasure odds and the missing-match
 * estimate. It also checks the map plan with its marks, undo, routes and saved state.
 */
using ChestCounter;
using Contador.Engine;

namespace Contador.Tests;

public class PageTests
{
    /// <summary>
    /// Recorder 501 makes the analysed replay Compa's own instead of Yo's.
    /// </summary>
    static MatchRecord Analyzed(int mateChests = 1, uint recorder = 500, string file = "own.replay") =>
        new ReplayAnalyzer().Analyze(new MemoryStream(Replays.Bytes(Replays.Match(mateChests: mateChests, recorder: recorder))), file, "");

    [Fact]
    public void HistoryRowsAreTheMatchesOfThePeriodNewestFirstWithTheirDetail()
    {
        var older = Analyzed();
        older.SessionId = "older";
        // One day before Start, inside the three-day period; "excluded" sits 30 days back, outside
        // it.
        older.MatchStartUtc = Replays.Start.AddDays(-1);
        var excluded = Analyzed();
        excluded.SessionId = "excluded";
        excluded.MatchStartUtc = Replays.Start.AddDays(-30);
        var data = new TrackerData { Matches = [older, excluded, Analyzed()] };
        var config = new Config { MatchDateFrom = Replays.Start.AddDays(-3).ToLocalTime().Date };

        var report = PlayerReport.Create(data, config, new SessionCounter(DateTime.UtcNow), Replays.Start.AddDays(1));

        // Rows show local time to the minute; parsed and converted to UTC they give Start and the
        // day before, newest first, without the excluded match.
        Assert.Equal([Replays.Start, Replays.Start.AddDays(-1)], report.Latest.Select(row => DateTime.ParseExact(row.Date, "dd/MM/yyyy HH:mm", null).ToUniversalTime()));
        var detail = report.Latest[0].Detail!;
        // Yo's three chests are two plain ones and one rare one that was destroyed; the ammo box
        // is not a chest.
        Assert.Contains("Cofres: 3 (Coffre: 2, Coffre rare: 1) · destruidos: 1", detail);
        Assert.Contains("Compañeros: Compa: 1", detail);
        // Two matches in the period with 3 chests each: total 6, best 3.
        Assert.Equal((6L, 2, 3), (report.Total, report.Matches, report.Best));
        Assert.Equal(4, report.Treasures);
    }

    [Fact]
    public void TeamTotalsAddTeammatesReplaysAndCountConflicts()
    {
        var first = Analyzed(mateChests: 1);
        var second = Analyzed(mateChests: 3);
        second.SessionId = "sess-2";
        var sources = new List<MatchRecord> { Analyzed(mateChests: 4, recorder: 501), Analyzed(mateChests: 1, recorder: 501) };
        sources[1].SessionId = "sess-2";

        // In sess-1 Compa's replay says 4 against own 1, so 4 is used. In sess-2 it says 1 against
        // own 3, a conflict, so own 3 stays. Teammates come to 4 + 3 = 7, own chests to 3 + 3 = 6,
        // and the team to 13.
        var team = TeamAccounting.Create([first, second], sources);

        Assert.Equal((2, 2, 6L, 7L, 13L), (team.Matches, team.CoveredMatches, team.OwnChests, team.TeammateChests, team.TeamChests));
        Assert.Equal((1, 1), (team.ReplaySourcesUsed, team.ConflictingSources));
        Assert.Equal((4, 2, 2, 0), (team.OwnRecordedRewards, team.OwnChestRewards, team.OwnProbableChestRewards, team.OwnOtherRewards));
        // The member summary adds Compa's counts from both matches.
        Assert.Equal("Compa: 7 cofres", team.MemberSummary);
    }

    [Fact]
    public void TheOddsOfAtLeastOneTreasureFollowTheChestsAndTheMultiplier()
    {
        var rate = TreasureProbability.ReferenceRates.First();

        Assert.Equal(0, TreasureProbability.AtLeastOne(0, rate.OneIn));
        // With n chests at a 1-in-k rate, the chance of at least one find is 1 − (1 − 1/k)^n,
        // checked to 12 places.
        Assert.Equal(1 - Math.Pow(1 - 1 / rate.OneIn, 500), TreasureProbability.AtLeastOne(500, rate.OneIn), 12);
        // Dividing the one-in figure by the multiplier makes a find likelier, so the odds must
        // rise.
        Assert.True(TreasureProbability.AtLeastOne(500, rate.OneIn / rate.TreasureHoursMultiplier) > TreasureProbability.AtLeastOne(500, rate.OneIn));
        // Two chests at 1 in 2: 1 − 0.5² = 0.75.
        Assert.Equal(0.75, TreasureProbability.AtLeastOne(2, 2), 12);
        // With 120 and 100 the shortfall is 20; 1500 over 100 gives 15 each, and 20 × 15 gives
        // 300.
        Assert.Equal(new MissingMatchEstimate.Result(20, 15, 300), MissingMatchEstimate.Calculate(120, 100, 1500));
        // A zero second argument throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => MissingMatchEstimate.Calculate(10, 0, 0));
    }

    [Fact]
    public void TheMapPlanMarksUndoesTakesAGuideAndDropsAnotherDataset()
    {
        var catalog = MapCatalog.Current;
        // Every category except "place" has at least one point in the current catalog.
        Assert.All(MapCatalog.Categories.Where(category => category.Key != "place"), category => Assert.Contains(catalog.Points, point => point.Kind == category.Key));
        var chest = catalog.Points.First(point => point.Kind == "chest").Id;
        var plan = new MapPlan(new MapPlanState { Dataset = MapCatalog.DatasetId, Reviews = [] });

        plan.Mark(chest, MapReview.Checked);
        // Marking Pending removes the entry instead of storing it, so the reviews end up empty.
        plan.Mark(chest, MapReview.Pending);
        Assert.Empty(plan.State.Reviews!);
        // Undo reverts one mark, restoring Checked.
        plan.Undo();
        Assert.Equal(MapReview.Checked, plan.State.Reviews![chest]);

        // Routes are set for every guide in turn; the plan ends with the two stops asserted.
        foreach (var guide in RouteGuides.All)
            plan.SetRoute(catalog.SuggestedRoute(guide));
        Assert.Equal(["Windmill Village", "Loguetown"], plan.State.Route!.Select(stop => stop.Name));

        // A saved state from another dataset loses its reviews on load.
        var saved = new MapPlanState { Dataset = "other", Reviews = new() { [chest] = MapReview.Empty } };
        Assert.Empty(new MapPlan(saved).State.Reviews!);
    }

    [Fact]
    public void ASavedPlanComesBackOnTheNextStartEvenAfterAnUndo()
    {
        var chest = MapCatalog.Current.Points.First(point => point.Kind == "chest").Id;
        var plan = new MapPlan();
        plan.State.Layers = ["chest"];
        plan.Mark(chest, MapReview.Empty);
        plan.AddStop(new RouteNode("Inicio", 1000, 1000));
        plan.AddStop(new RouteNode("Sobra", 1200, 1200));
        // Undo drops the last stop, "Sobra", and leaves the mark and the layers.
        plan.Undo();

        // Written as MapPlannerModel.Save writes it and read back as its constructor reads it.
        var restored = new MapPlan(System.Text.Json.JsonSerializer.Deserialize<MapPlanState>(System.Text.Json.JsonSerializer.Serialize(plan.State)));
        // After the JSON round trip, the mark, the remaining stop and the layers are all kept.
        Assert.Equal(MapReview.Empty, restored.State.Reviews![chest]);
        Assert.Equal(["Inicio"], restored.State.Route!.Select(stop => stop.Name));
        Assert.Equal(["chest"], restored.State.Layers!);
    }
}
