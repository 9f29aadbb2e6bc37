/*
 * Defines value-compared report rows: one for a treasure find and one for a match, which From
 * builds from a MatchRecord as a treasure summary plus a multi-line Detail text.
 */
using ChestCounter;

namespace Contador.Engine;

/// <summary>
/// Records compare by value, so identical finds are equal.
/// </summary>
public sealed record ReportTreasure(string Date, string Name, string Moment, string Source, string Who, bool Team);

/// <summary>
/// Treasures is one string, not a list of ReportTreasure.
/// </summary>
public sealed record ReportMatch(string Date, string Mode, string Placement, int Chests, string Treasures)
{
    /// <summary>The match's breakdown, for the history page.</summary>
    public string? Detail { get; init; }

    public static ReportMatch From(MatchRecord match)
    {
        // With no finds this is empty, which also drops the Tesoros line from Detail.
        var treasures = string.Join(" · ", match.TreasureFinds.Select(find => find.DisplayName));
        // Groups by the name L.Name returns, so kinds that share a name are counted together; two
        // such chests give "Name: 2".
        var kinds = match.Chests.GroupBy(chest => L.Name(chest.Kind)).Select(group => $"{group.Key}: {group.Count()}");
        var team = match.TeamChests.Select(member => $"{member.PlayerName}: {member.Chests}");
        // Empty Detail lines, such as those for no teammates or no treasures, are filtered out
        // before the newline join, so no blank lines remain.
        return new(PlayerReport.When(match), Pretty.Playlist(match.Playlist), Pretty.Placement(match), match.ChestsOpened, treasures)
        {
            Detail = string.Join("\n", new[]
            {
                $"{PlayerReport.When(match)} · {Pretty.Playlist(match.Playlist)} · {Pretty.Placement(match)}",
                $"Cofres: {match.ChestsOpened} ({string.Join(", ", kinds)}) · destruidos: {match.Chests.Count(chest => chest.Destroyed)}",
                $"Otros contenedores: {match.AmmoBoxesOpened + match.OtherContainersOpened}",
                team.Any() ? "Compañeros: " + string.Join(", ", team) : "",
                treasures.Length > 0 ? "Tesoros: " + treasures : "",
                "Archivo: " + match.ReplayFile
            }.Where(line => line.Length > 0))
        };
    }
}
