/*
 * Builds a read-only snapshot of one player's chest statistics for display. Create filters matches
 * through Profiles.View, sorts them newest first, and derives totals, a 30-day chart, grouped
 * counts and treasure rows from that one list. Text fields hold ready-formatted Spanish strings.
 * Find and When turn each treasure find into a display row, and team finds are marked as
 * estimates.
 */
using ChestCounter;

namespace Contador.Engine;

public sealed record PlayerReport
{
    public long Total { get; init; }
    public long Session { get; init; }
    public int Matches { get; init; }
    public double Average { get; init; }
    public int Best { get; init; }
    public int Treasures { get; init; }
    public int TeamTreasures { get; init; }
    /// <summary>
    /// Only the player's own treasures are the divisor; team finds are ignored. For example, Total
    /// 1,250 and Treasures 4 gives 312.5, which Math.Round's default round-to-even turns into 312.
    /// </summary>
    public string Ratio => Treasures <= 0 ? "Todavía no hay tesoros propios registrados." : $"1 cada {Math.Round((double)Total / Treasures):N0} cofres en tu historial; no es una probabilidad futura.";
    public string Coverage { get; init; } = "";
    public string BestDay { get; init; } = "";
    public string Updated { get; init; } = "";
    public IReadOnlyList<ReportDay> Days { get; init; } = Array.Empty<ReportDay>();
    public IReadOnlyList<ReportCount> Kinds { get; init; } = Array.Empty<ReportCount>();
    public IReadOnlyList<ReportCount> Other { get; init; } = Array.Empty<ReportCount>();
    public IReadOnlyList<ReportCount> Sources { get; init; } = Array.Empty<ReportCount>();
    public IReadOnlyList<ReportTreasure> Finds { get; init; } = Array.Empty<ReportTreasure>();
    public IReadOnlyList<ReportMatch> Latest { get; init; } = Array.Empty<ReportMatch>();

