namespace Contador.Engine.Statistics;

/// <summary>A lookup of public statistics: a name of an account type, or an Epic account id (32
/// hex digits), for a time window ("lifetime", "season") and an input.</summary>
public sealed record PlayerStatisticsQuery(string NameOrId, bool IsAccountId, string AccountType, string TimeWindow, string Input)
{
    private static readonly string[] AccountTypes = ["epic", "psn", "xbl"];
    private static readonly string[] TimeWindows = ["lifetime", "season"];
    private static readonly string[] Inputs = ["all", "keyboardMouse", "gamepad", "touch"];

    public bool IsValid =>
        (IsAccountId ? NameOrId.Length == 32 && NameOrId.All(char.IsAsciiHexDigit)
                     : NameOrId.Trim().Length is >= 3 and <= 32 && !NameOrId.Any(char.IsControl)) &&
        AccountTypes.Contains(AccountType) && TimeWindows.Contains(TimeWindow) && Inputs.Contains(Input);
}

/// <summary>One mode's figures; a value the service doesn't give is null.</summary>
public sealed record PlayerModeStatistics(string Mode, long? Wins, long? Matches, long? Kills, double? Kd, double? WinRate, long? MinutesPlayed);

/// <summary>The answer to a query. The totals row is named "General".</summary>
public sealed record PlayerStatisticsSnapshot(string AccountName, string TimeWindow, string Input, DateTimeOffset RetrievedAt,
    long? BattlePassLevel, IReadOnlyList<PlayerModeStatistics> Modes);

/// <summary>An answer the user is told about: no such player, a private profile.</summary>
public sealed class PlayerStatisticsException(string message) : Exception(message);
