using System.Collections.Generic;

#if UNITY_ANALYTICS
using UnityEngine.Analytics;
#endif

namespace BrisaTec.Ccg
{
	public class GameMetrics
	{
		#region Data Structures
		private class GameData
		{
			public	DBID					dbid;
			public	System.DateTime			beginTime;
			public	System.DateTime			endTime;
			public	List<PlayerData>		players	= new List<PlayerData>();
			public	List<TurnData>			turns	= new List<TurnData>();
		}
		private class PlayerData
		{
			public	string					name;
			public	int						index;
		}
		private class TurnData
		{
			public	int						turn;
			public	uint					curPlayer;
			public	int						actions;
			public	System.DateTime			beginTime;
			public	System.DateTime			endTime;
		}
		#endregion Data Structures

		GameData		gameData	= new GameData();

		public void BeginGame(SGame game)
		{
			if ( !GameRecorder.IsLive )
				return;

			gameData			= new GameData();
			gameData.dbid		= game.GameId;
			gameData.beginTime	= System.DateTime.UtcNow;

			for ( var i = 0 ; i < game.players.Count ; ++i )
			{
				var pp		= new PlayerData();
				pp.name		= game.players[i].Name;
				pp.index	= i;
				gameData.players.Add( pp );
			}
		}
		public void EndGame(SGame sgame, int winnerIndex)
		{
			EndTurn(sgame, true);
			if ( gameData == null )
				return;

			gameData.endTime		= System.DateTime.UtcNow;
			var duration			= gameData.endTime - gameData.beginTime;
			XDebug.Log( "Game [{0}] ended.  Turns: {1}  Elapsed time: {2:c}", gameData.dbid, gameData.turns.Count, duration );
#if UNITY_ANALYTICS
			int winner				= winnerIndex;
			var analyticsData		= new Dictionary<string, object>
			{
				{ "winner",			winner },
				{ "turns",			gameData.turns.Count },
				{ "time",			string.Format( "{0:c}", duration ) },
			};
			for ( var i = 0 ; i < gameData.players.Count ; ++i )
				analyticsData.Add( string.Format( "player{0}", i ), gameData.players[i].name );
			XDebug.Log( "Analytics: {0}", Analytics.CustomEvent( "gameOver", analyticsData ) );
#endif

			for ( var i = 0 ; i < gameData.players.Count ; ++i )
			{
				var					turns			= 0;
				System.TimeSpan		turnTime		= System.TimeSpan.Zero;
				System.TimeSpan		maxTurnTime		= System.TimeSpan.Zero;
				int					moves			= 0;
				int					maxMoves		= 0;
				foreach ( var turn in gameData.turns )
				{
					if ( ( turn.curPlayer & (1u<<i) ) == 0 )
						continue;
					++turns;

					var				vanteTime		= turn.endTime - turn.beginTime;
					if ( vanteTime > System.TimeSpan.Zero )
					{
						turnTime	+= vanteTime;
						if ( vanteTime > maxTurnTime )
							maxTurnTime	= vanteTime;
					}

					moves		+= turn.actions;
					if ( turn.actions > maxMoves )
						maxMoves = turn.actions;
				}

				var				meanTurnTime		= new System.TimeSpan( turns > 0 ? turnTime.Ticks / turns : 0 );
				float			meanMoves			= turns > 0 ? (float)moves / (float)turns : 0.0f;
				XDebug.Log( "  Player: [{1}] {0}  Turns: {2}  Mean Turn Time: {3:c}  Max Turn Time: {4:c}  Mean Moves: {5}  Max Moves: {6}"
					, i, gameData.players[i].name, turns, meanTurnTime, maxTurnTime, meanMoves, maxMoves
				);
			}
		}
		public void BeginTurn(SGame game, bool resume)
		{
			if ( gameData == null )
				return;
			turnFixup(game.turn);
			var turnData		= gameData.turns[game.turn];
			turnData.beginTime	= System.DateTime.UtcNow;
			turnData.curPlayer	= 0;
			for ( var i = 0 ; i < game.players.Count ; ++i )
			{
				if ( game.IsPlayersTurn( i ) )
					turnData.curPlayer |= 1u << (int)i;
			}
		}
		public void PerformAction(SGame game, SPlayer player, GameAction action)
		{
			if ( gameData == null )
				return;
			turnFixup(game.turn);
			gameData.turns[game.turn].actions++;
		}
		public void EndTurn(SGame game, bool endOfGame = false)
		{
			if ( gameData == null )
				return;
			if (game.turn < 1)
				return;
			turnFixup(game.turn-1);
			gameData.turns[game.turn-1].endTime = System.DateTime.UtcNow;
		}

		void turnFixup(int turn)
		{
			if ( turn < gameData.turns.Count )
				return;

			for ( var i = gameData.turns.Count ; i <= turn ; ++i )
			{
				var turnData	= new TurnData();
				turnData.turn	= i;
				gameData.turns.Add( turnData );
			}
		}
	}
}
