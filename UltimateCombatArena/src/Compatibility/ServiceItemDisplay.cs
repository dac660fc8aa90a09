/*
 * Postfixes ItemInventoryDisplay.ItemIsVisible so the three service items always report invisible,
 * keeping the game's own answer for every other item. Install and Remove follow the same pattern
 * as the other guards. _patched marks the installed state, a missing method or a Harmony failure
 * is logged and leaves it null, and Remove unpatches only this postfix. IsServiceItem is public
 * and can classify an item index on its own.
 */
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// The service items BoostHp, LevelBonus and CutHp are held in the inventory to adjust
    /// stats, but should not show up in the item bar. Hides only these service items there,
    /// without changing inventory gameplay.
    /// </summary>
    internal static class ServiceItemDisplay
    {
        private static Harmony _harmony;
        private static MethodInfo _patched;

        public static void Install()
        {
            if (_patched != null) return;
            try
            {
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.itemdisplay");
                _patched = AccessTools.Method(typeof(ItemInventoryDisplay), nameof(ItemInventoryDisplay.ItemIsVisible),
                    new[] { typeof(ItemIndex) });
                // A null lookup returns without patching and with _patched still null, so a later
                // Install tries again.
                if (_patched == null)
                {
                    Log.Warning("ItemInventoryDisplay.ItemIsVisible not found: service items stay visible in the item bar.");
                    return;
                }
                _harmony.Patch(_patched, postfix: new HarmonyMethod(typeof(ServiceItemDisplay), nameof(Postfix)));
            }
            catch (System.Exception e)
            {
                _patched = null;
                Log.Warning("Service items stay visible in the item bar: " + e.Message);
            }
        }

        public static void Remove()
        {
            if (_patched != null && _harmony != null)
                _harmony.Unpatch(_patched, HarmonyPatchType.Postfix, _harmony.Id);
            _patched = null;
        }

        public static bool IsServiceItem(ItemIndex index)
        {
            // ItemIndex.None returns false before any comparison, so it is never classed as a
            // service item, whatever the three definitions hold.
            if (index == ItemIndex.None) return false;
            return index == RoR2Content.Items.BoostHp.itemIndex
                || index == RoR2Content.Items.LevelBonus.itemIndex
                || index == RoR2Content.Items.CutHp.itemIndex;
        }

        /// <summary>
        /// A postfix runs after the original and sees its result; this one can only turn visible
        /// into invisible, never show an item the game hid.
        /// </summary>
        private static void Postfix(ItemIndex itemIndex, ref bool __result)
        {
            if (__result && IsServiceItem(itemIndex)) __result = false;
        }
    }
}
