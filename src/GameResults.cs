/*
 * Records the outcome of one game: a game-wide header of id, match type, turn count and ante, plus
 * one record per player. Lookups by account use null-conditional access, so they return null or
 * false instead of throwing. The Players list is created lazily on the first Add. Each player
 * record derives a compact game-mode code from its own match type and whether it faced a human.
 */
using BrisaTec;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class GameResult
	{
		public DBID					GameId;
		public MatchType			MatchType; // For now, has to be same for all players. If have multiplayer matches that have different match-types (i.e. AI brawl), have to make this more robust
		public int					Turns;
		[OmitIfDefault] public int	Ante;

		public List<GameResultPlayer> Players;

		/// <summary>
		/// Leaves every field at its default, including a null Players list.
		/// </summary>
		GameResult() { }

		public GameResult(DBID gameId, MatchType matchType, int turns)
		{
			GameId = gameId;
			MatchType = matchType;
			Turns = turns;
			Ante = 0;
		}
		
		public void Add(GameResultPlayer playerResult)
		{
			// A null result is rejected before the list exists, so adding only nulls leaves
			// Players null.
			if (!XDebug.Verify(playerResult != null))
				return;

			if(Players == null)
				Players = new List<GameResultPlayer>();

			Players.Add(playerResult);
		}

		public bool IsWinner(DBID accountId)
		{
			// The comparison with true turns a missing record or a null Players list into false.
			return (GetPlayerResult(accountId)?.IsWinner == true);
		}

		public GameResultPlayer GetPlayerResult(DBID accountId) {
			// Find returns the first match, so a duplicate account yields its earlier record.
			return Players?.Find(p => p.AccountId == accountId);
		}
	}

	public class GameResultPlayer
	{
		public DBID					AccountId;
		[OmitIfDefault] public PlayerSetupFlags Flags;
		public string				Name;
		public GUID					Portrait;
		public GUID					MobGuid;
		public DBID					DeckId;
		public int					RP;
		public int					Level;
		public MatchType			MatchType; // Maybe be different per player

		// Results
		public bool		IsWinner;
		public bool		IsLoser;
		public bool		HadHumanOpponent;
		public Rewards	Rewards;

		GameResultPlayer() { }

		public GameResultPlayer(DBID accountId, PlayerSetupFlags flags, MatchType matchType, string name, GUID portrait, GUID mobGuid, DBID deckId, int rp, int level, bool isWinner, bool isLoser, bool hadHumanOpponent, Rewards rewards)
		{
			AccountId			= accountId;
			Flags				= flags;
			MatchType			= matchType;
			Name				= name;
			Portrait			= portrait;
			DeckId				= deckId;
			MobGuid				= mobGuid;
			RP					= rp;
			Level				= level;
			IsWinner			= isWinner;
			IsLoser				= isLoser;
			HadHumanOpponent	= hadHumanOpponent;
			Rewards				= rewards;
		}

		public CompactGameMode CompactGameMode
		{
			get 
			{
				// Brawl and Trials map to CAi whatever the opponent; Versus and Ranked split on
				// HadHumanOpponent, so Ranked against a human gives RHu.
				switch (MatchType)
				{
				case MatchType.Brawl:	return CompactGameMode.CAi;
				case MatchType.Trials:	return CompactGameMode.CAi;
				case MatchType.Versus:  return (HadHumanOpponent) ? (CompactGameMode.CHu) : (CompactGameMode.CAi);
				case MatchType.Ranked:  return (HadHumanOpponent) ? (CompactGameMode.RHu) : (CompactGameMode.RAi);
				}

				return CompactGameMode.Nil;
			}
		}

	}
}
