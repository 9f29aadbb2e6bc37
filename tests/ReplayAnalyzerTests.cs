/*
 * Runs ReplayAnalyzer on matches generated by Replays and checks what it extracts for the tracked
 * player: chests by kind, ammo boxes, teammates' chests, treasure finds and match results. It also
 * checks the failures for a player without a pawn and for bytes that are not a replay.
 */
using ChestCounter;

namespace Contador.Tests;

public class ReplayAnalyzerTests
{
    /// <summary>
    /// An empty username tracks the replay's owner.
    /// </summary>
    static MatchRecord Analyze(List<string> lines, string username = "") =>
        new ReplayAnalyzer().Analyze(new MemoryStream(Replays.Bytes(lines)), "match.replay", username);

    [Fact]
    public void AnalyzeCountsTheTrackedPlayersChestsTeammatesAndPrizes()
    {
        // The default match has recorder 500, so Yo is both owner and tracked player.
        var match = Analyze(Replays.Match());

        Assert.Equal(3, match.ChestsOpened);
        // These are Yo's searches at 30, 40 and 79.5 s; the ammo box at 50 s is counted apart, and
        // Rival's chest at 70 s is not counted at all.
        Assert.Equal(["Coffre", "Coffre rare", "Coffre"], match.Chests.Select(chest => chest.Kind));
        Assert.Equal(1, match.Chests.Count(chest => chest.Destroyed));
        Assert.Equal(1, match.AmmoBoxesOpened);
        Assert.Equal(1, match.TeammateChestsOpened);
        Assert.Equal(("Compa", 1), (match.TeamChests.Single().PlayerName, match.TeamChests.Single().Chests));
        // The stored prize id lacks the control characters that surround the template id.
        Assert.Contains(match.TreasureFinds, find => find.FromGoldenChest && find.PrizeId == "DelilahPrize:DPID_Item2");
        // The gizmo granted at 80 s goes with the chest Yo opened then, not with a teammate.
        Assert.Contains(match.TreasureFinds, find => find.FromPrizeHandler && find.ObtainedAtSeconds == 80f);
        Assert.Empty(match.TeamTreasureFinds);
        Assert.Equal((2, 100, 3, true, "sess-1"), (match.Placement, match.TotalPlayers, match.Eliminations, match.IsReplayOwner, match.SessionId));
        Assert.Equal(Replays.Start, match.MatchStartUtc);
    }

    [Fact]
    public void AReplayWhosePlayerHasNoPawnFails()
    {
        var error = Assert.Throws<InvalidDataException>(() => Analyze(Replays.Match(pawns: false)));
        Assert.Contains("identificar al jugador", error.Message);
    }

    [Fact]
    public void ANamedPlayerIsTrackedAndAnUnknownNameIsNotReplacedByTheOwner()
    {
        // Name matching ignores case: "compa" tracks Compa, who opens the one default chest.
        Assert.Equal(1, Analyze(Replays.Match(), "compa").ChestsOpened);
        var other = Analyze(Replays.Match(), "Nadie");
        // An unknown name tracks nobody instead of falling back to the owner, whose name is
        // reported.
        Assert.Equal((0, "Yo"), (other.ChestsOpened, other.NotTrackedOwner));
    }

    [Fact]
    public void AFileThatIsNotAReplayFailsAsAReadError()
    {
        // 64 zero bytes.
        Assert.Throws<InvalidDataException>(() => new ReplayAnalyzer().Analyze(new MemoryStream(new byte[64]), "x.replay", ""));
    }
}
