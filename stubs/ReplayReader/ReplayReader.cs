// Stand-in for the reading classes of the replay library (Unreal.Core), written from the calls that
// ChestCounter makes; not the real library. It reads the real file header; in place of the game's
// compressed, encrypted stream, which it does not decode, the rest of the file is UTF-8 text, one
// JSON object a line, in time order (the README describes the lines).
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;

namespace Unreal.Core;

public static class NetFieldParser
{
    public static Func<string, string?>? AliasResolver { get; set; }
    public static Func<string, string?>? ClassNetCacheAliasResolver { get; set; }

    private static readonly Dictionary<string, Type> Groups = typeof(NetFieldParser).Assembly.GetTypes()
        .Where(type => type.GetCustomAttribute<NetFieldExportGroupAttribute>() != null)
        .ToDictionary(type => type.GetCustomAttribute<NetFieldExportGroupAttribute>()!.Path);

    /// <summary>A new export group for this class path, or null when no group reads it.</summary>
    internal static INetFieldExportGroup? CreateGroup(string path)
    {
        var alias = AliasResolver?.Invoke(path) ??
            (path.EndsWith("_ClassNetCache", StringComparison.Ordinal) ? ClassNetCacheAliasResolver?.Invoke(path) : null);
        return Groups.TryGetValue(alias ?? path, out var type) ? (INetFieldExportGroup)Activator.CreateInstance(type)! : null;
    }
}

public abstract class ReplayReader<T>(ILogger? logger) where T : Replay, new()
{
    private const uint FileMagic = 0x1CA2E27F;
    private const int MaxChannels = 32768;
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    [ThreadStatic] private static float _currentTime;

    /// <summary>Replay time, in seconds, of the line being read on this thread.</summary>
    public static float CurrentTime { get => _currentTime; protected set => _currentTime = value; }
    public CancellationToken Cancellation { get; set; }
    /// <summary>Receives each field that no property of its export group reads: channel, path, name, bytes, bits.</summary>
    public Action<uint, string, string, byte[], int>? UnknownFieldSink { get; set; }
    protected readonly NetGuidCache _netGuidCache = new();
    protected UChannel?[] Channels { get; } = new UChannel?[MaxChannels];

    protected virtual void OnNetGuidExported(uint netGuid, string pathName) { }
    protected virtual void OnChannelOpened(uint channelIndex, NetworkGUID actor) { }
    protected virtual void OnExportRead(uint channelIndex, INetFieldExportGroup exportGroup) { }
    protected virtual void OnNetDeltaRead(uint channelIndex, NetDeltaUpdate update) { }

