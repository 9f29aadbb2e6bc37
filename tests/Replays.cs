/*
 * Builds replay data for the tests: a fixed binary header, then newline-separated JSON events,
 * each stamped with a time and holding one event kind. Match assembles a three-player match from
 * those events. Bytes turns the lines into a replay image, and Write saves that image as a file
 * whose last-write age can be set. Tests that look at presence or recording go by that file age
 * and by the live flag in the header.
 */
using System.Text;
using System.Text.Json;

namespace Contador.Tests;

/// <summary>Replays in the stand-in reader's format: the file header, then one JSON line an event.</summary>
static class Replays
{
    /// <summary>
    /// A fixed start written into both the header and the game data, so tests can compare against
    /// it.
    /// </summary>
    public static readonly DateTime Start = new(2026, 12, 1, 20, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Yields for example {"time":2,"open":{...}}: the event kind is the key that holds the body.
    /// </summary>
    public static string Line(double time, string kind, object body) =>
        JsonSerializer.Serialize(new Dictionary<string, object> { ["time"] = time, [kind] = body });

    public static byte[] Bytes(IEnumerable<string> lines, bool live = false, bool key = true)
    {
        // BinaryWriter writes little-endian, and the fields follow in a fixed order; inserting or
        // resizing any field shifts everything the reader parses after it.
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(0x1CA2E27Fu);
        writer.Write(7u);
        writer.Write(1);
        writer.Write(new byte[20]);
        writer.Write(1_500_000u);
        writer.Write(0u);
        writer.Write(0u);
        // A length-prefixed name that includes its terminating NUL.
        var name = Encoding.ASCII.GetBytes("Unsaved Replay\0");
        writer.Write(name.Length);
        writer.Write(name);
        // The live flag marks a replay still being recorded; FindRecording and ReadSource both
        // react to it in the tests.
        writer.Write(live ? 1u : 0u);
        writer.Write(Start.Ticks);
        writer.Write(0u);
        writer.Write(1u);
        // A 32-byte block prefixed with its length; the key parameter only switches its fill
        // between 7 and 0.
        writer.Write(32);
        writer.Write(Enumerable.Repeat((byte)(key ? 7 : 0), 32).ToArray());
        // Events follow the header directly, one JSON object per line, with no trailing newline.
        writer.Write(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        return stream.ToArray();
    }

    public static string Write(string folder, string name, IEnumerable<string> lines, bool live = false, bool key = true, TimeSpan? age = null)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, Bytes(lines, live, key));
        // Backdates the file, five minutes by default, so tests control its age.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - (age ?? TimeSpan.FromMinutes(5)));
        return path;
    }

