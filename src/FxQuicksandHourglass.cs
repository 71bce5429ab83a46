/*
 * Redirects a persistent fx's target to a lane chosen by ability data. When the fx source is a
 * player modifier, GetTarget looks for the first live ability on that modifier's card whose GUID
 * matches TargetAbilityGuid. It evaluates that ability's value at LaneIndexValueIndex as an
 * integer, in an activation context built from the game's entity for the modifier's Iid. It then
 * targets that lane of the modifier's player. Each failed step logs a warning and falls through to
 * the base target.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class FxQuicksandHourglass : FxPersistentParamOverride
    {
        private const int LaneIndexValueIndex = 1;
        /// <summary>
        /// Identifies the ability whose stored values hold the lane index; it is compared against
        /// each ability's data GUID.
        /// </summary>
        private static readonly GUID TargetAbilityGuid = new GUID(443141045780009599UL);
        protected override FxEntity GetTarget(FxRoot fxRoot)
        {
            if (fxRoot.FxParams.Source.Entity is PlayerModifier sourcePlayerModifier && sourcePlayerModifier != null)
            {
                foreach (var serverAbility in sourcePlayerModifier.Abilities.GetAbilities(sourcePlayerModifier.CardData))
                {
                    if (serverAbility.Data.guid == TargetAbilityGuid && serverAbility.IsAlive)
                    {
                        if (serverAbility.Values.IsValidIdx(LaneIndexValueIndex))
                        {
                            // The activation context needs the game-side entity looked up by Iid,
                            // so the value cannot be evaluated without it.
                            if (SceneSingleton<GameController>.Instance.SGame.GetEntity(sourcePlayerModifier.Iid) is var ss &&
                                ss != null)
                            {
                                var context = new SActivationContext(SceneSingleton<GameController>.Instance.SGame, ss, null);
                                // The value is evaluated rather than read directly, so it may
                                // depend on game state at the time the fx is targeted.
                                var laneIndex = serverAbility.Values[LaneIndexValueIndex].EvaluateInteger(ref context);
                                var lane = sourcePlayerModifier.Player.GetLaneByIndex(laneIndex);
                                if (lane != null)
                                {
                                    return new FxEntity(lane);
                                }
                                else
                                {
                                    XDebug.LogWarning("Failed to quicksand hourglass target lane from lane index: {0}", laneIndex);
                                }
                            }
                            else
                            {
                                XDebug.LogWarning("Failed to quicksand hourglass ssourcePlayerModifier from iid: {0}", sourcePlayerModifier.Iid);
                            }
                        }
                        else
                        {
                            XDebug.LogWarning("Failed to quicksand hourglass lane from values. values index: {0} is invalid", LaneIndexValueIndex);
                        }
                        // Only the first live ability with the matching GUID is tried. The search
                        // stops here whether or not a lane was found, and any failure reaches the
                        // base target.
                        break;
                    }
                }
            }
            return base.GetTarget(fxRoot);
        }

    }
}
