/*
 * Builds a period's team totals from its match records. Create resolves each match against one
 * shared list of candidate replay sources through TeamReplayReconciliation. Own chests are summed
 * from the matches, while teammate chests, sources used and conflicts are summed from those
 * resolutions. Reward counts come from each match's TreasureFinds and TeamTreasureFinds, split by
 * whether the origin was observed and whether the source is a chest.
 */
using ChestCounter;

namespace Contador.Engine;

/// <summary>Team figures of a period: own chests, teammates' chests resolved through their
/// replays, and the rewards split by how their origin is known.</summary>
public sealed class TeamAccounting
{
    public int Matches { get; init; }
    /// <summary>Matches whose replay counted teammates.</summary>
    public int CoveredMatches { get; init; }
    public long OwnChests { get; init; }
    public long TeammateChests { get; init; }
    public long TeamChests => OwnChests + TeammateChests;
    public int ReplaySourcesUsed { get; init; }
    public int ConflictingSources { get; init; }
    public int UnattributedInteractions { get; init; }
    public int OwnRecordedRewards { get; init; }
    /// <summary>Own rewards whose chest origin was observed directly.</summary>
    public int OwnChestRewards { get; init; }
    /// <summary>Own rewards attributed to a chest without seeing it.</summary>
    public int OwnProbableChestRewards { get; init; }
    public int OwnOtherRewards { get; init; }
    public int TeammateRewards { get; init; }
    public int EstimatedTeammateRewards { get; init; }
    private const string NoMembers = "Todavía no hay compañeros identificados en este período.";
    public string MemberSummary { get; init; } = NoMembers;

    public static TeamAccounting Create(List<MatchRecord> matches, IEnumerable<MatchRecord> sources)
    {
        // The sources are enumerated once into a list, so every Resolve call sees the same
        // candidates and a lazy sequence is not rerun for each match.
        var candidates = sources.ToList();
        var resolved = matches.Select(match => TeamReplayReconciliation.Resolve(match, candidates)).ToList();
        var own = matches.SelectMany(match => match.TreasureFinds).ToList();
        var team = matches.SelectMany(match => match.TeamTreasureFinds).ToList();
        // Members are merged across matches by Epic id, or else by name, ignoring case; members
        // with neither share the empty key. Each group shows its last name seen, or "Compañero",
        // with its summed chests: entries of 4 and 7 chests give "Name: 11 cofres".
        var members = resolved.SelectMany(result => result.Members)
            .GroupBy(member => member.EpicId ?? member.Name ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(group => $"{group.Last().Name ?? "Compañero"}: {group.Sum(member => (long)member.Chests):N0} cofres")
            .ToList();
        // The three own-reward counts split the own finds with no overlap, so they add up to
        // OwnRecordedRewards: 2 observed chest finds, 1 unobserved chest find and 2 non-chest
        // finds give 2, 1 and 2 of 5. CoveredMatches counts any match holding a
        // TeammateChestsOpened value, including 0.
        return new TeamAccounting
        {
            Matches = matches.Count,
            CoveredMatches = matches.Count(match => match.TeammateChestsOpened.HasValue),
            OwnChests = matches.Sum(match => (long)match.ChestsOpened),
            TeammateChests = resolved.Sum(result => result.TeammateChests),
            ReplaySourcesUsed = resolved.Sum(result => result.Sources),
            ConflictingSources = resolved.Sum(result => result.Conflicts),
            UnattributedInteractions = matches.Sum(match => match.UnattributedChestInteractions),
            OwnRecordedRewards = own.Count,
            OwnChestRewards = own.Count(find => find.OriginDirectlyObserved && find.SourceIsChest),
            OwnProbableChestRewards = own.Count(find => !find.OriginDirectlyObserved && find.SourceIsChest),
            OwnOtherRewards = own.Count(find => !find.SourceIsChest),
            TeammateRewards = team.Count(find => find.OriginDirectlyObserved),
            EstimatedTeammateRewards = team.Count(find => !find.OriginDirectlyObserved),
            MemberSummary = members.Count > 0 ? string.Join(" · ", members) : NoMembers
        };
    }
}
