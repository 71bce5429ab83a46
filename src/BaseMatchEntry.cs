/*
 * Holds one match record: its game id, players, result and time. A Result of int.MinValue marks a
 * match that is still live, and only the gameId constructor sets that value. Subclasses call
 * InternalClone to copy the fields into a clone, which gets a new Players array holding copies of
 * the struct elements.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public abstract class BaseMatchEntry
	{
		public struct Player
		{
			public CachedPlayerName CachedPlayerName;

			public GUID Pic;

			public int RP;

			public bool IsMob => CachedPlayerName.AccountId.IsMob;

			public GUID Portrait
			{
				get
				{
					if (IsMob)
					{
						MobData mobData = MTSingleton<WorldDatabase>.Instance.TryGetMob(Pic);
						if (mobData != null)
						{
							return mobData.portrait;
						}
					}
					return Pic;
				}
			}

			public Player(MatchType matchType, DBID id, GUID mobGuid, GUID pic, string name, int rp, int level)
			{
				if (matchType == MatchType.Gauntlet)
				{
					// Gauntlet entries store the level negated in RP, so level 5 gives an RP of
					// -5.
					rp = -level;
				}
				CachedPlayerName = default(CachedPlayerName);
				CachedPlayerName.AccountId = id;
				// A mob with a valid mob GUID keeps that GUID in Pic and no name. Portrait later
				// maps it to the mob's portrait, or returns Pic if the mob is unknown.
				if (id.IsMob && mobGuid != GUID.Invalid)
				{
					Pic = mobGuid;
					CachedPlayerName.Name = null;
				}
				else
				{
					Pic = pic;
					CachedPlayerName.Name = name;
				}
				RP = rp;
			}
		}

		public DBID GameId;

		public Player[] Players;

		public int Result;

		public DateTime Time;

		public const int WinLoseMagic = 10000;

		public bool IsLive => Result == int.MinValue;

		protected BaseMatchEntry()
		{
		}

		protected BaseMatchEntry(DBID gameId)
		{
			GameId = gameId;
			Result = int.MinValue;
		}

		protected void InternalClone(BaseMatchEntry clone)
		{
			clone.GameId = GameId;
			if (Players != null)
			{
				clone.Players = new Player[Players.Length];
				for (int i = 0; i < Players.Length; i++)
				{
					clone.Players[i] = Players[i];
				}
			}
			clone.Result = Result;
			clone.Time = Time;
		}
	}
}
