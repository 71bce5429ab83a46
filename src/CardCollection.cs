#region Imports

using System;
using System.Collections;
using System.Collections.Generic;

using BrisaTec;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using static BrisaTec.XDebug;
using static BrisaTec.Util.XTime;
using static BrisaTec.Util.XMath;
using static BrisaTec.Util.DictionaryExtensions;
using static BrisaTec.Ccg.GameDatabase;

#endregion

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A player's owned cards, keyed by card GUID, with one generated DBID per owned copy. The
	/// count field is not serialized and is rebuilt from Cards after JSON load.
	/// </summary>
	[Serializable]
	public class CardCollection : ICardCollection, IEnumerable<KeyValuePair<GUID,uint>>, IJsonSerializeReceiver
	{
		#region JSON serialized variables

		/// <summary>
		/// An entry may hold a null or empty list after load; readers skip such entries and
		/// updateCount removes them.
		/// </summary>
		public Dictionary<GUID,List<DBID>> Cards;
		public HashSet<GUID>               IsNew;
		public List<OpNode>                Ops;

		#endregion

		/// <summary>
		/// Cached total of all copies. AddCard, RemoveCard and Clear keep it in step with Cards,
		/// and updateCount recomputes it.
		/// </summary>
		[NonSerialized] protected uint count;

		public virtual ICardCollection Clone()
		{
			var clone = new CardCollection();
			this.copy(clone);
			return clone;
		}
		/// <summary>
		/// Copies IsNew and Ops only when Cards is non-null, so a source with null Cards yields a
		/// clone with null IsNew and Ops and a zero count. Empty per-card lists are dropped from
		/// the copy.
		/// </summary>
		protected void copy(CardCollection clone)
		{
			if (Cards!=null) 
			{
				clone.Cards = new Dictionary<GUID, List<DBID>>();
				foreach (var pair in Cards)
				{
					var l = pair.Value;
					if (l!=null && l.Count>0)
						clone.Cards.Add(pair.Key, new List<DBID>(l));
				}

				clone.count = this.count;
				if (IsNew!=null && IsNew.Count>0)
					clone.IsNew = new HashSet<GUID>(this.IsNew);

				// The OpNode elements are structs, so the new list holds copies and later edits to
				// either list don't touch the other.
				clone.Ops = Ops!=null ? new List<OpNode>(this.Ops) : new List<OpNode>();
			}
		}

		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
			// Ops older than the crafting ops window are dropped before saving, so they never
			// reach the stored JSON.
			this.pruneOps();
		}
		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			// Recomputing the count also strips empty entries and GUIDs unknown to the card
			// database.
			this.updateCount();

			// pruneOps and AddOp both rely on Ops being in ascending time order.
			if (Ops!=null)
				Ops.Sort((a,b) => {return a.Time.CompareTo(b.Time);});
		}

		/// <summary>
		/// Yields copy counts per GUID and skips null or empty lists, so every yielded count is at
		/// least one.
		/// </summary>
		public IEnumerator<KeyValuePair<GUID,uint>> GetEnumerator()
		{
			if (Cards!=null) foreach (var pair in Cards) 
			{
				var guid = pair.Key;
				var l    = pair.Value;
				if (l!=null && l.Count>0)
					yield return new KeyValuePair<GUID,uint>(guid, (uint)l.Count);
			}
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		#region ICardCollection implementation

		public uint Count
		{
			get {return this.count;}
		}

		public uint GetCardCount(GUID cardguid)
		{
			if (Cards==null) return 0;

			List<DBID> l = null;
			if (!Cards.TryGetValue(cardguid, out l) || l.Count<=0)
				return 0;

			return (uint)l.Count;
		}
		/// <summary>
		/// Sums the copies of every variant GUID the database reports for this card.
		/// </summary>
		public uint GetCardCountAllVariants(GUID cardguid)
		{
			if (Cards==null) return 0;

			uint numcards = 0;
			var variants = CardDatabase.Instance.GetAllCardVariants(cardguid);
			foreach (var variantguid in variants)
				numcards += this.GetCardCount(variantguid);

			return numcards;
		}
		public bool GetIsNew(GUID cardguid)
		{
			return IsNew!=null && IsNew.Contains(cardguid);
		}
		public void SetIsNew(GUID cardguid, bool value)
		{
			if (value)
			{
				if (IsNew==null) IsNew = new HashSet<GUID>();
				IsNew.Add(cardguid);
			}
			else
			{
				if (IsNew!=null) IsNew.Remove(cardguid);
			}
		}
		/// <summary>
		/// Returns true only if some card was marked new, so the caller knows the change needs
		/// pushing.
		/// </summary>
		public bool ClearNew()
		{
			var needsPush = false;
			if (IsNew!=null)
			{
				needsPush = IsNew.Count>0;
				IsNew = null;
			}

			return needsPush;
		}

		public bool AddCard(GUID cardguid, uint num)
		{
			return this.addCardInternal(cardguid, num);
		}
		/// <summary>
		/// A wild card allows 1 to 10 copies per call and any other card 1 to 4. Each copy gets its
		/// own DBID.
		/// </summary>
		bool addCardInternal(GUID cardguid, uint num)
		{
			var card = CardDatabase.Instance.GetCardData(cardguid, "DbCardCollection::AddCard");
			if (!Verify(card!=null))
				return false;

			// zero is not allowed, we also don't allow any more than 10 of a wild card
			if (!Verify(num>0 && (num<=4 || (card.type==CardType.Wild && num<=10))))
				return false;

			GetOrCreate(ref Cards);
			List<DBID> cardList = null;
			if (!Cards.TryGetValue(cardguid, out cardList))
			{
				cardList = new List<DBID>();
				Cards.Add(cardguid, cardList);
			}

			for (uint i=0; i<num; ++i)
				cardList.Add(DBID.Generate(DBID.Class.Card));
			
			count += num;
			return true;
		}

		public bool RemoveCard(GUID cardguid, uint num)
		{
			if (Cards==null || num<=0)
				return false;

			List<DBID> l = null;
			if (!Cards.TryGetValue(cardguid, out l))
				return false;

			var numRemoved = false;
			// Removes copies from the end of the list and stops early if the list runs out. Asking
			// for 5 of 3 removes 3 and returns true.
			for (var i=0; l.Count>0 && i<num; ++i)
			{
				l.RemoveAt(l.Count-1);
				--count;
				numRemoved = true;
			}

			// Empty lists are removed so enumeration and UniqueCount never see a zero-count key.
			if (l.Count==0)
				Cards.Remove(cardguid);

			return numRemoved;
		}

		/// <summary>
		/// IsNew and Ops are left as they are.
		/// </summary>
		public void Clear()
		{
			if (Cards!=null) Cards.Clear();
			count = 0;
		}

		#endregion

		/// <summary>
		/// Returns the number of cards in the collection, organized by set and rarity.  Typically used
		/// for calculating completion progress.
		/// </summary>
		/// <returns>
		/// For each set, an array of four uints where each index is the count of cards with that rarity.
		/// </returns>
		public Dictionary<CardSet,uint[]> GetCompletionCount()
		{
			Dictionary<CardSet,uint[]> retVal = new Dictionary<CardSet, uint[]>();

			// There could be multiple versions of the same card of the same set and rarity so we need to
			// calculate our count that way.
			var guidCounts = new Dictionary<GUID,uint>();
			// Hidden cards and types at or above Brand are not counted. Every variant adds to its
			// base card, capped at the per-deck maximum for its rarity. For example, 3 copies of a
			// variant plus 2 of another with a max of 2 count as 2.
			if (Cards!=null) foreach (var cardPair in Cards)
			{
				var guid   = cardPair.Key;
				var amount = (uint)(cardPair.Value!=null ? cardPair.Value.Count : 0);

				// If it's null, we eat it in non-debug builds because we don't want really need the app to
				// crash or throw errors in production
				var baseCardData = CardDatabase.Instance.GetCardData(guid);
				if (!Verify(baseCardData!=null) || baseCardData.Hide || baseCardData.type>=CardType.Brand)
					continue;

				var baseCardGuid = CardDatabase.Instance.GetBaseCard(guid);
				var rarity       = baseCardData.rarity;

				uint curCount = 0;
				if (guidCounts.TryGetValue(baseCardGuid, out curCount))
					guidCounts[baseCardGuid] = Min((curCount+amount), GameDatabase.GetMaxCountInDeckByRarity(rarity));
				else
					guidCounts.Add(baseCardGuid, Min(amount, GameDatabase.GetMaxCountInDeckByRarity(rarity)));
			}

			foreach (var guidPair in guidCounts)
			{
				var guid   = guidPair.Key;
				var amount = guidPair.Value;

				var cardData = CardDatabase.Instance.GetCardData(guid);

				// Should never be null, so catch it in debug builds and ignore it in production
				if (!Verify(cardData!=null))
					continue;

				var setType = cardData.set;
				uint[] rarities;
				if (!retVal.TryGetValue(setType, out rarities))
					retVal[setType] = rarities = new uint[4];

				// The rarity index must fall in 0..3 to fit the four-slot array; anything else is
				// skipped.
				var index = (int)cardData.rarity;
				// Should never fail, so catch it in debug builds and ignore it in production
				if (Verify((uint)index<4 && index<rarities.Length))
					rarities[index] += amount;
			}

			return retVal;
		}

		/// <summary>
		/// Counts distinct base cards, so variants of one card count once. This is worked out again
		/// on every read.
		/// </summary>
		public uint UniqueCount
		{
			get
			{
				var s = new HashSet<GUID>();
				if (Cards!=null) foreach (var pair in Cards)
				{
					var guid = pair.Key;
					var l    = pair.Value;
					if (l!=null && l.Count>0)
					{
						var baseGUID = CardDatabase.Instance.GetBaseCard(guid);
						s.Add(baseGUID);
					}
				}

				return (uint)s.Count;
			}
		}

		/// <summary>
		/// Removes from the front until it reaches the first op still inside the window. This
		/// relies on Ops being sorted by time.
		/// </summary>
		void pruneOps()
		{
			if (Ops!=null)
			{
				var now = XTime.Seconds;
				for(var i=0; i<Ops.Count;)
				{
					var node = Ops[i];
					if (now-node.Time<=Globals.CraftingOpsWindow) break;
					Ops.RemoveAt(i);
				}
			}
		}
		uint updateCount()
		{
			count = 0;
			if (Cards!=null) 
			{
				List<GUID> invalidTypes = null;
				foreach (var pair in Cards)
				{
					var l = pair.Value;
					if (l==null || l.Count==0)
					{
						XList.GetAndCreateIfNull(ref invalidTypes).Add(pair.Key);
						continue;
					}
					var guid = pair.Key;
					if (CardDatabase.Instance.GetCardData(guid, "DbCardCollection::updateCount") == null)
					{
						XList.GetAndCreateIfNull(ref invalidTypes).Add(guid);
						continue;
					}

					count += (uint)l.Count;
				}

				if (invalidTypes!=null)
					foreach (var t in invalidTypes)
						Cards.Remove(t);
			}

			return count;
		}

		public bool SetCardCount(GUID cardguid, uint num)
		{
			if (!Verify(CardDatabase.Instance.GetCardData(cardguid, "DbCardCollection::SetMax")!=null))
				return false;

			var curcount = GetCardCount(cardguid);
			// Returns false when nothing changes, so true means the count was adjusted.
			if (curcount==num) return false;

			// A large increase can still fail, since AddCard rejects more than 4 copies at once
			// for a non-wild card.
			if (curcount<num) AddCard(cardguid, (num-curcount));
			else RemoveCard(cardguid, (curcount-num));

			return true;
		}

		public void AddOp(CardOp op, GUID guid, int amt, long time=-1)
		{
			if (time<0) time = XTime.Seconds;

			if (Ops==null)
				Ops = new List<OpNode>();

			// Times are clamped to be no earlier than the last op, which keeps Ops sorted for
			// pruneOps.
			if (Ops.Count>0)
			{
				var lastOp = Ops[Ops.Count-1];
				if (time<lastOp.Time)
					time = lastOp.Time;
			}

			var node = new OpNode(op, guid, amt, time);
			Ops.Add(node);
		}
		public struct OpNode
		{
			public CardOp Op;
			public GUID   Guid;
			public int    Amt;
			public long   Time;

			public OpNode(CardOp op, GUID guid, int amt, long time)
			{
				this.Op   = op;
				this.Guid = guid;
				this.Amt  = amt;
				this.Time = time;
			}
		}
		/// <summary>
		/// Returns the index of the first matching op, its amount and the undo time left, or (-1,
		/// 0, zero) if none is found. The normal undo window applies, or the card's
		/// CraftingUndoMin..Max campaign range when the op falls in it and predates the patch. The
		/// time returned is always capped by what remains of the ops window.
		/// </summary>
		public STuple<int,int,TimeSpan> FindOp(CardOp seek, CardData carddata, long bufferSeconds=0, long patchTimeSeconds=0)
		{
			// destroy and creating the same op over and over resets your undo time after the usual op window. 
			// allows card destroy/create to be used for an infinite amount of time if successfully reset indefinitely.

			if (carddata!=null && Ops!=null && Ops.Count>0)
			{
				var now = XTime.Seconds;
				for (var i=0; i<Ops.Count; ++i)
				{
					var node = Ops[i];
					if (node.Op!=seek || node.Guid!=carddata.guid)
						continue;

					var freeUndo  = false;
					var freeTime  = 0L;

					// Find if we have the regular usual undo
					var usualUndoRemaining = Globals.CraftingUndoWindow-(now-node.Time);
					// bufferSeconds gives extra slack, so an op just past the window still counts.
					if (usualUndoRemaining+bufferSeconds>0)
					{
						freeUndo  = true;
						freeTime  = Math.Max(freeTime,usualUndoRemaining);
					}
					
					if (carddata.CraftingUndoMin!=0L 
						&& carddata.CraftingUndoMax>carddata.CraftingUndoMin
						&& node.Time>=carddata.CraftingUndoMin 
						&& node.Time<=(carddata.CraftingUndoMax+bufferSeconds)
					)
					{
						// The campaign window applies only if the patch time comes before the
						// range start or the op came before the patch.
						if (patchTimeSeconds<carddata.CraftingUndoMin || node.Time<patchTimeSeconds)
						{
							var campUndoRemaining  = Globals.CraftingOpsWindow-(now-node.Time);
							freeUndo  = true;
							freeTime  = Math.Max(freeTime,campUndoRemaining);
						}
					}

					if (freeUndo)
					{
						freeTime = Math.Min(Globals.CraftingOpsWindow-(now-node.Time), freeTime);
						return new STuple<int,int,TimeSpan>(i, node.Amt, TimeSpan.FromSeconds(freeTime));
					}
				}
			}

			return new STuple<int,int, TimeSpan>(-1,0, TimeSpan.Zero);
		}
		public void RemoveOp(int opindex)
		{
			// A negative opindex gets past this check and would throw in RemoveAt, so callers pass
			// only indexes from FindOp that are zero or more.
			if (Ops!=null && Ops.Count>opindex)
			{
				Ops.RemoveAt(opindex);
			}
		}

		public class ErrorReport
		{
			public bool FatalError;
			public string ReturnErrorStr;
			public string LogErrorStr;
		}

		/// <summary>
		/// Undoing a recent unmake refunds its recorded amount. Otherwise the normal make cost is
		/// returned.
		/// </summary>
		public static int GetMakeAmountWithUndo(GameSettings gameSettings, CardCollection collection, CardData carddata, out int opindex, out ErrorReport errorReport, out TimeSpan timeRemaining, long bufferSeconds=0)
		{
			errorReport = null;

			if (collection!=null)
			{
				var patchTimeSeconds = XTime.DateTimeToTimestampSeconds(gameSettings.GetPatchTime());
				var tt = collection.FindOp(CardOp.Unmake, carddata, bufferSeconds, patchTimeSeconds);
				opindex       = tt.Item1;
				timeRemaining = tt.Item3;
				if (opindex>=0 && tt.Item2>0)
					return tt.Item2;
			}

			opindex = -1;
			timeRemaining = TimeSpan.Zero;
			return GetMakeAmount(gameSettings, carddata, out errorReport);
		}
		/// <summary>
		/// Checks in order: undo of a recent make, then a free unmake during the promo window, then
		/// the normal unmake value.
		/// </summary>
		public static int GetUnmakeAmountWithUndo(GameSettings gameSettings, CardCollection collection, CardData carddata, out int opindex, out ErrorReport errorReport, out TimeSpan timeRemaining, long bufferSeconds=0)
		{
			errorReport = null;

			if (collection!=null)
			{
				var patchTimeSeconds = XTime.DateTimeToTimestampSeconds(gameSettings.GetPatchTime());
				var freeUnmakeEndUtc = gameSettings.GetCraftFreeUnmakeEndTime();

				var tt = collection.FindOp(CardOp.MakeEss, carddata, bufferSeconds, patchTimeSeconds);
				opindex       = tt.Item1;
				timeRemaining = tt.Item3;
				if (opindex>=0 && tt.Item2>0)
					return tt.Item2;

				if (DateTime.UtcNow<=freeUnmakeEndUtc && carddata.FreeCraftingUndo)
				{
					// this card is eligable for a free undo

					var numCardsToCheckForFreeUnmake = (long)collection.GetCardCount(carddata.guid);
					var maxCardsInDeck = GameDatabase.GetMaxCountInDeckByRarity(carddata.rarity);
					// Copies made with wild, and copies made with essence after the patch, are
					// subtracted. Any copies left over were owned earlier and can be unmade for
					// their full make cost.
					if (numCardsToCheckForFreeUnmake<=maxCardsInDeck)
					{
						// now go and subtract from the tally if we have any created or destroyed ops

						var opsCount  = collection.Ops!=null ? collection.Ops.Count : 0;
						for (var i=0; i<opsCount; ++i)
						{
							var node = collection.Ops[i];
							if (node.Guid!=carddata.guid)
								continue;
							
							if (node.Op==CardOp.MakeWild)
							{
								--numCardsToCheckForFreeUnmake;
								continue;
							}
							if (node.Op==CardOp.MakeEss)
							{
								if (node.Time>patchTimeSeconds)
									--numCardsToCheckForFreeUnmake;
								continue;
							}
						}

						// if we have left over ess cards, they are up for grabs for the free unmake 

						if (numCardsToCheckForFreeUnmake>0)
						{
							// we don't edit the ops list from here. Its a read only investigation. 
							opindex       = -1;
							timeRemaining = TimeSpan.Zero;
							// Refunds the make cost rather than the unmake value. Ops are not
							// changed here.
							return GetMakeAmount(gameSettings, carddata, out errorReport);
						}					
					}
				}
			}

			opindex = -1;
			timeRemaining = TimeSpan.Zero;
			return GetUnmakeAmount(gameSettings, carddata, out errorReport);
		}

		/// <summary>
		/// Makes one copy of a card for the player, as the server does, and returns the error or null: no
		/// more copies than a deck may hold (wildcards aside), a wildcard only for a plain card (its own
		/// mana type's, else the Clear one), a prestige upgrade paid with mythril from a base copy, else
		/// essence (making a card just broken down costs what it gave: the undo the panel shows).
		/// </summary>
		public static string Make(PlayerData player, GameSettings gameSettings, GUID cardGuid, bool useWild, bool prestigeUpgrade)
		{
			var cardDb = MTSingleton<CardDatabase>.Instance;
			CardData cardData = cardDb.GetCardData(cardGuid);
			CardCollection collection = player.Collection;
			if (cardData == null || collection == null)
				return "InvalidCard";
			uint owned = collection.GetCardCount(cardGuid);
			if (cardData.type != CardType.Wild && owned >= GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity))
				return "MaxCardsOwned";
			if (useWild)
			{
				GUID wild = GUID.Invalid;
				if (cardData.type != CardType.Wild && !cardData.IsVanity)
				{
					foreach (GUID candidate in new[] { cardDb.GetWildCardToCraft(cardData), cardDb.GetWildCard(cardData.set, cardData.rarity, ManaType.Clear) })
					{
						if (candidate.IsValid && collection.GetCardCount(candidate) > 0)
						{
							wild = candidate;
							break;
						}
					}
				}
				if (!wild.IsValid)
					return "NotEnoughWildcards";
				collection.SetCardCount(wild, collection.GetCardCount(wild) - 1);
				collection.AddOp(CardOp.MakeWild, cardGuid, 1);
			}
			else if (prestigeUpgrade)
			{
				int cost = cardData.IsVanity ? GetPrestigeUpgradeAmount(gameSettings, cardData, out _) : 0;
				GUID baseGuid = cardDb.GetBaseCard(cardGuid);
				uint baseCount = baseGuid.IsValid && baseGuid != cardGuid ? collection.GetCardCount(baseGuid) : 0;
				if (cost <= 0 || baseCount == 0)
					return "CannotCraft";
				if (cost > player.Premium)
					return "NotEnoughMythril";
				player.Premium -= cost;
				collection.SetCardCount(baseGuid, baseCount - 1);
				collection.AddOp(CardOp.Upgrade, cardGuid, cost);
			}
			else
			{
				int opindex;
				int cost = GetMakeAmountWithUndo(gameSettings, collection, cardData, out opindex, out _, out _);
				if (cost <= 0)
					return "CannotCraft";
				if (cost > player.Essence)
					return "NotEnoughEssence";
				player.Essence -= cost;
				// An undo cancels the break-down it reverses; a plain make can itself be undone.
				if (opindex >= 0)
					collection.RemoveOp(opindex);
				else
					collection.AddOp(CardOp.MakeEss, cardGuid, cost);
			}
			collection.SetCardCount(cardGuid, owned + 1);
			return null;
		}

		/// <summary>Every copy past a deck's limit, a card each with the essence its extra copies give (auto-unmake); count is the number of copies.</summary>
		public List<AutoUnmake_FeCl.Info> GetExcessCopies(GameSettings gameSettings, out int count)
		{
			var cards = new List<AutoUnmake_FeCl.Info>();
			count = 0;
			foreach (KeyValuePair<GUID, uint> pair in this)
			{
				CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(pair.Key, string.Empty);
				if (cardData != null && pair.Value > GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity))
				{
					int excess = (int)(pair.Value - GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity));
					count += excess;
					cards.Add(new AutoUnmake_FeCl.Info(pair.Key, GetUnmakeAmount(gameSettings, cardData, out _) * excess));
				}
			}
			return cards;
		}

		/// <summary>Breaks down one copy of a card for its essence, as the server does (a copy just made gives back what it cost); returns the error or null.</summary>
		public static string Unmake(PlayerData player, GameSettings gameSettings, GUID cardGuid)
		{
			CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
			CardCollection collection = player.Collection;
			uint count = collection != null ? collection.GetCardCount(cardGuid) : 0;
			if (cardData == null || count == 0)
				return "InvalidCard";
			int opindex;
			int value = GetUnmakeAmountWithUndo(gameSettings, collection, cardData, out opindex, out _, out _);
			if (value <= 0)
				return "CannotUnmake";
			collection.SetCardCount(cardGuid, count - 1);
			if (opindex >= 0)
				collection.RemoveOp(opindex);
			else
				collection.AddOp(CardOp.Unmake, cardGuid, value);
			player.Essence += value;
			return null;
		}

		public static int GetMakeAmount(GameSettings gameSettings, CardData cardData, out ErrorReport errorReport)
		{
			errorReport = null;

			var rarityData = BrisaTec.Util.MTSingleton<WorldDatabase>.Instance.GetRarityData(cardData.rarity);
			if (!Verify(rarityData!=null))
			{
				errorReport = new ErrorReport {
					FatalError     = true,
					ReturnErrorStr = "Invalid card",
					LogErrorStr    = "Null rarity data in GetMakeAmount().",
				};
				return 0;
			}
			
			var multipliers = gameSettings.CraftingMakeMultipliers;
			var makeMultiplier = (multipliers!=null && multipliers.Length>(int)cardData.rarity) ? multipliers[(int)cardData.rarity] : 0;

			if (cardData.IsVanity)
			{
				var vanityMultipliers = gameSettings.CraftingMakeVanityMultipliers;
				makeMultiplier *= (vanityMultipliers!=null && vanityMultipliers.Length>(int)cardData.rarity) ? vanityMultipliers[(int)cardData.rarity] : 1;
			}

			// A multiplier of 0.25 or less, including the 0 used when none is configured, counts
			// as disabled.
			if (makeMultiplier<=0.25f)
			{
				errorReport = new ErrorReport
				{
					FatalError = false,
					ReturnErrorStr = "Making cards is disabled",
					LogErrorStr = "Making cards is disabled in GetMakeAmount().",
				};
				return 0;
			}

			// Truncates toward zero. For example, a make of 100 times 1.5 gives 150.
			return Max((int)(rarityData.make*makeMultiplier), 0);
		}
		public static int GetUnmakeAmount(GameSettings gameSettings, CardData cardData, out ErrorReport errorReport)
		{
			errorReport = null;

			var rarityData = BrisaTec.Util.MTSingleton<WorldDatabase>.Instance.GetRarityData(cardData.rarity);
			if (!Verify(rarityData!=null))
			{
				errorReport = new ErrorReport {
					FatalError     = true,
					ReturnErrorStr = "Invalid card",
					LogErrorStr    = "Null rarity data in GetUnmakeAmount().",
				};
				return 0;
			}
			
			var multipliers = gameSettings.CraftingUnmakeMultipliers;
			var unMakeMultiplier = (multipliers!=null && multipliers.Length>(int)cardData.rarity) ? multipliers[(int)cardData.rarity] : 0;

			// A wild card's unmake multiplier is scaled by the wild multiplier; a missing entry
			// leaves it as it is.
			if (cardData.type==CardType.Wild)
			{
				var wildMultipliers = gameSettings.CraftingUnmakeWildMultipliers;
				unMakeMultiplier *= (wildMultipliers!=null && wildMultipliers.Length>(int)cardData.rarity) ? wildMultipliers[(int)cardData.rarity] : 1;
			}

			if (cardData.IsVanity)
			{
				var vanityMultipliers = gameSettings.CraftingUnmakeVanityMultipliers;
				unMakeMultiplier *= (vanityMultipliers!=null && vanityMultipliers.Length>(int)cardData.rarity) ? vanityMultipliers[(int)cardData.rarity] : 1;
			}

			if (unMakeMultiplier<=0.25f)
			{
				errorReport = new ErrorReport
				{
					FatalError = false,
					ReturnErrorStr = "Unmaking cards is disabled",
					LogErrorStr = "Unmaking cards is disabled in GetUnmakeAmount().",
				};
				return 0;
			}

			return Max((int)(rarityData.unmake*unMakeMultiplier), 0);
		}

		public static int GetPrestigeUpgradeAmount(GameSettings gameSettings, CardData cardData, out ErrorReport errorReport)
		{
			errorReport = null;

			var rarityData = BrisaTec.Util.MTSingleton<WorldDatabase>.Instance.GetRarityData(cardData.rarity);
			if (!Verify(rarityData!=null))
			{
				errorReport = new ErrorReport {
					FatalError     = true,
					ReturnErrorStr = "Invalid card",
					LogErrorStr    = "Null rarity data in GetPrestigeUpgradeAmount().",
				};
				return 0;
			}

			// Only vanity cards can be upgraded.
			if (!cardData.IsVanity)
			{
				errorReport = new ErrorReport {
					FatalError     = true,
					ReturnErrorStr = "Invalid card",
					LogErrorStr    = "Invalid prestige card in GetPrestigeUpgradeAmount().",
				};
				return 0;
			}
			
			var vanityMultipliers = gameSettings.CraftingUpgradeVanityMultipliers;
			var vanityMultiplier = (vanityMultipliers!=null && vanityMultipliers.Length>(int)cardData.rarity) ? vanityMultipliers[(int)cardData.rarity] : 0;

			if (vanityMultiplier<=0.25f)
			{
				errorReport = new ErrorReport
				{
					FatalError = false,
					ReturnErrorStr = "Making cards is disabled",
					LogErrorStr = "Making cards is disabled in GetPrestigeUpgradeAmount().",
				};
				return 0;
			}

			return Max((int)(rarityData.prestige*vanityMultiplier), 0);
		}
	}
}
