/*
 * Builds the overlay view from the stored match history plus an optional live match record,
 * without touching WPF. It sums chests and treasure finds over every stored match and adds the
 * live match's counts on top, so these totals go up during a game before it is saved. It always
 * adds a Session row and a Treasures row, with a Last row between them only when history has a
 * match. The headline then follows one of three states: a live record, a match in progress with no
 * record yet, or idle.
 */
using System.Linq;

namespace ChestCounter;

/// <summary>Construit la vue de l'overlay (pur, testable sans WPF).</summary>
public static class OverlayModel
{
    public static string LastMatchCaption => L.T("dernière partie", "last match", "última partida");

    public static OverlayView Build(TrackerData d, MatchRecord? live, bool inProgress)
    {
        // With no live record these are zero, so every total reduces to stored history only.
        var curChests = live?.ChestsOpened ?? 0;
        var curFinds = live?.TreasureFinds.Count ?? 0;
        var total = d.Matches.Sum(m => m.ChestsOpened) + curChests;
        var sessionMatches = d.Matches.Where(ReportWriter.IsThisSession).ToList();
        var rows = new List<OverlayRow>();

        // Session : les matchs analysés dans CETTE exécution de l'app, partie en cours incluse.
        string? sessionNote = null;
        if (sessionMatches.Count > 0)
        {
            // The average rounds half away from zero. For example, 5 chests over 2 matches gives
            // 2.5, which shows as "3" rather than the "2" that default to-even rounding would
            // give.
            var avg = Math.Round((double)sessionMatches.Sum(m => m.ChestsOpened) / sessionMatches.Count,
                MidpointRounding.AwayFromZero).ToString("0", L.Culture);
            sessionNote = $"{L.Count(sessionMatches.Count, "partie", "parties", "match", "matches", "partida", "partidas")} · {L.T("moy.", "avg.", "media")} {avg}";
        }
        rows.Add(new OverlayRow(
            L.T("Session", "Session", "Sesión"),
            L.Count(sessionMatches.Sum(m => m.ChestsOpened) + curChests, "coffre", "chest", "cofre"),
            false, sessionNote));

        // Dernière : le match le plus récent de l'historique, par date de début (à défaut, d'analyse).
        var last = d.Matches.OrderByDescending(m => m.MatchStartUtc ?? m.AnalyzedAtUtc).FirstOrDefault();
        // An empty history yields no Last row, and the idle headline value becomes null.
        if (last is not null)
            rows.Add(new OverlayRow(L.T("Dernière", "Last", "Última"), L.Count(last.ChestsOpened, "coffre", "chest", "cofre"), false));

        var found = d.Matches.Sum(m => m.TreasureFinds.Count) + curFinds;
        // Trésors : pas un mois, la fenêtre compte depuis les tout premiers matchs.
        rows.Add(new OverlayRow(L.T("Trésors", "Treasures", "Tesoros"), "★ " + L.N(found), true));

        // The live case wins over inProgress, so its chest count is shown instead of the "…"
        // placeholder.
        if (live is not null)
            return new OverlayView(L.N(total), L.N(live.ChestsOpened),
                L.T("partie en cours", "current match", "partida actual"), true,
                L.T("● EN DIRECT", "● LIVE", "● EN DIRECTO"), rows, L.N(found),
                L.N(sessionMatches.Sum(m => m.ChestsOpened) + curChests),
                last is null ? null : L.N(last.ChestsOpened));
        if (inProgress)
            return new OverlayView(L.N(total), "…",
                L.T("en cours", "in progress", "en curso"), true,
                L.T("● PARTIE EN COURS", "● MATCH IN PROGRESS", "● PARTIDA EN CURSO"), rows, L.N(found),
                L.N(sessionMatches.Sum(m => m.ChestsOpened) + curChests),
                last is null ? null : L.N(last.ChestsOpened));

        return new OverlayView(L.N(total), last is null ? null : L.N(last.ChestsOpened),
            LastMatchCaption, false, null, rows, L.N(found),
            L.N(sessionMatches.Sum(m => m.ChestsOpened) + curChests),
            last is null ? null : L.N(last.ChestsOpened));
    }
}