    public T ReadReplay(Stream stream)
    {
        using var scope = ReplayLimits.Begin();
        using var input = new MemoryStream(ReplayLimits.ReadInput(stream), writable: false);
        var info = ReadInfo(new BinaryReader(input));
        var replay = new T();
        using var text = new StreamReader(input, Encoding.UTF8);
        for (var number = 1; text.ReadLine() is { } line; number++)
        {
            Cancellation.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(line)) continue;
            using var document = JsonDocument.Parse(line);
            var entry = document.RootElement;
            ReserveLists(entry);
            CurrentTime = entry.GetProperty("time").GetSingle();
            // A "replay" line replaces the whole result object, so values from any earlier such
            // line are lost. The library instead fills its replay while decoding the stream.
            if (entry.TryGetProperty("replay", out var facts))
                replay = facts.Deserialize<T>(Options)!;
            else if (entry.TryGetProperty("guid", out var guid))
            {
                var id = guid.GetProperty("id").GetUInt32();
                var path = guid.GetProperty("path").GetString() ?? "";
                _netGuidCache.AddPath(id, path);
                OnNetGuidExported(id, path);
            }
            else if (entry.TryGetProperty("open", out var open))
            {
                var channel = ChannelOf(open);
                var actor = open.GetProperty("actor").GetUInt32();
                Channels[channel] = new UChannel
                {
                    ActorId = actor,
                    ArchetypeId = open.TryGetProperty("archetype", out var archetype) ? archetype.GetUInt32() : null,
                    Actor = new Actor { Location = open.TryGetProperty("location", out var location) ? location.Deserialize<FVector>(Options) : null }
                };
                OnChannelOpened(channel, new NetworkGUID { Value = actor });
            }
            else if (entry.TryGetProperty("export", out var export))
            {
                if (ReadGroup(export) is { } group) OnExportRead(ChannelOf(export), group);
            }
            else if (entry.TryGetProperty("delta", out var delta))
            {
                if (ReadGroup(delta) is { } group)
                    OnNetDeltaRead(ChannelOf(delta), new NetDeltaUpdate
                    {
                        Export = group,
                        ElementIndex = delta.GetProperty("element").GetInt32(),
                        Deleted = delta.TryGetProperty("deleted", out var deleted) && deleted.GetBoolean()
                    });
            }
            else
                logger?.LogWarning("Replay line {Line} has no known kind; skipped.", number);
        }
        replay.Info = info;
        return replay;
    }

    /// <summary>Walks the file header: magic, file version, custom versions (v7+), length, network
    /// version, changelist, friendly name, is-live, timestamp, is-compressed, is-encrypted and key.</summary>
    private static ReplayInfo ReadInfo(BinaryReader reader)
    {
        if (reader.ReadUInt32() != FileMagic)
            throw new InvalidDataException("Not a replay file: wrong magic number.");
        if (reader.ReadUInt32() >= 7)
            reader.ReadBytes(ReplayLimits.Reserve(reader.ReadUInt32(), 20) * 20);
        // Only the length and timestamp are kept. The library's ReplayInfo also holds header
        // fields read past here, such as the friendly name and the live, compressed and encrypted
        // flags.
        var info = new ReplayInfo { LengthInMs = reader.ReadUInt32() };
        reader.ReadUInt32();
        reader.ReadUInt32();
        var nameLength = reader.ReadInt32();
        reader.ReadBytes(nameLength >= 0 ? nameLength : -2 * nameLength);
        reader.ReadUInt32();
        info.Timestamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        reader.ReadUInt32();
        // The encryption key is read and dropped, since nothing after the header is decrypted in
        // this stub; the library uses the key to decrypt the stream.
        if (reader.ReadUInt32() != 0)
            reader.ReadBytes(reader.ReadInt32());
        return info;
    }

    private static uint ChannelOf(JsonElement entry)
    {
        var channel = entry.GetProperty("channel").GetUInt32();
        return channel < MaxChannels ? channel : throw new InvalidDataException($"Channel {channel} is out of range.");
    }

    private static void ReserveLists(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            ReplayLimits.Reserve((uint)element.GetArrayLength());
            foreach (var item in element.EnumerateArray()) ReserveLists(item);
        }
        else if (element.ValueKind == JsonValueKind.Object)
            foreach (var property in element.EnumerateObject()) ReserveLists(property.Value);
    }

    /// <summary>The export group for the line's class path, its fields set by property name; null
    /// when no group reads the path.</summary>
    private INetFieldExportGroup? ReadGroup(JsonElement entry)
    {
        var channel = ChannelOf(entry);
        var path = entry.GetProperty("path").GetString() ?? "";
        var group = NetFieldParser.CreateGroup(path);
        if (group == null)
            logger?.LogDebug("No export group reads {Path}; skipped.", path);
        var seen = _netGuidCache.NetFieldExportGroupMap.TryGetValue(path, out var known) ? known.NetFieldExports.ToList() : [];
        if (entry.TryGetProperty("fields", out var fields))
            foreach (var field in fields.EnumerateObject())
            {
                if (!seen.Any(export => export?.Name == field.Name))
                    seen.Add(new NetFieldExport { Name = field.Name });
                var property = group?.GetType().GetProperty(field.Name);
                if (property == null)
                {
                    var bytes = Encoding.UTF8.GetBytes(field.Value.ToString());
                    UnknownFieldSink?.Invoke(channel, path, field.Name, bytes, bytes.Length * 8);
                }
                else if (property.PropertyType == typeof(DebuggingObject))
                {
                    // The bytes here are the UTF-8 of the line's string, so TotalBits is always a
                    // whole number of bytes. The library fills a DebuggingObject with the field's
                    // raw network bits.
                    var bytes = Encoding.UTF8.GetBytes(field.Value.GetString() ?? "");
                    property.SetValue(group, new DebuggingObject { Bytes = bytes, TotalBits = bytes.Length * 8 });
                }
                else
                    property.SetValue(group, field.Value.Deserialize(property.PropertyType, Options));
            }
        _netGuidCache.NetFieldExportGroupMap[path] = new NetFieldExportGroup { NetFieldExports = seen.ToArray() };
        return group;
    }
}
