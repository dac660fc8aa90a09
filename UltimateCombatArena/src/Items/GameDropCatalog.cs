/*
 * Turns the game's item and equipment catalogs into drop entries, each with a pool, an expansion
 * flag, a modded flag and a NeverDrop flag. Build calls BuildOriginMap once to learn which content
 * pack registered each def. It then maps items by tier and equipment by their lunar flag through
 * the two CategoryOf overloads. NaturalCategory uses the same two mappings for a single stored
 * key, so a def gets the same pool from the full build and from a lookup by name.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Items
{
    /// <summary>
    /// The game's defs, described for the drop picker (game layer): which everything
    /// exists, in which rarity, from which mod, and whether it may leave a chest at all.
    /// </summary>
    internal static class GameDropCatalog
    {
        public static List<DropCatalogEntry> Build()
        {
            // Built once per call and used by both loops, so the content packs are read once per
            // Build.
            Dictionary<UnityEngine.Object, string> origin = BuildOriginMap();
            List<DropCatalogEntry> entries = new List<DropCatalogEntry>();

            foreach (ItemDef def in ItemCatalog.allItemDefs)
            {
                if (def == null) continue;
                DropCategory? category = CategoryOf(def);
                if (category == null) continue;   // items of other tiers drop from no game chest
                ItemTierDef tier = ItemTierCatalog.GetItemTierDef(def.tier);
                // The third argument is true when the def names a required expansion. The fourth
                // is true when its pack identifier lacks the "RoR2." prefix. A NeverDrop item is
                // still listed, only flagged: hidden items, items whose tier is missing from the
                // tier catalog or is not droppable, and items carrying either of the two checked
                // tags.
                entries.Add(new DropCatalogEntry(def.name, category.Value,
                    def.requiredExpansion != null, IsModded(origin, def))
                {
                    NeverDrop = def.hidden || tier == null || !tier.isDroppable
                             || def.ContainsTag((ItemTag)9) || def.ContainsTag((ItemTag)25),
                });
            }

            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                if (def == null) continue;
                // Elite and boss equipment is left out of the list entirely, unlike the NeverDrop
                // cases, which stay listed but flagged.
                if (def.passiveBuffDef != null && def.passiveBuffDef.isElite) continue;   // elite gear, never a drop
                if (def.isBoss) continue;
                DropCategory category = CategoryOf(def);
                entries.Add(new DropCatalogEntry(def.name, category, def.requiredExpansion != null, IsModded(origin, def))
                {
                    NeverDrop = !def.canDrop || !def.appearsInMultiPlayer,
                });
            }
            return entries;
        }

        /// <summary>The pool an item belongs in, by the game's own tier.</summary>
        public static DropCategory? CategoryOf(ItemDef item)
        {
            // Example: a Tier2 item lands in Green and a Lunar item in LunarItem; any
            // other tier yields null, and Build skips that item.
            switch (item.tier)
            {
                case ItemTier.Tier1: return DropCategory.White;
                case ItemTier.Tier2: return DropCategory.Green;
                case ItemTier.Tier3: return DropCategory.Red;
                case ItemTier.Lunar: return DropCategory.LunarItem;
                default: return null;   // every other tier: drop from no game chest
            }
        }

        public static DropCategory CategoryOf(EquipmentDef equipment)
        {
            // Lunar equipment gets its own pool; every other equipment def counts as regular.
            return equipment.isLunar ? DropCategory.LunarEquipment : DropCategory.Equipment;
        }

        /// <summary>
        /// The game's own pool of one stored key, or <c>null</c> where the key is not listed. The reward
        /// system uses this to give a retired item back to its own pool instead of to the default pool it
        /// would otherwise land in: a lunar item rewarded from an ordinary chest shows up where it belongs.
        /// </summary>
        public static DropCategory? NaturalCategory(string key, bool equipment)
        {
            if (equipment)
            {
                // When the key names no def the lookup yields a null def, and the result is null
                // instead of a category.
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(key));
                return def != null ? CategoryOf(def) : (DropCategory?)null;
            }
            ItemDef item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(key));
            return item != null ? CategoryOf(item) : (DropCategory?)null;
        }

        /// <summary>Which content pack each def came from; everything else is vanilla.</summary>
        private static Dictionary<UnityEngine.Object, string> BuildOriginMap()
        {
            Dictionary<UnityEngine.Object, string> map = new Dictionary<UnityEngine.Object, string>();
            try
            {
                foreach (var pack in RoR2.ContentManagement.ContentManager.allLoadedContentPacks)
                {
                    // Assigning through the indexer means a def listed by two packs keeps the
                    // identifier of the last pack read.
                    foreach (ItemDef def in pack.itemDefs) map[def] = pack.identifier;
                    foreach (EquipmentDef def in pack.equipmentDefs) map[def] = pack.identifier;
                }
            }
            catch (Exception ex)
            {
                // Defs recorded before the failure keep their pack; any def missing from the map
                // counts as vanilla in IsModded.
                Log.Warning($"Could not read content packs; every item is treated as vanilla. {ex.Message}");
            }
            return map;
        }

        private static bool IsModded(Dictionary<UnityEngine.Object, string> origin, UnityEngine.Object def)
        {
            // A def missing from the map, or from a pack whose identifier starts with "RoR2.", is
            // not modded. For example, "RoR2.X" counts as vanilla and any other identifier as
            // modded.
            return origin.TryGetValue(def, out string pack) && !pack.StartsWith("RoR2.", StringComparison.Ordinal);
        }
    }
}
