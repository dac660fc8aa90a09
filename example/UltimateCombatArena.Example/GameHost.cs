/*
 * Does the loader's and the game's part of starting the plug-in, on the stand-ins: sets the
 * loader's paths, puts a little of the game's content into its catalogs, creates the plug-in's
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
            (ItemTier.Tier2, new[] { "WarmCloak", "SparkPlug", "TwinBlade" }),
            (ItemTier.Tier3, new[] { "GoldenCrown", "StormHeart" }),
            (ItemTier.Lunar, new[] { "GlassEye", "HeavyStone", "BrittleCrown" }),
            (ItemTier.Boss, new[] { "TitanShard" }),
        };

        /// <summary>Hidden items the game keeps for its own rules.</summary>
        private static readonly string[] HiddenItems = { "BoostDamage", "BoostHp", "CutHp", "LevelBonus" };

        private static readonly (string Name, bool Lunar)[] Equipment =
        {
            ("Fruit", false), ("BlastCharge", false), ("Jetpack", false), ("CursedLens", true),
        };

        private static readonly string[] Survivors = { "Ranger", "Brawler", "Engineer" };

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
            })).ToArray();
            EquipmentCatalog.SetEntries(equipment);

            var elites = Elites.Select(n => Def<EliteDef>(n, d => d.eliteEquipmentDef =
                Def<EquipmentDef>("Affix" + n, a => a.canDrop = false))).ToArray();
            EliteCatalog.SetEntries(elites);
            CombatDirector.SetEliteTiers(new CombatDirector.EliteTierDef { costMultiplier = 6f, eliteTypes = elites });

            var bodies = Survivors.Select(n => Body(prefabs, n, 110f, false)).ToArray();
            var monsters = Monsters.Select(m => (m.Path, m.Cost, m.Flying, Body: Body(prefabs, m.Name, m.Health, m.Flying))).ToArray();
            BodyCatalog.SetEntries(bodies.Concat(monsters.Select(m => m.Body)).ToArray());
            SurvivorCatalog.SetEntries(Survivors.Select((n, i) => Def<SurvivorDef>(n, d =>
            {
                d.bodyPrefab = bodies[i];
                d.displayNameToken = n.ToUpperInvariant() + "_BODY_NAME";
            })).ToArray());
            MasterCatalog.SetEntries(Survivors.Select(n => Prefab(prefabs, n + "Master",
                o =>
                {
                    o.AddComponent<NetworkIdentity>();
                    o.AddComponent<CharacterMaster>().bodyPrefab = BodyCatalog.FindBodyPrefab(n + "Body");
                    o.AddComponent<Inventory>();
                })).ToArray());

            // The game's addressable content: the monsters' spawn cards and the training dummy's body.
            var assets = new ResourceLocationMap();
            foreach (var monster in monsters)
            {
                GameObject master = Prefab(prefabs, monster.Body.name.Replace("Body", "Master"), o =>
                {
                    o.AddComponent<NetworkIdentity>();
                    o.AddComponent<CharacterMaster>().bodyPrefab = monster.Body;
                    o.AddComponent<Inventory>();
                    o.AddComponent<BaseAI>();
                });
                Asset(assets, monster.Path, Def<CharacterSpawnCard>(Path.GetFileNameWithoutExtension(monster.Path), c =>
                {
                    c.prefab = master;
                    c.directorCreditCost = monster.Cost;
                    c.nodeGraphType = monster.Flying ? MapNodeGroup.GraphType.Air : MapNodeGroup.GraphType.Ground;
                }));
            }
            Asset(assets, "RoR2/Base/Characters/Golem/GolemBody.prefab", monsters.First(m => m.Body.name == "GolemBody").Body);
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
                if (!flying)
                {
                    o.AddComponent<CharacterMotor>();
                }
                SkillLocator skills = o.AddComponent<SkillLocator>();
                GenericSkill[] slots = new[] { "Primary", "Secondary", "Utility", "Special" }.Select(slot =>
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
