// Stand-in for the models of the replay reading library (Unreal.Core), written from the calls that
// ChestCounter makes; not the real library. See the README.
using Unreal.Core.Contracts;

namespace Unreal.Core.Contracts
{
    /// <summary>A group of replicated fields read from a channel.</summary>
    public interface INetFieldExportGroup
    {
    }
}

namespace Unreal.Core.Attributes
{
    /// <summary>The class path whose exports this group reads.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetFieldExportGroupAttribute(string path) : Attribute
    {
        public string Path { get; } = path;
    }
}

namespace Unreal.Core.Models
{
    public class Replay
    {
        public ReplayInfo Info { get; set; } = new();
    }

    /// <summary>What the file header says of the recording.</summary>
    public sealed class ReplayInfo
    {
        public uint LengthInMs { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public sealed class NetworkGUID
    {
        public uint Value { get; set; }
    }

    /// <summary>A field kept as raw bits.</summary>
    public sealed class DebuggingObject
    {
        public byte[] Bytes { get; set; } = [];
        public int TotalBits { get; set; }
    }

    public sealed class ItemDefinition
    {
        public string? Name { get; set; }
        public uint? Value { get; set; }
    }

    public sealed class FVector
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public sealed class Actor
    {
        public FVector? Location { get; set; }
    }

    public sealed class UChannel
    {
        public uint? ActorId { get; set; }
        public uint? ArchetypeId { get; set; }
        public Actor? Actor { get; set; }
    }

    public sealed class NetDeltaUpdate
    {
        public INetFieldExportGroup? Export { get; set; }
        public int ElementIndex { get; set; }
        public bool Deleted { get; set; }
    }

    public sealed class NetFieldExport
    {
        public string Name { get; set; } = "";
    }

    /// <summary>The fields seen under one class path.</summary>
    public sealed class NetFieldExportGroup
    {
        public NetFieldExport?[] NetFieldExports { get; set; } = [];
        public uint NetFieldExportsLength => (uint)NetFieldExports.Length;
    }

    public sealed class NetGuidCache
    {
        private readonly Dictionary<uint, string> _paths = new();
        public Dictionary<string, NetFieldExportGroup> NetFieldExportGroupMap { get; } = new();

        public void AddPath(uint guid, string path) => _paths[guid] = path;

        public bool TryGetPathName(uint guid, out string path) => _paths.TryGetValue(guid, out path!);
    }
}
