namespace ChestCounter;

/// <summary>
/// Filtro temporal por periodos locales. Los cálculos internos son siempre en UTC.
/// "Desde" y "Hasta" son fechas civiles locales inclusivas.
/// </summary>
public static class MatchPeriod
{
    public static bool IsValid(DateTime? from, DateTime? through) =>
        !from.HasValue || !through.HasValue || from.Value.Date <= through.Value.Date;

    /// <summary>
    /// Uses the analysis time when the match start is unknown. ConvertTimeFromUtc rejects Local
    /// values, so those are converted first, and Unspecified ones are taken as UTC. For example,
    /// 23:30 UTC on 1 March falls on 2 March in a UTC+2 zone.
    /// </summary>
    public static DateTime LocalDate(MatchRecord match, TimeZoneInfo? zone = null)
    {
        var utc = match.MatchStartUtc ?? match.AnalyzedAtUtc;
        if (utc.Kind == DateTimeKind.Local) utc = utc.ToUniversalTime();
        else utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(utc, zone ?? TimeZoneInfo.Local).Date;
    }

    public static bool Includes(MatchRecord match, Config config, TimeZoneInfo? zone = null)
    {
        // An inverted range matches no match at all; the bounds are not swapped.
        if (!IsValid(config.MatchDateFrom, config.MatchDateThrough)) return false;
        var day = LocalDate(match, zone);
        if (config.MatchDateFrom.HasValue && day < config.MatchDateFrom.Value.Date) return false;
        if (config.MatchDateThrough.HasValue && day > config.MatchDateThrough.Value.Date) return false;
        return true;
    }

    /// <summary>
    /// The text is always in Spanish, whatever L.Code is. The "/" in the format comes out as the
    /// current culture's date separator.
    /// </summary>
    public static string Describe(Config config)
    {
        var from = config.MatchDateFrom;
        var through = config.MatchDateThrough;
        if (from.HasValue && through.HasValue)
            return $"Del {from.Value:dd/MM/yyyy} al {through.Value:dd/MM/yyyy}";
        if (from.HasValue)
            return $"Desde el {from.Value:dd/MM/yyyy}";
        if (through.HasValue)
            return $"Hasta el {through.Value:dd/MM/yyyy}";
        return "Todo el historial";
    }
}
