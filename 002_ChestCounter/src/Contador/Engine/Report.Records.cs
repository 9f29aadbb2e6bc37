namespace Contador.Engine;

/// <summary>
/// Records compare by value, so identical finds are equal.
/// </summary>
public sealed record ReportTreasure(string Date, string Name, string Moment, string Source, string Who, bool Team);

/// <summary>
/// Treasures is one string, not a list of ReportTreasure.
/// </summary>
public sealed record ReportMatch(string Date, string Mode, string Placement, int Chests, string Treasures);
