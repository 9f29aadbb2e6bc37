/*
 * Raises a match's teammate chest count using analyses of the teammates' own replays of the same
 * session. CanUse decides whether a source record may correct a match. Resolve filters the sources
 * this way, then gives each distinct teammate the highest count any usable source reports,
 * favouring the teammate's own replay on ties. Chests the match observed but did not attribute to
 * listed teammates are kept in the total. ReadSource turns a finished replay file into such a
 * source record.
 */
using ChestCounter;
using Unreal.Core;
namespace Contador.Engine;
public static class TeamReplayReconciliation
{
    /// <summary>
    /// Two GUIDs compare by value, so case and format differences are ignored; anything else needs
    /// an exact ordinal match.
    /// </summary>
    public static bool SameSession(string left,string right){if(Guid.TryParse(left,out var a)&&Guid.TryParse(right,out var b))return a==b;
        return string.Equals(left,right,StringComparison.Ordinal);}
    /// <summary>
    /// A usable source is a verified, finished owner replay of the same session, written by someone
    /// else who appears in this match's team list.
    /// </summary>
    public static bool CanUse(MatchRecord match,MatchRecord source)=>match.SessionIdentityVerified&&source.SessionIdentityVerified
        &&source.IsReplayOwner&&source.AnalyzerVersion>=20&&source.NotTrackedOwner==null&&source.ChestsOpened>=0&&!string.IsNullOrWhiteSpace(source.EpicId)
        &&!string.IsNullOrWhiteSpace(match.SessionId)&&SameSession(match.SessionId,source.SessionId)&&!string.Equals(match.EpicId,source.EpicId,StringComparison.OrdinalIgnoreCase)
        &&match.TeamChests.Any(member=>string.Equals(member.EpicId,source.EpicId,StringComparison.OrdinalIgnoreCase));
    public static Result Resolve(MatchRecord match,IEnumerable<MatchRecord> sources)
    {
        var observedTotal=Math.Max(0,match.TeammateChestsOpened??0);
        var candidates=sources.Where(source=>CanUse(match,source)).ToList();
        List<Member> members=[];HashSet<string> referenced=new(StringComparer.OrdinalIgnoreCase);
        // Drops the match owner, merges entries with the same ID keeping the one with the most
        // chests, and keys blank IDs by index so unidentified teammates stay separate.
        foreach(var teammate in match.TeamChests.Select((member,index)=>(member,index))
            .Where(entry=>string.IsNullOrWhiteSpace(entry.member.EpicId)||!string.Equals(entry.member.EpicId,match.EpicId,StringComparison.OrdinalIgnoreCase))
            .GroupBy(entry=>string.IsNullOrWhiteSpace(entry.member.EpicId)?"unknown:"+entry.index:"id:"+entry.member.EpicId,StringComparer.OrdinalIgnoreCase)
            .Select(group=>group.MaxBy(entry=>entry.member.Chests).member))
        {
            int observed=Math.Max(0,teammate.Chests),chests=observed;MatchRecord? owner=null;bool preferred=false;bool partialObserved=false;
            if(!string.IsNullOrWhiteSpace(teammate.EpicId))foreach(var source in candidates)
            {
                bool isOwner=string.Equals(source.EpicId,teammate.EpicId,StringComparison.OrdinalIgnoreCase);
                // A missing teammate yields -1, which can never beat an observed count of zero or
                // more.
                int sourceChests=isOwner?source.ChestsOpened:source.TeamChests.Where(member=>string.Equals(member.EpicId,teammate.EpicId,StringComparison.OrdinalIgnoreCase)).Select(member=>member.Chests).DefaultIfEmpty(-1).Max();
                // The teammate's own replay shows fewer chests than this match saw; this is
                // reported as a conflict only if that replay is not the one chosen.
                if(isOwner&&sourceChests<observed)partialObserved=true;
                // On a tie, the teammate's own replay replaces another source. Example: observed
                // 3, other source 5, own replay 5 gives 5 from the own replay.
                if(sourceChests>chests||(sourceChests==chests&&isOwner&&!preferred)){chests=sourceChests;owner=source;preferred=isOwner;}
            }
            if(owner!=null)referenced.Add(owner.EpicId);
            members.Add(new(teammate.EpicId,teammate.PlayerName,observed,chests,preferred,owner!=null,partialObserved&&!preferred,owner?.PlayerName,owner?.ReplayFile));
        }
        // Example: total 10 and members observed 3+4 leave 3 unattributed; corrected 5+4 gives 12.
        return new(Math.Max(0L,observedTotal-members.Sum(member=>(long)member.Observed))+members.Sum(member=>(long)member.Chests),referenced.Count,members.Count(member=>member.Conflict))
        {Members=members};
    }
    public static MatchRecord ReadSource(string path)
    {
        var info=new FileInfo(path);
        if(!info.Exists||info.Length>ReplayLimits.MaxInputBytes)throw new InvalidDataException("La repetición no existe o supera el límite admitido.");
        // IsLive must return exactly false.
        if(ReplayHeaderProbe.IsLive(path)!=false||ReplayHeaderProbe.KeyMissing(path))throw new InvalidDataException("La repetición del compañero debe estar finalizada y tener su clave.");
        using var stream=info.OpenRead();
        var analysis=new ReplayAnalyzer().Analyze(stream,info.Name,string.Empty);
        if(!analysis.IsReplayOwner||!analysis.SessionIdentityVerified||string.IsNullOrWhiteSpace(analysis.EpicId))throw new InvalidDataException("No se pudieron verificar la partida y el autor del archivo.");
        // Sets both flags to true because CanUse requires them on every source.
        return new(){SessionId=analysis.SessionId,SessionIdentityVerified=true,EpicId=analysis.EpicId,PlayerName=analysis.PlayerName,ReplayFile=info.Name,
            AnalyzedAtUtc=analysis.AnalyzedAtUtc,MatchStartUtc=analysis.MatchStartUtc,DurationSeconds=analysis.DurationSeconds,GameVersion=analysis.GameVersion,
            IsReplayOwner=true,AnalyzerVersion=analysis.AnalyzerVersion,ChestsOpened=analysis.ChestsOpened,
            TeammateChestsOpened=analysis.TeammateChestsOpened,TeamChests=analysis.TeamChests};
    }
    public sealed record Member(string? EpicId,string? Name,int Observed,int Chests,bool OwnPerspective,bool Supplemented,bool Conflict,string? SourceOwner,string? SourceFile);
    public sealed record Result(long TeammateChests,int Sources,int Conflicts){public IReadOnlyList<Member> Members{get;init;}=[];}
}
