/*
 * Gives a player modifier slot an identity as an ISEntity and action target. The constructor fixes
 * the game, player index and slot index, and gets the slot's IID from the game. The remaining
 * members return constants, read those fields or hand off to the game and ActionTarget.
 */
using System;

namespace BrisaTec.Ccg
{
    using NotNull = Attributes.NotNull;

    /// <summary>
    /// Entity standing for one player's modifier slot; it holds no card, abilities or values, so
    /// most members return fixed empty results and only the game, player index, slot index and IID
    /// carry state.
    /// </summary>
    public class SPlayerModifierSlot : SEntity, ISEntity
    {
        public SPlayerModifierSlot(SGame sgame, int playerIndex, int slotIndex)
        {
            this.sgame      = sgame;
            this.playerIndex= playerIndex;
            this.slotIndex  = slotIndex;
            // The IID comes from the game as a static IID keyed by the PlayerModifier kind plus
            // both indices, so the constructor dereferences sgame and needs it non-null.
            this.iid        = sgame.CreateStaticIID(SGame.StaticIIDType.PlayerModifier, playerIndex, slotIndex);
        }

        public ref SAbilities Abilities
        {
            get
            {
                // A new dummy is built on every access, so anything written through the returned
                // reference is lost by the next read of Abilities.
                var dummy = new SAbilitiesDummy();
                return ref dummy.Abilities;
            }
        }

        public bool HasEffectFlag(CardEffectFlagSet flag)
        {
            return false;
        }

        public ActionTarget.Type ActionTargetType
        {
            get { return ActionTarget.Type.PlayerModifierSlot; }
        }

        [NotNull] public CardData     CardData
        {
            get {return null;}
        }

        public BrisaTec.GUID CardGuid
        {
            get { return GUID.Invalid; }
        }

        public string    Desc
        {
            // For example, playerIndex 1 and slotIndex 0 give "Player[1].ModifierSlot[0]".
            // ToString returns the same text.
            get {return string.Format("Player[{0}].ModifierSlot[{1}]", playerIndex, slotIndex);}
        }

        public bool      HasCard
        {
            get {return false;}
        }

        public TargetZone Zone
        {
            get { return TargetZone.InPlay; }
        }

        public IID Iid
        {
            get {return iid;}
        }

        public int       Lane
        {
            get {return -1;}
        }

        /// <summary>
        /// The passed game is ignored, and the index stored at construction is returned.
        /// </summary>
        public int GetPlayerIdx(SGame sgame)
        {
            return playerIndex;
        }

        public int GetTeamIndex(SGame sgame)
        {
            // Team is resolved through the game passed in, as for the other entities.
            return sgame.GetTeamIndex(playerIndex);
        }

        [NotNull] public SCard    SCard
        {
            get {return null;}
        }

        [NotNull] public SGame    SGame
        {
            get {return sgame;}
        }

        public ActionTarget BuildActionTarget()
        {
            // The target is built from the game stored at construction, not from any game a caller
            // holds.
            return ActionTarget.BuildPlayerModifierSlot(SGame, this);
        }

        public bool AddAbility(ref SActivationContext context, SCardAbility ability)
        {
            return false;
        }

        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
        }

        bool ISEntity.ImplementsValuesStore
        {
            get { return false; }
        }

        SValueStore ISEntity.ValueStoreImmutable
        {
            get { return default(SValueStore); }
        }

        SValueStore ISEntity.ValueStoreMutable
        {
            get { return default(SValueStore); }
        }

        public override ISEntity ISEntity
        {
            get { return this; }
        }

        public int SlotIndex
        {
            get { return slotIndex; }
        }

        /// <summary>
        /// The running checksum passes through unchanged, so the slot's state adds nothing to the
        /// game checksum.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            return cur;
        }

        public override string ToString()
        {
            return Desc;
        }

        /// <summary>
        /// These fields are readonly and set only in the constructor, so a slot never moves to
        /// another player, slot or game.
        /// </summary>
        private readonly SGame sgame;
        private readonly IID iid;
        private readonly int  playerIndex;
        private readonly int  slotIndex;
    }
}
