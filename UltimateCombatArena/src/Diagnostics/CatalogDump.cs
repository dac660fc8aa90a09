/*
 * Writes a plain-text reference of the game's catalogs and checks console command registration.
 * CatalogDump.Run is a coroutine: it waits a frame, has Build assemble the report, writes it
 * without a byte-order mark, logs PASS or FAIL, and can quit the application afterwards. Build's
 * survivor section comes from DumpSurvivor and the two Describe overloads, and every number goes
 * through F, so the output does not depend on the machine's culture. ConCommandCheck.Verify reads
 * the console's private command dictionary by reflection. When a marker command is missing,
 * RegisterManually builds command entries for the attributed methods of UcaConCommands and stores
 * them in that dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    /// <summary>
    /// <see cref="Run"/> enumerates the live catalogs — survivors with their stats, skills and AI
    /// drivers, equipment and items — and writes them to <c>BepInEx/UCA-catalog.txt</c> as a
    /// reference for bot profiles.
    /// </summary>
    internal static class CatalogDump
    {
        /// <summary>
        /// The file sits in the BepInEx root folder and is overwritten on every run.
        /// </summary>
        public static string FilePath => Path.Combine(Paths.BepInExRootPath, "UCA-catalog.txt");

        public static IEnumerator Run(bool quitWhenDone)
        {
            // Wait one frame before the catalogs are read.
            yield return null;

            // C# does not allow yield return inside a try block that has a catch clause, so the
            // outcome is kept in pass and all waiting happens after the try.
            bool pass;
            try
            {
                string report = Build();
                // The file is written as UTF-8 without a byte-order mark, and any existing file is
                // replaced.
                File.WriteAllText(FilePath, report, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                Log.Info($"[DevScenario] Catalog written: {FilePath} ({report.Length} chars, " +
                         $"{SurvivorCatalog.survivorCount} survivors).");
                pass = true;
            }
            catch (System.Exception ex)
            {
                // Any exception from reading the catalogs or writing the file ends up here and the
                // run reports FAIL. The quit step below still runs.
                Log.Error("[DevScenario] Catalog dump failed: " + ex);
                pass = false;
            }
            Log.Info("[DevScenario] RESULT: " + (pass ? "PASS" : "FAIL"));

            if (quitWhenDone)
            {
                // This waits three seconds of real time, which Time.timeScale does not affect,
                // before quitting.
                yield return new WaitForSecondsRealtime(3f);
                Application.Quit();
            }
        }

        // ----- catalog report -----

        private static string Build()
        {
            StringBuilder sb = new StringBuilder();
            // The header records the game's build id, so a report can be matched to the build it
            // came from.
            sb.AppendLine("# Risk of Rain 2 build " + RoR2Application.GetBuildId() + " — catalog for bot profiles");
            sb.AppendLine();

            sb.AppendLine($"## Survivors ({SurvivorCatalog.survivorCount})");
            foreach (SurvivorDef def in SurvivorCatalog.orderedSurvivorDefs) DumpSurvivor(sb, def);

            sb.AppendLine();
            sb.AppendLine("## Equipment");
            // Equipment is read by index from 0 to equipmentCount - 1. The Where uses Unity's
            // object test to drop indices that have no def.
            foreach (EquipmentDef def in Enumerable.Range(0, EquipmentCatalog.equipmentCount)
                                                   .Select(i => EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i))
                                                   .Where(e => e))
            {
                sb.AppendLine($"equipment {def.name} '{Language.GetString(def.nameToken)}' " +
                              $"cooldown={F(def.cooldown)} lunar={def.isLunar} boss={def.isBoss} " +
                              $"canDrop={def.canDrop} randomTriggerSafe={def.canBeRandomlyTriggered}");
            }

            sb.AppendLine();
            sb.AppendLine("## Items");
            // Items are filtered the same way, through an explicit cast to Unity's object test.
            foreach (ItemDef def in ItemCatalog.allItemDefs.Where(i => (bool)i))
            {
                // Null tags give an empty field. Otherwise the enum names are joined by commas
                // with no spaces, for example tags=Damage,Utility.
                string tags = def.tags == null ? string.Empty : string.Join(",", def.tags.Select(t => t.ToString()));
                sb.AppendLine($"item {def.name} '{Language.GetString(def.nameToken)}' tier={def.tier} " +
                              $"hidden={def.hidden} tags={tags}");
            }

            return sb.ToString();
        }

        private static void DumpSurvivor(StringBuilder sb, SurvivorDef def)
        {
            GameObject body = def.bodyPrefab;
            // A survivor without a body prefab gets a single line, with no stats, skills or AI.
            if (!body)
            {
                sb.AppendLine($"survivor {def.cachedName}: no body prefab");
                return;
            }

            CharacterBody cb = body.GetComponent<CharacterBody>();
            ExpansionRequirementComponent req = body.GetComponent<ExpansionRequirementComponent>();
            sb.AppendLine();
            // The expansion shows as - when the body has no requirement component or that
            // component names no expansion.
            sb.AppendLine($"survivor {def.cachedName} body={body.name} hidden={def.hidden} " +
                          $"name='{Language.GetString(def.displayNameToken)}' " +
                          $"expansion={(req && req.requiredExpansion ? req.requiredExpansion.name : "-")}");

            // Stats are written only when the body has a CharacterBody. The motor field reads
            // ground if a CharacterMotor is present and none otherwise.
            if (cb)
            {
                sb.AppendLine($"  stats hp={F(cb.baseMaxHealth)} regen={F(cb.baseRegen)} damage={F(cb.baseDamage)} " +
                              $"speed={F(cb.baseMoveSpeed)} attackSpeed={F(cb.baseAttackSpeed)} armor={F(cb.baseArmor)} " +
                              $"jumps={cb.baseJumpCount} hull={cb.hullClassification} " +
                              $"motor={(body.GetComponent<CharacterMotor>() ? "ground" : "none")}");
            }

            var skills = body.GetComponents<GenericSkill>();
            SkillLocator locator = body.GetComponent<SkillLocator>();
            foreach (GenericSkill skill in skills)
            {
                // Without a SkillLocator the slot prints as -1, which is the enum's text for an
                // undefined value.
                SkillSlot slot = locator ? locator.FindSkillSlot(skill) : (SkillSlot)(-1);
                sb.AppendLine($"  slot {slot} '{skill.skillName}' hiddenInCharacterSelect={skill.hideInCharacterSelect}");
                SkillFamily family = skill.skillFamily;
                if (family && family.variants != null)
                {
                    for (int v = 0; v < family.variants.Length; v++)
                    {
                        // The default variant gets an asterisk. Both prefixes are six characters
                        // long, so every variant line is aligned.
                        sb.AppendLine((v == family.defaultVariantIndex ? "    *" : "     ") + " " +
                                      Describe(family.variants[v].skillDef));
                    }
                }
            }

            // The body's own AI master and its skill drivers.
            GameObject master = cb ? MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(cb.bodyIndex)) : null;
            // A body without a CharacterBody has no body index to look up, so it goes straight to
            // "ai master: none".
            if (!master)
            {
                sb.AppendLine("  ai master: none");
                return;
            }
            sb.AppendLine($"  ai master {master.name}");
            // Drivers are listed one per line, in the order GetComponents returns them from the
            // master prefab.
            foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>())
                sb.AppendLine("    driver " + Describe(driver));
        }

        private static string Describe(SkillDef s)
        {
            // The first test catches a plain null reference and the second catches a destroyed
            // Unity object.
            if (s == null || !s) return "(null)";
            // Stock is written as maximum/+recharge, for example stock=2/+1.
            return $"{s.skillName} [{s.GetType().Name}] '{Language.GetString(s.skillNameToken)}' " +
                   $"state={s.activationState.typeName} machine={s.activationStateMachineName} " +
                   $"cd={F(s.baseRechargeInterval)} stock={s.baseMaxStock}/+{s.rechargeStock} need={s.requiredStock} " +
                   $"use={s.stockToConsume} combat={s.isCombatSkill} " +
                   $"keyPress={s.mustKeyPress} cancelSprint={s.cancelSprintingOnActivation} " +
                   $"canceledBySprint={s.canceledFromSprinting} forceSprint={s.forceSprintDuringState} " +
                   $"cdOnEnd={s.beginSkillCooldownOnSkillEnd} priority={s.interruptPriority}";
        }

        private static string Describe(AISkillDriver d)
        {
            // Ranges print as min..max. The los field shows the selection requirement before the
            // slash and the activation requirement after it.
            return $"'{d.customName}' slot={d.skillSlot} dist={F(d.minDistance)}..{F(d.maxDistance)} " +
                   $"userHp={F(d.minUserHealthFraction)}..{F(d.maxUserHealthFraction)} " +
                   $"targetHp={F(d.minTargetHealthFraction)}..{F(d.maxTargetHealthFraction)} " +
                   $"ready={d.requireSkillReady} required={(d.requiredSkill ? d.requiredSkill.skillName : "-")} " +
                   $"los={d.selectionRequiresTargetLoS}/{d.activationRequiresTargetLoS} " +
                   $"aimConfirm={d.activationRequiresAimConfirmation} ground={d.selectionRequiresOnGround} " +
                   $"move={d.movementType} aim={d.aimType} button={d.buttonPressType} " +
                   $"sprint={d.shouldSprint} jump={d.shouldJump} equipment={d.shouldFireEquipment} " +
                   $"timer={F(d.driverUpdateTimerOverride)} noRepeat={d.noRepeat} moveScale={F(d.moveInputScale)}";
        }

        /// <summary>
        /// Numbers get up to two decimals with trailing zeros dropped and always a dot as
        /// separator: 3 becomes 3 and 2.456 becomes 2.46.
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Confirms our <c>[ConCommand]</c> methods are present in RoR2's console catalog. When the
    /// commands are missing, this registers them by hand through the console's own command types.
    /// </summary>
    internal static class ConCommandCheck
    {
        /// <summary>
        /// Every failure is logged as a warning and swallowed, so the caller never sees an
        /// exception.
        /// </summary>
        public static void Verify()
        {
            try
            {
                RoR2.Console console = RoR2.Console.instance;
                if (console == null)
                {
                    Log.Warning("Console instance not available; console commands could not be verified.");
                    return;
                }

                // The dictionary is a private instance field read by name. If the field is
                // missing, GetField returns null, and the null-conditional below turns that into
                // the warning.
                FieldInfo catalogField = typeof(RoR2.Console).GetField("concommandCatalog",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                // It is read as a non-generic IDictionary, so its key and value types need not be
                // known here.
                System.Collections.IDictionary catalog = catalogField?.GetValue(console) as System.Collections.IDictionary;
                if (catalog == null)
                {
                    Log.Warning("Console command catalog not found; the game's console internals changed.");
                    return;
                }

                // uca_version acts as a marker: if it is present, the whole set is taken as
                // registered and no other command is checked.
                if (catalog.Contains("uca_version"))
                {
                    Log.Info("Console commands registered by the game (SearchableAttribute.OptIn works).");
                    return;
                }

                int registered = RegisterManually(catalog);
                Log.Warning($"Console commands were not discovered by the game; registered {registered} manually.");
            }
            catch (System.Exception ex)
            {
                Log.Warning("Console command verification failed: " + ex.Message);
            }
        }

        private static int RegisterManually(System.Collections.IDictionary catalog)
        {
            // Both nested types are looked up by name, whether public or not.
            System.Type conCommandType = typeof(RoR2.Console).GetNestedType("ConCommand",
                BindingFlags.NonPublic | BindingFlags.Public);
            System.Type delegateType = typeof(RoR2.Console).GetNestedType("ConCommandDelegate",
                BindingFlags.NonPublic | BindingFlags.Public);
            // If either type is missing, nothing is registered, and Verify reports "registered 0
            // manually".
            if (conCommandType == null || delegateType == null) return 0;

            int count = 0;
            foreach (MethodInfo method in typeof(UcaConCommands).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                ConCommandAttribute attr = method.GetCustomAttribute<ConCommandAttribute>();
                // Catalog keys are compared and stored in lowercase. Names already present are
                // skipped, so calling this again adds nothing twice.
                if (attr == null || catalog.Contains(attr.commandName.ToLowerInvariant())) continue;

                // nonPublic: true allows the instance to be made through a non-public
                // parameterless constructor.
                object command = System.Activator.CreateInstance(conCommandType, nonPublic: true);
                // GetField with no flags finds only public instance fields. A missing field is
                // skipped through ?. and keeps its default value.
                conCommandType.GetField("flags")?.SetValue(command, attr.flags);
                conCommandType.GetField("helpText")?.SetValue(command, attr.helpText);
                // CreateDelegate throws when the method's signature does not fit the delegate
                // type. That exception reaches Verify's catch, and commands stored before it stay
                // in the catalog.
                conCommandType.GetField("action")?.SetValue(command, System.Delegate.CreateDelegate(delegateType, method));
                // The indexer adds the entry under the lowercased name.
                catalog[attr.commandName.ToLowerInvariant()] = command;
                count++;
            }
            return count;
        }
    }
}
