/*
 * Adds a Harmony prefix to AnimateShaderAlpha.Reset. The original runs except for initialised
 * components whose target renderer field points to a destroyed object and that have no decal.
 * Those components are disabled and the call is skipped. Skips are counted and reported once by
 * Remove, which then resets the count.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// Guards a game bug on the stock build: AnimateShaderAlpha.Reset (called when an effect is
    /// pulled from its pool) uses its target renderer even when that renderer has been destroyed,
    /// which throws a NullReferenceException inside the Update loop.
    ///
    /// For an initialised component whose renderer is gone and that has no decal, the guard turns
    /// the component off and skips the broken call. Instances whose renderer exists are untouched.
    /// </summary>
    internal static class EffectAlphaGuard
    {
        private static Harmony _harmony;
        private static MethodInfo _patched;
        private static int _skipped;

        public static void Install()
        {
            if (_patched != null)
            {
                return;
            }
            try
            {
                // A missing Reset returns without throwing and leaves _patched null, so a later
                // Install tries again.
                var target = AccessTools.Method(typeof(AnimateShaderAlpha), nameof(AnimateShaderAlpha.Reset));
                if (target == null)
                {
                    Log.Warning("Effect alpha guard: AnimateShaderAlpha.Reset not found.");
                    return;
                }
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.effectalpha");
                _harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(EffectAlphaGuard), nameof(ResetPrefix)));
                // The method is stored only after patching succeeds, so a failure leaves Install
                // repeatable.
                _patched = target;
            }
            catch (Exception e)
            {
                Log.Warning("Effect alpha guard not installed (game bug workaround): " + e.Message);
            }
        }

        public static void Remove()
        {
            if (_harmony != null && _patched != null)
            {
                _harmony.Unpatch(_patched, HarmonyPatchType.Prefix, _harmony.Id);
            }
            _patched = null;
            if (_skipped > 0)
            {
                Log.Info($"Effect alpha guard: {_skipped} pooled effects without their renderer switched off this match (game null-reference workaround).");
                _skipped = 0;
            }
        }

        private static bool ResetPrefix(AnimateShaderAlpha __instance,
            UnityEngine.Renderer ___targetRenderer, bool ___initialised)
        {
            // The (object) cast tests for a true null reference, which goes to the original. A
            // non-null reference whose Unity bool is false is a destroyed renderer. Only the case
            // "initialised, renderer destroyed, no decal" falls through to the guard.
            if (!___initialised || (object)___targetRenderer == null || ___targetRenderer || __instance.decal)
            {
                return true;
            }
            // A disabled component no longer receives Unity's Update calls, so it cannot reach the
            // same failure again.
            __instance.enabled = false;
            _skipped++;
            return false;
        }
    }
}
