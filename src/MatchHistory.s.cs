using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Ranked variant of a match entry; Clone copies only what BaseMatchEntry.InternalClone copies,
	/// since this type adds no fields of its own.
	/// </summary>
	public class RnkMatchEntry : BaseMatchEntry
	{
		private RnkMatchEntry() {}
		public RnkMatchEntry(DBID gameId) : base(gameId) {}
		public RnkMatchEntry Clone() { RnkMatchEntry clone = new RnkMatchEntry(); InternalClone(clone); return clone; }
		protected void InternalClone(RnkMatchEntry clone) { base.InternalClone(clone); }
	}

	public class MatchEntry : BaseMatchEntry
	{
		public MatchType MatchType;
		private MatchEntry() {}
		public MatchEntry(DBID gameId, MatchType matchType) : base(gameId) { MatchType = matchType; }
	}

	/// <summary>
	/// Per-account list of recent matches, capped at MaxSize, with a lazily built GameId lookup
	/// that must stay in step with Matches.
	/// </summary>
	public class MatchHistory:
		IPersistenceData,
		ISequencedPersistenceData,
		IJsonSerializeReceiver,
		IEnumerable<MatchEntry>
	{
		public	long					PersistenceSequenceNumber;
		public	DBID					AccountId;
		public	List<MatchEntry>		Matches;

		private const int MaxSize = 100;
		/// <summary>
		/// Rebuilt from Matches by buildLookup when null, so it is never serialized; every add and
		/// remove must update both collections.
		/// </summary>
		[NonSerialized] private Dictionary<DBID, MatchEntry> lookup;	// cache only; build as needed

		#region property implementation

		long ISequencedPersistenceData.PersistenceSequenceNumber
		{
			get { return PersistenceSequenceNumber; }
			set { PersistenceSequenceNumber = value; }
		}

		public MatchEntry		this[int ii]		{ get { return Matches != null && Matches.IsValidIdx( ii ) ? Matches[ii] : null; } }
		public int				Count				{ get { return Matches != null ? Matches.Count : 0; } }

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		#endregion

		#region IEnumerable

		public IEnumerator<MatchEntry> GetEnumerator()
		{
			return Matches != null ? Matches.GetEnumerator() : IEnumerableExtensions.GetEmpty<MatchEntry>();
		}

		#endregion

		#region IJsonSerializeReceiver implementation

		public void OnBeforeJsonSerialize( OptionFlags flags )
		{}

		public void OnAfterJsonDeserialize( OptionFlags flags )
		{}

		#endregion

		private MatchHistory() {}
		public MatchHistory( DBID accountId ) { this.AccountId = accountId; }

		/// <summary>
		/// Returns false for puzzles or when the account is not a player in the setup; otherwise
		/// replaces any entry with the same game id by a fresh open one.
		/// </summary>
		public bool EnterGame( GameSetup gameSetup, DBID accountId, bool resume=false )
		{
			MatchType matchType = gameSetup.MatchType;

			// don't store puzzles
			if ( matchType == MatchType.Puzzle )
				return false;

			PlayerSetup playerSetup = gameSetup.GetPlayer( accountId );
			if ( ! XDebug.Verify( playerSetup != null ) )
				return false;

			buildLookup();

			DateTime timeOfStart = DateTime.MinValue;
			MatchEntry matchEntry = null;

			// if we are re-entering a game already in history, remove it after preserving some values
			if ( resume && this.lookup != null && this.lookup.TryGetValue( gameSetup.id, out matchEntry ) )
				timeOfStart = matchEntry.Time;

			// if gameId already exists, remove it before tacking on a new one - no duplicate gameids
			this.remove( gameSetup.id );

			// build a new entry
			matchEntry = new MatchEntry( gameSetup.id, playerSetup.MatchType ) { Players = new BaseMatchEntry.Player[ gameSetup.players.Count ] };

			for ( int ii = 0; ii < gameSetup.players.Count; ++ii )
			{
				PlayerSetup ps = gameSetup.players[ ii ];
				matchEntry.Players[ ii ] = new BaseMatchEntry.Player(
					ps.MatchType,
					ps.id,
					ps.mobGuid,
					ps.portrait,
					ps.name,
					ps.RP,
					ps.Level );
			}

			// for time, if we didn't resume and don't have a timeOfStart defined, use now
			matchEntry.Time = timeOfStart != DateTime.MinValue ? timeOfStart : DateTime.UtcNow;

			// treat it as still open
			matchEntry.Result = Int32.MinValue;

			addNew( matchEntry );

			return true;
		}

		/// <summary>
		/// Creates the entry if EnterGame never ran for this game, then sets this player's result
		/// and always refreshes the time.
		/// </summary>
		public bool RecordResult( GameResult gameResult, GameResultPlayer player )
		{
			MatchType matchType = gameResult.MatchType;

			// don't store puzzles
			if ( matchType == MatchType.Puzzle )
				return false;

			buildLookup();

			if ( this.lookup == null )
				this.lookup = new Dictionary<DBID, MatchEntry>();

			MatchEntry matchEntry = null;

			// if this existing matchEntry doesn't exist, create one
			if ( ! this.lookup.TryGetValue( gameResult.GameId, out matchEntry ) )
			{
				matchEntry = new MatchEntry( gameResult.GameId, gameResult.MatchType ) { Players = new BaseMatchEntry.Player[ gameResult.Players.Count ] };

				for ( int ii = 0; ii < gameResult.Players.Count; ++ii )
				{
					GameResultPlayer p = gameResult.Players[ ii ];
					matchEntry.Players[ ii ] = new BaseMatchEntry.Player(
						p.MatchType,
						p.AccountId,
						p.MobGuid,
						p.Portrait,
						p.Name,
						p.RP,
						p.Level
						);
				}

				addNew( matchEntry );
			}

			// set it to the result for this player
			if ( XDebug.Verify( gameResult.Players != null && player != null ) )
			{
				// use the RP value from the Rewards
				if ( player.Rewards != null && player.Rewards.rewards != null )
				{
					// The RP reward value, when present, wins over the win/loss fallback, even
					// when that value is zero.
					Rewards.Reward repRewards = player.Rewards.rewards.Find( ii => ii.type == Rewards.Type.RP );

					if ( repRewards != null )
						matchEntry.Result = repRewards.value.iValue;
				}

				// fall back to a constant +/- 10000 if no representative value is available
				if ( matchEntry.Result == Int32.MinValue )
					matchEntry.Result = player.IsWinner ? 10000 : player.IsLoser ? -10000 : 0;
			}

			// make sure to update the timestamp
			matchEntry.Time = DateTime.UtcNow;

			return true;
		}

		/// <summary>
		/// Order matters: pruning live entries of the same type first can free room, so the oldest
		/// finished entry is dropped only when still at MaxSize.
		/// </summary>
		private void addNew( MatchEntry matchEntry )
		{
			// just in case
			if ( this.Matches == null ) this.Matches = new List<MatchEntry>();
			if ( this.lookup == null ) this.lookup = new Dictionary<DBID, MatchEntry>();

			// remove any live entries of the same match type
			Prune( 1u << (int)matchEntry.MatchType );

			// if we have gone above our threshold, start removing from the other end
			if ( this.Matches.Count >= MaxSize )
				removeAt( 0 );

			// add it & add to our lookup too
			this.Matches.Add( matchEntry );
			// Dictionary.Add throws on a duplicate key, so callers must remove an existing entry
			// with the same GameId first.
			this.lookup.Add( matchEntry.GameId, matchEntry );
		}

		// newest first
		public List<MatchEntry> GetSortedByTime()
		{
			if ( this.Matches != null )
			{
				List<MatchEntry> sorted = new List<MatchEntry>( this.Matches );
				sorted.Sort( ( a, b ) =>
				{
					// use the stored timestamp, or now when none is set
					DateTime ta = a.Time != DateTime.MinValue ? a.Time : DateTime.UtcNow;
					DateTime tb = b.Time != DateTime.MinValue ? b.Time : DateTime.UtcNow;

					return -ta.CompareTo( tb );
				} );

				return sorted;
			}

			return null;
		}

		/// <summary>
		/// matchTypes is a bit mask of (1 &lt;&lt; MatchType); finished entries are never removed
		/// here.
		/// </summary>
		public void Prune( uint matchTypes )
		{
			if ( this.Matches == null )
				return;

			// remove live match entries of the given types
			for ( int ii = this.Matches.Count - 1; ii >= 0; --ii )
			{
				if ( ! this.Matches[ ii ].IsLive )
					continue;

				if ( ( matchTypes & ( 1u << (int)this.Matches[ ii ].MatchType ) ) != 0 )
					removeAt( ii );
			}
		}

		private void removeAt( int index )
		{
			if ( XDebug.Verify( this.Matches.Count > index ) )
			{
				// also remove from lookup
				if ( this.lookup != null )
					this.lookup.Remove( this.Matches[ index ].GameId );

				this.Matches.RemoveAt( index );
			}
		}

		/// <summary>
		/// The lookup is checked before Matches; if it is null nothing is removed, which is why
		/// callers run buildLookup first.
		/// </summary>
		private void remove( DBID gameId )
		{
			if ( this.lookup != null && this.lookup.ContainsKey( gameId ) )
			{
				if ( XDebug.Verify( this.Matches != null ) )
				{
					// if anyone has added more than one gameId for the same id, we should remove the most recent, just to maintain some useful behaviors & repair them
					int foundIndex = this.Matches.FindLastIndex( ii => ii.GameId == gameId );

					if ( XDebug.Verify( foundIndex >= 0 ) )
						this.Matches.RemoveAt( foundIndex );
				}

				this.lookup.Remove( gameId );
			}
		}

		/// <summary>
		/// Only runs when lookup is null; walks newest to oldest so the newest live entry and the
		/// newest copy of each GameId survive, and older ones are dropped from Matches.
		/// </summary>
		private void buildLookup()
		{
			bool foundLive = false;

			if ( this.lookup == null && this.Matches != null && this.Matches.Count > 0 )
			{
				this.lookup = new Dictionary<DBID, MatchEntry>();
				for ( int ii = this.Matches.Count - 1; ii >= 0; --ii )
				{
					MatchEntry matchEntry = this.Matches[ ii ];

					// remove if live and already have a live one
					if ( matchEntry.IsLive && foundLive )
					{
						this.Matches.RemoveAt( ii );
						continue;
					}

					// remove duplicates
					if ( this.lookup.ContainsKey( matchEntry.GameId ) )
					{
						this.Matches.RemoveAt( ii );
						continue;
					}

					this.lookup.Add( matchEntry.GameId, matchEntry );

					if ( matchEntry.IsLive )
						foundLive = true;
				}
			}
		}
	}
}
