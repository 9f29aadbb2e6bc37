namespace Contador.Engine;

using ChestCounter;

/// <summary>Match counting window: matches that ended since app start
/// (start plus duration, or analysis time when the start is unknown).
/// Matches on disk at startup are treated as history and excluded.</summary>
public sealed class SessionCounter
{
    private readonly DateTime since;
    private readonly HashSet<string> baseline;

    public SessionCounter(DateTime startedUtc)
    {
        since = startedUtc;
        baseline = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>Call once when opening the app, before publishing any match.</summary>
    public void ExcludeHistory(TrackerData data)
    {
        // Session ids are compared ordinally. Matches added here stay excluded even if their end
        // time falls after start.
        foreach (var match in data.Matches) baseline.Add(match.SessionId);
    }

    public bool Includes(MatchRecord m)
    {
        if (baseline.Contains(m.SessionId)) return false;
        // A missing duration counts as 0, so the end falls back to the start. An unknown start
        // uses the analysis time.
        var end = m.MatchStartUtc is { } start
            ? start.AddSeconds(m.DurationSeconds ?? 0)
            : m.AnalyzedAtUtc;
        return end >= since;
    }

    public List<MatchRecord> Matches(TrackerData data)
        => data.Matches.Where(Includes).ToList();

    public OverlayView Overlay(TrackerData view, bool recording)
    {
        var matches = Matches(view);
        // Only matches in the session window are counted.
        int count = matches.Sum(m => m.ChestsOpened);
        var frame = OverlayModel.Build(view, null, recording);
        // The latest match is picked from all matches, including excluded history.
        var latest = view.Matches
            .OrderByDescending(m => m.MatchStartUtc ?? m.AnalyzedAtUtc)
            .FirstOrDefault();
        // Shown only when the teammate count is non-negative. It is summed as long, and "≥" marks
        // it as a minimum.
        return frame with
        {
            LastTeamChests = latest?.TeammateChestsOpened is >= 0
                ? "≥ " + (latest.ChestsOpened + TeamReplayReconciliation.Resolve(latest, view.TeamReplaySources).TeammateChests).ToString("N0", L.Culture) : null,
            Session = L.N(count),
            Rows = frame.Rows.Select(r => r.Label == "Sesión"
                ? r with
                {
                    Value = $"{L.N(count)} cofres",
                    Detail = $"{matches.Count} partidas desde que abriste la app"
                } : r).ToList(),
        };
    }
}
