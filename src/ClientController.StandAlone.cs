using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	// What the server does for the player, done on this machine through the shared server code
	// when stand-alone: a game's result, daily mission progress, claims and the store's updates.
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
			SDailyMission mission = IsStandAlone ? getLocalDailyMissions().Get(dailyMissionGuid) : null;
			if (mission == null)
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

		/// <summary>
		/// Hands the updates the shared server code made on this machine (a store purchase, say) to
		/// the client as the server's messages arrive, then what a purchase changes without a message
		/// of its own: the balances it charged and the inventory it filled.
		/// </summary>
		public void DeliverLocalUpdates(List<NetMessage> updates)
		{
			if (updates != null)
			{
				foreach (NetMessage update in updates)
				{
					handleMessageLoggedIn(update);
				}
			}
			PropertyChangeHandler.Activate(Property.Gold, playerData.Gold);
			PropertyChangeHandler.Activate(Property.Mythril, playerData.Premium);
			GetInventory();
		}

		/// <summary>The server's answer to a claim, an auto-unmake or a gauntlet's final rewards, worked out on this machine; other requests are echoed.</summary>
		private NetMessage answerLocally(NetMessage message)
		{
			Rewards rewards = new Rewards();
			switch (message)
			{
				case LevelUpRewardClaim_ClFe claim:
					// The slug marks the level claimed on its answer.
					Rewards level = playerData.GetClaimableRewards(false, claim.Level, out string levelError);
					if (levelError != null)
					{
						return new ErrorMessage(message.Token, levelError);
					}
					rewards.Merge(rng, IServerSettings, playerData, level);
					ApplyRewards(rewards, MatchType.None);
					return new LevelUpRewardClaim_FeCl(message.Token, claim.Level, rewards);
				case MaatRewardClaim_ClFe claim:
					Rewards maat = playerData.GetClaimableRewards(true, claim.Index, out string maatError);
					if (maatError != null)
					{
						return new ErrorMessage(message.Token, maatError);
					}
					rewards.Merge(rng, IServerSettings, playerData, maat);
					ApplyRewards(rewards, MatchType.None);
					return new MaatRewardClaim_FeCl(message.Token, claim.Index, rewards);
				case AutoUnmake_ClFe _:
					// Every copy past a deck's limit, as AutoUnmakePanel's stand-alone preview counts them;
					// the panel applies the reply to the collection and the essence.
					List<AutoUnmake_FeCl.Info> cards = Collection.GetExcessCopies(GameSettings, out int count);
					return new AutoUnmake_FeCl(message.Token, count, playerData.Essence, cards);
				case GauntletAction_ClFe action when action.Action == GauntletState.EAction.CollectReward:
					// The run's final rewards as the server works them out; the gauntlet panel applies them.
					return new GauntletActionRewards_FeCl(message.Token, GauntletState.GetFinalRewards(IServerSettings, playerData, rng));
				default:
					return message;
			}
		}
	}
}
