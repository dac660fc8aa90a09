/*
 * Defines the arena game mode as a copy of ClassicRun and registers it with the game. Register
 * finds ClassicRun and clones it through CreateFrom, which gives the copy a fixed network asset id
 * and attaches UcaRunBehaviour. It then appends the copy to the game mode catalog, hooks client
 * start so clients can spawn it, and builds the one-scene collection for the host map. At run time
 * UcaRunBehaviour applies that collection again as the starting group, keeps ModeHooks installed
 * exactly while it is enabled, and adds the match controller on the server. UcaMode.IsActive
 * reports whether the current run carries that behaviour.
 */
using System;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;

namespace UltimateCombatArena.GameModes
{
    /// <summary>The mode's name and whether the running run is one of its runs.</summary>
    internal static class UcaMode
    {
        public const string GameModeName = "UcaRun";

        /// <summary>
        /// Uses Unity's object truth test, so a missing or destroyed run, or one without the
        /// behaviour, reads as false.
        /// </summary>
        public static bool IsActive => Run.instance && Run.instance.GetComponent<UcaRunBehaviour>();
    }

    /// <summary>
    /// The testing game mode, derived from ClassicRun.
    ///
    /// The testing map (<see cref="HostScene"/>) is given to the run as its starting scene group; the
    /// mode's hooks are installed while this component is enabled.
    /// </summary>
    internal sealed class UcaRunBehaviour : MonoBehaviour
    {
        private void Awake()
        {
            Run run = GetComponent<Run>();
            // If ConfigureHostScene failed, the collection is null and the run keeps the starting
            // group copied from ClassicRun.
            if (run && UcaRunPrefabFactory.HostSceneCollection != null)
            {
                run.startingSceneGroup = UcaRunPrefabFactory.HostSceneCollection;
            }
            Log.Info($"Run created with starting scene group '" +
                     $"{(run && run.startingSceneGroup ? run.startingSceneGroup.name : "none")}'.");
        }

        /// <summary>
        /// Tied to the component's enabled state, so the hooks live exactly as long as an enabled
        /// arena run exists; Install and Uninstall ignore repeated calls.
        /// </summary>
        private void OnEnable() => ModeHooks.Install();

        private void OnDisable() => ModeHooks.Uninstall();

        /// <summary>The server-side match loop.</summary>
        private void Start()
        {
            // The run reaches clients through the registered prefab, but only the server adds the
            // controller.
            if (NetworkServer.active)
            {
                gameObject.AddComponent<Match.UcaMatchController>();
            }
        }
    }

    /// <summary>
    /// Builds and registers the UCA game mode prefab on top of ClassicRun.
    /// Everything else travels with the copy, so only the identity and the host scene differ.
    /// </summary>
    internal static class UcaRunPrefabFactory
    {
        public static GameObject Prefab { get; private set; }

        /// <summary>The single-scene collection the mode's host scene is registered under.</summary>
        public static SceneCollection HostSceneCollection { get; private set; }

