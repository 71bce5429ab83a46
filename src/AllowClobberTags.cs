/*
 * A card effect with no valid targets whose activation always reports success without changing any
 * game state.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AllowClobberTags : CardEffect
    {
        /// <summary>
        /// Holds the constructor's isClobberBy argument; Activate never reads it.
        /// </summary>
        bool mode;
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.None;

        public AllowClobberTags(bool isClobberBy)
        {
            mode = isClobberBy;
        }
        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return new ActivationResult(ActivationResultType.Success);
        }
    }
}
