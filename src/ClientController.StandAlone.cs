using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	// What the server does for the player, done on this machine through the shared server code
	// when stand-alone: the result of a game, the progress of daily missions.
	public partial class ClientController : GlobalSingleton<ClientController>
	{
		/// <summary>Records a finished local game as the server records a result: the win and the match history entry.</summary>
		public void RecordGameResult(GameResult result, GameResultPlayer own)
		{
			if (own.IsWinner)
			{
				playerData.PlayStats.RecordWin(result.MatchType);
			}
			else if (own.IsLoser && result.MatchType == MatchType.Brawl)
			{
				playerData.PlayStats.RecordBrawlLoss();
			}
			if (playerData.MatchHistory == null)
			{
				playerData.MatchHistory = new MatchHistory(AccountId);
			}
			playerData.MatchHistory.RecordResult(result, own);
			SaveLocal(false);
		}

		/// <summary>The local player of a game played on this machine carries its daily missions and the server player that credits them.</summary>
		private void setLocalServerPlayer(GameSetup setup)
		{
			PlayerSetup player = setup.players[setup.FindPlayerIndex(AccountId)];
			player.DailyMissionCollection = getLocalDailyMissions().GetActiveMissionGuids(setup.MatchType);
			player.ServerPlayer = ServerPlayer;
		}

		/// <summary>Credits a daily mission's progress as the server does (ClientServerPlayer.DailyMissionProgressIncrement).</summary>
		private void localDailyMissionProgress(GUID dailyMissionGuid, long incrementAmount)
		{
			SDailyMission mission = getLocalDailyMissions().Get(dailyMissionGuid);
			if (!IsStandAlone || mission == null)
			{
				return;
			}
			List<NetMessage> updates = null;
			mission.IncrementProgress(ref updates, incrementAmount);
			if (updates != null)
			{
				foreach (NetMessage update in updates)
				{
					handleMessageLoggedIn(update);
				}
			}
			SaveLocal(false);
		}
	}
}
