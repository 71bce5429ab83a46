/*
 * Enums for the computer opponent: how ability results chain, which play style tags an AI uses,
 * which kind of decision it makes, and which opponent implementation runs a game. Every enum here
 * is a plain value set, not bit flags.
 */
using System.Collections.Immutable;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Independent is 0, so a default or zeroed field reads as Independent rather than
    /// PriorDependency.
    /// </summary>
    public enum AbilityCascadeType
    {
        Independent = 0,
        PriorDependency
    }
    public enum AiStyle
    {
        None = 0,
        Buff,
        Infuse,
        Debuff,
        Foul,
        Allfather,
        MassAttackBuff,
        MassBuff,
        Kolobok,
        UseMe,
        NoOccupy
    }
    public enum AIDecisionType
    {
        None = 0,
        Burn,
        Play,
        Act
    }
    public enum AIType
    {
        Default,
        MonteCarlo,
        MonteCarloExperimental,
        Tutorial01,
        Tutorial02,
        Tutorial03,
        StoryTutorial01,
        StoryTutorial02,
        StoryTutorial03,
        StoryTutorial04,
    }
}
