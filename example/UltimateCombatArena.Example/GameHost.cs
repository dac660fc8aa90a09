/*
 * Does the loader's and the game's part of starting the plug-in, on the stand-ins: sets the
 * loader's paths, puts a little of the game's content into its catalogs (with its English texts
 * from Language/en), creates the plug-in's
 * object and plug-in component as the loader does, adds the game application, raises the load
 * event and runs frames. Console lines then go through the game's console, with frames between.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.Skills;
using EntityStates;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.SceneManagement;

namespace UltimateCombatArena.Example
{
    /// <summary>The loader and the game around one plug-in.</summary>
    public static class GameHost
    {
        /// <summary>Frames run after the load event and after each console line.</summary>
        private const int FramesPerStep = 30;
        private const float FrameSeconds = 1f / 30f;

        /// <summary>The content registered at start: a few items of each tier, by name.</summary>
        private static readonly (ItemTier Tier, string[] Names)[] Items =
        {
            (ItemTier.Tier1, new[] { "Syringe", "Hoof", "SharpStone", "IronBand" }),
            (ItemTier.Tier2, new[] { "WarmCloak", "SparkPlug", "TwinBlade", "HealingPotion" }),
            (ItemTier.Tier3, new[] { "GoldenCrown", "StormHeart", "ExtraLife" }),
            (ItemTier.Lunar, new[] { "GlassEye", "HeavyStone", "BrittleCrown", "GoldOnHit" }),
            (ItemTier.Boss, new[] { "TitanShard" }),
        };

        /// <summary>Hidden items the game keeps for its own rules.</summary>
        private static readonly string[] HiddenItems =
            { "BoostDamage", "BoostHp", "CutHp", "LevelBonus", "ExtraLifeConsumed", "HealingPotionConsumed" };

        private static readonly (string Name, bool Lunar)[] Equipment =
        {
            ("Fruit", false), ("BlastCharge", false), ("Jetpack", false), ("CursedLens", true), ("BossHunter", false),
        };

        /// <summary>Equipment that only the game hands out: the used-up forms.</summary>
        private static readonly string[] UsedUpEquipment = { "BossHunterConsumed" };

        /// <summary>The skill slots of a survivor and the seconds each needs to recharge.</summary>
        private static readonly (string Slot, float Recharge)[] SkillSlots =
            { ("Primary", 0.2f), ("Secondary", 4f), ("Utility", 8f), ("Special", 12f) };

        private static readonly string[] Survivors = { "Huntress", "Merc", "Engi", "Commando" };

        /// <summary>The minions the game's skills summon, by their master's address.</summary>
        private static readonly (string Path, string Name)[] Turrets =
        {
            ("RoR2/Base/Characters/Engi/EngiTurret/EngiTurretMaster.prefab", "EngiTurret"),
            ("RoR2/Base/Characters/Engi/EngiTurret/EngiWalkerTurretMaster.prefab", "EngiWalkerTurret"),
        };

        /// <summary>The monsters the game's content holds: spawn card path, body name, cost, health, flying.</summary>
        private static readonly (string Path, string Name, int Cost, float Health, bool Flying)[] Monsters =
        {
            ("RoR2/Base/Characters/BeetleGroup/Beetle/cscBeetle.asset", "Beetle", 10, 80f, false),
            ("RoR2/Base/Characters/Lemurian/cscLemurian.asset", "Lemurian", 11, 80f, false),
            ("RoR2/Base/Characters/Wisp/cscLesserWisp.asset", "Wisp", 10, 35f, true),
            ("RoR2/Base/Characters/Golem/cscGolem.asset", "Golem", 40, 480f, false),
            ("RoR2/Base/Characters/BeetleGroup/BeetleQueen/cscBeetleQueen.asset", "BeetleQueen", 600, 2100f, false),
        };

        private static readonly string[] Elites = { "Blazing", "Frozen" };

        private static readonly string[] Scenes = { "title", "lobby", "testscene", "golemplains" };

        /// <summary>
        /// Sets the loader's folders under <paramref name="folder"/>, registers the content, loads
        /// every plug-in in the plug-in's assembly and raises the game's load event.
        /// </summary>
        public static void Start(string folder)
        {
            Paths.BepInExRootPath = Path.GetFullPath(folder);
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            // The loader: one object holds every plug-in found in the assembly.
            var loaded = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loaded);
            foreach (Type type in Assembly.Load(new AssemblyName("UltimateCombatArena")).GetTypes()
                         .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                loaded.AddComponent(type);
            }

            // The game: its application, its content, then the load event.
            new GameObject("Application").AddComponent<RoR2Application>();
            RegisterContent();
            RoR2Application.onLoad?.Invoke();
            SceneManager.LoadScene("title");
            RunFrames(FramesPerStep);
        }

        /// <summary>Runs one typed console line, then frames; false once the game has quit.</summary>
        public static bool Submit(string line)
        {
            RoR2.Console.instance.SubmitCmd(null, line);
            RunFrames(FramesPerStep);
            return !Engine.QuitRequested;
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !Engine.QuitRequested; i++)
            {
                Engine.Step(FrameSeconds);
            }
        }

        private static void RegisterContent()
        {
            Language.collectLanguageRootFolders += folders => folders.Add(Path.Combine(AppContext.BaseDirectory, "Language"));
            // Prefabs sit under an inactive holder so they stay asleep while their copies wake.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefabs);

            ItemTierCatalog.SetEntries(Items.Select(t => Def<ItemTierDef>(t.Tier + "Def", d => d.tier = t.Tier)).ToArray());
            var items = Items.SelectMany(t => t.Names.Select(n => Def<ItemDef>(n, d =>
                {
                    d.tier = t.Tier;
                    d.nameToken = "ITEM_" + n.ToUpperInvariant() + "_NAME";
                    d.pickupIconSprite = Icon(n);
                })))
                .Concat(HiddenItems.Select(n => Def<ItemDef>(n, d => d.hidden = true)))
                .ToArray();
            ItemCatalog.SetEntries(items);
            var equipment = Equipment.Select(e => Def<EquipmentDef>(e.Name, d =>
            {
                d.isLunar = e.Lunar;
                d.nameToken = "EQUIPMENT_" + e.Name.ToUpperInvariant() + "_NAME";
                d.pickupIconSprite = Icon(e.Name);
            })).Concat(UsedUpEquipment.Select(n => Def<EquipmentDef>(n, d => d.canDrop = false))).ToArray();
            EquipmentCatalog.SetEntries(equipment);

            var elites = Elites.Select(n => Def<EliteDef>(n, d => d.eliteEquipmentDef =
                Def<EquipmentDef>("Affix" + n, a => a.canDrop = false))).ToArray();
            EliteCatalog.SetEntries(elites);
            CombatDirector.SetEliteTiers(new CombatDirector.EliteTierDef { costMultiplier = 6f, eliteTypes = elites });

            var bodies = Survivors.Select(n => Body(prefabs, n, 110f, false)).ToArray();
            var monsters = Monsters.Select(m => (m.Path, m.Cost, m.Flying, Body: Body(prefabs, m.Name, m.Health, m.Flying))).ToArray();
            var turrets = Turrets.Select(t => (t.Path, Body: Body(prefabs, t.Name, 200f, false))).ToArray();
            BodyCatalog.SetEntries(bodies.Concat(monsters.Select(m => m.Body)).Concat(turrets.Select(t => t.Body)).ToArray());
            SurvivorCatalog.SetEntries(Survivors.Select((n, i) => Def<SurvivorDef>(n, d =>
            {
                d.bodyPrefab = bodies[i];
                d.displayNameToken = n.ToUpperInvariant() + "_BODY_NAME";
            })).ToArray());
            var turretMasters = turrets.Select(t => AiMaster(prefabs, t.Body)).ToArray();
            foreach (GameObject body in bodies)
            {
                GiveSkills(body, body.name == "EngiBody" ? turretMasters[0] : null);
            }
            var aiMasters = bodies.Select(b => AiMaster(prefabs, b)).ToArray();
            MasterCatalog.SetEntries(aiMasters);

            // The game's addressable content: the monsters' spawn cards and the training dummy's body.
            var assets = new ResourceLocationMap();
            foreach (var monster in monsters)
            {
                GameObject master = AiMaster(prefabs, monster.Body);
                Asset(assets, monster.Path, Def<CharacterSpawnCard>(Path.GetFileNameWithoutExtension(monster.Path), c =>
                {
                    c.prefab = master;
                    c.directorCreditCost = monster.Cost;
                    c.nodeGraphType = monster.Flying ? MapNodeGroup.GraphType.Air : MapNodeGroup.GraphType.Ground;
                }));
            }
            Asset(assets, "RoR2/Base/Characters/Golem/GolemBody.prefab", monsters.First(m => m.Body.name == "GolemBody").Body);
            Asset(assets, "RoR2/Base/Characters/Commando/CommandoMonsterMaster.prefab", aiMasters.First(m => m.name == "CommandoMonsterMaster"));
            for (int i = 0; i < turrets.Length; i++)
            {
                Asset(assets, turrets[i].Path, turretMasters[i]);
            }
            Addressables.AddResourceLocator(assets);

            SceneCatalog.SetEntries(Scenes.Select(n => Def<SceneDef>(n, d => { })).ToArray());
            var classic = Prefab(prefabs, "ClassicRun", o => o.AddComponent<NetworkIdentity>());
            GameModeCatalog.SetEntries(classic.AddComponent<Run>());
            ContentManager.SetEntries(new ReadOnlyContentPack("RoR2.BaseContent", items, equipment));

            RoR2Content.Items.BoostDamage = Find(items, "BoostDamage");
            RoR2Content.Items.BoostHp = Find(items, "BoostHp");
            RoR2Content.Items.CutHp = Find(items, "CutHp");
            RoR2Content.Items.LevelBonus = Find(items, "LevelBonus");
            RoR2Content.Items.Hoof = Find(items, "Hoof");
            RoR2Content.Items.Syringe = Find(items, "Syringe");
            RoR2Content.Equipment.Fruit = equipment[0];
            RoR2Content.Buffs.HiddenInvincibility = Def<BuffDef>("HiddenInvincibility", d => { });
            RoR2Content.GameEndings.StandardLoss = Def<GameEndingDef>("StandardLoss", d => { });
        }

        private static T Def<T>(string name, Action<T> fill) where T : ScriptableObject
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            fill(def);
            return def;
        }

        private static GameObject Prefab(GameObject holder, string name, Action<GameObject> fill)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            fill(prefab);
            return prefab;
        }

        /// <summary>
        /// What the survivor's skills run: a state named after the survivor and the slot, the
        /// slot's recharge, and for the special <paramref name="summoned"/> when given (the
        /// Engineer's turret).
        /// </summary>
        private static void GiveSkills(GameObject body, GameObject summoned)
        {
            GenericSkill[] slots = body.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                (string slot, float recharge) = SkillSlots[i];
                foreach (SkillFamily.Variant variant in slots[i].skillFamily.variants)
                {
                    variant.skillDef.activationState = new SerializableEntityStateType(
                        "EntityStates." + body.name.Replace("Body", "") + "." + slot);
                    variant.skillDef.activationStateMachineName = "Weapon";
                    variant.skillDef.baseRechargeInterval = recharge;
                    variant.skillDef.summonedMasterPrefab = slot == "Special" ? summoned : null;
                }
            }
        }

        /// <summary>A master the game's AI drives, named after its body as the game names them.</summary>
        private static GameObject AiMaster(GameObject holder, GameObject body) =>
            Prefab(holder, body.name.Replace("Body", Survivors.Any(n => n + "Body" == body.name) ? "MonsterMaster" : "Master"), o =>
            {
                o.AddComponent<NetworkIdentity>();
                o.AddComponent<CharacterMaster>().bodyPrefab = body;
                o.AddComponent<Inventory>();
                o.AddComponent<BaseAI>();
            });

        /// <summary>A body prefab with the components a character has.</summary>
        private static GameObject Body(GameObject holder, string name, float health, bool flying) =>
            Prefab(holder, name + "Body", o =>
            {
                o.AddComponent<NetworkIdentity>();
                CharacterBody body = o.AddComponent<CharacterBody>();
                body.baseNameToken = name.ToUpperInvariant() + "_BODY_NAME";
                body.baseMaxHealth = health;
                o.AddComponent<HealthComponent>();
                o.AddComponent<TeamComponent>();
                o.AddComponent<InputBankTest>();
                var model = new GameObject("mdl" + name);
                model.transform.SetParent(o.transform, false);
                o.AddComponent<ModelLocator>().modelTransform = model.transform;
                if (!flying)
                {
                    o.AddComponent<CharacterMotor>();
                }
                SkillLocator skills = o.AddComponent<SkillLocator>();
                GenericSkill[] slots = SkillSlots.Select(s => s.Slot).Select(slot =>
                {
                    GenericSkill skill = o.AddComponent<GenericSkill>();
                    skill.skillName = slot;
                    // Each slot chooses from a family; the utility slot offers two variants.
                    skill.skillFamily = Def<SkillFamily>(name + slot + "Family", f => f.variants =
                        (slot == "Utility" ? new[] { "A", "B" } : new[] { "A" }).Select(v => new SkillFamily.Variant
                        {
                            skillDef = Def<SkillDef>(name + slot + v, d =>
                            {
                                d.skillName = name + slot + v;
                                d.skillNameToken = (name + "_" + slot + "_" + v + "_NAME").ToUpperInvariant();
                            }),
                        }).ToArray());
                    return skill;
                }).ToArray();
                (skills.primary, skills.secondary, skills.utility, skills.special) = (slots[0], slots[1], slots[2], slots[3]);
            });

        /// <summary>A pickup icon: the art is missing, so a blank sprite.</summary>
        private static Sprite Icon(string name)
        {
            Sprite icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            icon.name = "tex" + name;
            return icon;
        }

        /// <summary>Puts an asset at its path in the addressable content.</summary>
        private static void Asset(ResourceLocationMap map, string path, UnityEngine.Object asset) =>
            map.Locations[path] = new IResourceLocation[] { new ResourceLocationBase(path, path, "", asset.GetType()) { Data = asset } };

        private static ItemDef Find(ItemDef[] items, string name) => items.First(i => i.name == name);
    }
}
