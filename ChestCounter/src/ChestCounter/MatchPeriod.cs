/*
 * Decides whether a match falls inside the configured local date range. LocalDate turns the match
 * start, or the analysis time when the start is unknown, into a local calendar day. Includes
 * compares that day with the inclusive From and Through bounds, and Describe renders the same
 * bounds as text in the current language.
 */
namespace ChestCounter;

/// <summary>
/// Filtro temporal por periodos locales. Los cálculos internos son siempre en UTC.
/// "Desde" y "Hasta" son fechas civiles locales inclusivas.
/// </summary>
public static class MatchPeriod
{
    public static bool IsValid(DateTime? from, DateTime? through) =>
        !from.HasValue || !through.HasValue || from.Value.Date <= through.Value.Date;

    public static DateTime LocalDate(MatchRecord match, TimeZoneInfo? zone = null)
    {
        var utc = match.MatchStartUtc ?? match.AnalyzedAtUtc;
        // Only Local values are converted; Unspecified is taken as already UTC. For example, a
        // 23:30 UTC start seen in a UTC+2 zone counts for the next day.
        if (utc.Kind == DateTimeKind.Local) utc = utc.ToUniversalTime();
        else utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(utc, zone ?? TimeZoneInfo.Local).Date;
    }

    public static bool Includes(MatchRecord match, Config config, TimeZoneInfo? zone = null)
    {
        // An inverted range excludes every match; the bounds are not swapped.
        if (!IsValid(config.MatchDateFrom, config.MatchDateThrough)) return false;
        var day = LocalDate(match, zone);
        // Only the date parts of the bounds are compared, so a bound that carries a time still
        // includes its whole day.
        if (config.MatchDateFrom.HasValue && day < config.MatchDateFrom.Value.Date) return false;
        if (config.MatchDateThrough.HasValue && day > config.MatchDateThrough.Value.Date) return false;
        return true;
    }

    /// <summary>
    /// The text follows L.Code, and the dates are written with L.Culture.
    /// </summary>
    public static string Describe(Config config)
    {
        var from = config.MatchDateFrom?.ToString("dd/MM/yyyy", L.Culture);
        var through = config.MatchDateThrough?.ToString("dd/MM/yyyy", L.Culture);
        if (from != null && through != null)
            return L.T($"Du {from} au {through}", $"From {from} to {through}", $"Del {from} al {through}");
        if (from != null)
            return L.T($"Depuis le {from}", $"Since {from}", $"Desde el {from}");
        if (through != null)
            return L.T($"Jusqu'au {through}", $"Until {through}", $"Hasta el {through}");
        return L.T("Tout l'historique", "Whole history", "Todo el historial");
    }
}
