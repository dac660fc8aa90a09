/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Platform activity reporting, content packs, expansions, and the namespaces the plug-in only
 * imports.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.RoR2.Scripts.Platform
{
    /// <summary>Reports what the player is doing to the platform.</summary>
    public class ActivityManager
    {
        /// <summary>The kind of game being played; always the custom game here.</summary>
        public static BaseActivity.ActivityGameMode CurrentGameMode
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return BaseActivity.ActivityGameMode.CustomGame; }
        }
    }

    /// <summary>An activity reported to the platform.</summary>
    public class BaseActivity
    {
        /// <summary>Kinds of game.</summary>
        public enum ActivityGameMode
        {
            CustomGame
        }
    }
}

namespace RoR2.ExpansionManagement
{
    /// <summary>A downloadable expansion.</summary>
    public class ExpansionDef : ScriptableObject
    {
    }

    /// <summary>Marks an object that needs an expansion.</summary>
    public class ExpansionRequirementComponent : MonoBehaviour
    {
        public ExpansionDef requiredExpansion;
    }
}

namespace RoR2.ContentManagement
{
    /// <summary>The loaded content packs.</summary>
    public class ContentManager
    {
        private static ReadOnlyContentPack[] contentPacks = new ReadOnlyContentPack[0];

        public static IEnumerable<ReadOnlyContentPack> allLoadedContentPacks => contentPacks;

        /// <summary>Replaces the loaded content packs (the starter's part).</summary>
        public static void SetEntries(params ReadOnlyContentPack[] entries)
        {
            contentPacks = (ReadOnlyContentPack[])entries.Clone();
        }
    }

    /// <summary>A content pack: its name and what it adds.</summary>
    public struct ReadOnlyContentPack
    {
        /// <summary>Makes a pack (the starter's part).</summary>
        public ReadOnlyContentPack(string identifier, IEnumerable<ItemDef> itemDefs, IEnumerable<EquipmentDef> equipmentDefs)
        {
            this.identifier = identifier;
            this.itemDefs = itemDefs;
            this.equipmentDefs = equipmentDefs;
        }

        public string identifier { get; }

        public IEnumerable<ItemDef> itemDefs { get; }

        public IEnumerable<EquipmentDef> equipmentDefs { get; }
    }
}

namespace RoR2.Stats
{
    /// <summary>Keeps the namespace, which the plug-in imports, in place.</summary>
    public static class StatsNamespace
    {
    }
}

namespace HGCSharpUtils
{
    /// <summary>Keeps the namespace, which the plug-in imports, in place.</summary>
    public static class UtilsNamespace
    {
    }
}
