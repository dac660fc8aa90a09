/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Skill definitions and the families of variants a skill slot chooses from.
 */
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>One skill: what it runs and how it is used.</summary>
    public class SkillDef : ScriptableObject
    {
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public int baseMaxStock = 1;
        public float baseRechargeInterval;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public Sprite icon;
        public InterruptPriority interruptPriority;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public string skillDescriptionToken;
        public string skillName;
        public string skillNameToken;
        public int stockToConsume = 1;

        /// <summary>The master the skill's state summons for its user, if any (the starter's part).</summary>
        public GameObject summonedMasterPrefab;
    }

    /// <summary>The skills a slot can hold.</summary>
    public class SkillFamily : ScriptableObject
    {
        public uint defaultVariantIndex;
        public Variant[] variants = new Variant[0];

        /// <summary>One choice of the family.</summary>
        public struct Variant
        {
            public SkillDef skillDef;
        }
    }
}

namespace EntityStates
{
    /// <summary>How easily a running state can be interrupted.</summary>
    public enum InterruptPriority
    {
    }

    /// <summary>Names the state a skill runs.</summary>
    public struct SerializableEntityStateType
    {
        /// <summary>Names the state by its full type name (the starter's part).</summary>
        public SerializableEntityStateType(string typeName)
        {
            this.typeName = typeName;
        }

        public string typeName { get; }
    }
}
