/*
 * Represents a lane itself as a targetable entity with no card: its IID comes from CreateStaticIID
 * with the team and lane index, and its entity members answer with empty or neutral values.
 */
namespace BrisaTec.Ccg
{
    public class SLaneEntity : SEntity, ISEntity
    {
        SGame sgame;
        IID iid;
        int team;
        int lane; // lane index

        public SLaneEntity (SGame sgame, int team, int lane)
        {
            // The IID is requested from the game rather than passed in, so the game must exist
            // when the lane entity is built.
            iid = sgame.CreateStaticIID(SGame.StaticIIDType.Lane, team, lane);
            this.sgame = sgame;
            this.team = team;
            this.lane = lane;
        }

        public override ISEntity ISEntity => this;
        public IID Iid { get { return iid; } }
        public string Desc { get { return string.Format("SLaneEntity [Team:{0} Index:{1} IID:{2}]", team, lane, iid); } }
        public SGame SGame { get { return sgame; } }
        public int GetPlayerIdx(SGame sgame) { return sgame.getPlayerIdx(ActionTarget.Type.Lane, team, lane); }
        public int GetTeamIndex(SGame sgame) { return team; }
        public int TeamIndex { get { return team; } }
        public bool HasCard { get { return false; } }
        public SCard SCard { get { return null; } }
        public GUID CardGuid { get { return GUID.Invalid; } }
        public CardData CardData { get { return null; } }
        public TargetZone Zone { get { return TargetZone.InPlay; } }
        /// <summary>
        /// Returns a reference into a new SAbilitiesDummy on each read, so any change made through
        /// it is not kept.
        /// </summary>
        public ref SAbilities Abilities { get { return ref (new SAbilitiesDummy()).Abilities; } }
        public bool HasEffectFlag(CardEffectFlagSet flag) { return false; }
        public int Lane { get { return lane; } }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Lane; } }
        public ActionTarget BuildActionTarget() { return ActionTarget.BuildLane(team, lane); }

        /// <summary>
        /// Leaves the CRC unchanged, so lane entities add nothing to a checksum.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags) { return cur; }
        /// <summary>
        /// Ability additions are refused on every call.
        /// </summary>
        public bool AddAbility(ref SActivationContext context, SCardAbility ability) { return false; }
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { }

        bool ISEntity.ImplementsValuesStore => false;

        /// <summary>
        /// Each read yields a new empty store.
        /// </summary>
        SValueStore ISEntity.ValueStoreImmutable => new SValueStore();

        SValueStore ISEntity.ValueStoreMutable => new SValueStore();

        public override string ToString()
        {
            return string.Format("SLaneEntity (team:{0}, IID:{1}, index:{2})", team, iid, lane);
        }
    }
}
