/*
 * Tracks match challenges. Challenger holds one other player with the match type, group, side,
 * deck and acceptance, while Challenge holds the issuing player, their deck and one slot per other
 * seat. The match type fixes how many slots a Challenge gets and which of them are ally slots. Add
 * fills an empty slot on the requested side, Accept and Remove find a slot by account id, and
 * ValidateChallenge and CanAutoBegin decide whether the seats are ready. Slots are structs held in
 * an array, so every change writes through an array index rather than to a copied slot.
 */
namespace BrisaTec.Ccg
{
	public class Challenger
	{
		public MatchType MatchType;
		public DBID MatchGroupId;
		public NameIdPair Other;
		public bool IsAlly;
		public bool Accepted;
		public DBID DeckId;
		public ClientChallengeState ChallengeState;

		public Challenger Clone()
		{
			// The constructor does not take Accepted or ChallengeState, so they are set
			// afterwards; without that they would fall back to their defaults.
			return new Challenger(MatchType, MatchGroupId, Other, IsAlly, DeckId) { Accepted = Accepted, ChallengeState = ChallengeState };
		}

		private Challenger() { }

		public Challenger
		(
		    MatchType matchType,
		    DBID matchGroupId,
		    NameIdPair other,
		    bool isAlly,
		    DBID deckId
		)
		{
		    this.MatchType = matchType;
			this.MatchGroupId = matchGroupId;
		    this.Other = other;
		    this.IsAlly = isAlly;
		    this.DeckId = deckId;
		}
	}

	public class Challenge
	{
		public MatchType MatchType;
		public DBID MatchGroupId;
		public NameIdPair ChallengerInfo;
		public DBID ChallengerDeckId;
		public ChallengeSlot[] ChallengeSlots;
		public TourneyGameSetup TourneyGameSetup;

		public struct ChallengeSlot
		{
			public NameIdPair Other;
			public bool Accepted;
			public bool IsAlly;
		}

		public Challenge Clone()
		{
			return new Challenge()
			{
				MatchType = MatchType,
				MatchGroupId = MatchGroupId,
				ChallengerInfo = ChallengerInfo,
				ChallengerDeckId = ChallengerDeckId,
				ChallengeSlots = (ChallengeSlot[])ChallengeSlots.Clone()
			};
		}

		private Challenge() { }

		public Challenge
		(
			MatchType matchType,
			DBID matchGroupId,
		    NameIdPair challengerInfo,
		    DBID challengerDeckId
		)
		{
			this.MatchType = matchType;
			this.MatchGroupId = matchGroupId;
			this.ChallengerInfo = challengerInfo;
		    this.ChallengerDeckId = challengerDeckId;

			// Seat 0 is the issuer, so there is one slot per remaining player; a match type giving
			// 4 players yields 3 slots, for seats 1 to 3.
			this.ChallengeSlots = new ChallengeSlot[GameSetup.GetPlayerCountFromMatchType(matchType) - 1];
			for (int i = 0; i < ChallengeSlots.Length; ++i)
			{
				// Slot i stands for seat i + 1 and is compared with seat 0. In TwoHG, seat 1
				// shares pair 0 with the issuer and is an ally, while seats 2 and 3 fall in pair 1
				// and are not.
				bool isAlly = IsAllySlot(matchType, 0, i + 1);
				this.ChallengeSlots[i].IsAlly = isAlly;
			}
		}

		public static bool IsAllySlot(MatchType matchType, int playerIndexA, int playerIndexB)
		{
			// Seats are paired by integer division by 2, so seats 0 and 1 are one team and seats 2
			// and 3 another. Every other match type has no allies.
			return matchType == MatchType.TwoHG && playerIndexA / 2 == playerIndexB / 2;
		}

		public bool IsEmpty
		{
			get
			{
				foreach (ChallengeSlot slot in ChallengeSlots)
				{
					if (slot.Other.AccountId != DBID.Invalid)
					{
						return false;
					}
				}
				return true;
			}
		}

		public bool CanAutoBegin
		{
			get
			{
				string error;
				// Readiness needs the ally rule to pass, and then every slot, ally or not, must be
				// filled and accepted.
				if (ValidateChallenge(out error))
				{
					foreach (ChallengeSlot slot in ChallengeSlots)
					{
						if (slot.Other.AccountId == DBID.Invalid
							|| !slot.Accepted)
						{
							return false;
						}
					}
					return true;
				}
				
				return false;
			}
		}

		public bool ValidateChallenge(out string error)
		{
			// Fails only when some non-ally has joined and accepted while an ally slot is empty or
			// unaccepted. A challenge in which nobody has accepted passes.
			bool hasAllAlliesAccepted = true;
			bool hasNonAlliesAccepted = false;
			foreach (ChallengeSlot slot in ChallengeSlots)
			{
				if (slot.IsAlly)
				{
					if (slot.Other.AccountId == DBID.Invalid ||
						!slot.Accepted)
						hasAllAlliesAccepted = false;
				}
				else
				{
					if (slot.Other.AccountId != DBID.Invalid &&
						slot.Accepted)
						hasNonAlliesAccepted = true;
				}
			}
			if (hasNonAlliesAccepted && !hasAllAlliesAccepted)
			{
				error = "ChallengeError_AllyRequired";
				return false;
			}
			error = string.Empty;
			return true;
		}

		public bool TryGetOther(DBID otherId, out ChallengeSlot challengeSlot)
		{
			int slotIndex = findSlotIndex(otherId);
			if (slotIndex != -1 && ChallengeSlots[slotIndex].Other.AccountId != DBID.Invalid)
			{
				challengeSlot = ChallengeSlots[slotIndex];
				return true;
			}
			else
			{
				challengeSlot = default;
				return false;
			}
		}

		private int findSlotIndex(DBID otherId)
		{
			for (int i = 0; i < ChallengeSlots.Length; ++i)
			{
				// Empty slots are skipped, so a lookup for DBID.Invalid returns -1 instead of
				// matching the first empty slot.
				if (ChallengeSlots[i].Other.AccountId != DBID.Invalid &&
				    ChallengeSlots[i].Other.AccountId == otherId)
				{
					return i;
				}
			}
			return -1;
		}

		public bool Add(SocialAction challengeAction, NameIdPair other)
		{
			// A player already in any slot is refused, so one account never takes two seats.
			if (ContainsOther(other.AccountId))
			{
				return false;
			}

			// Only the ally action looks for ally slots; any other action takes the first empty
			// non-ally slot. False is returned when that side is full.
			bool isAllyChallenge = challengeAction == SocialAction.Challenge2v2Ally;
			for (int i = 0; i < ChallengeSlots.Length; ++i)
			{
				if (ChallengeSlots[i].Other.AccountId == DBID.Invalid &&
				    ChallengeSlots[i].IsAlly == isAllyChallenge)
				{
					ChallengeSlots[i].Other = other;
					return true;
				}
			}

			return false;
		}

		public bool Accept(DBID otherId)
		{
			int slotIndex = findSlotIndex(otherId);
			if (slotIndex != -1)
			{
				ChallengeSlots[slotIndex].Accepted = true;
				return true;
			}
			return false;
		}

		public bool Remove(DBID otherId)
		{
			int slotIndex = findSlotIndex(otherId);
			if (slotIndex != -1)
			{
				// Clears the player and the Accepted flag.
				ChallengeSlots[slotIndex].Other = default;
				ChallengeSlots[slotIndex].Accepted = false;
				return true;
			}
			return false;
		}

		public bool ContainsOther(DBID otherId)
		{
			int slotIndex = findSlotIndex(otherId);
			return (slotIndex != -1);
		}
	}
}
