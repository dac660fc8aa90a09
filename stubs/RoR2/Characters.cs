/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Characters: the master (the lasting controller with inventory, money and team), the body it
 * spawns (stats, buffs, components), health with damage and death, and the smaller components
 * on a body. Bodies are spawned by copying the master's body prefab and on the network; nothing
 * animates. A body walks by its input's move vector and runs a ready skill while its button is
 * held: the skill summons its master, or hits the first enemy along the aim.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>The lasting part of a character: inventory, money, team, loadout, and its current body.</summary>
    public class CharacterMaster : NetworkBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        private static readonly ReadOnlyCollection<CharacterMaster> instancesView = new ReadOnlyCollection<CharacterMaster>(instancesList);

        public GameObject bodyPrefab;
        public bool destroyOnBodyDeath = true;
        public bool preventGameOver;

        private CharacterBody body;
        private Loadout currentLoadout = new Loadout();

        public event Action<CharacterBody> onBodyStart;

        public static ReadOnlyCollection<CharacterMaster> readOnlyInstancesList => instancesView;

        public uint money { get; set; }

        public TeamIndex teamIndex { get; set; } = TeamIndex.None;

        public Inventory inventory => GetComponent<Inventory>();

        public Loadout loadout => currentLoadout;

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public BaseAI[] AiComponents => GetComponents<BaseAI>();

        private void Awake()
        {
            Loadout own = new Loadout();
            currentLoadout.Copy(own);
            currentLoadout = own;
        }

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        public CharacterBody GetBody() => body ? body : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveMoney(uint amount)
        {
            money += amount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveMoney(uint amount, bool scaled)
        {
            money += amount;
        }

        public void SetLoadoutServer(Loadout newLoadout)
        {
            newLoadout.Copy(currentLoadout);
        }

        /// <summary>Replaces the current body with a fresh copy of <see cref="bodyPrefab"/> standing at the given spot.</summary>
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (body)
            {
                Destroy(body.gameObject);
            }
            body = null;
            if (!bodyPrefab)
            {
                return null;
            }
            GameObject bodyObject = Instantiate(bodyPrefab, footPosition, rotation);
            CharacterBody newBody = bodyObject.GetComponent<CharacterBody>();
            if (!newBody)
            {
                return null;
            }
            NetworkServer.Spawn(bodyObject);
            newBody.master = this;
            if (newBody.teamComponent)
            {
                newBody.teamComponent.teamIndex = teamIndex;
            }
            GenericSkill[] skills = bodyObject.GetComponents<GenericSkill>();
            for (int i = 0; i < skills.Length; i++)
            {
                skills[i].variantIndex = currentLoadout.bodyLoadoutManager.GetSkillVariant(newBody.bodyIndex, i);
            }
            if (newBody.healthComponent)
            {
                newBody.healthComponent.health = newBody.healthComponent.fullHealth;
            }
            body = newBody;
            return newBody;
        }

        /// <summary>Kills the body and removes the master for good.</summary>
        public void TrueKill()
        {
            if (body && body.healthComponent && body.healthComponent.alive)
            {
                body.healthComponent.Suicide();
            }
            Destroy(gameObject);
        }

        internal void RaiseBodyStart(CharacterBody startedBody)
        {
            onBodyStart?.Invoke(startedBody);
        }

        /// <summary>After the body died: removes the master if asked to, and ends the run once every player is down.</summary>
        internal void OnBodyDeath(CharacterBody deadBody)
        {
            if (body == deadBody)
            {
                body = null;
            }
            if (destroyOnBodyDeath)
            {
                Destroy(gameObject);
            }
            if (!playerCharacterMasterController || preventGameOver || !Run.instance)
            {
                return;
            }
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody playerBody = player.master ? player.master.GetBody() : null;
                if (playerBody && playerBody.healthComponent && playerBody.healthComponent.alive)
                {
                    return;
                }
            }
            Run.instance.BeginGameOver(RoR2Content.GameEndings.StandardLoss);
        }
    }

    /// <summary>A character in the world: stats, buffs and the components that make it up.</summary>
    public class CharacterBody : NetworkBehaviour
    {
        public float baseArmor;
        public float baseAttackSpeed = 1f;
        public float baseDamage = 12f;
        public int baseJumpCount = 1;
        public float baseMaxHealth = 100f;
        public float baseMoveSpeed = 7f;
        public string baseNameToken;
        public float baseRegen = 1f;
        public BodyIndex bodyIndex = BodyIndex.None;
        public HullClassification hullClassification;
        public float levelMaxHealth = 30f;
        public float levelRegen = 0.2f;
        public Texture portraitIcon;

        /// <summary>Radius of the body (the starter's part to set).</summary>
        public float baseRadius = 1f;

        private List<BuffDef> buffs = new List<BuffDef>();
        private float knownMaxHealth;

        public static event Action<CharacterBody> onBodyStartGlobal;

        public event Action<GenericSkill> onSkillActivatedServer;

        public CharacterMaster master { get; internal set; }

        public Inventory inventory => master ? master.inventory : null;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();

        public InputBankTest inputBank => GetComponent<InputBankTest>();

        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();

        /// <summary>
        /// Always null in this stub, unlike the game, where it gives the vehicle seat the body
        /// currently rides in; code that reads it here never finds a seat to act on.
        /// </summary>
        public VehicleSeat currentVehicle => null;

        public float level
        {
            get
            {
                TeamIndex team = teamComponent ? teamComponent.teamIndex : TeamIndex.None;
                int bonus = inventory && RoR2Content.Items.LevelBonus ? inventory.GetItemCountPermanent(RoR2Content.Items.LevelBonus) : 0;
                return (TeamManager.instance ? TeamManager.instance.GetTeamLevel(team) : 1f) + bonus;
            }
        }

        public float maxHealth => baseMaxHealth + levelMaxHealth * (level - 1f);

        /// <summary>Whether the body is a champion (the starter's part to set).</summary>
        public bool isChampion { get; set; }

        public bool isElite => buffs.Exists(b => b && b.isElite);

        public bool isFlying => !characterMotor;

        public float radius => baseRadius;

        public float bestFitRadius => baseRadius;

        public Vector3 footPosition => transform.position;

        public Vector3 corePosition => transform.position + Vector3.up * baseRadius;

        private void Awake()
        {
            buffs = new List<BuffDef>(buffs);
        }

        private void Start()
        {
            if (master)
            {
                master.RaiseBodyStart(this);
            }
            onBodyStartGlobal?.Invoke(this);
        }

        public string GetDisplayName() => Language.GetString(baseNameToken);

        public bool HasBuff(BuffDef buffDef) => buffDef != null && buffs.Contains(buffDef);

        public void RemoveBuff(BuffDef buffDef)
        {
            buffs.Remove(buffDef);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            buffs.RemoveAll(b => b == buffDef);
        }

        /// <summary>Stats are worked out when read, so there is nothing to redo; health is kept within the maximum.</summary>
        public void MarkAllStatsDirty()
        {
            HealthComponent health = healthComponent;
            if (health && health.health > health.fullHealth)
            {
                health.health = health.fullHealth;
            }
        }

        public void CallRpcTeleportWithLocalAuthority(TeleportHelper.TeleportBodyArgs args)
        {
            TeleportHelper.TeleportBody(args);
        }

        internal void RaiseSkillActivated(GenericSkill skill)
        {
            onSkillActivatedServer?.Invoke(skill);
        }

        /// <summary>
        /// The body's main state: health gained with a higher maximum (a level up) is added, and a
        /// held skill button runs its skill when it is ready.
        /// </summary>
        private void FixedUpdate()
        {
            HealthComponent health = healthComponent;
            if (health && health.alive && knownMaxHealth > 0f && maxHealth > knownMaxHealth)
            {
                health.health += maxHealth - knownMaxHealth;
            }
            knownMaxHealth = maxHealth;
            InputBankTest input = inputBank;
            SkillLocator skills = skillLocator;
            if (!input || !skills || !healthComponent || !healthComponent.alive)
            {
                return;
            }
            (bool Down, GenericSkill Skill)[] slots =
            {
                (input.skill1.down, skills.primary), (input.skill2.down, skills.secondary),
                (input.skill3.down, skills.utility), (input.skill4.down, skills.special),
            };
            foreach ((bool down, GenericSkill skill) in slots)
            {
                if (down && skill)
                {
                    skill.ExecuteIfReady();
                }
            }
        }
    }

    /// <summary>Health of a body; damage lowers it and reaching zero kills the body.</summary>
    public class HealthComponent : NetworkBehaviour
    {
        public bool godMode;
        public float health;
        /// <summary>Temporary extra health that a hit spends before health.</summary>
        public float barrier;

        private bool died;

        public CharacterBody body => GetComponent<CharacterBody>();

        public bool alive => !died && health > 0f;

        public float fullHealth
        {
            get
            {
                CharacterBody owner = body;
                return owner ? owner.maxHealth : health;
            }
        }

        /// <summary>
        /// The combined values here are plain health: fullCombinedHealth is fullHealth and
        /// combinedHealth is health. In the game, both also count shield, and combined health
        /// counts barrier too. So a body here with 50 health and 20 barrier reads a combinedHealth
        /// of 50, even though TakeDamage spends those 20 barrier points first.
        /// </summary>
        public float fullCombinedHealth => fullHealth;

        public float combinedHealth => health;

        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;

        public float Networkhealth
        {
            get { return health; }
            set { health = value; }
        }

        private void Start()
        {
            if (health <= 0f && !died)
            {
                health = fullHealth;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive || godMode || damageInfo == null)
            {
                return;
            }
            float before = combinedHealth;
            float damage = Mathf.Max(0f, damageInfo.damage);
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0)
            {
                damage = Mathf.Min(damage, Mathf.Max(0f, health - 1f));
            }
            float absorbed = Mathf.Min(barrier, damage);
            barrier -= absorbed;
            health -= damage - absorbed;
            DamageReport report = new DamageReport(damageInfo, this, damage, before);
            GlobalEventManager.RaiseDamageDealt(report, damageInfo);
            if (health <= 0f)
            {
                health = 0f;
                Die(report);
            }
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive)
            {
                return;
            }
            DamageInfo info = new DamageInfo
            {
                attacker = killerOverride,
                inflictor = inflictorOverride,
                damage = combinedHealth,
                damageType = damageType,
                position = transform.position
            };
            float before = combinedHealth;
            health = 0f;
            Die(new DamageReport(info, this, before, before));
        }

        public void HealFraction(float fraction, ProcChainMask procChainMask)
        {
            Heal(fraction * fullHealth, procChainMask);
        }

        /// <summary>Raises health by up to the amount, never past full; answers what was gained.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f)
            {
                return 0f;
            }
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        /// <summary>Bodies have no shield here, so there is nothing to recharge.</summary>
        public void RechargeShieldFull()
        {
        }

        private void Die(DamageReport report)
        {
            died = true;
            GlobalEventManager.RaiseDeath(report);
            CharacterBody owner = body;
            CharacterMaster master = owner ? owner.master : null;
            Destroy(gameObject);
            if (master)
            {
                master.OnBodyDeath(owner);
            }
        }
    }

    /// <summary>Team membership of a body.</summary>
    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
    }

    /// <summary>Team levels of the run.</summary>
    public class TeamManager : MonoBehaviour
    {
        private Dictionary<TeamIndex, uint> levels = new Dictionary<TeamIndex, uint>();

        public static TeamManager instance { get; private set; }

        private void Awake()
        {
            levels = new Dictionary<TeamIndex, uint>(levels);
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>Experience needed to reach a level: 20 points per level step, growing by 20 each step.</summary>
        public static ulong GetExperienceForLevel(uint level)
        {
            ulong steps = level > 1 ? level - 1u : 0u;
            return 10ul * steps * (steps + 1ul);
        }

        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel)
        {
            levels[teamIndex] = Math.Max(1u, newLevel);
        }

        internal float GetTeamLevel(TeamIndex teamIndex)
            => levels.TryGetValue(teamIndex, out uint value) ? value : 1f;
    }

    /// <summary>Items and equipment of a master.</summary>
    public class Inventory : NetworkBehaviour
    {
        public List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        private Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>();
        private Dictionary<ItemIndex, int> temporary = new Dictionary<ItemIndex, int>();
        private Dictionary<(uint slot, uint set), EquipmentIndex> equipment = new Dictionary<(uint slot, uint set), EquipmentIndex>();

        /// <summary>A copied inventory gets its own lists, holding what the original held.</summary>
        private void Awake()
        {
            itemAcquisitionOrder = new List<ItemIndex>(itemAcquisitionOrder);
            permanent = new Dictionary<ItemIndex, int>(permanent);
            temporary = new Dictionary<ItemIndex, int>(temporary);
            equipment = new Dictionary<(uint slot, uint set), EquipmentIndex>(equipment);
        }

        public EquipmentLocation activeEquipmentLocation => EquipmentLocation.zero;

        public EquipmentIndex currentEquipmentIndex => GetEquipment(activeEquipmentLocation).equipmentIndex;

        public int GetItemCountPermanent(ItemIndex itemIndex)
            => permanent.TryGetValue(itemIndex, out int count) ? count : 0;

        public int GetItemCountPermanent(ItemDef itemDef)
            => itemDef ? GetItemCountPermanent(itemDef.itemIndex) : 0;

        public int GetItemCountTemp(ItemIndex itemIndex)
            => temporary.TryGetValue(itemIndex, out int count) ? count : 0;

        public int GetItemCountEffective(ItemIndex itemIndex)
            => GetItemCountPermanent(itemIndex) + GetItemCountTemp(itemIndex);

        public int GetTotalItemCountOfTier(ItemTier itemTier)
        {
            int total = 0;
            foreach (KeyValuePair<ItemIndex, int> entry in permanent)
            {
                ItemDef def = ItemCatalog.GetItemDef(entry.Key);
                if (def && def.tier == itemTier)
                {
                    total += entry.Value;
                }
            }
            return total;
        }

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0)
            {
                return;
            }
            int now = GetItemCountPermanent(itemIndex) + count;
            permanent[itemIndex] = now;
            if (!itemAcquisitionOrder.Contains(itemIndex))
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
        }

        public void GiveItemPermanent(ItemDef itemDef, int count = 1)
        {
            if (itemDef)
            {
                GiveItemPermanent(itemDef.itemIndex, count);
            }
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            int now = Math.Max(0, GetItemCountPermanent(itemIndex) - Math.Max(0, count));
            SetPermanent(itemIndex, now);
        }

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1)
        {
            if (itemDef)
            {
                RemoveItemPermanent(itemDef.itemIndex, count);
            }
        }

        public void ResetItemPermanent(ItemIndex itemIndex)
        {
            SetPermanent(itemIndex, 0);
        }

        public void ResetItemTemp(ItemIndex itemIndex)
        {
            temporary.Remove(itemIndex);
        }

        private void SetPermanent(ItemIndex itemIndex, int count)
        {
            if (count > 0)
            {
                permanent[itemIndex] = count;
                return;
            }
            permanent.Remove(itemIndex);
            if (GetItemCountTemp(itemIndex) == 0)
            {
                itemAcquisitionOrder.Remove(itemIndex);
            }
        }

        public EquipmentState GetEquipment(ref EquipmentLocation location) => GetEquipment(location);

        public EquipmentState GetEquipment(EquipmentLocation location)
            => new EquipmentState(equipment.TryGetValue((location.slot, location.set), out EquipmentIndex index) ? index : EquipmentIndex.None);

        public int GetEquipmentSlotCount()
        {
            uint count = 1;
            foreach ((uint slot, uint set) key in equipment.Keys)
            {
                count = Math.Max(count, key.slot + 1u);
            }
            return (int)count;
        }

        public uint GetEquipmentSetCount()
        {
            uint count = 1;
            foreach ((uint slot, uint set) key in equipment.Keys)
            {
                count = Math.Max(count, key.set + 1u);
            }
            return count;
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, ref EquipmentLocation location)
        {
            SetEquipmentIndex(newEquipmentIndex, location);
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, EquipmentLocation location)
        {
            if (newEquipmentIndex == EquipmentIndex.None)
            {
                equipment.Remove((location.slot, location.set));
            }
            else
            {
                equipment[(location.slot, location.set)] = newEquipmentIndex;
            }
        }

        /// <summary>Takes the given equipment out of every location that holds it.</summary>
        public void RemoveEquipment(EquipmentIndex equipmentIndex)
        {
            List<(uint slot, uint set)> keys = new List<(uint slot, uint set)>();
            foreach (KeyValuePair<(uint slot, uint set), EquipmentIndex> entry in equipment)
            {
                if (entry.Value == equipmentIndex)
                {
                    keys.Add(entry.Key);
                }
            }
            foreach ((uint slot, uint set) key in keys)
            {
                equipment.Remove(key);
            }
        }
    }

    /// <summary>The equipment a body carries, read from its master's inventory.</summary>
    public class EquipmentSlot : NetworkBehaviour
    {
        public EquipmentIndex equipmentIndex
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                Inventory inventory = body ? body.inventory : null;
                return inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;
            }
        }

        /// <summary>
        /// Only 0 or 1 in this stub, depending on whether any equipment is held. In the game, it is
        /// the number of charges the held equipment has.
        /// </summary>
        public int stock => equipmentIndex == EquipmentIndex.None ? 0 : 1;
    }

    /// <summary>Which master, if any, owns a minion's master.</summary>
    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; internal set; }
    }

    /// <summary>Base class of the movers of a body.</summary>
    public class BaseCharacterController : MonoBehaviour
    {
    }

    /// <summary>Movement of a walking body: each fixed step moves it by its velocity (no gravity or contact).</summary>
    public class CharacterMotor : BaseCharacterController
    {
        public float mass = 100f;
        public Vector3 velocity;

        /// <summary>
        /// Always true in this stub, unlike the game, where it reports whether the motor currently
        /// stands on ground.
        /// </summary>
        public bool isGrounded => true;

        /// <summary>Moves by its velocity and by the input's move vector at the body's speed.</summary>
        private void FixedUpdate()
        {
            InputBankTest input = GetComponent<InputBankTest>();
            CharacterBody body = GetComponent<CharacterBody>();
            Vector3 walk = input && body ? input.moveVector * body.baseMoveSpeed : Vector3.zero;
            transform.position += (velocity + walk) * Time.fixedDeltaTime;
        }
    }

    /// <summary>Where a body's model sits and its scale.</summary>
    public class ModelLocator : MonoBehaviour
    {
        public float desiredModelScale = 1f;

        public Transform modelTransform { get; set; }

        public float modelScale => desiredModelScale;
    }

    /// <summary>The visible model of a body.</summary>
    public class CharacterModel : MonoBehaviour
    {
        public int invisibilityCount { get; set; }
    }

    /// <summary>The inputs that drive a body.</summary>
    public class InputBankTest : MonoBehaviour
    {
        public ButtonState activateEquipment;
        public ButtonState jump;
        public Vector3 moveVector;
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState sprint;

        public Vector3 aimDirection { get; set; } = Vector3.forward;

        /// <summary>
        /// This stub drops whatever is assigned, unlike the game, which keeps the origin it is
        /// given. Reads always answer one unit above the body's transform, so a body at (0, 0, 0)
        /// aims from (0, 1, 0).
        /// </summary>
        public Vector3 aimOrigin
        {
            get { return transform.position + Vector3.up; }
            set { }
        }

        /// <summary>One button: whether it is held now.</summary>
        public struct ButtonState
        {
            public bool down;

            public void PushState(bool newState)
            {
                down = newState;
            }
        }
    }

    /// <summary>Entity state machine of a body; only its main state is modelled.</summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == customName)
                {
                    return machine;
                }
            }
            return null;
        }

        /// <summary>
        /// This stub always answers true, and SetNextStateToMain does nothing. In the game, the
        /// machine compares its current state with its main state and can switch back to it.
        /// </summary>
        public bool IsInMainState() => true;

        public void SetNextStateToMain()
        {
        }
    }

    /// <summary>Whether a body can be stunned or frozen by hits.</summary>
    public class SetStateOnHurt : NetworkBehaviour
    {
        public bool canBeFrozen = true;
    }

    /// <summary>A seat a body can ride in.</summary>
    public class VehicleSeat : NetworkBehaviour
    {
        /// <summary>
        /// Empty in this stub, unlike the game, where the seat removes the body riding in it.
        /// </summary>
        public void EjectPassenger()
        {
        }
    }

    /// <summary>Gold and experience given for killing a body.</summary>
    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
        public uint expReward;
    }

    /// <summary>The skills of a body by slot.</summary>
    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent)
            {
                return SkillSlot.None;
            }
            if (skillComponent == primary)
            {
                return SkillSlot.Primary;
            }
            if (skillComponent == secondary)
            {
                return SkillSlot.Secondary;
            }
            if (skillComponent == utility)
            {
                return SkillSlot.Utility;
            }
            return skillComponent == special ? SkillSlot.Special : SkillSlot.None;
        }

        /// <summary>Cooldowns are not modelled, so every skill is always ready.</summary>
        public void ResetSkills()
        {
        }
    }

    /// <summary>Skill slot of a body.</summary>
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    /// <summary>One skill of a body: its family and the chosen variant.</summary>
    public class GenericSkill : MonoBehaviour
    {
        public bool hideInCharacterSelect;
        public string skillName;

        /// <summary>The family of variants (the starter's part to set).</summary>
        public RoR2.Skills.SkillFamily skillFamily { get; set; }

        internal uint variantIndex;

        public RoR2.Skills.SkillDef skillDef
        {
            get
            {
                RoR2.Skills.SkillFamily family = skillFamily;
                if (!family || family.variants == null || family.variants.Length == 0)
                {
                    return null;
                }
                uint index = variantIndex < family.variants.Length ? variantIndex : family.defaultVariantIndex;
                return index < family.variants.Length ? family.variants[index].skillDef : null;
            }
        }

        /// <summary>How far a skill's hit reaches.</summary>
        private const float Reach = 60f;

        private float readyAt;

        public bool CanExecute() => skillDef != null && Time.time >= readyAt;

        /// <summary>
        /// Runs a ready skill and starts its cooldown. Its plain effect: the master its state
        /// summons for the user, or else one hit of the user's damage on the first enemy body along
        /// the aim within its reach.
        /// </summary>
        public bool ExecuteIfReady()
        {
            CharacterBody user = GetComponent<CharacterBody>();
            if (!CanExecute() || !user)
            {
                return false;
            }
            readyAt = Time.time + skillDef.baseRechargeInterval;
            user.RaiseSkillActivated(this);
            InputBankTest input = user.inputBank;
            Vector3 aim = input ? input.aimDirection.normalized : transform.forward;
            if (skillDef.summonedMasterPrefab)
            {
                new MasterSummon
                {
                    masterPrefab = skillDef.summonedMasterPrefab,
                    position = user.footPosition + aim * 2f,
                    summonerBodyObject = user.gameObject,
                    ignoreTeamMemberLimit = true,
                }.Perform();
                return true;
            }
            Vector3 origin = input ? input.aimOrigin : user.corePosition;
            TeamIndex team = user.teamComponent ? user.teamComponent.teamIndex : TeamIndex.None;
            HealthComponent hit = null;
            float nearest = float.MaxValue;
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                CharacterBody other = master.GetBody();
                if (!other || other == user || !other.healthComponent || !other.healthComponent.alive
                    || (other.teamComponent && other.teamComponent.teamIndex == team))
                {
                    continue;
                }
                Vector3 to = other.corePosition - origin;
                float along = Vector3.Dot(to, aim);
                if (along >= 0f && along < Mathf.Min(nearest, Reach) && (to - aim * along).magnitude <= other.radius + 1f)
                {
                    hit = other.healthComponent;
                    nearest = along;
                }
            }
            if (hit)
            {
                hit.TakeDamage(new DamageInfo
                {
                    attacker = user.gameObject,
                    inflictor = user.gameObject,
                    damage = user.baseDamage,
                    position = hit.body.corePosition,
                    procCoefficient = 1f,
                });
            }
            return true;
        }
    }

    /// <summary>The chosen skill variants of a master, per body.</summary>
    public class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout dest)
        {
            dest.bodyLoadoutManager.variants.Clear();
            foreach (KeyValuePair<(BodyIndex, int), uint> entry in bodyLoadoutManager.variants)
            {
                dest.bodyLoadoutManager.variants[entry.Key] = entry.Value;
            }
        }

        /// <summary>Skill variants by body and slot; an unset slot answers the family's default.</summary>
        public class BodyLoadoutManager
        {
            internal readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                if (variants.TryGetValue((bodyIndex, skillSlot), out uint variant))
                {
                    return variant;
                }
                GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
                RoR2.Skills.SkillFamily family = slots != null && skillSlot >= 0 && skillSlot < slots.Length ? slots[skillSlot].skillFamily : null;
                return family ? family.defaultVariantIndex : 0u;
            }

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant)
            {
                variants[(bodyIndex, skillSlot)] = skillVariant;
            }
        }
    }

    /// <summary>Spawns a master (and its body) from a master prefab.</summary>
    public class MasterSummon
    {
        public bool ignoreTeamMemberLimit;
        public Inventory inventoryToCopy;
        public Loadout loadout;
        public GameObject masterPrefab;
        public Vector3 position;
        public Action<CharacterMaster> preSpawnSetupCallback;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool useAmbientLevel;

        public CharacterMaster Perform()
        {
            if (!masterPrefab)
            {
                return null;
            }
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (!master)
            {
                UnityEngine.Object.Destroy(masterObject);
                return null;
            }
            NetworkServer.Spawn(masterObject);
            CharacterBody summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            if (teamIndexOverride.HasValue)
            {
                master.teamIndex = teamIndexOverride.Value;
            }
            else if (summoner && summoner.teamComponent)
            {
                master.teamIndex = summoner.teamComponent.teamIndex;
            }
            if (summoner && summoner.master)
            {
                MinionOwnership ownership = master.minionOwnership ? master.minionOwnership : masterObject.AddComponent<MinionOwnership>();
                ownership.ownerMaster = summoner.master;
            }
            if (loadout != null)
            {
                master.SetLoadoutServer(loadout);
            }
            Inventory inventory = master.inventory;
            if (inventoryToCopy && inventory)
            {
                foreach (ItemIndex item in inventoryToCopy.itemAcquisitionOrder)
                {
                    inventory.GiveItemPermanent(item, inventoryToCopy.GetItemCountPermanent(item));
                }
            }
            preSpawnSetupCallback?.Invoke(master);
            master.Respawn(position, rotation);
            return master;
        }
    }

    /// <summary>Pop-up notifications about items and equipment; they are written to the log.</summary>
    public class CharacterMasterNotificationQueue : MonoBehaviour
    {
        public static void PushItemNotification(PushItemNotificationArgs args)
        {
            ItemDef def = ItemCatalog.GetItemDef(args.itemIndex);
            Debug.Log("[Notification] " + Util.GetBestMasterName(args.characterMaster) + " got " + (def ? Language.GetString(def.nameToken) : args.itemIndex.ToString()));
        }

        public static void PushEquipmentNotification(CharacterMaster characterMaster, EquipmentIndex equipmentIndex, EquipmentLocation location)
        {
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            Debug.Log("[Notification] " + Util.GetBestMasterName(characterMaster) + " got " + (def ? Language.GetString(def.nameToken) : equipmentIndex.ToString()));
        }

        public static void SendTransformNotification(CharacterMaster characterMaster, ItemIndex oldIndex, ItemIndex newIndex, TransformationType transformationType)
        {
            Debug.Log("[Notification] " + Util.GetBestMasterName(characterMaster) + ": item " + oldIndex + " became " + newIndex);
        }

        public static void SendTransformNotification(CharacterMaster characterMaster, EquipmentIndex oldIndex, EquipmentIndex newIndex, TransformationType transformationType)
        {
            Debug.Log("[Notification] " + Util.GetBestMasterName(characterMaster) + ": equipment " + oldIndex + " became " + newIndex);
        }

        /// <summary>Who got which item.</summary>
        public struct PushItemNotificationArgs
        {
            public CharacterMaster characterMaster;
            public ItemIndex itemIndex;
        }

        /// <summary>Why a pickup turned into another.</summary>
        public enum TransformationType
        {
            Default
        }
    }
}
