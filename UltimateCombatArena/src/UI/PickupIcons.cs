/*
 * Caches pickup sprites by PickupIndex and fetches them through the pickup catalog. Request
 * answers from the cache, adds the caller to a load already in progress, takes the sprite straight
 * from the PickupDef, or starts an Addressables load. When that load completes, the result is
 * cached and every queued callback is called. TryGet and Preload go through Request with a no-op
 * callback only to warm the cache. Failed or missing icons are cached as null, so they are not
 * requested again.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UltimateCombatArena.Core.Chests;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// Lazy access to in-game pickup sprites through PickupDef. Sprites that
    /// are not yet available are loaded asynchronously and handed to the
    /// waiting callers once the load completes.
    /// </summary>
    internal static class PickupIcons
    {
        /// <summary>
        /// A null value here is a final answer, and later calls return it without retrying.
        /// </summary>
        private static readonly Dictionary<PickupIndex, Sprite> Loaded = new Dictionary<PickupIndex, Sprite>();
        /// <summary>
        /// A key is present only while an asynchronous load for that index is in progress, and its
        /// list gathers everyone waiting for it.
        /// </summary>
        private static readonly Dictionary<PickupIndex, List<Action<Sprite>>> Waiting = new Dictionary<PickupIndex, List<Action<Sprite>>>();

        public static int LoadedCount => Loaded.Count;

        /// <summary>
        /// Equipment and items live in different catalogs, so the pool
        /// category decides which catalog this key is looked up in.
        /// </summary>
        public static PickupIndex IndexFor(string key, DropCategory category)
        {
            switch (category)
            {
                case DropCategory.Equipment:
                case DropCategory.LunarEquipment:
                    return PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex(key));
                default:
                    return PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(key));
            }
        }

        /// <summary>
        /// Never blocks: returns null until the icon is known or loaded, and
        /// starts loading it instead.
        /// </summary>
        public static Sprite TryGet(PickupIndex index)
        {
            if (Loaded.TryGetValue(index, out Sprite sprite))
            {
                return sprite;
            }
            // Each TryGet made while the load is pending adds another no-op callback to the queue.
            Request(index, _ => { });
            return null;
        }

        /// <summary>
        /// Null means no icon was available (including asset loads that
        /// failed), so callers can paint a placeholder instead of staying
        /// blank forever.
        /// </summary>
        public static void Request(PickupIndex index, Action<Sprite> done)
        {
            if (Loaded.TryGetValue(index, out Sprite known))
            {
                done(known);
                return;
            }
            if (Waiting.TryGetValue(index, out List<Action<Sprite>> queue))
            {
                queue.Add(done);
                return;
            }
            // An invalid index or a missing def is reported as null but is not cached, so each
            // later call checks the catalog again.
            PickupDef def = index.isValid ? PickupCatalog.GetPickupDef(index) : null;
            if (def == null)
            {
                done(null);
                return;
            }
            if (def.iconSprite)
            {
                Loaded[index] = def.iconSprite;
                done(def.iconSprite);
                return;
            }
            AssetReferenceT<Sprite> reference = def.iconSpriteReference;
            // A def without a usable address is cached as null, so it is never looked up again.
            if ((reference == null) || !reference.RuntimeKeyIsValid())
            {
                Loaded[index] = null;
                done(null);
                return;
            }
            // The queue exists before the load starts, so callers that arrive before completion
            // join it, even if Completed fires immediately for an operation that has already
            // finished.
            Waiting[index] = new List<Action<Sprite>> { done };
            Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey).Completed += handle =>
            {
                Sprite sprite = handle.Status == AsyncOperationStatus.Succeeded ? handle.Result : null;
                Loaded[index] = sprite;
                if (Waiting.TryGetValue(index, out List<Action<Sprite>> callbacks))
                {
                    // Removing the entry before the callbacks run means a callback that requests
                    // the same index is answered from Loaded.
                    Waiting.Remove(index);
                    foreach (Action<Sprite> callback in callbacks)
                    {
                        callback(sprite);
                    }
                }
            };
        }

        /// <summary>
        /// Starts loading the icon of every candidate in the pool.
        /// </summary>
        public static void Preload(DropPool pool)
        {
            // Walks every DropCategory value, so candidates of every category in the pool are
            // warmed.
            foreach (DropCategory category in Enum.GetValues(typeof(DropCategory)))
            {
                foreach (DropCandidate candidate in pool.GetCandidates(category))
                {
                    TryGet(IndexFor(candidate.Key, category));
                }
            }
        }
    }
}
