/*
 * Reads one replay through the base reader and turns it into a single MatchRecord of chest and
 * treasure activity for one player. While ReadReplay parses frames, the overrides record
 * per-channel actor keys, labels and positions; container observations (via the ledger);
 * loot-cannon fires; treasure-hunt prizes; weapon equips; tossed pickups; TreasureHandler ability
 * grants; and pawn → player state → player id links. Analyze calls ReadReplay first, so every
 * collection is filled before it resolves the target player, filters searches to that player's
 * pawns, pairs chests with tossed items by time, and matches grants to nearby searches. Nothing in
 * this class clears these collections, so a second Analyze on the same instance would still hold
 * the first replay's events.
 */
using FortniteReplayReader.Models;
using FortniteReplayReader.Models.NetFieldExports;
using FortniteReplayReader.Models.NetFieldExports.Items;
using FortniteReplayReader.Models.NetFieldExports.Weapons;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Unreal.Core;
using Unreal.Core.Contracts;
using Unreal.Core.Models;

namespace ChestCounter;

public sealed partial class ReplayAnalyzer : FortniteReplayReader.ReplayReader
{
    /// <summary>
    /// Copied into MatchRecord.AnalyzerVersion on every result.
    /// </summary>
    public const int CurrentVersion = 20;
    /// <summary>
    /// Matches a "prefix:identifier" token, so for the text "  Loot:Item_1  " ReadPrizeId returns
    /// "Loot:Item_1".
    /// </summary>
    private static readonly Regex PrizeIdPattern = new("[A-Za-z][A-Za-z0-9_]*:[A-Za-z0-9_.\\-]+", RegexOptions.Compiled);
    /// <summary>
    /// Used only by the alias resolver, and only for names that start with "B_", to route those
    /// actors to the generic weapon group.
    /// </summary>
    private static readonly Regex TreasureActor = new("FlameCeleb|RelicExtractor|RelicFinder|LuckyLocator|SmugglerExtractionKey|ExtractionAccelerat", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Strips everything from "_UAID_" to the end, so CleanName gives all placed instances of one
    /// blueprint the same label.
    /// </summary>
    private static readonly Regex UaidSuffix = new("_UAID_.*$", RegexOptions.Compiled);
    /// <summary>
    /// Applied to tossed item names to fill ChestRecord.TreasureItems; names also matching
    /// EventItem are kept out.
    /// </summary>
    private static readonly Regex TreasureItem = new("RelicExtractor|RelicFinder|LuckyLocator|FlameCeleb|SmugglerExtractionKey|ExtractionAccelerat|Treasure|PirateShop|DelilahShop", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Items matching this are excluded from chest treasure lists, from equips and from direct WID_
    /// export matches.
    /// </summary>
    private static readonly Regex EventItem = new("RelicExtractor_Consumable", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Read once at type initialisation; "4" attaches ProbeSink in the constructor, while Analyze
    /// rereads the variable at call time for its group dump.
    /// </summary>
    private static readonly bool ProbeDebug = Environment.GetEnvironmentVariable("CHESTCOUNTER_DEBUG") == "4";
    // channel → "Fjt_241_Cline.BP_Container_FortAmmoBox_003_C_UAID_…", stable across a session
    private readonly Dictionary<uint, string> _channelKey = new();
    /// <summary>
    /// Stale carries the ledger's InitialSnapshot flag; such events count only when StableKey
    /// accepts their key. Destroyed and Position also come from the ledger, and loot-cannon events
    /// keep the defaults.
    /// </summary>
    private sealed record SearchEvent(float Time, string ActorKey, string Label, uint? SearcherPawn, bool Destroyed = false, bool Stale = false, ChestPosition Position = null);
    /// <summary>
    /// Holds no container reference; Analyze links a toss to a chest only by its time.
    /// </summary>
    private sealed record TossEvent(float Time, string Item);
    /// <summary>
    /// Pawn is the weapon's Instigator, or its Owner when there is no Instigator.
    /// </summary>
    private sealed record EquipEvent(float Time, string Item, uint Pawn);
    /// <summary>
    /// Container is the source container's path; SourceKey is its channel key when the actor was
    /// seen on a channel, so it can be compared with search ActorKeys.
    /// </summary>
    private sealed record PrizeEvent(float Time, string PrizeId, uint? Pawn, string Container, string SourceKey = null);
    /// <summary>
    /// PlayerStateActor is the actor id of the channel the ability delta arrived on; Analyze
    /// compares it with the target's player-state ids.
    /// </summary>
    private sealed record GrantEvent(float Time, uint PlayerStateActor, int ElementId, string Handler);

    /// <summary>
    /// Lets a stale snapshot entry through only when the ledger treats its key as a stable
    /// identity.
    /// </summary>
    private static bool StableKey(string key) =>
        ContainerInteractionLedger.HasStableIdentity(key);

    /// <summary>
    /// Labels starting with "Prop_" are excluded even when classified as a chest; only chests that
    /// pass get a location-based key in OnChannelOpened.
    /// </summary>
    private static bool IsDynamicChest(string label) =>
        !label.StartsWith("Prop_", StringComparison.OrdinalIgnoreCase) &&
        ChestKinds.IsChest(ChestKinds.Classify(label));
    // archetype (or actor) label per channel
    private readonly Dictionary<uint, string> _channelLabel = new();
    /// <summary>
    /// Entry removed on each channel open and set again only for a valid location, so a reused
    /// index never keeps an earlier actor's position.
    /// </summary>
    private readonly Dictionary<uint, ChestPosition> _channelPositions = new();
    /// <summary>
    /// Actor net guid → the channel key given to that actor, so a prize's SourceContainer resolves
    /// to the same key as the searches.
    /// </summary>
    private readonly Dictionary<uint, string> _actorKeys = new();
    /// <summary>
    /// Opened per channel in OnChannelOpened and fed each BaseContainer export; Analyze turns its
    /// Events into SearchEvents.
    /// </summary>
    private readonly ContainerInteractionLedger _containerLedger = new();
    /// <summary>
    /// Dedup set for loot-cannon fire keys only.
    /// </summary>
    private readonly HashSet<string> _searched = new();
    private readonly List<SearchEvent> _searches = new();
    private readonly List<TossEvent> _tosses = new();
    private readonly List<EquipEvent> _equips = new();
    private readonly List<PrizeEvent> _prizes = new();
    /// <summary>
    /// Cleaned export name → time it was first exported; TryAdd keeps the earliest time.
    /// </summary>
    private readonly Dictionary<string, float> _firstExport = new();
    /// <summary>
    /// Only exports matching this reach _firstExport or _treasureHandlerGuids.
    /// </summary>
    private static readonly Regex TrackedExport = new("TreasureHandler|WID_(FlameCeleb|RelicExtractor|RelicFinder|LuckyLocator|SmugglerExtractionKey)", RegexOptions.Compiled);
    // weapon actors whose equips we already recorded, so mid-tab re-equips don't add up
    private readonly HashSet<uint> _prizeChannelsSeen = new();
    /// <summary>
    /// Channels that already produced an equip; cleared when the channel is reopened so a new actor
    /// on that index can record again.
    /// </summary>
    private readonly HashSet<uint> _equipChannelsSeen = new();
    /// <summary>
    /// Filled in OnNetDeltaRead only when the granted ability is an already-exported
    /// TreasureHandler guid.
    /// </summary>
    private readonly List<GrantEvent> _grants = new();
    // pawn actor → owning player state (from PlayerPawn's PlayerState field)
    private readonly Dictionary<uint, uint> _pawnToPlayerState = new();
    /// <summary>
    /// Player-state actor → PlayerId, taken from FortPlayerState exports.
    /// </summary>
    private readonly Dictionary<uint, int> _playerStateToPlayerId = new();
    // TreasureHandler archetype guids ever exported
    private readonly Dictionary<uint, string> _treasureHandlerGuids = new();

    /// <summary>
    /// Logs Information and above to stderr; unknown fields go to ProbeSink only when ProbeDebug is
    /// set.
    /// </summary>
    public ReplayAnalyzer() : base(new StderrLogger())
    {
        if (ProbeDebug) UnknownFieldSink = ProbeSink;
    }

    /// <summary>
    /// The resolvers are static members of NetFieldParser, so they apply to every parse in the
    /// process, not just this instance.
    /// </summary>
    static ReplayAnalyzer()
    {
        // Maps an export path to an alias group name, or null to leave it unaliased; the checks
        // run in order and the first hit wins.
        NetFieldParser.AliasResolver = path =>
        {
            // Paths containing ':' and ClassNetCache paths are never aliased here; ClassNetCache
            // paths go through the second resolver.
            if (path.Contains(':') || path.EndsWith("_ClassNetCache", StringComparison.Ordinal))
                return null;
            // Name is the part after the last '/', e.g. "/X/Y/B_Foo.B_Foo_C" gives
            // "B_Foo.B_Foo_C".
            var name = path.Substring(path.LastIndexOf('/') + 1);
            // Every variant of this blueprint name is aliased to one fixed class path.
            if (name.StartsWith("BGA_DelilahTreasureHuntAnimatedChest", StringComparison.Ordinal))
                return "/DelilahTreasureHuntGameplay/Gameplay/Actors/BGA_DelilahTreasureHuntAnimatedChest.BGA_DelilahTreasureHuntAnimatedChest_C";
            // Checked before the container rule, so a "B_" treasure actor stored under
            // /Containers/ still becomes a generic weapon.
            if (name.StartsWith("B_", StringComparison.Ordinal) && TreasureActor.IsMatch(name))
                return "__ChestCounter.GenericWeapon";
            // Anything neither under a /Containers/ folder nor named with "Chest" stays unaliased;
            // everything else becomes the generic container.
            if (!path.Contains("/Containers/", StringComparison.OrdinalIgnoreCase) && !name.Contains("Chest", StringComparison.OrdinalIgnoreCase))
                return null;
            return "__ChestCounter.GenericContainer";
        };
        // Only LootCannon ClassNetCache paths are aliased, which is how LootCannonFired exports
        // reach OnExportRead.
        NetFieldParser.ClassNetCacheAliasResolver = path =>
            path.Contains("LootCannon", StringComparison.OrdinalIgnoreCase) && path.EndsWith("_ClassNetCache", StringComparison.Ordinal)
                ? "__ChestCounter.LootCannon_ClassNetCache"
                : null;
    }

    /// <summary>
    /// Debug dump for unparsed fields: printable runs at each bit offset, a packed value read as a
    /// net guid for short payloads, an optional guid scan at every bit offset, and hex.
    /// </summary>
    private void ProbeSink(uint channel, string group, string fieldName, byte[] data, int bits)
    {
        // Reads bit pos least-significant first; positions at or beyond bits read as 0.
        int Bit(int pos) => pos >= bits ? 0 : (data[pos >> 3] >> (pos & 7)) & 1;

        // printable runs at every bit alignment
        var texts = new HashSet<string>();
        for (var shift = 0; shift < 8; shift++)
        {
            var run = new StringBuilder();
            // Takes whole characters only; with bits = 20 and shift = 3 it reads (20 − 3) / 8 = 2
            // characters.
            for (var k = 0; k + 1 <= (bits - shift) / 8; k++)
            {
                var at = k * 8 + shift;
                // Builds 8 bits starting at bit at from two bytes; for at = 11 that is data[1] >>
                // 3 combined with data[2] << 5, masked to 255.
                var ch = (char)(((data[at / 8] >> (at % 8)) | (at / 8 + 1 < data.Length ? data[at / 8 + 1] << (8 - at % 8) : 0)) & 255);
                if (char.IsAsciiLetterOrDigit(ch) || ch is ' ' or '-' or '.' or '/' or ':' or '_')
                    run.Append(ch);
                else
                {
                    // Runs shorter than 5 characters are dropped.
                    if (run.Length >= 5) texts.Add(run.ToString().Trim());
                    run.Clear();
                }
            }
            if (run.Length >= 5) texts.Add(run.ToString().Trim());
        }

        var guids = "";
        // Short payloads are read as a packed integer: each byte gives 7 bits (b >> 1) and its low
        // bit says another byte follows. Bytes 0x07, 0x04 give 3, then 2 << 7 = 256, so value =
        // 259.
        if (bits <= 48)
        {
            uint value = 0;
            var shiftBits = 0;
            foreach (var b in data)
            {
                value |= (uint)((b >> 1) << shiftBits);
                shiftBits += 7;
                // Stops on a clear flag or after five bytes; the fifth byte lifts shiftBits to 35.
                if ((b & 1) == 0 || shiftBits > 28) break;
            }
            var path = PathOf(value);
            if (!string.IsNullOrEmpty(path))
                guids = $" guid={value}:{CleanName(path)}";
        }
        // Tries the same packed read starting at every bit offset; only values above 64 that
        // resolve to a path are listed.
        if (bits > 48 && Environment.GetEnvironmentVariable("CHESTCOUNTER_PROBE_GUIDS") == "1")
        {
            var refs = new List<string>();
            for (var start = 0; start + 8 <= bits; start++)
            {
                uint value = 0;
                for (int pos = start, n = 0; n < 5 && pos + 8 <= bits; n++)
                {
                    var b = 0;
                    for (var k = 0; k < 8; k++) b |= Bit(pos++) << k;
                    value |= (uint)((b >> 1) << (7 * n));
                    if ((b & 1) == 0) break;
                }
                if (value > 64)
                {
                    var path = PathOf(value);
                    if (!string.IsNullOrEmpty(path))
                        refs.Add($"@{start}:{value}:{CleanName(path)}");
                }
            }
            if (refs.Count > 0)
                guids += " refs=[" + string.Join(" ", refs) + "]";
        }

        // Hex is shown only for payloads up to 256 bits, unless CHESTCOUNTER_PROBE_HEX=1 raises
        // the limit to 100000.
        var hex = bits <= (Environment.GetEnvironmentVariable("CHESTCOUNTER_PROBE_HEX") == "1" ? 100000 : 256) ? " hex=" + Convert.ToHexString(data) : "";
        var label = _channelLabel.GetValueOrDefault(channel, "?");
        Console.Error.WriteLine($"PRB {Now,7:F1}s ch{channel} [{label}] {CleanName(group)}.{fieldName} bits={bits}{guids}{hex}{(texts.Count > 0 ? " txt=[" + string.Join(" | ", texts.Where(s => s.Length >= 5)) + "]" : "")}");
    }

    protected override void OnNetDeltaRead(uint channelIndex, NetDeltaUpdate update)
    {
        // Runs the base first so the channel and its actor are current before the lookup below.
        base.OnNetDeltaRead(channelIndex, update);
        // An AbilitySpec that grants a TreasureHandler seen exported: the channel's actor owns it.
        if (!update.Deleted && update.Export is GrantedAbility { Ability: { } granted } && _treasureHandlerGuids.TryGetValue(granted, out var handler) &&
            Channels[(int)channelIndex]?.ActorId is { } owner)
            _grants.Add(new GrantEvent(Now, owner, update.ElementIndex, handler));
        if (update.Export is GrantedAbility ability && Environment.GetEnvironmentVariable("CHESTCOUNTER_DEBUG") is "1" or "2")
            Console.Error.WriteLine($"DBG ability {Now,7:F1}s ch{channelIndex} idx={update.ElementIndex} del={update.Deleted} ability={CleanName(PathOf(ability.Ability))} src={CleanName(PathOf(ability.SourceObject))}");
    }

    /// <summary>
    /// Runs f and returns "!" instead of throwing on any exception.
    /// </summary>
    private static string Safe(Func<string> f)
    {
        try { return f(); }
        catch { return "!"; }
    }

    /// <summary>
    /// Read from a static member of the generic base reader, so it is not tied to this instance.
    /// </summary>
    internal static float Now => Unreal.Core.ReplayReader<FortniteReplay>.CurrentTime;

    private string PathOf(uint? guid)
    {
        // Null, zero and guids missing from the cache all give "".
        if (guid is null or 0) return "";
        return _netGuidCache.TryGetPathName(guid.Value, out var path) ? path : "";
    }

    /// <summary>
    /// For "/A/B.BP_Box_C_UAID_0011": after the last '/' it is "B.BP_Box_C_UAID_0011", after the
    /// last '.' "BP_Box_C_UAID_0011", and the regex leaves "BP_Box_C". A "Default__" prefix is not
    /// removed here.
    /// </summary>
    private static string CleanName(string path)
    {
        var name = path.Substring(path.LastIndexOf('/') + 1);
        var dot = name.LastIndexOf('.');
        if (dot >= 0) name = name.Substring(dot + 1);
        return UaidSuffix.Replace(name, "");
    }

    protected override void OnNetGuidExported(uint netGuid, string pathName)
    {
        if (Environment.GetEnvironmentVariable("CHESTCOUNTER_DEBUG") == "3")
            Console.Error.WriteLine($"EXP {Now,7:F1}s {pathName}");
        if (!TrackedExport.IsMatch(pathName)) return;
        var name = CleanName(pathName);
        _firstExport.TryAdd(name, Now);
        // Stored with "Default__" removed; OnNetDeltaRead uses this map to spot grants of the
        // handler.
        if (name.Contains("TreasureHandler", StringComparison.Ordinal))
            _treasureHandlerGuids[netGuid] = name.Replace("Default__", "");
    }

    protected override void OnChannelOpened(uint channelIndex, NetworkGUID actor)
    {
        // Base first, so Channels[channelIndex] already holds this actor's ids and location.
        base.OnChannelOpened(channelIndex, actor);
        var channel = Channels[(int)channelIndex];
        var archetype = PathOf(channel?.ArchetypeId);
        var actorPath = PathOf(channel?.ActorId);
        // Prefers the archetype's name and falls back to the actor's own path.
        var label = CleanName(!string.IsNullOrEmpty(archetype) ? archetype : actorPath);
        // Key choice in order: the actor path; for a dynamic chest, label plus rounded position,
        // e.g. "Box@1234,-57" for (1234.4, -56.6); otherwise "guid:" plus the actor id.
        if (!string.IsNullOrEmpty(actorPath))
            _channelKey[channelIndex] = actorPath;
        else if (channel?.Actor?.Location is { } location && IsDynamicChest(label))
            _channelKey[channelIndex] = $"{label}@{location.X:F0},{location.Y:F0}";
        else
            _channelKey[channelIndex] = $"guid:{channel?.ActorId}";
        _channelLabel[channelIndex] = label;
        // Lets prize exports naming this actor as SourceContainer reuse the same key.
        if (channel?.ActorId is { } actorId)
            _actorKeys[actorId] = _channelKey[channelIndex];
        _channelPositions.Remove(channelIndex);
        if (channel?.Actor?.Location is { } spot)
        {
            var position = new ChestPosition(spot.X, spot.Y, spot.Z);
            if (position.IsValid)
                _channelPositions[channelIndex] = position;
        }
        // The ledger keys this channel's later Observe calls to this key and open time.
        _containerLedger.OpenChannel(channelIndex, _channelKey[channelIndex], Now);
        // A reopened index may carry a new actor, so its equip and prize dedup entries are
        // cleared.
        _equipChannelsSeen.Remove(channelIndex);
        _prizeChannelsSeen.Remove(channelIndex);
    }

    /// <summary>
    /// Null or zero-bit fields give null; otherwise bytes outside 32–126 become spaces and the
    /// first token matching PrizeIdPattern is returned.
    /// </summary>
    private static string ReadPrizeId(DebuggingObject raw)
    {
        if (raw == null || raw.TotalBits == 0) return null;
        var text = new string(raw.Bytes.Select(b => b >= 32 && b < 127 ? (char)b : ' ').ToArray());
        var match = PrizeIdPattern.Match(text);
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Runs the base first, then handles the first matching export type and returns; other types
    /// are ignored.
    /// </summary>
    protected override void OnExportRead(uint channelIndex, INetFieldExportGroup exportGroup)
    {
        base.OnExportRead(channelIndex, exportGroup);
        if (exportGroup is BaseContainer container)
        {
            // Passes the raw flags, pawn and last known position on; the ledger decides which
            // observations become events.
            _containerLedger.Observe(channelIndex, _channelLabel.GetValueOrDefault(channelIndex, "?"), Now,
                container.bAlreadySearched, container.bDestroyed, container.SearchingPawn,
                _channelPositions.GetValueOrDefault(channelIndex));
            return;
        }
        if (exportGroup is GrantedAbility ability)
        {
            if (Environment.GetEnvironmentVariable("CHESTCOUNTER_DEBUG") is "1" or "2")
                Console.Error.WriteLine($"DBG abilityexp {Now,7:F1}s ch{channelIndex} owner={ability.OwnerActor} ability={CleanName(PathOf(ability.Ability))} src={CleanName(PathOf(ability.SourceObject))}");
            return;
        }
        if (exportGroup is LootCannonFired fired)
        {
            // A null or zero pawn means no one to credit, so the fire is dropped.
            if (fired.InteractingPawn is not { } firingPawn || firingPawn == 0) return;
            // The key adds the second rounded to whole units, so exports at 122.6s and 123.4s both
            // give "#fire123" and count once.
            var fireKey = _channelKey.GetValueOrDefault(channelIndex, $"ch:{channelIndex}") + $"#fire{Now:F0}";
            if (!_searched.Add(fireKey)) return;
            // Added straight to _searches, bypassing the ledger, with Stale false and no position.
            _searches.Add(new SearchEvent(Now, fireKey, _channelLabel.GetValueOrDefault(channelIndex, "LootCannon"), firingPawn));
            return;
        }
        if (exportGroup is TreasureHuntChest chest)
        {
            var prizeId = ReadPrizeId(chest.PrizeTemplateId);
            if (prizeId == null) return;
            // Only an explicit false blocks a prize; a null bSuccess passes. Each channel records
            // at most one prize until reopened.
            if (chest.bSuccess == false || !_prizeChannelsSeen.Add(channelIndex)) return;
            // Uses the channel key from _actorKeys when the source actor was seen, else its path.
            var sourceKey = chest.SourceContainer is { } source
                ? _actorKeys.GetValueOrDefault(source, PathOf(source))
                : null;
            _prizes.Add(new PrizeEvent(Now, prizeId, chest.OpeningPawn ?? chest.Instigator, PathOf(chest.SourceContainer), sourceKey));
            return;
        }
        if (exportGroup is GenericWeapon weapon)
        {
            // Credits the Instigator, falling back to the Owner; zero or missing holders and
            // channels already recorded are skipped.
            var holder = weapon.Instigator ?? weapon.Owner?.Value;
            if (holder is not { } equipPawn || equipPawn == 0 || !_equipChannelsSeen.Add(channelIndex)) return;
            var weaponName = weapon.WeaponData?.Name;
            // Without a weapon data name, the channel label stands in.
            if (string.IsNullOrEmpty(weaponName))
                weaponName = _channelLabel.GetValueOrDefault(channelIndex, "?");
            _equips.Add(new EquipEvent(Now, weaponName, equipPawn));
            return;
        }
        if (exportGroup is FortPickup pickup)
        {
            // Only pickups tossed from a container with an item definition are kept; the name
            // falls back to the cleaned path of the definition guid.
            if (pickup.bTossedFromContainer != true || pickup.ItemDefinition == null) return;
            var itemName = pickup.ItemDefinition.Name;
            if (string.IsNullOrEmpty(itemName))
                itemName = CleanName(PathOf(pickup.ItemDefinition.Value));
            if (string.IsNullOrEmpty(itemName)) return;
            _tosses.Add(new TossEvent(Now, itemName));
            return;
        }
        if (exportGroup is PlayerPawn playerPawn)
        {
            if (playerPawn.PlayerState is not { } playerState || playerState == 0) return;
            if (Channels[(int)channelIndex]?.ActorId is not { } pawnActor) return;
            // The pawn is the channel's own actor id; the export only supplies the player state.
            _pawnToPlayerState[pawnActor] = playerState;
            return;
        }
        if (exportGroup is FortPlayerState fortPlayerState)
        {
            var stateActor = Channels[(int)channelIndex]?.ActorId;
            // PlayerId is preferred; PlayerID is used only when PlayerId has no value.
            var playerId = fortPlayerState.PlayerId.HasValue ? fortPlayerState.PlayerId : fortPlayerState.PlayerID;
            if (stateActor.HasValue && playerId.HasValue)
                _playerStateToPlayerId[stateActor.Value] = playerId.Value;
        }
    }

    public MatchRecord Analyze(Stream stream, string file, string username)
    {
        // Parsing drives every override above, so all collections are complete only after this
        // call.
        var replay = ReadReplay(stream);
        // Ledger events join the loot-cannon events; InitialSnapshot becomes Stale.
        foreach (var entry in _containerLedger.Events)
            _searches.Add(new SearchEvent(
                entry.Time, entry.Key, entry.Label, entry.Pawn, entry.Destroyed, entry.InitialSnapshot, entry.Position));
        if (Environment.GetEnvironmentVariable("CHESTCOUNTER_DEBUG") == "4")
        {
            // Lists field names of groups matching CHESTCOUNTER_PROBE_GROUPS, or "AbilitySpec" by
            // default.
            var groupFilter = new Regex(Environment.GetEnvironmentVariable("CHESTCOUNTER_PROBE_GROUPS") ?? "AbilitySpec", RegexOptions.IgnoreCase);
            foreach (var (id, group) in _netGuidCache.NetFieldExportGroupMap.Where(kv => groupFilter.IsMatch(kv.Key)))
            {
                Console.Error.WriteLine($"GRP {id} ({group.NetFieldExportsLength})");
                for (var i = 0; i < group.NetFieldExports.Length; i++)
                    if (group.NetFieldExports[i] is { } e)
                        Console.Error.WriteLine($"GRP   [{i}] {e.Name}");
            }
        }
        var players = replay.PlayerData?.ToList() ?? new();
        // Player name via pawn → player state → id, else "pid"/"pawn" plus the number; used in
        // debug lines.
        string Who(uint pawn) =>
            _pawnToPlayerState.TryGetValue(pawn, out var pawnState) && _playerStateToPlayerId.TryGetValue(pawnState, out var pid)
                ? players.FirstOrDefault(p => p.Id == pid)?.PlayerName ?? $"pid{pid}"
                : $"pawn{pawn}";
        PlayerData target = null;
        var recorderId = 0;
        var namedTargetFound = false;
        // with no/unknown name, fall back to the replay owner
        var names = (username ?? "").Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (names.Length > 0)
        {
            target = players.FirstOrDefault(p => names.Any(n => string.Equals(p.PlayerName?.Trim(), n, StringComparison.OrdinalIgnoreCase)));
            namedTargetFound = target != null;
        }
        var recorder = replay.GameData?.RecorderId;
        PlayerData recorderPlayer = null;
        // The recorder id is a player-state actor; it maps to a player only if that state exported
        // a PlayerId.
        if (recorder != null && _playerStateToPlayerId.TryGetValue((uint)recorder, out recorderId))
            recorderPlayer = players.FirstOrDefault(p => p.Id == recorderId);
        // True when names were given but none matched; the target then stays null instead of
        // falling back to the recorder, and NotTrackedOwner is filled.
        var ownerWasRequested = names.Length > 0 && target == null;
        if (target == null && !ownerWasRequested) target = recorderPlayer;
        var targetPlayerStates = new HashSet<uint>();
        // A player can have several player-state actors, and all of them mapped to the target's Id
        // are collected.
        if (target?.Id != null)
            foreach (var kv in _playerStateToPlayerId.Where(kv => kv.Value == target.Id))
                targetPlayerStates.Add(kv.Key);
        // fallback: target is the recorder but its player state isn't mapped
        if (targetPlayerStates.Count == 0 && recorder != null &&
            !namedTargetFound && !ownerWasRequested)
            targetPlayerStates.Add((uint)recorder);
        // Same test as isOwner below; it enables the handler-export fallback and the
        // teammate-gizmo branch.
        var owningRecording = recorder != null && targetPlayerStates.Contains((uint)recorder);
        var targetPawns = _pawnToPlayerState.Where(kv => targetPlayerStates.Contains(kv.Value)).Select(kv => kv.Key).ToHashSet();
        // Only the unmatched-name case continues with no pawns, and its per-target counts all come
        // out zero.
        if (!ownerWasRequested && targetPawns.Count == 0)
            throw new InvalidDataException("No se pudo identificar al jugador de esta repetición; no se guardará un cero como recuento válido.");
        // Keeps the target's searches, dropping stale snapshot entries unless their key is stable,
        // in time order.
        var searches = _searches.Where(s => s.SearcherPawn is { } searchPawn && targetPawns.Contains(searchPawn) && (!s.Stale || StableKey(s.ActorKey)))
            .OrderBy(s => s.Time)
            .Select(s => (s.Time, Kind: ChestKinds.Classify(s.Label), s.Label, s.ActorKey, s.Destroyed, s.Position)).ToList();
        var chests = new List<ChestRecord>();
        var openedByKind = new Dictionary<string, int>();
        foreach (var search in searches)
        {
            // Non-chest kinds are only tallied per kind for the ammo and other counters.
            if (!ChestKinds.IsChest(search.Kind)) { openedByKind[search.Kind] = openedByKind.GetValueOrDefault(search.Kind) + 1; continue; }
            // Tosses from 0.25s before to 0.6s after the search; for a search at 100.0 that is
            // 99.75–100.6. Tosses are not consumed, so one can land in two nearby chests.
            var add = _tosses.Where(t => t.Time >= search.Time - 0.25f && t.Time <= search.Time + 0.6f).Select(t => t.Item).ToList();
            chests.Add(new ChestRecord
            { TimeSeconds = MathF.Round(search.Time, 1), Position = search.Position, ContainerKey = search.ActorKey, Kind = search.Kind, Blueprint = search.Label, Destroyed = search.Destroyed, Items = add,
              TreasureItems = add.Where(i => TreasureItem.IsMatch(i) && !EventItem.IsMatch(i)).ToList() });
        }
        if (Environment.GetEnvironmentVariable("CHESTCOUNTER_DEBUG") == "1")
        {
            foreach (var e in _equips) Console.Error.WriteLine($"DBG equip {e.Time,7:F1}s {e.Item} by {Who(e.Pawn)}{(targetPawns.Contains(e.Pawn) ? " (TARGET)" : "")}");
            foreach (var kv in _firstExport) Console.Error.WriteLine($"DBG export {kv.Value,7:F1}s {kv.Key}");
            foreach (var kv in _treasureHandlerGuids) Console.Error.WriteLine($"DBG handlerguid {kv.Key} {kv.Value}");
            foreach (var g in _grants)
            {
                var gp = _playerStateToPlayerId.TryGetValue(g.PlayerStateActor, out var gpid)
                    ? players.FirstOrDefault(p => p.Id == gpid)?.PlayerName ?? $"pid{gpid}" : $"ps{g.PlayerStateActor}";
                Console.Error.WriteLine($"DBG grant {g.Time,7:F1}s {g.Handler} elem={g.ElementId} to {gp}{(targetPlayerStates.Contains(g.PlayerStateActor) ? " (TARGET)" : "")}");
                foreach (var x in _searches.Where(x => x.Time >= g.Time - 3 && x.Time <= g.Time + 2).OrderBy(x => Math.Abs(x.Time - g.Time)).Take(2))
                    Console.Error.WriteLine($"DBG   near {x.Time,7:F1}s {CleanName(x.Label)} by {(x.SearcherPawn is { } nearBy ? Who(nearBy) : "?")}");
            }
            foreach (var kv in _firstExport.Where(kv => kv.Key.Contains("TreasureHandler")).Take(1))
                foreach (var x in _searches.Where(x => x.Time >= kv.Value - 6 && x.Time <= kv.Value + 3).OrderBy(x => x.Time))
                    Console.Error.WriteLine($"DBG nearhandler {x.Time,7:F1}s (Δ{x.Time - kv.Value:+0.0;-0.0}) {CleanName(x.Label)}{(x.Destroyed ? " DÉTRUIT" : "")} by {(x.SearcherPawn is { } handlerBy ? Who(handlerBy) : "?")}{(x.SearcherPawn is { } nearPawn && targetPawns.Contains(nearPawn) ? " (MOI)" : "")}");
            foreach (var p in _prizes)
                Console.Error.WriteLine($"DBG prize {p.Time,7:F1}s {p.PrizeId} by {(p.Pawn is { } prizeBy ? Who(prizeBy) : "?")}{(p.Pawn is { } prizePawn && targetPawns.Contains(prizePawn) ? " (TARGET)" : "")} chest={CleanName(p.Container)}");
            foreach (var s in _searches.Where(s => s.Label.Contains("Cannon", StringComparison.OrdinalIgnoreCase)))
                Console.Error.WriteLine($"DBG cannon {s.Time,7:F1}s {s.Label} by {(s.SearcherPawn is { } cannonBy ? Who(cannonBy) : "?")}");
            foreach (var i in searches)
                Console.Error.WriteLine($"DBG interact {i.Time,7:F1}s {i.Kind} {i.Label}{(i.Destroyed ? " (DÉTRUIT)" : "")}");
        }
        // prizes unlocked in a Gold Cache, detected through the client event
        // stream.
        var treasure = new List<TreasureFind>();
        // Each target prize becomes an exact-time golden-chest find; "inconnu" is used when the
        // container path is empty.
        foreach (var pz in _prizes.Where(p => p.Pawn is { } pawn && targetPawns.Contains(pawn)))
        {
            var blueprint = CleanName(pz.Container);
            var kind = string.IsNullOrEmpty(blueprint) ? "inconnu" : ChestKinds.Classify(blueprint);
            treasure.Add(new TreasureFind
            { Item = TreasureNames.Friendly(pz.PrizeId), RawItem = pz.PrizeId,
              PrizeId = pz.PrizeId, FromGoldenChest = true,
              SourceContainerKey = pz.SourceKey,
              TimeExact = true,
              SourceDestroyed = searches.Any(i => i.Destroyed && i.ActorKey == pz.SourceKey),
              ObtainedAtSeconds = MathF.Round(pz.Time, 1), SourceKind = kind,
              SourceBlueprint = blueprint, SourceIsChest = ChestKinds.IsChest(kind), SourceCertain = true });
        }
        // Pawn → name for every other player sharing the target's TeamIndex, through all their
        // player states.
        var teammatePawns = new Dictionary<uint, string>();
        if (target?.TeamIndex is { } teamIndex)
            foreach (var mate in players.Where(p => p.TeamIndex == teamIndex && p.Id != target.Id))
            {
                var mateStates = _playerStateToPlayerId
                    .Where(kv => kv.Value == mate.Id).Select(kv => kv.Key).ToHashSet();
                foreach (var kv in _pawnToPlayerState.Where(kv => mateStates.Contains(kv.Value)))
                    teammatePawns[kv.Key] = mate.PlayerName ?? "";
            }
        // teammate golden gizmos attributed by time only; a solo-squad result with a partner would otherwise silently miscount
        var hasTeammate = target?.TeamIndex is { } ti && players.Any(p => p.TeamIndex == ti && p.Id != target.Id);
        // Null when the target has no team index; otherwise chest searches by teammate pawns, with
        // the same stale-key rule as the target.
        var teammateSearches = target?.TeamIndex == null ? (int?)null : _searches.Count(s => s.SearcherPawn is { } sp && teammatePawns.ContainsKey(sp) && !targetPawns.Contains(sp) && (!s.Stale || StableKey(s.ActorKey)) && ChestKinds.IsChest(ChestKinds.Classify(s.Label)));
        var teamTreasure = new List<TreasureFind>();
        foreach (var pz in _prizes.Where(p => p.Pawn is { } pawn && teammatePawns.ContainsKey(pawn)))
        {
            var blueprint = CleanName(pz.Container);
            var kind = string.IsNullOrEmpty(blueprint) ? "inconnu" : ChestKinds.Classify(blueprint);
            teamTreasure.Add(new TreasureFind
            { Item = TreasureNames.Friendly(pz.PrizeId), RawItem = pz.PrizeId,
              PrizeId = pz.PrizeId, FromGoldenChest = true, TimeExact = true,
              Teammate = teammatePawns[pz.Pawn.Value],
              ObtainedAtSeconds = MathF.Round(pz.Time, 1), SourceKind = kind,
              SourceBlueprint = blueprint, SourceIsChest = ChestKinds.IsChest(kind), SourceCertain = true });
        }
        var equips = _equips.Where(e => targetPawns.Contains(e.Pawn) && !EventItem.IsMatch(e.Item)).OrderBy(e => e.Time).ToList();
        // TreasureHandler AbilitySpecs, in replay order
        var gizmoTimes = _grants.Where(g => targetPlayerStates.Contains(g.PlayerStateActor)).Select(g => g.Time).OrderBy(t => t).ToList();
        // without any grant, the recorder's first TreasureHandler export stands in
        if (gizmoTimes.Count == 0 && owningRecording)
        {
            var fallback = _firstExport.Where(kv => kv.Key.Contains("TreasureHandler"))
                .Select(kv => (float?)kv.Value).FirstOrDefault();
            if (fallback is { } t) gizmoTimes.Add(t);
        }
        for (var gi = 0; gi < gizmoTimes.Count; gi++)
        {
            var h = gizmoTimes[gi];
            // The next grant time bounds this gizmo's equip window; the last gizmo's window is
            // open-ended.
            var nextHandler = gi + 1 < gizmoTimes.Count ? gizmoTimes[gi + 1] : float.MaxValue;
            // the gizmo is granted seconds before the chest actually opens;
            // nearest search event, window slightly after it too
            var search = _searches.OrderBy(x => Math.Abs(x.Time - h))
                .Where(x => x.Time >= h - 3 && (x.Time <= h + 2 || (x.Time <= h + 4 && ChestKinds.Classify(x.Label) == "Coffre enterré")))
                .FirstOrDefault();
            var mine = search?.SearcherPawn is { } searcher && targetPawns.Contains(searcher);
            // a golden chest's client-event prize is the same chest the gizmo opened
            var goldenHere = treasure.Concat(teamTreasure).FirstOrDefault(f =>
                f.FromGoldenChest && f.ObtainedAtSeconds is { } at && Math.Abs(at - h) <= 5);
            if (Environment.GetEnvironmentVariable("CHESTCOUNTER_DEBUG") == "1")
                Console.Error.WriteLine($"DBG decide {h,7:F1}s {(goldenHere != null ? "GOLDEN" : mine ? "MINE" : search != null ? "OTHER" : "NO-SEARCH")} closest={(search == null ? "-" : $"{search.Time:F1}s {search.Label}")} by={(search?.SearcherPawn is { } bp ? (targetPawns.Contains(bp) ? "me" : teammatePawns.ContainsKey(bp) ? "mate" : "enemy") : "?")}");
            if (mine && goldenHere == null)
            {
                // take the netguid placed within ~1s of the grant,
                // or the unique equip inside this gizmo's own window
                var kind = ChestKinds.Classify(search.Label);
                // First WID_ export first seen within 1s of the grant, skipping event items.
                var direct = _firstExport.Where(kv => kv.Key.StartsWith("WID_") && !EventItem.IsMatch(kv.Key) && Math.Abs(kv.Value - h) <= 1)
                    .Select(kv => kv.Key).FirstOrDefault();
                if (direct == null)
                {
                    // Otherwise the equips in [h, next grant) are used, but only when they give
                    // exactly one friendly name not starting with "B_".
                    var later = equips.Where(e => e.Time >= h && e.Time < nextHandler)
                        .Select(e => TreasureNames.Friendly(e.Item)).Distinct().Where(n => !n.StartsWith("B_")).ToList();
                    if (later.Count == 1) direct = equips.First(e => e.Time >= h && e.Time < nextHandler && TreasureNames.Friendly(e.Item) == later[0]).Item;
                }
                var itemName = direct != null ? TreasureNames.Friendly(direct) : null;
                var when = replay.GameData?.UtcTimeStartedMatch ?? replay.Info?.Timestamp ?? DateTime.UtcNow;
                var at = MathF.Round(h, 1);
                // Unnamed gizmos get a key from local match time and offset; at = 125.4 gives
                // "@2m05s". Local time follows the machine's time zone.
                var surrogateKey = direct == null
                    ? $"Unknown:{DateTime.SpecifyKind(when, DateTimeKind.Utc).ToLocalTime():yyyy-MM-dd_HH.mm}@{(int)at / 60}m{(int)at % 60:00}s"
                    : null;
                treasure.Add(new TreasureFind
                {
                    Item = itemName ?? "Gizmo de trésor",
                    RawItem = direct ?? "GA_TreasureHandler", PrizeId = surrogateKey,
                    ObtainedAtSeconds = at, TimeExact = true, SourceKind = kind,
                    SourceBlueprint = search.Label, SourceIsChest = ChestKinds.IsChest(kind),
                    SourceCertain = true, SourceDestroyed = search.Destroyed,
                    FromPrizeHandler = true
                });
            }
            else if (!mine && goldenHere == null && hasTeammate && owningRecording)
            {
                // a teammate's gizmo visible in this replay, most likely
                var mateName = search?.SearcherPawn is { } tpawn && teammatePawns.TryGetValue(tpawn, out var tmName) ? tmName : null;
                var kind = mateName != null ? ChestKinds.Classify(search.Label) : "inconnu";
                teamTreasure.Add(new TreasureFind
                {
                    Item = "Gizmo de trésor",
                    RawItem = "GA_TreasureHandler",
                    ObtainedAtSeconds = MathF.Round(h, 1), TimeExact = true,
                    SourceKind = kind,
                    SourceBlueprint = mateName != null ? search.Label : "",
                    SourceIsChest = mateName == null || ChestKinds.IsChest(kind),
                    SourceCertain = mateName != null,
                    SourceDestroyed = mateName != null && search.Destroyed,
                    FromPrizeHandler = true,
                    Teammate = mateName ?? ""
                });
            }
        }
        if (Environment.GetEnvironmentVariable("CHESTCOUNTER_DEBUG") == "1")
            Console.Error.WriteLine($"DBG searches enemy={_searches.Count(x => x.SearcherPawn is { } a && !targetPawns.Contains(a) && !teammatePawns.ContainsKey(a) && ChestKinds.IsChest(ChestKinds.Classify(x.Label)))} mates={_searches.Count(x => x.SearcherPawn is { } a && teammatePawns.ContainsKey(a) && ChestKinds.IsChest(ChestKinds.Classify(x.Label)))} duration={replay.Info?.LengthInMs/1000} goldenEnemy={_prizes.Count(x => x.Pawn is { } a && !targetPawns.Contains(a) && !teammatePawns.ContainsKey(a))} team={teammatePawns.Count}");
        // Both lists are ordered by time, with finds lacking a time last.
        teamTreasure.Sort((a, b) => (a.ObtainedAtSeconds ?? float.MaxValue).CompareTo(b.ObtainedAtSeconds ?? float.MaxValue));
        treasure.Sort((a, b) => (a.ObtainedAtSeconds ?? float.MaxValue).CompareTo(b.ObtainedAtSeconds ?? float.MaxValue));
        var info = replay.Info;
        var isOwner = recorder != null && targetPlayerStates.Contains((uint)recorder);
        // The player's own placement wins; the team position is used only for the replay owner.
        var placement = target?.Placement ?? (isOwner ? (int?)replay.TeamStats?.Position : null);
        return new MatchRecord
        {
            SessionIdentityVerified = !string.IsNullOrWhiteSpace(replay.GameData?.GameSessionId),
            SessionId = replay.GameData?.GameSessionId ?? $"{info?.Timestamp:O}-{Path.GetFileName(file)}",
            ReplayFile = Path.GetFileName(file),
            AnalyzedAtUtc = DateTime.UtcNow,
            MatchStartUtc = replay.GameData?.UtcTimeStartedMatch ?? info?.Timestamp,
            DurationSeconds = (int?)(info?.LengthInMs / 1000),
            Playlist = replay.GameData?.CurrentPlaylist,
            GameVersion = replay.Header?.Branch,
            PlayerName = target?.PlayerName,
            EpicId = target?.EpicId,
            TrackedByUsername = namedTargetFound,
            NotTrackedOwner = ownerWasRequested ? (recorderPlayer?.PlayerName ?? "inconnu") : null,
            Placement = placement,
            TotalPlayers = (int?)replay.TeamStats?.TotalPlayers,
            IsReplayOwner = isOwner,
            Eliminations = isOwner ? (int?)replay.Stats?.Eliminations : null,
            ChestsOpened = chests.Count,
            TeammateChestsOpened = teammateSearches,
            TeamChests = players.Where(p => target?.TeamIndex != null && p.TeamIndex == target.TeamIndex && p.Id != target.Id).Select(player =>
            {
                // Same filter as TeammateChestsOpened, split per teammate with its destroyed
                // count.
                var states = _playerStateToPlayerId.Where(pair => pair.Value == player.Id).Select(pair => pair.Key).ToHashSet();
                var pawns = _pawnToPlayerState.Where(pair => states.Contains(pair.Value)).Select(pair => pair.Key).ToHashSet();
                var entries = _searches
                    .Where(entry => entry.SearcherPawn is { } pawn && pawns.Contains(pawn) && !targetPawns.Contains(pawn) &&
                        (!entry.Stale || StableKey(entry.ActorKey)) && ChestKinds.IsChest(ChestKinds.Classify(entry.Label)))
                    .ToList();

                return new TeamChestRecord
                {
                    EpicId = player.EpicId,
                    PlayerName = player.PlayerName ?? "Compañero",
                    Chests = entries.Count, Destroyed = entries.Count(entry => entry.Destroyed)
                };
            }).ToList(),
            // chest interactions with no known pawn are counted apart
            UnattributedChestInteractions = _containerLedger.Events.Count(entry =>
                !entry.Pawn.HasValue && ContainerInteractionLedger.IsCountable(entry) && ChestKinds.IsChest(ChestKinds.Classify(entry.Label))),
            LateAttributedInteractions = _containerLedger.Events.Count(entry => entry.LateAttribution),
            AmmoBoxesOpened = openedByKind.GetValueOrDefault("Caisse de munitions"),
            OtherContainersOpened = openedByKind.Where(kv => kv.Key != "Caisse de munitions").Sum(kv => kv.Value),
            OtherInteractions = openedByKind,
            AnalyzerVersion = CurrentVersion,
            IsBattleRoyale = !string.IsNullOrEmpty(replay.GameData?.CurrentPlaylist) || chests.Count > 0,
            Chests = chests, TreasureFinds = treasure, TeamTreasureFinds = teamTreasure
        };
    }

    /// <summary>
    /// Minimal stderr logger for the base reader; scopes are unsupported and IsEnabled admits
    /// Information and above.
    /// </summary>
    private sealed class StderrLogger : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        /// <summary>
        /// Writes every call it receives; level filtering happens only where callers check
        /// IsEnabled.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            Console.Error.WriteLine($"LOG {logLevel} {Now,7:F1}s {formatter(state, exception)}");
    }
}