    /// <summary>A squad match: "Yo" (player state 500, pawn 600), teammate "Compa" (501, 601) and
    /// "Rival" (502, 602). Yo opens a chest, a rare chest it destroys, an ammo box and, through a
    /// treasure gizmo granted at 80 s, a third chest; Compa opens <paramref name="mateChests"/>
    /// chests, Rival one; Yo wins a golden-chest prize at 90 s.</summary>
    public static List<string> Match(string session = "sess-1", uint recorder = 500, int mateChests = 1, bool pawns = true)
    {
        // The game data carries session, recorder and start, and the players' Ids match the
        // PlayerId fields exported below. Guid 10 names the pawn class and guid 900 the treasure
        // handler ability.
        var lines = new List<string>
        {
            Line(0, "replay", new
            {
                GameData = new { GameSessionId = session, RecorderId = recorder, CurrentPlaylist = "Playlist_DefaultSquad", UtcTimeStartedMatch = Start },
                Header = new { Branch = "++Fortnite+Release-33.10" },
                TeamStats = new { Position = 2, TotalPlayers = 100 },
                Stats = new { Eliminations = 3 },
                players = new[]
                {
                    new { Id = 1, PlayerName = "Yo", EpicId = "e1", TeamIndex = 3 },
                    new { Id = 2, PlayerName = "Compa", EpicId = "e2", TeamIndex = 3 },
                    new { Id = 3, PlayerName = "Rival", EpicId = "e3", TeamIndex = 4 }
                }
            }),
            Line(1, "guid", new { id = 10, path = "/Game/Athena/PlayerPawn_Athena.PlayerPawn_Athena_C" }),
            Line(5, "guid", new { id = 900, path = "/Game/Athena/Items/Gameplay/GA_TreasureHandler.Default__GA_TreasureHandler_C" })
        };
        // For player k, channel 1+k opens player state 500+k with PlayerId 1+k, and channel 4+k
        // opens pawn 600+k, whose PlayerState points back to it. k = 0 is Yo, 1 is Compa and 2 is
        // Rival.
        for (uint player = 0; player < 3; player++)
        {
            lines.Add(Line(2, "open", new { channel = 1 + player, actor = 500 + player }));
            lines.Add(Line(2, "export", new { channel = 1 + player, path = "/Script/FortniteGame.FortPlayerStateAthena", fields = new { PlayerId = 1 + player } }));
            // Without pawns, no searching pawn can be tied to a player, which the analyzer
            // rejects.
            if (!pawns) continue;
            lines.Add(Line(2, "open", new { channel = 4 + player, actor = 600 + player, archetype = 10 }));
            lines.Add(Line(2, "export", new { channel = 4 + player, path = "/Game/Athena/PlayerPawn_Athena.PlayerPawn_Athena_C", fields = new { PlayerState = 500 + player } }));
        }
        // One container search: guids for its class (2000+channel) and its level actor
        // (1000+channel), an opening at X = channel × 100, and one second later the export marking
        // it searched by the given pawn.
        void Search(double time, uint channel, string name, uint pawn, bool destroyed = false)
        {
            var path = $"/Game/Building/ActorBlueprints/Containers/{name}.{name}_C";
            lines.Add(Line(time, "guid", new { id = 2000 + channel, path }));
            lines.Add(Line(time, "guid", new { id = 1000 + channel, path = $"/Game/Athena/Maps/Athena_Terrain.Athena_Terrain:PersistentLevel.{name}_C_UAID_{channel}" }));
            lines.Add(Line(time, "open", new { channel, actor = 1000 + channel, archetype = 2000 + channel, location = new { X = channel * 100.0, Y = 50.0, Z = 0.0 } }));
            lines.Add(Line(time + 1, "export", new { channel, path, fields = new { bAlreadySearched = true, bDestroyed = destroyed, SearchingPawn = pawn } }));
        }
        // Yo (pawn 600) searches at 30, 40 and 50 s; the rare chest on channel 11 is actor 1011.
        Search(30, 10, "Tiered_Chest_Athena", 600);
        Search(40, 11, "RareChest_Athena", 600, destroyed: true);
        Search(50, 12, "Tiered_Ammo_Athena", 600);
        // Compa's chests go on channels 20, 21, … one second apart from 55 s.
        for (var i = 0; i < mateChests; i++)
            Search(55 + i, 20 + (uint)i, "Tiered_Chest_Athena", 601);
        Search(70, 13, "Tiered_Chest_Athena", 602);
        // At 80 s, Yo's player state (channel 1) is granted ability 900, the treasure handler; the
        // chest opened at 79.5 s is exported at 80.5 s, just after the grant.
        lines.Add(Line(80, "delta", new { channel = 1, element = 0, path = "/Script/GameplayAbilities.GameplayAbilitySpec", fields = new { Ability = 900 } }));
        Search(79.5, 14, "Tiered_Chest_Athena", 600);
        // A golden-chest prize at 90 s, opened by Yo's pawn, with actor 1011, the rare chest, as
        // its source.
        lines.Add(Line(90, "export", new
        {
            channel = 15,
            path = "/DelilahTreasureHuntGameplay/Gameplay/Actors/BGA_DelilahTreasureHuntAnimatedChest_Var2.BGA_DelilahTreasureHuntAnimatedChest_Var2_C",
            fields = new { PrizeTemplateId = "\u0001DelilahPrize:DPID_Item2\u0000", OpeningPawn = 600, SourceContainer = 1011 }
        }));
        // Sorting by time puts the 79.5 s chest before the 80 s grant; OrderBy is stable, so lines
        // with equal times keep the order they were added in.
        return lines.OrderBy(line => JsonDocument.Parse(line).RootElement.GetProperty("time").GetDouble()).ToList();
    }
}
