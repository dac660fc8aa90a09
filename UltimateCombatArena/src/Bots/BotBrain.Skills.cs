/*
 * Reads the body's four skill slots into SkillView entries for the skill decision. Each skill's
 * rule is resolved through the survivor profile, and each view carries its time since last use.
 * Small helpers detect equipped hold-until skills and tapped primaries, and map a slot onto one of
 * the four button flags that Act writes.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;
using MatchPhase = UltimateCombatArena.Core.Match.MatchPhase;

namespace UltimateCombatArena.Bots
{
    internal sealed partial class BotBrain : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Empty slots, or slots without a skill def, are left out, so the list can hold fewer than
        /// four views. With no skill locator it is empty.
        /// </summary>
        private List<SkillView> Skills(CharacterBody body, float now)
        {
            var views = new List<SkillView>();
            var locator = body.skillLocator;
            if (!locator)
            {
                return views;
            }

            foreach (var kind in new[] { SkillSlotKind.Primary, SkillSlotKind.Secondary, SkillSlotKind.Utility, SkillSlotKind.Special })
            {
                var generic = Slot(locator, kind);
                if (generic && generic.skillDef)
                {
                    var hints = new SkillHints
                    {
                        MustKeyPress = generic.skillDef.mustKeyPress,
                        IsCombatSkill = generic.skillDef.isCombatSkill,
                        Machine = generic.skillDef.activationStateMachineName ?? "Weapon"
                    };
                    var resolved = Profile.Resolve(kind, generic.skillDef.activationState.typeName, hints);
                    // A slot never activated on this body reads 999 s since use.
                    var sinceUse = _lastUse.TryGetValue(kind, out var used)
                        ? now - used
                        : 999f;
                    views.Add(new SkillView(kind, resolved, generic.CanExecute(), sinceUse, generic.skillDef.skillName));
                }
            }

            return views;
        }

        /// <summary>
        /// Only the three non-primary slots are checked. Resolve gets no hints here; only the
        /// rule's press mode matters.
        /// </summary>
        private bool HasConfirmSkill(CharacterBody body)
        {
            var locator = body.skillLocator;
            if (!locator)
            {
                return false;
            }

            foreach (var kind in new[] { SkillSlotKind.Secondary, SkillSlotKind.Utility, SkillSlotKind.Special })
            {
                var generic = Slot(locator, kind);
                if (generic && generic.skillDef &&
                    Profile.Resolve(kind, generic.skillDef.activationState.typeName,
                            null).Rule.Press is PressMode.HoldConfirm or PressMode.Confirm)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the primary's skill def demands a separate key press for each use.
        /// </summary>
        private static bool PrimaryNeedsTaps(CharacterBody body)
        {
            var primary = body.skillLocator ? body.skillLocator.primary : null;
            return primary && primary.skillDef && primary.skillDef.mustKeyPress;
        }

        /// <summary>
        /// Presses are ORed in, so an earlier press of the same button in this frame is kept.
        /// Special, and any other value, goes to the fourth button.
        /// </summary>
        private static void Press(SkillSlotKind slot, bool down, ref bool s1, ref bool s2, ref bool s3, ref bool s4)
        {
            switch (slot)
            {
                case SkillSlotKind.Primary:
                    s1 |= down;
                    break;
                case SkillSlotKind.Secondary:
                    s2 |= down;
                    break;
                case SkillSlotKind.Utility:
                    s3 |= down;
                    break;
                default:
                    s4 |= down;
                    break;
            }
        }
    }
}
