// Stand-in for the Fortnite part of the replay reading library (FortniteReplayReader), written
// from the calls that ChestCounter makes; not the real library. See the README.
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using FortniteReplayReader.Models;

namespace FortniteReplayReader
{
    public class ReplayReader(ILogger? logger = null) : Unreal.Core.ReplayReader<FortniteReplay>(logger)
    {
    }
}

namespace FortniteReplayReader.Models
{
    public sealed class FortniteReplay : Unreal.Core.Models.Replay
    {
        public GameData? GameData { get; set; }
        public ReplayHeader? Header { get; set; }
        public TeamStats? TeamStats { get; set; }
        public Stats? Stats { get; set; }
        /// <summary>
        /// In this stub the list is filled from the "players" key of a replay line; the real
        /// library fills it while decoding the replay stream.
        /// </summary>
        [JsonPropertyName("players")]
        public IEnumerable<PlayerData>? PlayerData { get; set; }
    }

    public sealed class GameData
    {
        public DateTime? UtcTimeStartedMatch { get; set; }
        public string? GameSessionId { get; set; }
        public uint? RecorderId { get; set; }
        public string? CurrentPlaylist { get; set; }
    }

    public sealed class ReplayHeader
    {
        public string? Branch { get; set; }
    }

    public sealed class TeamStats
    {
        public uint Position { get; set; }
        public uint TotalPlayers { get; set; }
    }

    public sealed class Stats
    {
        public uint Eliminations { get; set; }
    }

    public sealed class PlayerData
    {
        public int? Id { get; set; }
        public string? PlayerName { get; set; }
        public string? EpicId { get; set; }
        public int? TeamIndex { get; set; }
        public int? Placement { get; set; }
    }
}
