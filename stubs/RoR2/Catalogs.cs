/*
 * Stand-in for the game, holding only what the plug-in calls.
 * The catalogs: each holds the content that whoever starts the game hands it through its
 * SetEntries method (the starter's part), indexes it by position and finds it by name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>All items, indexed by position.</summary>
    public static class ItemCatalog
    {
        private static ItemDef[] itemDefs = Array.Empty<ItemDef>();

        public static ItemDef[] allItemDefs => itemDefs;

        public static int itemCount => itemDefs.Length;

        /// <summary>Replaces the items and numbers them by position (the starter's part).</summary>
        public static void SetEntries(params ItemDef[] entries)
        {
            itemDefs = (ItemDef[])entries.Clone();
            for (int i = 0; i < itemDefs.Length; i++)
            {
                itemDefs[i].itemIndex = (ItemIndex)i;
            }
            PickupCatalog.Rebuild();
        }

        public static ItemIndex FindItemIndex(string itemName)
        {
            for (int i = 0; i < itemDefs.Length; i++)
            {
                if (itemDefs[i].name == itemName)
                {
                    return (ItemIndex)i;
                }
            }
            return ItemIndex.None;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            return i >= 0 && i < itemDefs.Length ? itemDefs[i] : null;
        }
    }

    /// <summary>All equipment, indexed by position.</summary>
    public static class EquipmentCatalog
    {
        private static EquipmentDef[] equipmentDefs = Array.Empty<EquipmentDef>();

        public static int equipmentCount => equipmentDefs.Length;

        /// <summary>Replaces the equipment and numbers it by position (the starter's part).</summary>
        public static void SetEntries(params EquipmentDef[] entries)
        {
            equipmentDefs = (EquipmentDef[])entries.Clone();
            for (int i = 0; i < equipmentDefs.Length; i++)
            {
                equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
            }
            PickupCatalog.Rebuild();
        }

        public static EquipmentIndex FindEquipmentIndex(string equipmentName)
        {
            for (int i = 0; i < equipmentDefs.Length; i++)
            {
                if (equipmentDefs[i].name == equipmentName)
                {
                    return (EquipmentIndex)i;
                }
            }
            return EquipmentIndex.None;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
        {
            int i = (int)equipmentIndex;
            return i >= 0 && i < equipmentDefs.Length ? equipmentDefs[i] : null;
        }
    }

    /// <summary>One pickup per item, then one per equipment, built from those two catalogs.</summary>
    public static class PickupCatalog
    {
        private static PickupDef[] pickupDefs = Array.Empty<PickupDef>();

        internal static int pickupCount => pickupDefs.Length;

        internal static void Rebuild()
        {
            List<PickupDef> defs = new List<PickupDef>();
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                defs.Add(new PickupDef { nameToken = item.nameToken, iconSprite = item.pickupIconSprite, itemIndex = item.itemIndex });
            }
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                defs.Add(new PickupDef { nameToken = equipment.nameToken, iconSprite = equipment.pickupIconSprite, equipmentIndex = equipment.equipmentIndex });
            }
            pickupDefs = defs.ToArray();
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            return i >= 0 && i < ItemCatalog.itemCount ? new PickupIndex(i) : PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex)
        {
            int i = (int)equipmentIndex;
            return i >= 0 && i < EquipmentCatalog.equipmentCount ? new PickupIndex(ItemCatalog.itemCount + i) : PickupIndex.none;
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
            => pickupIndex.isValid ? pickupDefs[pickupIndex.value] : null;
    }

    /// <summary>Definition of each item tier.</summary>
    public static class ItemTierCatalog
    {
        private static ItemTierDef[] tierDefs = Array.Empty<ItemTierDef>();

        /// <summary>Replaces the tier definitions (the starter's part).</summary>
        public static void SetEntries(params ItemTierDef[] entries)
        {
            tierDefs = (ItemTierDef[])entries.Clone();
        }

        public static ItemTierDef GetItemTierDef(ItemTier itemTier)
            => Array.Find(tierDefs, def => def.tier == itemTier);
    }

    /// <summary>All elites.</summary>
    public static class EliteCatalog
    {
        private static EliteDef[] eliteDefs = Array.Empty<EliteDef>();

        public static int eliteCount => eliteDefs.Length;

        /// <summary>Replaces the elites (the starter's part).</summary>
        public static void SetEntries(params EliteDef[] entries)
        {
            eliteDefs = (EliteDef[])entries.Clone();
        }
    }

    /// <summary>All survivors in lobby order.</summary>
    public static class SurvivorCatalog
    {
        private static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();

        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => survivorDefs;

        public static int survivorCount => survivorDefs.Length;

        /// <summary>Replaces the survivors, in lobby order (the starter's part).</summary>
        public static void SetEntries(params SurvivorDef[] entries)
        {
            survivorDefs = (SurvivorDef[])entries.Clone();
        }
    }

    /// <summary>All character body prefabs, indexed by position and found by object name.</summary>
    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        /// <summary>
        /// Replaces the body prefabs (each carries a <see cref="CharacterBody"/>) and numbers them by
        /// position (the starter's part).
        /// </summary>
        public static void SetEntries(params GameObject[] entries)
        {
            bodyPrefabs = (GameObject[])entries.Clone();
            for (int i = 0; i < bodyPrefabs.Length; i++)
            {
                CharacterBody body = bodyPrefabs[i].GetComponent<CharacterBody>();
                if (body)
                {
                    body.bodyIndex = (BodyIndex)i;
                }
            }
        }

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < bodyPrefabs.Length; i++)
            {
                if (bodyPrefabs[i].name == bodyName)
                {
                    return (BodyIndex)i;
                }
            }
            return BodyIndex.None;
        }

        public static GameObject FindBodyPrefab(string bodyName)
            => GetBodyPrefab(FindBodyIndex(bodyName));

        public static string GetBodyName(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.name : null;
        }

        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.GetComponents<GenericSkill>() : null;
        }

        internal static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            int i = (int)bodyIndex;
            return i >= 0 && i < bodyPrefabs.Length ? bodyPrefabs[i] : null;
        }
    }

    /// <summary>All character master prefabs.</summary>
    public static class MasterCatalog
    {
        private static GameObject[] masterPrefabs = Array.Empty<GameObject>();

        /// <summary>Replaces the master prefabs, each carrying a <see cref="CharacterMaster"/> (the starter's part).</summary>
        public static void SetEntries(params GameObject[] entries)
        {
            masterPrefabs = (GameObject[])entries.Clone();
        }

        /// <summary>The first master whose body prefab is the given body, or an invalid index.</summary>
        public static MasterIndex FindAiMasterIndexForBody(BodyIndex bodyIndex)
        {
            for (int i = 0; i < masterPrefabs.Length; i++)
            {
                CharacterMaster master = masterPrefabs[i].GetComponent<CharacterMaster>();
                if (master && master.bodyPrefab && BodyCatalog.FindBodyIndex(master.bodyPrefab) == bodyIndex)
                {
                    return new MasterIndex(i);
                }
            }
            return new MasterIndex(-1);
        }

        public static GameObject GetMasterPrefab(MasterIndex masterIndex)
        {
            int i = masterIndex.value;
            return i >= 0 && i < masterPrefabs.Length ? masterPrefabs[i] : null;
        }

        /// <summary>Position of a master prefab in the catalog; -1 is invalid.</summary>
        public struct MasterIndex
        {
            internal readonly int value;

            internal MasterIndex(int value)
            {
                this.value = value;
            }
        }
    }

    /// <summary>All scenes, found by object name.</summary>
    public static class SceneCatalog
    {
        private static SceneDef[] sceneDefs = Array.Empty<SceneDef>();

        /// <summary>Replaces the scenes (the starter's part).</summary>
        public static void SetEntries(params SceneDef[] entries)
        {
            sceneDefs = (SceneDef[])entries.Clone();
        }

        public static SceneDef FindSceneDef(string sceneName)
            => Array.Find(sceneDefs, def => def.name == sceneName);
    }

    /// <summary>All game modes: run prefabs indexed by position and found by object name.</summary>
    public static class GameModeCatalog
    {
        private static Run[] gameModePrefabComponents = Array.Empty<Run>();
        private static readonly Dictionary<string, GameModeIndex> nameToIndex = new Dictionary<string, GameModeIndex>();

        public static int gameModeCount => gameModePrefabComponents.Length;

        /// <summary>Replaces the game modes (the starter's part).</summary>
        public static void SetEntries(params Run[] entries)
        {
            SetGameModes(entries);
        }

        private static void SetGameModes(Run[] newGameModePrefabComponents)
        {
            gameModePrefabComponents = (Run[])newGameModePrefabComponents.Clone();
            nameToIndex.Clear();
            for (int i = 0; i < gameModePrefabComponents.Length; i++)
            {
                nameToIndex[gameModePrefabComponents[i].gameObject.name] = (GameModeIndex)i;
            }
        }

        public static GameModeIndex FindGameModeIndex(string name)
            => name != null && nameToIndex.TryGetValue(name, out GameModeIndex index) ? index : GameModeIndex.Invalid;

        public static Run FindGameModePrefabComponent(string name)
            => GetGameModePrefabComponent(FindGameModeIndex(name));

        public static string GetGameModeName(GameModeIndex gameModeIndex)
        {
            Run run = GetGameModePrefabComponent(gameModeIndex);
            return run ? run.gameObject.name : null;
        }

        public static Run GetGameModePrefabComponent(GameModeIndex gameModeIndex)
        {
            int i = (int)gameModeIndex;
            return i >= 0 && i < gameModePrefabComponents.Length ? gameModePrefabComponents[i] : null;
        }
    }
}
