/*
 * Marks, for the length of each ProcessHitEnemy call, whether the victim is the training dummy.
 * That mark then cancels gold orbs and direct money payouts made during the call. The mark lives
 * on a stack that the prefix pushes and the finalizer pops, so nested hit processing restores the
 * outer value and an exception inside the hit still pops it. Separately, two BaseAI hooks clear
 * the dummy as a target for masters that TrainingDummy.HelperMayAttack refuses. Every patch goes
 * through one Harmony instance and is recorded so that Remove can undo each one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;
using UnityEngine;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// Keeps the training dummy worthless and out of the way: hits on it pay no gold and helper
    /// bots that may not attack it give up on it.
    /// </summary>
    internal static class DummyGuard
    {
        private static Harmony _harmony;
        /// <summary>
        /// Holds one entry per ProcessHitEnemy call currently running, innermost on top.
        /// </summary>
        private static readonly Stack<bool> OnDummy = new Stack<bool>();
        /// <summary>
        /// Serves both as the installed flag and as the list Remove unpatches.
        /// </summary>
        private static readonly List<MethodInfo> Patched = new List<MethodInfo>();

        /// <summary>Gold the dummy would have paid, refused.</summary>
        public static long BlockedMoney { get; private set; }

        /// <summary>Times a bot AI gave up on the dummy.</summary>
        public static int IgnoredByHelpers { get; private set; }

        public static void Install()
        {
            // A non-empty list means at least one patch is in place, and Install then does
            // nothing.
            if (Patched.Count > 0)
            {
                return;
            }
            try
            {
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.dummy");
                Patch(AccessTools.Method(typeof(GlobalEventManager), nameof(GlobalEventManager.ProcessHitEnemy), new[] { typeof(DamageInfo), typeof(GameObject) }),
                    prefix: nameof(HitPrefix), finalizer: nameof(HitFinalizer));
                Patch(AccessTools.Method(typeof(OrbManager), nameof(OrbManager.AddOrb), new[] { typeof(Orb) }),
                    prefix: nameof(AddOrbPrefix));
                // Both GiveMoney overloads, (uint) and (uint, bool), get the same prefix.
                foreach (var sig in new[] { new[] { typeof(uint) }, new[] { typeof(uint), typeof(bool) } })
                {
                    Patch(AccessTools.Method(typeof(CharacterMaster), nameof(CharacterMaster.GiveMoney), sig),
                        prefix: nameof(GiveMoneyPrefix));
                }
                Patch(AccessTools.Method(typeof(BaseAI), nameof(BaseAI.FindEnemyHurtBox), new[] { typeof(float), typeof(bool), typeof(bool) }),
                    postfix: nameof(FindEnemyPostfix));
                Patch(AccessTools.Method(typeof(BaseAI), nameof(BaseAI.ManagedFixedUpdate), new[] { typeof(float) }),
                    prefix: nameof(AiPrefix));
            }
            catch (Exception e)
            {
                Log.Error("Training dummy guard could not be installed: hits on the dummy may pay gold, helpers may attack it. " + e.Message);
            }
        }

        public static void Remove()
        {
            if (_harmony != null)
            {
                foreach (var m in Patched)
                {
                    _harmony.Unpatch(m, HarmonyPatchType.All, _harmony.Id);
                }
            }
            Patched.Clear();
            // Clearing the stack drops any marks left behind, so a later install starts unmarked.
            OnDummy.Clear();
        }

        private static void Patch(MethodInfo method, string prefix = null, string postfix = null, string finalizer = null)
        {
            if (method == null)
            {
                // Throwing sends a missing target to Install's catch. Patches applied before it
                // stay in Patched.
                throw new MissingMethodException("a training dummy guard target is missing");
            }
            _harmony.Patch(method,
                prefix: prefix != null ? new HarmonyMethod(typeof(DummyGuard), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(DummyGuard), postfix) : null,
                finalizer: finalizer != null ? new HarmonyMethod(typeof(DummyGuard), finalizer) : null);
            Patched.Add(method);
        }

        /// <summary>
        /// Only the innermost hit counts. A nested hit on another body pushes false, so payouts
        /// inside that nested call go through even while a dummy hit is still open.
        /// </summary>
        private static bool HittingDummy => OnDummy.Count > 0 && OnDummy.Peek();


        /// <summary>
        /// ProcessHitEnemy carries a flat attacker/victim pair, so the dummy case can be answered
        /// once: the reward-spawning calls inside it then refuse to pay or spawn.
        /// </summary>
        private static void HitPrefix(GameObject victim) =>
            OnDummy.Push(TrainingDummy.IsBody(victim));

        /// <summary>
        /// A Harmony finalizer runs whether or not the original threw. Returning __exception
        /// unchanged rethrows it, or returns null when there was none.
        /// </summary>
        private static Exception HitFinalizer(Exception __exception)
        {
            if (OnDummy.Count > 0)
            {
                OnDummy.Pop();
            }
            return __exception;
        }

        /// <summary>Gold orbs sent out during a hit on the dummy are dropped.</summary>
        private static bool AddOrbPrefix(Orb orb)
        {
            if (HittingDummy && orb is GoldOrb gold)
            {
                // Refused orb gold is added to the running total instead of being sent.
                BlockedMoney += gold.goldAmount;
                return false;
            }
            return true;
        }

        /// <summary>Direct payouts during a hit on the dummy are refused.</summary>
        private static bool GiveMoneyPrefix(uint amount)
        {
            if (HittingDummy)
            {
                // BlockedMoney is a long, so many refused uint payouts can add up beyond the uint
                // range.
                BlockedMoney += amount;
                return false;
            }
            return true;
        }

        private static void FindEnemyPostfix(BaseAI __instance, ref HurtBox __result)
        {
            // The explicit null test plus Unity's bool conversion also skips a destroyed hurt box.
            if (__result != null && __result && TrainingDummy.Is(__result.healthComponent) &&
                !TrainingDummy.HelperMayAttack(__instance.master))
            {
                // Clearing the result makes this search return no enemy. Each refusal is counted,
                // so one helper can add many.
                __result = null;
                IgnoredByHelpers++;
            }
        }

        private static void AiPrefix(BaseAI __instance)
        {
            var target = __instance.currentEnemy;
            if (target != null && TrainingDummy.IsBody(target.gameObject) &&
                !TrainingDummy.HelperMayAttack(__instance.master))
            {
                // This covers a dummy already held as currentEnemy, which the search postfix
                // cannot see. The check runs before every ManagedFixedUpdate tick.
                target.Reset();
                IgnoredByHelpers++;
            }
        }
    }
}
