/*
 * Installs a Harmony prefix on the game's hurt box block filter. The original runs only when both
 * the hit hurt box and the processing hurt box exist and still have colliders. Otherwise the
 * prefix answers "not blocked" itself. Install does nothing once a method is stored, and Remove
 * undoes only the prefix registered under this Harmony id.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// Guards a game bug: HurtBox.SimpleColliderBlockFilter (the check that lets a shield or a
    /// parrying block stop a hit) reads member.hurtBoxGroup.mainHurtBox.collider. For a hit that
    /// carries no hurt box reference, the attack result handling reduces the collider argument to
    /// null (it only keeps it when the hit hurt box is blocking damage), so the very first statement
    /// throws a NullReferenceException inside the damage announcer. Reproduced on the stock game in
    /// a two-player match: an item attack (Cremator's Fire Slash) hit another player standing on a
    /// minion's shield.
    ///
    /// The guard treats that one case as "not blocked", which is what the game does whenever one of
    /// the hit hurt boxes has no collider.
    /// </summary>
    internal static class BlockFilterGuard
    {
        private static Harmony _harmony;
        private static MethodInfo _patched;
        /// <summary>
        /// Counts every guarded call for the throttled log line. It is never reset, not even by
        /// Remove.
        /// </summary>
        private static int _guarded;

        public static void Install()
        {
            if (_patched != null)
            {
                return;
            }
            try
            {
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.blockfilter");
                _patched = AccessTools.Method(typeof(HurtBox), nameof(HurtBox.SimpleColliderBlockFilter));
                _harmony.Patch(_patched,
                    prefix: new HarmonyMethod(typeof(BlockFilterGuard), nameof(Prefix)));
            }
            catch (Exception e)
            {
                // Clearing the stored method lets a later Install try again.
                _patched = null;
                Log.Warning("Block filter guard not installed (game bug workaround): " + e.Message);
            }
        }

        public static void Remove()
        {
            if (_patched != null && _harmony != null)
            {
                _harmony.Unpatch(_patched, HarmonyPatchType.Prefix, _harmony.Id);
            }
            _patched = null;
        }

        private static bool Prefix(HurtBox.HurtBoxAttackHitProcessorArgs damageProcessorArgs,
            HurtBox processorHurtBox, ref bool __result)
        {
            var hit = damageProcessorArgs.hitHurtBox;
            // Unity's bool conversion also treats a destroyed object as missing, so a destroyed
            // hurt box or collider takes the guarded path as well.
            if (hit && hit.collider && processorHurtBox && processorHurtBox.collider)
            {
                return true;
            }
            // The post-increment logs on the 1st, 51st, 101st guarded call and so on. The first
            // call tests 0, logs and reports "1 so far"; the 51st tests 50 and reports "51 so
            // far".
            if (_guarded++ % 50 == 0)
            {
                Log.Info($"Blocking filter: a hit without a hurt box collider was treated as not blocked (game null-reference workaround, {_guarded} so far).");
            }
            __result = false;
            // Setting __result and returning false skips the original, so the caller sees false.
            return false;
        }
    }
}
