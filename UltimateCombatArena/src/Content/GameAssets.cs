/*
 * Resolves game asset paths to Addressables primary keys and loads the assets, either as a handle
 * the caller waits on or by blocking until the load is done. The first lookup walks every
 * registered resource locator once and caches a path-to-key map. Locators registered after that
 * first lookup are never added to it. Both loaders log a warning and return null for a path that
 * is not in the map. The blocking loader also turns an exception thrown during the load into null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UltimateCombatArena.Diagnostics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Object = UnityEngine.Object;

namespace UltimateCombatArena.Content
{
    /// <summary>
    /// Finds the game's own prefabs by their asset path, for example
    /// "RoR2/Base/Common/VFX/BearEffect.prefab".
    ///
    /// Where the VFX live differs per version: older builds used direct references, while newer
    /// builds moved most of them to Addressables. Resource.Load only reaches direct references and
    /// the base asset bundle, so an Addressables-only VFX would come back empty unless it is looked
    /// up through the catalog.
    /// </summary>
    internal static class GameAssets
    {
        private const string AssetsPrefix = "Assets/";

        /// <summary>
        /// Null until the first ResolveKey call. Once assigned it is never rebuilt.
        /// </summary>
        private static Dictionary<string, object> _pathToKey;

        /// <summary>
        /// Starts an Addressables load for the asset passed in. The Addressables API only takes a
        /// real catalog key, so not every path the game registers can be loaded directly: it takes
        /// the asset's primary key, which ResolveKey found by searching the catalog.
        /// Returns null when the game does not carry the path.
        /// </summary>
        public static AsyncOperationHandle<T>? LoadAsync<T>(string path) where T : Object
        {
            // The caller receives the handle and owns it; nothing here keeps or releases it.
            var key = ResolveKey(path);
            if (key == null)
            {
                Log.Warning("Game asset not found: " + path);
                return null;
            }
            return Addressables.LoadAssetAsync<T>(key);
        }

        /// <summary>
        /// Calls WaitForCompletion. Registered resource providers use operations that support it;
        /// a game provider that keeps the default implementation throws, which is reported as a
        /// load failure rather than a crash.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            var key = ResolveKey(path);
            if (key == null)
            {
                Log.Warning("Game asset not found: " + path);
                return null;
            }
            try
            {
                // Blocks the calling thread until the load ends. The handle is neither kept nor
                // released afterwards.
                return Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
            }
            catch (Exception e)
            {
                Log.Warning("Game asset " + path + " could not be loaded: " + e.Message);
                return null;
            }
        }

        public static object ResolveKey(string path)
        {
            if (_pathToKey == null)
            {
                BuildMap();
            }
            // The lookup is ordinal and case-sensitive. The path must be given without the
            // "Assets/" prefix, because Add stores keys with that prefix stripped.
            return _pathToKey.TryGetValue(path, out var key) ? key : null;
        }

        /// <summary>
        /// Keys can be "Assets/RoR2/..." (asset references) or plain "RoR2/..." (base bundle assets).
        /// Addressables accepts both the path and the primary key of the location.
        /// </summary>
        private static void BuildMap()
        {
            var sw = Stopwatch.StartNew();
            // Ordinal comparison keeps path matching exact and independent of culture.
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var locator in Addressables.ResourceLocators)
            {
                // ResourceLocationMap keeps every catalog group locatable. ContentCatalogData only
                // stores the builtin bundle, which would drop every RoR2 assets bundle.
                if (locator is ResourceLocationMap locationMap)
                {
                    foreach (var kv in locationMap.Locations)
                    {
                        Add(map, kv.Key, kv.Value);
                    }
                    continue;
                }
                // Other locators are walked key by key. Locate with typeof(object) asks for the
                // locations of each key without narrowing them to a particular asset type.
                foreach (var key in locator.Keys)
                {
                    if (locator.Locate(key, typeof(object), out var locations))
                    {
                        Add(map, key, locations);
                    }
                }
            }
            // The map is published only after every locator has been walked. If a locator throws,
            // _pathToKey stays null and the next ResolveKey builds the map again.
            _pathToKey = map;
            Log.Info($"Game asset map: {map.Count} paths resolved in {sw.ElapsedMilliseconds} ms.");
        }

        private static void Add(Dictionary<string, object> map, object key, IList<IResourceLocation> locations)
        {
            // Non-string keys and null location lists are skipped.
            if (!(key is string path) || locations == null)
            {
                return;
            }
            foreach (var loc in locations)
            {
                var internalId = loc.InternalId;
                if (string.IsNullOrEmpty(internalId))
                {
                    continue;
                }
                // An internal id "Assets/RoR2/Base/X.prefab" is stored as "RoR2/Base/X.prefab", so
                // both spellings fold into one entry.
                if (internalId.StartsWith(AssetsPrefix, StringComparison.Ordinal))
                {
                    internalId = internalId.Substring(AssetsPrefix.Length);
                }
                // The first location seen for an id wins, and later duplicates never overwrite it.
                // A location without a primary key leaves the id free for a later location to
                // claim.
                if (!map.ContainsKey(internalId) && !string.IsNullOrEmpty(loc.PrimaryKey))
                {
                    map[internalId] = loc.PrimaryKey;
                }
            }
        }
    }
}
