using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Built by CardDatabase.PostProcess: every card goes through PostProcess(CardData), then the
	/// RelicDb entries through PostProcess(RelicDatabase). The default path and power are the relics
	/// named DefaultPath and DefaultPower (else the first path and power listed in RelicDb).
	/// </summary>
	public class RelicsData
	{
		public const string DefaultPathName = "DefaultPath";
		public const string DefaultPowerName = "DefaultPower";

		public Dictionary<GUID, RelicData> ByCardGuid = new Dictionary<GUID, RelicData>();
		public List<CardData> Paths = new List<CardData>();
		public List<CardData> Powers = new List<CardData>();
		public CardData DefaultPath;
		public CardData DefaultPower;

		private readonly Dictionary<string, CardData> relicCardsByName = new Dictionary<string, CardData>();

		public void PostProcess(CardData card)
		{
			if (card == null)
				return;
			if (card.type == CardType.Path)
				Paths.Add(card);
			else if (card.type == CardType.Power)
				Powers.Add(card);
			else
				return;
			if (!string.IsNullOrEmpty(card.name))
				relicCardsByName[card.name] = card;
		}

		public void PostProcess(RelicDatabase relicdb)
		{
			if (relicdb == null || relicdb.data == null)
				return;
			CardData firstPath = null;
			CardData firstPower = null;
			foreach (var relic in relicdb.data)
			{
				if (relic == null || string.IsNullOrEmpty(relic.cardname))
					continue;
				if (!XDebug.Verify(relicCardsByName.TryGetValue(relic.cardname, out var card), "RelicDb entry {0} names no path or power card", relic.cardname))
					continue;
				ByCardGuid[card.guid] = relic;
				if (card.type == CardType.Path)
				{
					if (firstPath == null)
						firstPath = card;
					if (relic.cardname == DefaultPathName)
						DefaultPath = card;
				}
				else
				{
					if (firstPower == null)
						firstPower = card;
					if (relic.cardname == DefaultPowerName)
						DefaultPower = card;
				}
			}
			if (DefaultPath == null)
				DefaultPath = firstPath;
			if (DefaultPower == null)
				DefaultPower = firstPower;
		}

		public RelicData GetRelicData(GUID cardGuid)
		{
			return ByCardGuid.TryGetValue(cardGuid, out var data) ? data : null;
		}

		public bool IsDefaultRelic(GUID cardGuid)
		{
			return (DefaultPath != null && DefaultPath.guid == cardGuid) || (DefaultPower != null && DefaultPower.guid == cardGuid);
		}

		/// <summary>The relics every player owns from the start: the default path and power.</summary>
		public IEnumerable<GUID> GetDefaultUnlocked()
		{
			if (DefaultPath != null)
				yield return DefaultPath.guid;
			if (DefaultPower != null)
				yield return DefaultPower.guid;
		}

		/// <summary>
		/// A deck always plays with one path and one power: each of the two that the list lacks is
		/// filled with the default relic of that type. The list is created when null.
		/// </summary>
		public static void CheckDefaultEquippedPlayerModifiers(ref List<GUID> playerModifiers)
		{
			var cardDatabase = CardDatabase.Instance;
			var relics = cardDatabase.Relics;
			if (!XDebug.Verify(relics != null))
				return;
			bool hasPath = false;
			bool hasPower = false;
			if (playerModifiers != null)
			{
				foreach (var guid in playerModifiers)
				{
					var data = cardDatabase.GetCardData(guid, "");
					if (data == null)
						continue;
					hasPath |= data.type == CardType.Path;
					hasPower |= data.type == CardType.Power;
				}
			}
			if (!hasPath && relics.DefaultPath != null)
				XList.GetAndCreateIfNull(ref playerModifiers).Add(relics.DefaultPath.guid);
			if (!hasPower && relics.DefaultPower != null)
				XList.GetAndCreateIfNull(ref playerModifiers).Add(relics.DefaultPower.guid);
		}
	}
}
