/*
 * Describes library cards through three types: a setup pair of card GUID and phantom flag; a
 * serializable library card record that resolves its CardData from the card database and feeds a
 * CRC32 checksum; and an entity wrapper that lets a library card act as an ISEntity, mainly to
 * hold abilities and serve as an action target. After JSON loading,
 * SLibCard.OnAfterJsonDeserialize1Self assigns a missing IID and rebuilds Data from the GUID. The
 * entity returns fixed values for board-only queries such as lane, owning card and value stores.
 */
using BrisaTec.Util;
using System.Runtime.CompilerServices;
using System;
using System.Text;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Card setup entry that pairs a card GUID with the phantom flag; both fields are readonly, so
    /// it is fixed once built.
    /// </summary>
    [System.Serializable]
    public struct SLibSetupCard
    {
        public readonly GUID cardguid;
        public readonly bool phantom;

        public SLibSetupCard(BrisaTec.GUID guid, bool phant)
        {
            cardguid = guid;
            phantom  = phant;
        }

    }

    [System.Serializable]
    public struct SLibCard
    {
        public    IID                iid;
        /// <summary>
        /// Bit n is set when player n can see the card; IsRevealed reads it.
        /// </summary>
        [OmitIfDefault] public uint  revealed; // bit[player index]
        [OmitIfDefault] public BurnState  BurnState;

        [SerializeToJson]                     GUID               cardguid;
        [SerializeToJson] [OmitIfDefault]     public CardFlags   flags;

        public GUID       Guid  { get { return cardguid; } }
        /// <summary>
        /// The main constructor never leaves this null, falling back to CardData.Invalid; after
        /// loading it is looked up again from the GUID.
        /// </summary>
        public CardData   Data { get; private set; }
        public CardFlags  Flags { get { return flags; } }

        //
        //
        public SLibCard(SLibCard other)
        {
            // Copies every field, Data included, without querying the card database.
            iid          = other.iid;
            revealed     = other.revealed;
            BurnState    = other.BurnState;
            cardguid     = other.cardguid;
            flags        = other.flags;
            Data         = other.Data;
        }

        //
        //
        public SLibCard(
            IID       iid,
            GUID      cardguid,
            BurnState burnState,
            uint      revealed = 0
            ,CardFlags flags = CardFlags.None
            )
        {
            this.iid      = iid;
            this.cardguid = cardguid;
            this.flags    = flags;

            Data          = null;
            // The database is not queried for GUID.Invalid, and both that case and a failed lookup
            // leave Data as CardData.Invalid.
            if(cardguid != GUID.Invalid)
                Data      = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "SLibCard");

            if(Data == null)
                Data      = CardData.Invalid;

            BurnState     = burnState;
            this.revealed = revealed;
        }

        //
        // Checksum:
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            uint crc = cur;

            // The order is GUID, IID, revealed mask, burn state, then flags. Flags are added only
            // when set, so a card with no flags hashes as if the field did not exist, and
            // BurnState goes in as a float.
            crc = CRC32.Add(Guid, crc);
            crc = CRC32.Add(iid.value, crc);
            crc = CRC32.Add(revealed, crc);
            crc = CRC32.Add((float)BurnState, crc);
            if (flags != CardFlags.None)
                crc = CRC32.Add((uint)flags, crc);

            return crc;
        }

        //
        //
        public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            uint crc = cur;

            // Each line shows a field and, in hex, the running CRC after adding it, using the same
            // order and condition as Checksum, so the returned value equals Checksum's.
            strb.AppendFormat("Guid: {0} [{1:x}]\n",       Guid,       crc = CRC32.Add(Guid, crc));
            strb.AppendFormat("IID: {0} [{1:x}]\n",        iid.value,  crc = CRC32.Add(iid.value, crc));
            strb.AppendFormat("revealed: {0} [{1:x}]\n",   revealed,   crc = CRC32.Add(revealed, crc));
            strb.AppendFormat("BurnState: {0} [{1:x}]\n",  BurnState,  crc = CRC32.Add((float)BurnState, crc));
            if (flags != CardFlags.None)
                strb.AppendFormat("Flags: {0} [{1:x}]\n",  flags,      crc = CRC32.Add((uint)flags, crc));

            return crc;
        }

        //
        //
        public bool OnAfterJsonDeserialize1Self(SGame sgame)
        {
            // A record loaded without an IID gets a fresh one from the game.
            if (iid == IID.Invalid)
            {
                iid = sgame.GenerateIID();
            }

            //rebuild card data name pointer
            Data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "Library::OnAfterJsonDeserialize");
            if (!XDebug.Verify(Data != null, "Card Database GUID[{0}] not found", cardguid))
            {
                return false;
            }

            return true;
        }

        //
        //
        public bool OnAfterJsonDeserialize2Post()
        {
            return true;
        }

        //
        //
        public bool IsRevealed(int playerIndex)
        {
           // playerIndex selects a bit: player 2 tests mask 4, so revealed 5 (bits 0 and 2) is
           // visible to players 0 and 2 but not to player 1.
           return (revealed & (1 << playerIndex)) != 0;
        }

        private static int fieldCount = BrisaTec.Util.Extensions.GetFieldCount(typeof(SLibCard));
    }


	/// <summary>
	/// Entity view of a library card: it answers ISEntity queries with fixed library values (zone
	/// Library, lane -1, no SCard, no game reference) and holds its own ability set.
	/// </summary>
	public class SLibCardEntity : SEntity, ISEntity
	{
		private IID         iid;
		private int         playerIndex;
		private CardData    cardData;
		private SAbilities	abilities;
		private BurnState	burnState;
		public  IID			Iid			{get {return iid;}}
		public  string		Desc		{get {return string.Format("SLibCardEntity [Player:{0} IID:{1} GUID:{2}]", playerIndex, Iid, CardGuid);}}
		public  SGame		SGame		{get {return null;}}
		public  int			GetPlayerIdx(SGame sgame) {return playerIndex;}
		public  int			GetTeamIndex(SGame sgame) {return sgame.GetTeamIndex(playerIndex);}
		public  bool		HasCard		{get {return false;}}
		public  SCard		SCard		{get {return null;}}
		public GUID			CardGuid	{get {return CardData.guid;}}
		public CardData		CardData	{get {return cardData;}}
		public TargetZone	Zone		{get {return TargetZone.Library;}}
		/// <summary>
		/// Returned by reference, so callers change this entity's ability set in place rather than
		/// a copy.
		/// </summary>
		public ref SAbilities					Abilities					{get {return ref abilities;}}
		public bool									HasEffectFlag(CardEffectFlagSet flag) {return false;}
		public int									Lane				{get {return -1;}}
		public ActionTarget.Type		ActionTargetType			{get {return ActionTarget.Type.LibraryCard;}}
		public ActionTarget	BuildActionTarget()
		{
			return ActionTarget.BuildLibraryCard(iid, playerIndex, cardData.guid);
		}
		public void	OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
		}
		//
		// SEntity functions:
		bool				ISEntity.ImplementsValuesStore {get {return false;}}
		/// <summary>
		/// Each access builds a new store, so values written through the mutable one are not kept
		/// on this entity between accesses.
		/// </summary>
		SValueStore			ISEntity.ValueStoreImmutable {get {return new SValueStore();}}
		SValueStore			ISEntity.ValueStoreMutable {get {return new SValueStore();}}
		/// <summary>
		/// Adds nothing, returning the running CRC unchanged.
		/// </summary>
		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint crc = cur;
			return crc;
		}
		public override ISEntity ISEntity {get {return this;}}
		public SCardAbility[] GetAbilities() {return Abilities.GetAbilities(CardData);}

		public BurnState					BurnState							{get {return burnState;}}

		//
		// Constructor
		public	SLibCardEntity(
			SGame		sgame,
			int			playerIndex,
			IID	iid,
			GUID		guid,
			BurnState	burnState,
			SCardAbility[] persistOutOfPlayAbilities)
		: this(sgame, playerIndex, iid, MTSingleton<CardDatabase>.Instance.GetCardData(guid, ""),
			burnState, persistOutOfPlayAbilities)
		{
		}

		//
		//
		public	SLibCardEntity(
			SGame		sgame,
			int			playerIndex,
			IID	        iid,
			CardData	cardData,
			BurnState	burnState,
			SCardAbility[] persistOutOfPlayAbilities = null)
		{
			// A null cardData is stored as given, and the check below then adds no abilities.
			this.iid			= iid;
			this.playerIndex	= playerIndex;
			this.cardData		= cardData;
			this.burnState		= burnState;

			// If iid is invalid, this is a "check if would fit" entity, in which case we should not assert,
			// but it's important to ensure we don't store a persist out of play ability that references
			// a library card entity.
			if(iid != IID.Invalid && cardData != null)
			{
				//add all the persist out of play abilities to the cards
				//this will allow us to tell the player that persist out of play abilities are there
				abilities.AddPersistOutOfPlayAbilities(sgame, this, this.CardData, persistOutOfPlayAbilities);
			}
		}

		//
		//
		public void AddPersistOutOfPlayAbilities(
			SGame sgame,
			SCardAbility[] persistOutOfPlayAbilities)
		{
			// Unlike the constructor, this adds the abilities even when the IID is invalid.
			abilities.AddPersistOutOfPlayAbilities(sgame, this, CardData, persistOutOfPlayAbilities);
		}

		//
		//
		public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
		{
			return abilities.AddAbility(CardData, ability, ref context);
		}

		public bool AddAbility(ref SActivationContext context, SCardAbility ability)
		{
			// Builds an ability context from the activation context and this entity, then defers
			// to the other overload.
			AddOrRemoveAbilityContext aContext = new AddOrRemoveAbilityContext(ref context, this);

			return AddAbility(ability, ref aContext);
		}
	}
}