        public static bool Register()
        {
            // A second call returns true without registering again, because Prefab is set only
            // after a successful registration.
            if (Prefab != null) return true;

            Run classic = GameModeCatalog.FindGameModePrefabComponent("ClassicRun");
            if (!classic)
            {
                Log.Error("ClassicRun is not in the GameModeCatalog; the mode cannot be created.");
                return false;
            }

            GameObject prefab = CreateFrom(classic.gameObject);

            // Game modes are indexed by this list: catalog modes first, the added mode last.
            System.Collections.Generic.List<Run> modes = new System.Collections.Generic.List<Run>();
            // Rebuilding the full array keeps every existing mode at its old index. The new mode
            // takes index gameModeCount, for example 3 when the catalog held indices 0 to 2.
            for (int i = 0; i < GameModeCatalog.gameModeCount; i++)
            {
                modes.Add(GameModeCatalog.GetGameModePrefabComponent((GameModeIndex)i));
            }
            modes.Add(prefab.GetComponent<Run>());
            System.Reflection.MethodInfo setGameModes = typeof(GameModeCatalog).GetMethod(
                "SetGameModes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (setGameModes == null)
            {
                Log.Error("GameModeCatalog.SetGameModes not found; the game changed. The mode cannot be registered.");
                // Without the setter the copy is discarded and Prefab stays null, so a later
                // Register starts over.
                UnityEngine.Object.Destroy(prefab);
                return false;
            }
            setGameModes.Invoke(null, new object[] { modes.ToArray() });
            // Each client registers the prefab as it starts, so it can spawn the run the server
            // sends under the fixed asset id.
            NetworkManagerSystem.onStartClientGlobal += RegisterOnClient;
            Prefab = prefab;
            // Called after Prefab is set, because ConfigureHostScene returns early while Prefab is
            // null.
            ConfigureHostScene();
            return true;
        }

        /// <summary>Gives the prefab a single-scene collection holding the host scene.</summary>
        private static void ConfigureHostScene()
        {
            if (Prefab == null) return;
            SceneDef host = HostScene.Resolve();
            if (host == null)
            {
                Log.Error("No usable host scene found; the mode would start on a normal stage.");
                return;
            }

            SceneCollection collection = ScriptableObject.CreateInstance<SceneCollection>();
            collection.name = "UCA_HostSceneCollection";
            // Keeps the collection, which is created at runtime and referenced by no asset, from
            // being unloaded as unused.
            collection.hideFlags = HideFlags.DontUnloadUnusedAsset;
            System.Reflection.FieldInfo entries = typeof(SceneCollection).GetField(
                "_sceneEntries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (entries == null)
            {
                Log.Error("SceneCollection._sceneEntries not found; the game changed. The host scene cannot be set.");
                return;
            }
            entries.SetValue(collection, new[] { new SceneCollection.SceneEntry { sceneDef = host, weight = 1f } });
            // Reads the entries back through the public property to confirm the reflected write
            // took effect; on a mismatch HostSceneCollection stays null.
            if (collection.sceneEntries.Length != 1 || collection.sceneEntries[0].sceneDef != host)
            {
                Log.Error("Host scene collection could not be filled.");
                return;
            }
            HostSceneCollection = collection;
            Prefab.GetComponent<Run>().startingSceneGroup = collection;
        }

        private static void RegisterOnClient(NetworkClient client)
        {
            if (Prefab != null)
            {
                ClientScene.RegisterPrefab(Prefab);
            }
        }

        /// <summary>
        /// ClassicRun with a stable identity. The MD5 of a fixed UCA key becomes the NetworkHash128 the
        /// game serializes.
        ///
        /// The copy is parented under an inactive holder that survives scene loads; the original is never
        /// modified.
        /// </summary>
        private static GameObject CreateFrom(GameObject classic)
        {
            GameObject holder = new GameObject("UCA_PrefabHolder");
            // The holder is made inactive before the copy exists, so the copy is inactive in the
            // hierarchy. Its components, including the added UcaRunBehaviour, are not woken and do
            // not install hooks there.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject prefab = UnityEngine.Object.Instantiate(classic, holder.transform);
            prefab.name = "UcaRun";
            Run run = prefab.GetComponent<Run>();
            run.nameToken = "UCA_GAMEMODE_NAME";
            run.userPickable = false;
            prefab.AddComponent<UcaRunBehaviour>();

            NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
            SetAssetId(identity, "UltimateCombatArena/UcaRun");
            Log.Info($"Game mode prefab '{prefab.name}' created (assetId {identity.assetId}).");
            return prefab;
        }

        /// <summary>
        /// NetworkIdentity has no public assetId setter; the value is written to the private m_AssetId
        /// field, derived deterministically from a name.
        /// </summary>
        private static void SetAssetId(NetworkIdentity identity, string key)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // The same key gives the same 16-byte digest on every machine. As 32 lowercase hex
                // digits it parses into the NetworkHash128 that the server and clients must agree
                // on.
                byte[] digest = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                System.Text.StringBuilder hex = new System.Text.StringBuilder(32);
                foreach (byte b in digest) hex.Append(b.ToString("x2"));
                System.Reflection.FieldInfo field = typeof(NetworkIdentity).GetField(
                    "m_AssetId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // If the field is missing the exception leaves through CreateFrom and Register,
                // and no asset id is written.
                if (field == null) throw new MissingFieldException("NetworkIdentity", "m_AssetId");
                field.SetValue(identity, NetworkHash128.Parse(hex.ToString()));
            }
        }
    }
}
