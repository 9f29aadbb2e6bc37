// Stand-in for the export groups of the replay reading library, written from the fields that
// ChestCounter reads; not the real library. The "__ChestCounter." paths are the ones that
// ReplayAnalyzer's alias resolvers give. See the README.
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;

namespace FortniteReplayReader.Models.NetFieldExports
{
    /// <summary>
    /// In this stub the properties carry no per-field attribute and are set when a line's field key
    /// equals the property name. In the real library, each property is tagged with the network
    /// field name and type it is read as.
    /// </summary>
    [NetFieldExportGroup("/Script/GameplayAbilities.GameplayAbilitySpec")]
    public sealed class GrantedAbility : INetFieldExportGroup
    {
        public uint? Ability { get; set; }
        public uint? SourceObject { get; set; }
        public uint? OwnerActor { get; set; }
    }

    [NetFieldExportGroup("__ChestCounter.LootCannon_ClassNetCache")]
    public sealed class LootCannonFired : INetFieldExportGroup
    {
        public uint? InteractingPawn { get; set; }
    }

    [NetFieldExportGroup("/DelilahTreasureHuntGameplay/Gameplay/Actors/BGA_DelilahTreasureHuntAnimatedChest.BGA_DelilahTreasureHuntAnimatedChest_C")]
    public sealed class TreasureHuntChest : INetFieldExportGroup
    {
        public DebuggingObject? PrizeTemplateId { get; set; }
        public bool? bSuccess { get; set; }
        public uint? SourceContainer { get; set; }
        public uint? OpeningPawn { get; set; }
        public uint? Instigator { get; set; }
    }

    [NetFieldExportGroup("/Script/FortniteGame.FortPickupAthena")]
    public sealed class FortPickup : INetFieldExportGroup
    {
        public bool? bTossedFromContainer { get; set; }
        public ItemDefinition? ItemDefinition { get; set; }
    }

    [NetFieldExportGroup("/Game/Athena/PlayerPawn_Athena.PlayerPawn_Athena_C")]
    public sealed class PlayerPawn : INetFieldExportGroup
    {
        public uint? PlayerState { get; set; }
    }

    [NetFieldExportGroup("/Script/FortniteGame.FortPlayerStateAthena")]
    public sealed class FortPlayerState : INetFieldExportGroup
    {
        public int? PlayerId { get; set; }
        public int? PlayerID { get; set; }
    }
}

namespace FortniteReplayReader.Models.NetFieldExports.Items
{
    [NetFieldExportGroup("__ChestCounter.GenericContainer")]
    public sealed class BaseContainer : INetFieldExportGroup
    {
        public bool? bAlreadySearched { get; set; }
        public bool bDestroyed { get; set; }
        public uint? SearchingPawn { get; set; }
    }
}

namespace FortniteReplayReader.Models.NetFieldExports.Weapons
{
    [NetFieldExportGroup("__ChestCounter.GenericWeapon")]
    public sealed class GenericWeapon : INetFieldExportGroup
    {
        public uint? Instigator { get; set; }
        public NetworkGUID? Owner { get; set; }
        public ItemDefinition? WeaponData { get; set; }
    }
}
