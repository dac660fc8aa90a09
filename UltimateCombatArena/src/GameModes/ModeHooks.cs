/*
 * Turns the host map's own content off for the mode and ties a set of patches to the mode's
 * lifetime. Install subscribes three stage events and installs the guard patches. Uninstall
 * removes the same ones, then clears the arena world, the dungeon and the client match state. The
 * Installed flag makes both calls idempotent, so repeated enables or disables neither
 * double-subscribe nor double-remove. On the server the scene director gets no credit and combat
 * directors are stopped; on every peer the map zones are disabled at stage start.
 */
using System;
using System.Reflection;
using RoR2;
using UnityEngine.SceneManagement;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Compatibility;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.UI;

namespace UltimateCombatArena.GameModes
{
    /// <summary>
    /// Hooks that run only while the mode is installed; once removed, the client-side match state is
    /// reset as well.
    /// </summary>
    internal static class ModeHooks
    {
        /// <summary>
        /// Read by reflection because the field is not public; if the lookup finds nothing it is
        /// null, and the null-conditional skips the write.
        /// </summary>
        private static readonly FieldInfo MonsterCreditField = typeof(SceneDirector).GetField(
            "monsterCredit", BindingFlags.Instance | BindingFlags.NonPublic);

        public static bool Installed { get; private set; }

        public static void Install()
        {
            if (Installed) return;
            SceneDirector.onPrePopulateSceneServer += OnPrePopulateSceneServer;
            Stage.onServerStageBegin += OnServerStageBegin;
            Stage.onStageStartGlobal += OnStageStartGlobal;
            DuelSpectator.InstallCameraPatch();
            DamageFilter.Install();
            DummyGuard.Install();
            ServiceItemDisplay.Install();
            GameOverGuard.Install();
            BlockFilterGuard.Install();
            ProjectileTargetGuard.Install();
            EffectAlphaGuard.Install();
            ScoreboardGuard.Install();
            Endgame.StatsPatches.Install();
            Installed = true;
            Log.Info("Mode hooks installed.");
        }

        public static void Uninstall()
        {
            if (!Installed) return;
            SceneDirector.onPrePopulateSceneServer -= OnPrePopulateSceneServer;
            Stage.onServerStageBegin -= OnServerStageBegin;
            Stage.onStageStartGlobal -= OnStageStartGlobal;
            DuelSpectator.RemoveCameraPatch();
            DamageFilter.Remove();
            DummyGuard.Remove();
            ServiceItemDisplay.Remove();
            GameOverGuard.Remove();
            BlockFilterGuard.Remove();
            ProjectileTargetGuard.Remove();
            EffectAlphaGuard.Remove();
            ScoreboardGuard.Remove();
            Endgame.StatsPatches.Remove();
            // Beyond undoing Install, the shared arena, dungeon and client state are cleared, so
            // the next run starts from empty values.
            ArenaWorld.Clear();
            Endgame.DungeonWorld.Clear();
            Endgame.CeremonyClient.Reset();
            Networking.ClientMatchState.Reset();
            Networking.ClientDuelState.Reset();
            Networking.ClientRoster.Reset();
            Networking.ClientLiveBoard.Reset();
            Installed = false;
            Log.Info("Mode hooks removed.");
        }

        /// <summary>
        /// Disables the host scene's MapZones together with their colliders.
        /// </summary>
        private static void DisableHostSceneMapZones()
        {
            int disabled = 0;
            foreach (MapZone zone in UnityEngine.Object.FindObjectsOfType<MapZone>())
            {
                zone.enabled = false;
                // Unity still sends trigger messages to disabled MonoBehaviours, so the colliders
                // on the zone's object are turned off as well.
                foreach (UnityEngine.Collider collider in zone.GetComponents<UnityEngine.Collider>())
                {
                    collider.enabled = false;
                }
                disabled++;
            }
            Log.Info($"{disabled} host-scene map zones disabled.");
        }

        /// <summary>
        /// Nothing from the host scene itself: no teleporter, no interactables and no monster credit.
        /// </summary>
        private static void OnPrePopulateSceneServer(SceneDirector director)
        {
            // With a null teleporter card and zero credits, the director has nothing to place when
            // the scene is populated.
            director.teleporterSpawnCard = null;
            director.interactableCredit = 0;
            MonsterCreditField?.SetValue(director, 0);
        }

        /// <summary>
        /// Left running, the host scene's combat directors would keep spawning monsters from the scene's
        /// own pool - a third party in a duel. Every enabled one is disabled when the stage begins.
        /// </summary>
        private static void OnServerStageBegin(Stage stage)
        {
            int disabled = 0;
            // ToArray walks a snapshot, so the loop is unaffected if disabling a director changes
            // the live list. Directors that are already destroyed or disabled are not counted.
            foreach (CombatDirector director in CombatDirector.instancesList.ToArray())
            {
                if (!director || !director.enabled) continue;
                director.enabled = false;
                disabled++;
            }
            Log.Info($"Stage '{SceneManager.GetActiveScene().name}' began on the server; " +
                     $"{disabled} vanilla combat directors disabled.");
        }

        /// <summary>
        /// Runs on every peer at each stage start, unlike the two server-only handlers.
        /// </summary>
        private static void OnStageStartGlobal(Stage stage)
        {
            DisableHostSceneMapZones();
        }
    }
}
