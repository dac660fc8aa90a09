/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Damage (what a hit carries and what it did), the game's damage and death events with one item's
 * on-hit gold, hurt boxes, and the directors. Directors spend nothing here: they only hold the
 * state the plug-in reads and raise the scene event it listens to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>Kinds of damage, as flags.</summary>
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0u,
        NonLethal = 1u << 1
    }

    /// <summary>Damage type flags as one value.</summary>
    public struct DamageTypeCombo
    {
        public DamageType damageType;

        public static implicit operator DamageTypeCombo(DamageType damageType)
            => new DamageTypeCombo { damageType = damageType };

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b)
            => new DamageTypeCombo { damageType = a.damageType | b };
    }

    /// <summary>Colour of a damage number.</summary>
    public enum DamageColorIndex
    {
        Default
    }

    /// <summary>Which item effects already took part in a chain of hits.</summary>
    public struct ProcChainMask
    {
    }

    /// <summary>One hit.</summary>
    public class DamageInfo
    {
        public GameObject attacker;
        public bool crit;
        public float damage;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public GameObject inflictor;
        public Vector3 position;
        public float procCoefficient = 1f;
    }

    /// <summary>What a hit did, handed to the damage and death events.</summary>
    public class DamageReport
    {
        public CharacterBody attackerBody;
        public CharacterMaster attackerMaster;
        public CharacterMaster attackerOwnerMaster;
        public float combinedHealthBeforeDamage;
        public float damageDealt;
        public float damageReducedByArmor;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public bool victimIsBoss;
        public bool victimIsChampion;
        public bool victimIsElite;
        public CharacterMaster victimMaster;
        public TeamIndex victimTeamIndex = TeamIndex.None;

        internal readonly DamageInfo damageInfo;

        internal DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            MinionOwnership ownership = attackerMaster ? attackerMaster.minionOwnership : null;
            attackerOwnerMaster = ownership ? ownership.ownerMaster : null;
            victimBody = victim ? victim.body : null;
            if (victimBody)
            {
                victimMaster = victimBody.master;
                victimIsChampion = victimBody.isChampion;
                victimIsElite = victimBody.isElite;
                victimIsBoss = victimBody.isChampion;
                victimTeamIndex = victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            }
        }
    }

    /// <summary>A damage number for clients: who hit whom and how hard.</summary>
    public class DamageDealtMessage : MessageBase
    {
        public GameObject attacker;
        public bool crit;
        public float damage;
        public GameObject victim;
    }

    /// <summary>The game's global damage and death events.</summary>
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        public static event Action<DamageReport> onServerDamageDealt;

        public static event Action<DamageReport> onCharacterDeathServer;

        public static event Action<DamageDealtMessage> onClientDamageNotified;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>Runs the on-hit effects of items.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => ProcessHitEnemy(damageInfo, victim);

        /// <summary>The one on-hit effect rebuilt: each Brittle Crown (GoldOnHit) pays the attacker 2 gold.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ProcessHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            CharacterBody attacker = damageInfo != null && damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            int crowns = attacker && attacker.inventory && damageInfo.procCoefficient > 0f
                ? attacker.inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex("GoldOnHit")) : 0;
            if (crowns > 0)
            {
                attacker.master.GiveMoney((uint)(2 * crowns));
            }
        }

        internal static void RaiseDamageDealt(DamageReport report, DamageInfo damageInfo)
        {
            onServerDamageDealt?.Invoke(report);
            onClientDamageNotified?.Invoke(new DamageDealtMessage
            {
                attacker = damageInfo.attacker,
                crit = damageInfo.crit,
                damage = report.damageDealt,
                victim = report.victim ? report.victim.gameObject : null
            });
        }

        internal static void RaiseDeath(DamageReport report)
        {
            onCharacterDeathServer?.Invoke(report);
        }
    }

    /// <summary>A hittable part of a body.</summary>
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;

        public Collider collider => GetComponent<Collider>();

        /// <summary>Whether a shield or block stops the hit; nothing blocks here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SimpleColliderBlockFilter(HurtBoxAttackHitProcessorArgs damageProcessorArgs, HurtBox processorHurtBox)
            => false;

        /// <summary>The hurt box a hit struck.</summary>
        public struct HurtBoxAttackHitProcessorArgs
        {
            public HurtBox hitHurtBox;
        }
    }

    /// <summary>Damage over time on a body; none is modelled.</summary>
    public class DotController : NetworkBehaviour
    {
        public static void RemoveAllDots(GameObject victimObject)
        {
        }
    }

    /// <summary>Spends credits on monsters during a stage; here it only holds the elite tiers.</summary>
    public class CombatDirector : MonoBehaviour
    {
        private static readonly List<CombatDirector> instances = new List<CombatDirector>();
        private static EliteTierDef[] eliteTiers = Array.Empty<EliteTierDef>();

        public static List<CombatDirector> instancesList => instances;

        /// <summary>Replaces the elite tiers (the starter's part).</summary>
        public static void SetEliteTiers(params EliteTierDef[] tiers)
        {
            eliteTiers = (EliteTierDef[])tiers.Clone();
        }

        private void OnEnable()
        {
            instances.Add(this);
        }

        private void OnDisable()
        {
            instances.Remove(this);
        }

        /// <summary>A group of elites with their cost.</summary>
        public class EliteTierDef
        {
            public float costMultiplier = 1f;
            public EliteDef[] eliteTypes = Array.Empty<EliteDef>();

            public bool CanSelect(SpawnCard.EliteRules rules) => rules == SpawnCard.EliteRules.Default;
        }
    }

    /// <summary>Fills a new stage with interactables and monsters; it only raises its event here.</summary>
    public class SceneDirector : MonoBehaviour
    {
        public int interactableCredit;
        public SpawnCard teleporterSpawnCard;
        private int monsterCredit = 0;

        public static event Action<SceneDirector> onPrePopulateSceneServer;

        private void Start()
        {
            if (NetworkServer.active)
            {
                onPrePopulateSceneServer?.Invoke(this);
            }
            Debug.Log($"Scene populated with {interactableCredit} interactable and {monsterCredit} monster credits (nothing spent).");
        }
    }

    /// <summary>Moves bodies.</summary>
    public static class TeleportHelper
    {
        public static void TeleportBody(TeleportBodyArgs args)
        {
            if (!args.body)
            {
                return;
            }
            args.body.transform.position = args.targetPosition;
            args.body.transform.rotation = args.targetRotation;
            if (args.body.characterMotor)
            {
                args.body.characterMotor.velocity = Vector3.zero;
            }
        }

        /// <summary>Which body goes where.</summary>
        public struct TeleportBodyArgs
        {
            public CharacterBody body;
            public bool forceOutOfVehicle;
            public Vector3 targetPosition;
            public Quaternion targetRotation;
            public bool teleportMinions;
        }
    }

    /// <summary>Lists of live instances by type.</summary>
    public static class InstanceTracker
    {
        public static List<T> GetInstancesList<T>()
            where T : MonoBehaviour
        {
            return Store<T>.instances;
        }

        internal static void Add<T>(T instance)
            where T : MonoBehaviour
        {
            Store<T>.instances.Add(instance);
        }

        internal static void Remove<T>(T instance)
            where T : MonoBehaviour
        {
            Store<T>.instances.Remove(instance);
        }

        private static class Store<T>
            where T : MonoBehaviour
        {
            internal static readonly List<T> instances = new List<T>();
        }
    }
}