    public static PlayerReport Create(TrackerData data, Config config, SessionCounter session, DateTime now)
    {
        List<MatchRecord> scoped = Profiles.View(data, config).Matches
            .OrderByDescending(m => m.MatchStartUtc ?? m.AnalyzedAtUtc).ToList();
        long total = scoped.Sum(m => (long)m.ChestsOpened);
        List<ChestRecord> analyzed = scoped.SelectMany(m => m.Chests).ToList();
        // Keys are local calendar dates, and they are looked up against now.Date when the chart is
        // built.
        Dictionary<DateTime, long> daily = scoped.GroupBy(m => (m.MatchStartUtc ?? m.AnalyzedAtUtc).ToLocalTime().Date)
            .ToDictionary(g => g.Key, g => g.Sum(m => (long)m.ChestsOpened));
        // i = 0 yields the day 29 days before now and i = 29 yields today, giving 30 ascending
        // days.
        List<DateTime> days30 = Enumerable.Range(0, 30).Select(i => now.Date.AddDays(i - 29)).ToList();
        // The floor of 1 keeps the division below finite when the window has no chests.
        long max = Math.Max(1, days30.Max(d => daily.GetValueOrDefault(d)));
        // Bars scale to a height of 120 with a minimum of 3. With a max of 40, a day with 10
        // chests gets 30 and an empty day gets 3.
        List<ReportDay> chartDays = days30.Select(d => new ReportDay(d, daily.GetValueOrDefault(d), Math.Max(3, daily.GetValueOrDefault(d) * 120.0 / max))).ToList();
        // On ties MaxBy keeps the first, so the earliest day wins. An all-zero window is caught by
        // the Count <= 0 check in BestDay.
        ReportDay bestDay = chartDays.MaxBy(d => d.Count);
        // Matches with no OtherInteractions fall back to the two fixed counters. Zero totals are
        // dropped after grouping, so these fallbacks add no empty rows.
        List<ReportCount> other = scoped.SelectMany(m => m.OtherInteractions.Count > 0
                ? m.OtherInteractions
                : new Dictionary<string, int> { ["Caisse de munitions"] = m.AmmoBoxesOpened, ["Autre conteneur"] = m.OtherContainersOpened })
            .GroupBy(kv => kv.Key)
            .Select(g => new ReportCount(L.Name(g.Key), g.Sum(kv => (long)kv.Value), "Fuera del total de cofres"))
            .Where(row => row.Count > 0).OrderByDescending(row => row.Count).ToList();
        List<TreasureFind> treasures = scoped.SelectMany(m => m.TreasureFinds).ToList();
        List<ReportTreasure> allTreasures = scoped
            .SelectMany(m => m.TreasureFinds.Select(f => Find(m, f, false)).Concat(m.TeamTreasureFinds.Select(f => Find(m, f, true))))
            .ToList();
        // Session counts only matches accepted by session.Includes. DefaultIfEmpty makes Best 0
        // when there are no matches. A source is labelled low reliability if any of its finds came
        // from a non-chest, and attributed if any origin was not directly observed.
        return new()
        {
            Total = total,
            Session = scoped.Where(session.Includes).Sum(m => (long)m.ChestsOpened),
            Matches = scoped.Count,
            Average = scoped.Count > 0 ? (double)total / scoped.Count : 0,
            Best = scoped.Select(m => m.ChestsOpened).DefaultIfEmpty(0).Max(),
            Treasures = treasures.Count,
            TeamTreasures = scoped.Sum(m => m.TeamTreasureFinds.Count),
            Coverage = $"{analyzed.Count:N0} cofres con desglose de {total:N0} contabilizados. {analyzed.Count(c => c.Destroyed):N0} destruidos dentro del desglose. Las importaciones antiguas pueden conservar solo el total.",
            BestDay = bestDay.Count <= 0 ? "No hay aperturas en los últimos 30 días para esta cuenta y período." : $"Mejor día en los últimos 30 días: {bestDay.Date} · {bestDay.Count:N0} cofres",
            Updated = $"Actualizado el {now:dd/MM/yyyy HH:mm:ss} · se renueva al terminar el análisis o cambiar cuenta y fechas.",
            Days = chartDays,
            Kinds = analyzed.GroupBy(c => ChestKinds.Canonical(c.Kind)).OrderByDescending(g => g.Count())
                .Select(g => new ReportCount(L.Name(g.Key), g.LongCount(), "")).ToList(),
            Other = other,
            Sources = treasures.GroupBy(f => f.SourceLabel).OrderByDescending(g => g.Count())
                .Select(g => new ReportCount(g.Key, g.LongCount(), g.Any(f => !f.SourceIsChest) ? "Fiabilidad baja: origen distinto de un cofre" : g.Any(f => !f.OriginDirectlyObserved) ? "Origen atribuido; no verificado" : "Origen observado directamente")).ToList(),
            Finds = allTreasures,
            Latest = scoped.Take(100).Select(ReportMatch.From).ToList()
        };
    }
    /// <summary>
    /// Uses the same start-or-analysis fallback as the sort, shown in local time.
    /// </summary>
    internal static string When(MatchRecord match) => (match.MatchStartUtc ?? match.AnalyzedAtUtc).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    private static ReportTreasure Find(MatchRecord match, TreasureFind find, bool team)
    {
        string when = When(match);
        string name = find.DisplayName;
        // A missing time shows as unknown, and an inexact one gets a "Hacia " prefix.
        string time = find.ObtainedAtSeconds is { } seconds ? (find.TimeExact ? "" : "Hacia ") + Pretty.Clock(seconds) : "Desconocido";
        // A team find with no teammate name is shown as an unseen chest rather than with its
        // recorded source.
        string origin = team && string.IsNullOrEmpty(find.Teammate)
            ? "Cofre fuera de tu vista (estimación)"
            : find.SourceLabel + (!find.SourceIsChest ? " · fiabilidad baja" : !find.OriginDirectlyObserved ? " · atribución estimada" : "");
        return new(when, name, time, origin, team ? (string.IsNullOrEmpty(find.Teammate) ? "Compañero" : find.Teammate) + " (estimación)" : "Tú", team);
    }
}
