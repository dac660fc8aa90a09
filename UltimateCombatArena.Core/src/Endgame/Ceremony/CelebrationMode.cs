/*
 * Decides the celebration's damage, movement and ability rules from the match phase and a settings
 * snapshot. CelebrationSettings.From reads four values from the settings store once, and
 * CelebrationRules answers each question as a pure function of that snapshot. Movement and
 * abilities apply in both the Celebration and FinalResults phases, while damage is only ever let
 * through during Celebration. ControlsLocked compares MatchPhase values by their numeric order, so
 * every phase declared from MatchEnding up to, but not including, Celebration counts as locked.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Match;

namespace UltimateCombatArena.Core.Endgame.Ceremony
{
    /// <summary>
    /// The End Game celebration settings.
    ///
    /// * <see cref="CelebrationMode.Peaceful"/>       No player may hurt another player at all.
    /// * <see cref="CelebrationMode.FriendlyChaos"/>  The player may be hurt, but never killed.
    /// * <see cref="CelebrationMode.Deathmatch"/>     Real damage kills.
    /// </summary>
    public sealed class CelebrationSettings
    {
        /// <summary>
        /// Decide maps this default to NonLethal.
        /// </summary>
        public CelebrationMode Mode { get; set; } = CelebrationMode.FriendlyChaos;
        /// <summary>
        /// These defaults apply only when the object is built directly; From overwrites all four.
        /// </summary>
        public bool FreeMovement    { get; set; } = true;
        public bool Abilities       { get; set; } = true;
        public bool Minions         { get; set; } = true;

        /// <summary>
        /// A snapshot of the celebration settings.
        /// </summary>
        public static CelebrationSettings From(SettingsStore settings) => new CelebrationSettings
        {
            Mode        = settings.Get(UcaSettings.Ceremony.CelebrationMode),
            FreeMovement = settings.Get(UcaSettings.Ceremony.FreeMovement),
            Abilities   = settings.Get(UcaSettings.Ceremony.Abilities),
            Minions     = settings.Get(UcaSettings.Ceremony.Minions)
        };
    }

    /// <summary>
    /// Pure rules behind the introduction ceremony, so they can be decided and tested without the engine.
    /// </summary>
    public static class CelebrationRules
    {
        /// <summary>
        /// How damage to a player during the celebration must be treated.
        /// </summary>
        public static DungeonDamage Decide(MatchPhase phase, CelebrationSettings settings, bool attackerIsPlayer,
                                           bool attackerIsMinion, bool victimIsPlayer)
        {
            // Damage outside the celebration, damage to any non-player victim and damage from an
            // attacker that is neither a player nor a minion is blocked before the mode is
            // consulted.
            if (phase != MatchPhase.Celebration || !victimIsPlayer || !(attackerIsPlayer || attackerIsMinion))
                return DungeonDamage.Block;

            // Minion hits are blocked whenever minions are switched off, whatever the mode; player
            // attackers are not affected by this setting.
            if (attackerIsMinion && !settings.Minions) return DungeonDamage.Block;

            // Example: a player hitting a player during the celebration gets Full in Deathmatch
            // and NonLethal in FriendlyChaos.
            switch (settings.Mode)
            {
                case CelebrationMode.Peaceful:      return DungeonDamage.Block;
                case CelebrationMode.Deathmatch:    return DungeonDamage.Full;
                // Any mode other than Peaceful and Deathmatch falls back to NonLethal.
                default:                            return DungeonDamage.NonLethal;
            }
        }

        /// <summary>
        /// Free movement during the celebration and the final results. Turning it off freezes the players.
        /// </summary>
        public static bool MayMove(MatchPhase phase, CelebrationSettings settings)
            => (phase == MatchPhase.Celebration || phase == MatchPhase.FinalResults) && settings.FreeMovement;

        /// <summary>
        /// Abilities may be used during the celebration and the final results when the ability setting permits it.
        /// </summary>
        public static bool MayUseAbilities(MatchPhase phase, CelebrationSettings settings)
            => (phase == MatchPhase.Celebration || phase == MatchPhase.FinalResults) && settings.Abilities;

        /// <summary>
        /// True while the introduction is handling the controls - from the moment the End Game starts until
        /// the match proper resumes.
        /// </summary>
        public static bool ControlsLocked(MatchPhase phase)
            => phase >= MatchPhase.MatchEnding && phase < MatchPhase.Celebration;
    }
}
