/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Monster AI: what it targets and the drivers that describe its skills. The AI does not think
 * here: it finds no enemies by itself and its update does nothing, so the plug-in's own code
 * and settings decide what a monster aims at.
 */
using System.Runtime.CompilerServices;
using RoR2.Navigation;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.CharacterAI
{
    /// <summary>The AI of a master.</summary>
    public class BaseAI : MonoBehaviour
    {
        public Target currentEnemy = new Target();
        public LocalNavigator localNavigator = new LocalNavigator();
        public EntityStateMachine stateMachine;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        /// <summary>No navigation system is rebuilt, so the agent is always the invalid one.</summary>
        public BroadNavigationSystem.Agent broadNavigationAgent => BroadNavigationSystem.Agent.invalid;

        /// <summary>A copied AI gets its own target and navigator.</summary>
        private void Awake()
        {
            currentEnemy = new Target();
            localNavigator = new LocalNavigator();
        }

        /// <summary>Looks for an enemy to attack; the stand-in finds none by itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HurtBox FindEnemyHurtBox(float maxDistance, bool full360Vision, bool filterByLoS)
            => null;

        /// <summary>One AI step; the stand-in takes none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManagedFixedUpdate(float deltaTime)
        {
        }

        /// <summary>What the AI is after.</summary>
        public class Target
        {
            public GameObject gameObject { get; set; }

            public void Reset()
            {
                gameObject = null;
            }
        }
    }

    /// <summary>Describes when and how an AI uses one skill.</summary>
    public class AISkillDriver : MonoBehaviour
    {
        public bool activationRequiresAimConfirmation;
        public bool activationRequiresTargetLoS;
        public AimType aimType;
        public ButtonPressType buttonPressType;
        public string customName;
        public float driverUpdateTimerOverride = -1f;
        public float maxDistance = float.PositiveInfinity;
        public float maxTargetHealthFraction = float.PositiveInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public float minDistance;
        public float minTargetHealthFraction = float.NegativeInfinity;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float moveInputScale = 1f;
        public MovementType movementType;
        public bool noRepeat;
        public SkillDef requiredSkill;
        public bool requireSkillReady;
        public bool selectionRequiresOnGround;
        public bool selectionRequiresTargetLoS;
        public bool shouldFireEquipment;
        public bool shouldJump;
        public bool shouldSprint;
        public SkillSlot skillSlot = SkillSlot.None;

        /// <summary>Where the AI aims while the driver runs.</summary>
        public enum AimType
        {
        }

        /// <summary>How the AI presses the skill button.</summary>
        public enum ButtonPressType
        {
        }

        /// <summary>How the AI moves while the driver runs.</summary>
        public enum MovementType
        {
        }
    }
}
