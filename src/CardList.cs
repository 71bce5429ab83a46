using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A multiset of cards: card guid to count. Persisted as {"Cards": {guid: {"CardGuid", "Count"}}}
	/// (see CardListVersioner). Entries never hold a count of 0.
	/// </summary>
	[Serializable]
	public class CardList : ICardCollection, IJsonSerializeReceiver
	{
		[Serializable]
		public class CardInfo
		{
			public GUID CardGuid;
			public uint Count;

			public CardInfo()
			{
			}

			public CardInfo(GUID cardGuid, uint count)
			{
				CardGuid = cardGuid;
				Count = count;
			}

			public override string ToString() => $"CardInfo({CardGuid} x{Count})";
		}

		public Dictionary<GUID, CardInfo> Cards = new Dictionary<GUID, CardInfo>();

		/// <summary>
		/// Cards marked new while the list is shown (for instance in the deck editor); not saved.
		/// </summary>
		[NonSerialized]
		private HashSet<GUID> isNew;

		/// <summary>
		/// Total number of cards, counting every copy.
		/// </summary>
		public uint Count
		{
			get
			{
				uint total = 0;
				if (Cards != null)
				{
					foreach (var info in Cards.Values)
						total += info.Count;
				}
				return total;
			}
		}

		/// <summary>
		/// Bit i is set when some card uses mana colour i (see CardData.ManaTypeAsFlags).
		/// </summary>
		public uint CardColorFlags
		{
			get
			{
				uint flags = 0;
				if (Cards == null || !CardDatabase.IsInstantiated)
					return flags;
				foreach (var info in Cards.Values)
				{
					var cardData = CardDatabase.Instance.GetCardData(info.CardGuid);
					if (cardData != null && cardData.ManaTypes != null)
						flags |= cardData.ManaTypeAsFlags;
				}
				return flags;
			}
		}

		/// <summary>
		/// Number of distinct card guids.
		/// </summary>
		public uint UniqueCount
		{
			get { return Cards != null ? (uint)Cards.Count : 0; }
		}

		public bool GetIsNew(GUID cardguid)
		{
			return isNew != null && isNew.Contains(cardguid);
		}

		public void SetIsNew(GUID cardguid, bool value)
		{
			if (value)
			{
				if (isNew == null)
					isNew = new HashSet<GUID>();
				isNew.Add(cardguid);
			}
			else if (isNew != null)
			{
				isNew.Remove(cardguid);
			}
		}

		/// <summary>
		/// True when some card was marked new.
		/// </summary>
		public bool ClearNew()
		{
			bool hadNew = isNew != null && isNew.Count > 0;
			isNew = null;
			return hadNew;
		}

		public ICardCollection Clone()
		{
			var clone = CloneCardList();
			if (isNew != null)
				clone.isNew = new HashSet<GUID>(isNew);
			return clone;
		}

		public uint GetCardCount(GUID cardguid)
		{
			CardInfo info;
			return Cards != null && Cards.TryGetValue(cardguid, out info) ? info.Count : 0;
		}

		/// <summary>
		/// Copies of the card counting every variant (art, vanity) of the same base card.
		/// </summary>
		public uint GetCardCountAllVariants(GUID cardguid)
		{
			if (!CardDatabase.IsInstantiated)
				return GetCardCount(cardguid);
			uint total = 0;
			bool any = false;
			foreach (var variant in CardDatabase.Instance.GetAllCardVariants(cardguid))
			{
				any = true;
				total += GetCardCount(variant);
			}
			return any ? total : GetCardCount(cardguid);
		}

		public bool AddCard(GUID cardguid, uint num = 1)
		{
			if (!XDebug.Verify(cardguid != GUID.Invalid, "CardList.AddCard: invalid guid"))
				return false;
			if (num == 0)
				return true;
			if (Cards == null)
				Cards = new Dictionary<GUID, CardInfo>();
			CardInfo info;
			if (Cards.TryGetValue(cardguid, out info))
			{
				if (info.Count > uint.MaxValue - num)
					return false;
				info.Count += num;
			}
			else
			{
				Cards.Add(cardguid, new CardInfo(cardguid, num));
			}
			return true;
		}

		/// <summary>
		/// Fails (changing nothing) when the list holds fewer than count copies.
		/// </summary>
		public bool RemoveCard(GUID cardguid, uint count = 1)
		{
			CardInfo info;
			if (Cards == null || !Cards.TryGetValue(cardguid, out info) || info.Count < count)
				return false;
			info.Count -= count;
			if (info.Count == 0)
				Cards.Remove(cardguid);
			return true;
		}

		public bool SetCardCount(GUID cardguid, uint num)
		{
			if (!XDebug.Verify(cardguid != GUID.Invalid, "CardList.SetCardCount: invalid guid"))
				return false;
			if (Cards == null)
				Cards = new Dictionary<GUID, CardInfo>();
			if (num == 0)
			{
				Cards.Remove(cardguid);
				return true;
			}
			CardInfo info;
			if (Cards.TryGetValue(cardguid, out info))
				info.Count = num;
			else
				Cards.Add(cardguid, new CardInfo(cardguid, num));
			return true;
		}

		public void Clear()
		{
			if (Cards != null)
				Cards.Clear();
		}

		/// <summary>
		/// Caps every count at what collection holds of that card; cards it lacks are removed.
		/// </summary>
		public void Prune(CardList collection)
		{
			if (Cards == null)
				return;
			var guids = new List<GUID>(Cards.Keys);
			foreach (var guid in guids)
			{
				uint owned = collection != null ? collection.GetCardCount(guid) : 0;
				if (owned < Cards[guid].Count)
					SetCardCount(guid, owned);
			}
		}

		public CardList CloneCardList()
		{
			var clone = new CardList();
			if (Cards != null)
			{
				foreach (var kvp in Cards)
					clone.Cards.Add(kvp.Key, new CardInfo(kvp.Value.CardGuid, kvp.Value.Count));
			}
			else
			{
				clone.Cards = null;
			}
			return clone;
		}

		public IEnumerator<KeyValuePair<GUID, uint>> GetEnumerator()
		{
			if (Cards == null)
				yield break;
			foreach (var kvp in Cards)
				yield return new KeyValuePair<GUID, uint>(kvp.Key, kvp.Value.Count);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
		}

		/// <summary>
		/// Rebuilds the keys from the entries and drops invalid or empty ones, so the list read
		/// back keeps its invariants.
		/// </summary>
		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			if (Cards == null)
			{
				Cards = new Dictionary<GUID, CardInfo>();
				return;
			}
			var entries = new List<CardInfo>(Cards.Values);
			Cards.Clear();
			foreach (var info in entries)
			{
				if (info == null || info.CardGuid == GUID.Invalid || info.Count == 0)
					continue;
				CardInfo existing;
				if (Cards.TryGetValue(info.CardGuid, out existing))
					existing.Count += info.Count;
				else
					Cards.Add(info.CardGuid, info);
			}
		}

		public override string ToString() => $"CardList({Cards?.Count ?? 0} cards, {Count} total)";
	}
}
