/*
 * The match enums: the phases of the match state machine, where a participant's body belongs and
 * what a participant is doing right now. MatchPhase's numeric order is load-bearing: PhaseRules
 * and CelebrationRules compare phases by value, the machine starts at the zero value, and the
 * plug-in sends phases to clients as bytes. ParticipantActivity also travels as a number.
 */
namespace UltimateCombatArena.Core.Match
{
    /// <summary>
    /// The phases in the order of the state machine's transition table. Lobby is the zero value;
    /// every phase from MatchEnding on counts as finished; CeremonyTransition through ReturnToLobby
    /// is one unbroken block, the ceremony, and a failed ceremony jumps to FinalResults only from
    /// the phases below Celebration.
    /// </summary>
    public enum MatchPhase
    {
        /// <summary>No match is running.</summary>
        Lobby,
        MatchInitialization,
        RoundInitialization,
        Farming,
        /// <summary>The ready check and chest shopping between farming and the duels.</summary>
        Preparation,
        DuelSetup,
        DuelCountdown,
        DuelActive,
        DuelResults,
        RoundResults,
        /// <summary>The plain results of a match that ends without a ceremony.</summary>
        MatchResults,
        /// <summary>Wipes the match and returns to the lobby; also where an abort goes.</summary>
        Cleanup,
        /// <summary>The start of the end game when a ceremony is planned.</summary>
        MatchEnding,
        StatisticsFinalization,
        CeremonyTransition,
        CeremonyIntroduction,
        AwardsPresentation,
        FinalRanking,
        ChampionReveal,
        PodiumPresentation,
        /// <summary>Free play in the hall after the ceremony.</summary>
        Celebration,
        FinalResults,
        ReturnToLobby
    }

    /// <summary>Where a participant's body belongs (BodyPlacement).</summary>
    public enum BodySpot
    {
        Hub,
        /// <summary>The participant's own farming arena.</summary>
        OwnArena,
        /// <summary>The duelist's start point in the PvP arena.</summary>
        DuelStart
    }

    /// <summary>A participant's live status for the boards (LiveActivityRules).</summary>
    public enum ParticipantActivity
    {
        /// <summary>Waiting at the hub.</summary>
        Lobby,
        Farming,
        /// <summary>Has cleared its farm this round.</summary>
        FarmCleared,
        /// <summary>Died on its farm this round.</summary>
        FarmDied,
        Dueling,
        Eliminated
    }
}
