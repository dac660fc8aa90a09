/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Content definitions (items, equipment, buffs, elites, survivors, pickups, scenes, spawn cards)
 * and the small index and value types that go with them. The definitions are plain data that
 * whoever starts the game fills in and hands to the catalogs.
 */
using System;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    /// <summary>Index of an item in the item catalog.</summary>
    public enum ItemIndex
    {
        None = -1
    }

    /// <summary>Index of an equipment in the equipment catalog.</summary>
    public enum EquipmentIndex
    {
        None = -1
    }

    /// <summary>Index of a body prefab in the body catalog.</summary>
    public enum BodyIndex
    {
        None = -1
    }

    /// <summary>Index of a game mode in the game mode catalog.</summary>
    public enum GameModeIndex
    {
        Invalid = -1
    }

    /// <summary>Team of a character.</summary>
    public enum TeamIndex : sbyte
    {
        None = -1,
        Player = 1,
        Monster = 2
    }

    /// <summary>Rarity tier of an item.</summary>
    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss
    }

    /// <summary>Tag of an item; the plug-in only tests tags by number.</summary>
    public enum ItemTag
    {
    }

    /// <summary>Hull size of a character.</summary>
    public enum HullClassification
    {
        Golem = 1,
        BeetleQueen
    }

    /// <summary>Bit mask of hull sizes.</summary>
    [Flags]
    public enum HullMask
    {
        None = 0
    }

    /// <summary>An item definition.</summary>
    public class ItemDef : ScriptableObject
    {
        public bool hidden;
        public string nameToken;
        public Sprite pickupIconSprite;
        public string pickupToken;
        public ExpansionDef requiredExpansion;
        public ItemTag[] tags = Array.Empty<ItemTag>();

        /// <summary>Position in the item catalog, set when the catalog takes the definition.</summary>
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;

        public ItemTier tier { get; set; }

        public bool ContainsTag(ItemTag tag) => tags != null && Array.IndexOf(tags, tag) >= 0;
    }

    /// <summary>An item tier definition; <see cref="tier"/> is the tier it describes.</summary>
    public class ItemTierDef : ScriptableObject
    {
        /// <summary>The tier described (the starter's part).</summary>
        public ItemTier tier;
        public bool isDroppable = true;
    }

    /// <summary>An equipment definition.</summary>
    public class EquipmentDef : ScriptableObject
    {
        public bool appearsInMultiPlayer = true;
        public bool canBeRandomlyTriggered = true;
        public bool canDrop = true;
        public float cooldown;
        public bool isBoss;
        public bool isLunar;
        public string nameToken;
        public BuffDef passiveBuffDef;
        public Sprite pickupIconSprite;
        public string pickupToken;
        public ExpansionDef requiredExpansion;

        /// <summary>Position in the equipment catalog, set when the catalog takes the definition.</summary>
        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
    }

    /// <summary>A buff definition.</summary>
    public class BuffDef : ScriptableObject
    {
        /// <summary>Whether the buff marks an elite (the starter's part to set).</summary>
        public bool isElite { get; set; }
    }

    /// <summary>An elite definition.</summary>
    public class EliteDef : ScriptableObject
    {
        public float damageBoostCoefficient = 1f;
        public EquipmentDef eliteEquipmentDef;
        public float healthBoostCoefficient = 1f;

        public bool IsAvailable() => true;
    }

    /// <summary>A survivor that can be picked in the lobby.</summary>
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string displayNameToken;
        public bool hidden;
        public Color primaryColor;

        public string cachedName => name;
    }

    /// <summary>What a pickup looks like; the pickup catalog builds one per item and equipment.</summary>
    public class PickupDef
    {
        public Color baseColor = Color.white;
        public Color darkColor = Color.gray;
        public Sprite iconSprite;
        public AssetReferenceT<Sprite> iconSpriteReference;
        public string nameToken;
        internal ItemIndex itemIndex = ItemIndex.None;
        internal EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    /// <summary>Index of a pickup in the pickup catalog.</summary>
    public struct PickupIndex : IEquatable<PickupIndex>, IComparable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }

        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;

        public bool Equals(PickupIndex other) => value == other.value;

        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);

        public override int GetHashCode() => value;

        public int CompareTo(PickupIndex other) => value.CompareTo(other.value);

        public static bool operator ==(PickupIndex a, PickupIndex b)
        {
            return a.value == b.value;
        }

        public static bool operator !=(PickupIndex a, PickupIndex b)
        {
            return a.value != b.value;
        }
    }

    /// <summary>A pickup with its own identity.</summary>
    public struct UniquePickup
    {
        public PickupIndex pickupIndex;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
        }
    }

    /// <summary>Slot and set of an equipment in an inventory.</summary>
    public struct EquipmentLocation
    {
        public uint slot;
        public uint set;

        public static EquipmentLocation zero => default;
    }

    /// <summary>What sits in one equipment location.</summary>
    public struct EquipmentState
    {
        public EquipmentIndex equipmentIndex;

        public EquipmentState(EquipmentIndex equipmentIndex)
        {
            this.equipmentIndex = equipmentIndex;
        }
    }

    /// <summary>A scene definition.</summary>
    public class SceneDef : ScriptableObject
    {
    }

    /// <summary>A weighted group of scenes.</summary>
    public class SceneCollection : ScriptableObject
    {
        private SceneEntry[] _sceneEntries = Array.Empty<SceneEntry>();

        public SceneEntry[] sceneEntries => _sceneEntries;

        /// <summary>One scene of the group with its weight.</summary>
        public struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
        }
    }

    /// <summary>How a run ends.</summary>
    public class GameEndingDef : ScriptableObject
    {
    }

    /// <summary>A music track.</summary>
    public class MusicTrackDef : ScriptableObject
    {
    }

    /// <summary>What a director may spawn.</summary>
    public class SpawnCard : ScriptableObject
    {
        public int directorCreditCost;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public GameObject prefab;

        /// <summary>Which elites may come with a spawn.</summary>
        public enum EliteRules
        {
            Default
        }
    }

    /// <summary>A spawn card for a character master.</summary>
    public class CharacterSpawnCard : SpawnCard
    {
        public bool noElites;
    }

    /// <summary>The game's own content, set by whoever starts the game (the starter's part).</summary>
    public class RoR2Content
    {
        /// <summary>Items the plug-in names.</summary>
        public static class Items
        {
            public static ItemDef BoostDamage;
            public static ItemDef BoostHp;
            public static ItemDef CutHp;
            public static ItemDef Hoof;
            public static ItemDef LevelBonus;
            public static ItemDef Syringe;
        }

        /// <summary>Buffs the plug-in names.</summary>
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility;
        }

        /// <summary>Equipment the plug-in names.</summary>
        public static class Equipment
        {
            public static EquipmentDef Fruit;
        }

        /// <summary>Run endings the plug-in names.</summary>
        public static class GameEndings
        {
            public static GameEndingDef StandardLoss;
        }
    }
}
