/*
 * The bot enums: difficulty level, fighting style, tactic, skill slot and role, button press
 * mode, equipment role and duel side. Tactic and SkillSlotKind break score ties by their numeric
 * value (lower wins), so their order is behaviour. BotDifficulty is parsed by name from the lineup
 * text and the settings and listed in declaration order.
 */
namespace UltimateCombatArena.Core.Bots
{
    /// <summary>Bot skill levels, from the weakest up; Custom reads its values from the settings.</summary>
    public enum BotDifficulty
    {
        Easy,
        Normal,
        Hard,
        Expert,
        Nightmare,
        Custom
    }

    /// <summary>How a survivor fights; Hybrid is the generic style of bodies without a profile.</summary>
    public enum CombatStyle
    {
        Hybrid,
        /// <summary>Fights up close and needs no distance to the target.</summary>
        Melee,
        /// <summary>Keeps its distance and kites targets that come too close.</summary>
        Ranged,
        /// <summary>Deploys turrets and similar helpers.</summary>
        Builder
    }

    /// <summary>
    /// What a bot does in a fight. BotTactics.Choose gives equal scores to the lower value, so
    /// this order (Score's own order) is the tie-break.
    /// </summary>
    public enum Tactic
    {
        /// <summary>No target.</summary>
        Idle,
        /// <summary>Finish off a target that is about to die.</summary>
        Finish,
        Retreat,
        /// <summary>Step away from a target that is too close and keep firing.</summary>
        Kite,
        Approach,
        Fight,
        /// <summary>Get back in sight of a hidden target.</summary>
        Reposition
    }

    /// <summary>The four skill slots in the game's order; BotSkills gives ties to the lower slot.</summary>
    public enum SkillSlotKind
    {
        Primary,
        Secondary,
        Utility,
        Special
    }

    /// <summary>What a skill is for; BotSkills.Priority ranks the usable roles.</summary>
    public enum SkillRole
    {
        Damage,
        /// <summary>A big hit, chained into a movement skill as a combo.</summary>
        Burst,
        /// <summary>A closing move.</summary>
        Mobility,
        Escape,
        Defensive,
        /// <summary>Places something (a turret, a mine) at most once per interval.</summary>
        Deploy,
        Buff,
        Heal,
        /// <summary>Never pressed; the rule's reason says why.</summary>
        Ignore,
        /// <summary>Changes the survivor's form; counted as a ready escape.</summary>
        Transform
    }

    /// <summary>How a skill's button is pressed.</summary>
    public enum PressMode
    {
        /// <summary>Not stated; treated as a tap.</summary>
        Unknown,
        Tap,
        /// <summary>Held for the rule's hold time.</summary>
        Hold,
        /// <summary>Held to charge for the rule's time, then released.</summary>
        Charge,
        /// <summary>Pressed, then confirmed by further presses.</summary>
        Confirm,
        /// <summary>Held for the rule's time, then confirmed.</summary>
        HoldConfirm
    }

    /// <summary>How a bot uses an equipment; Ignore never fires.</summary>
    public enum EquipmentRole
    {
        Ignore,
        /// <summary>Fires at a visible target in reach.</summary>
        Attack,
        /// <summary>Fires at low own health.</summary>
        Heal,
        /// <summary>Fires at lower own health or under heavy threat.</summary>
        Defensive
    }

    /// <summary>One of the two duelists of a pair.</summary>
    public enum DuelSide
    {
        A,
        B
    }
}
