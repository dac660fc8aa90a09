/*
 * Swaps consumed items and equipment in a master's inventory back to their originals, counts the
 * pieces, and queues a transform notification for each swap on player masters. The
 * consumed/original index pairs are built once, on the first Restore. Every item and equipment
 * name in the game catalogs is passed to ConsumedItems.FindPairs, and only pairs whose two names
 * both resolve are kept, so the catalogs must be loaded before that first call. Restored keeps the
 * running total across all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Match
{
    /// <summary>
    /// Turns consumed items and equipment back into their originals before a round and before
    /// a duel. The pairs come from the item and equipment catalogs, so mod-added entries are
    /// covered as well.
    /// </summary>
    internal static class ConsumedItemRestorer
    {
        /// <summary>
        /// Null until EnsurePairs runs; both lists are built together.
        /// </summary>
        private static List<(ItemIndex consumed, ItemIndex original)> _items;
        private static List<(EquipmentIndex consumed, EquipmentIndex original)> _equipment;

        /// <summary>
        /// Readable names of the pairs that were found; empty until the first Restore.
        /// </summary>
        public static IReadOnlyList<string> Pairs { get; private set; } = new List<string>();

        public static int Restored { get; private set; }

        /// <summary>Restores and tells the player, returning how many pieces came back.</summary>
        public static int Restore(CharacterMaster master)
        {
            // Applies both the C# null test and Unity's destroyed-object test, first to the master
            // and then to its inventory.
            Inventory inventory = master != null && master ? master.inventory : null;
            if (inventory == null || !inventory)
            {
                return 0;
            }
            EnsurePairs();
            // Only masters with a player controller get notifications; bots are still restored.
            bool tell = master.playerCharacterMasterController;
            int count = 0;
            foreach ((ItemIndex consumed, ItemIndex original) in _items)
            {
                // Only permanent counts are moved. Three held consumed copies become three
                // originals and add 3 to the count.
                int held = inventory.GetItemCountPermanent(consumed);
                if (held <= 0)
                {
                    continue;
                }
                inventory.RemoveItemPermanent(consumed, held);
                inventory.GiveItemPermanent(original, held);
                count += held;
                if (tell)
                {
                    Notify(() => CharacterMasterNotificationQueue.SendTransformNotification(
                        master, consumed, original, CharacterMasterNotificationQueue.TransformationType.Default));
                }
            }
            // Checks every slot in every equipment set, not just the active one; each swapped
            // piece adds 1 to the count.
            for (uint slot = 0; slot < inventory.GetEquipmentSlotCount(); slot++)
            {
                for (uint set = 0; set < inventory.GetEquipmentSetCount(); set++)
                {
                    var location = new EquipmentLocation { slot = slot, set = set };
                    EquipmentIndex current = inventory.GetEquipment(location).equipmentIndex;
                    foreach ((EquipmentIndex consumed, EquipmentIndex original) in _equipment)
                    {
                        if (current != consumed)
                        {
                            continue;
                        }
                        inventory.SetEquipmentIndex(original, location);
                        count++;
                        if (tell)
                        {
                            Notify(() => CharacterMasterNotificationQueue.SendTransformNotification(
                                master, consumed, original, CharacterMasterNotificationQueue.TransformationType.Default));
                        }
                    }
                }
            }
            Restored += count;
            return count;
        }

        /// <summary>Builds the consumed/original pairs on first use.</summary>
        private static void EnsurePairs()
        {
            // Runs only once, so catalog entries added after the first call are never paired.
            if (_items != null && _equipment != null)
            {
                return;
            }
            _items = new List<(ItemIndex, ItemIndex)>();
            _equipment = new List<(EquipmentIndex, EquipmentIndex)>();
            var names = new List<string>();
            // Every item name the catalog knows, mod-added ones included.
            foreach (ConsumedPair pair in ConsumedItems.FindPairs(ItemCatalog.allItemDefs.Where(d => d).Select(d => d.name)))
            {
                ItemIndex consumed = ItemCatalog.FindItemIndex(pair.Consumed);
                ItemIndex original = ItemCatalog.FindItemIndex(pair.Original);
                // A pair is kept only when both of its names resolve to catalog indices.
                if (consumed != ItemIndex.None && original != ItemIndex.None)
                {
                    _items.Add((consumed, original));
                    names.Add(pair.ToString());
                }
            }
            // And every equipment name.
            var equipmentNames = new List<string>();
            // Walks indices 0 up to equipmentCount and skips empty defs to collect the equipment
            // names.
            for (var index = 0; index < EquipmentCatalog.equipmentCount; index++)
            {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)index);
                if (def) { equipmentNames.Add(def.name); }
            }
            foreach (ConsumedPair pair in ConsumedItems.FindPairs(equipmentNames))
            {
                EquipmentIndex consumed = EquipmentCatalog.FindEquipmentIndex(pair.Consumed);
                EquipmentIndex original = EquipmentCatalog.FindEquipmentIndex(pair.Original);
                if (consumed != EquipmentIndex.None && original != EquipmentIndex.None)
                {
                    _equipment.Add((consumed, original));
                    names.Add(pair.ToString() + " (equipment)");
                }
            }
            Pairs = names;
            Log.Info("Consumed items restored at every round and duel start: " + string.Join(", ", names) + ".");
        }

        /// <summary>
        /// A failed notification is logged and swallowed, so the remaining items are still
        /// restored.
        /// </summary>
        private static void Notify(Action send)
        {
            try
            {
                send();
            }
            catch (Exception ex)
            {
                Log.Warning("Restored item notification failed: " + ex.Message);
            }
        }
    }
}
