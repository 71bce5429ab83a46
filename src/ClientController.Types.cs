/*
 * Declares the nested data types ClientController uses for login, matchmaking and game tracking,
 * plus two event-argument classes. LoginParameters offers static factories, each of which sets the
 * login action and the fields that action reads. Each also stores callbacks that report phase
 * changes, success, failure and a two-factor prompt. ClientServerPlayer adapts the singleton
 * controller to IServerPlayer by forwarding the account id and daily-mission progress to
 * ClientController.Instance. MatchMakingData and GameData are plain field holders with no
 * behaviour of their own.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.Assertions;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	public partial class ClientController : GlobalSingleton<ClientController> {
		private partial class ClientServerPlayer : IServerPlayer {
			/// <summary>
			/// Reads the account id from the singleton on each access, so it reflects the
			/// controller's current value rather than one captured earlier.
			/// </summary>
			public DBID AccountId { get { return ClientController.Instance.AccountId; } }
			// The client does not rate-limit itself (the server does); null means no throttle.
			public System.Collections.Generic.Dictionary<MessageThrottleClass, System.Collections.Generic.List<DateTime>> MessageThrottle { get { return null; } }
			// Progress is credited by the server; stand-alone, by this machine.
			public void DailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount) {
				ClientController.Instance.localDailyMissionProgress(dailyMissionGuid, incrementAmount);
			}
			/// <summary>
			/// Empty body: achievement increments passed here are discarded.
			/// </summary>
			public void AchievementProgressIncrement(GUID achievementGuid, long incrementAmount) {
			}
		}

		/// <summary>
		/// Holds the state of the current matchmaking attempt: when the queue was entered, the
		/// chosen group and deck, and, once a game is on deck, its id, expiry and the player and
		/// ready tallies.
		/// </summary>
		private class MatchMakingData {

			public DBID matchSessionId;
			public long matchQueueEnterTime;
			public MatchType matchType;
			public DBID matchGroupId;
			public DBID matchDeckId;
			public DBID onDeckGameId;
			public long onDeckExpiry;
			public bool allowAutoReady;
			public bool triggerAutoReady;
			public bool localPlayerReady;
			public int playerCount;
			public int readyCount;
		}

		/// <summary>
		/// Identifies a game by id together with its replay type.
		/// </summary>
		private class GameData {
			public DBID GameId;
			public ReplayType ReplayType;
		}	

		public class LoginParameters {
			public enum ELoginAction {
				None,
				LoginWithPassword,
				LoginWithToken,
				LoginAsGuest,
				LoginWithOAuth,
				CreateGuestAccount,
				Reconnect,
			}

			public enum ELoginPhase {
				FetchingMaintenanceStatus,
				FetchingSiteConfig,
				Connecting,
				Connected,
				VersionCheck,
				Authenticating,
				AwaitingTFA,
				CreatingGuestAccount,
				Failed,
			}
			
			/// <summary>
			/// The password travels as a byte array, not a string, and only this factory sets
			/// OnTFA, so every other login path carries a null two-factor callback.
			/// </summary>
			public static LoginParameters LoginWithPassword(string email, byte[] password, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail, Action onTFA) {
				return new LoginParameters {
					LoginAction = ELoginAction.LoginWithPassword,
					Email = email,
					Password = password,
					PhaseUpdate = phaseUpdate,
					OnSuccess = onSuccess,
					OnFail = onFail,
					OnTFA = onTFA,
				};
			}

			public static LoginParameters LoginWithToken(DBID accountId, string token, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail) {
				return new LoginParameters {
					LoginAction = ELoginAction.LoginWithToken,
					AccountId = accountId,
					Token = token,
					PhaseUpdate = phaseUpdate,
					OnSuccess = onSuccess,
					OnFail = onFail,
				};
			}

			/// <summary>
			/// The account id goes into GuestAccount, not AccountId, which stays at its default;
			/// GuestAccount itself stays DBID.Invalid for every other factory.
			/// </summary>
			public static LoginParameters LoginAsGuest(DBID accountId, string password, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail) {
				return new LoginParameters {
					LoginAction = ELoginAction.LoginAsGuest,
					GuestAccount = accountId,
					GuestPassword = password,
					PhaseUpdate = phaseUpdate,
					OnSuccess = onSuccess,
					OnFail = onFail,
				};
			}

			/// <summary>
			/// Sets no credentials: GuestAccount stays DBID.Invalid and Email, Token and both
			/// passwords stay null.
			/// </summary>
			public static LoginParameters CreateGuestAccount(Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail) {
				return new LoginParameters {
					LoginAction = ELoginAction.CreateGuestAccount,
					PhaseUpdate = phaseUpdate,
					OnSuccess = onSuccess,
					OnFail = onFail,
				};
			}

			/// <summary>
			/// Supplies its own failure callback and leaves PhaseUpdate and OnSuccess null; any
			/// failure, whatever its message, is reported to the controller as "Timeout". If
			/// LoginInfo is null the account id falls back to DBID.Invalid, while the stored
			/// reconnect token is still copied.
			/// </summary>
			public static LoginParameters LoginReconnect() {
				return new LoginParameters {
					LoginAction = ELoginAction.Reconnect,
					AccountId = XDebug.Verify(ClientController.Instance.LoginInfo != null) ? ClientController.Instance.LoginInfo.AccountId : DBID.Invalid,
					ReconnectToken = ClientController.Instance.ReconnectToken,
					Reconnect = true,
					OnFail = (_lp, err) => {
						ClientController.Instance.onReconnectFailed("Timeout");
					}
				};
			}

			/// <summary>
			/// The provider's code is stored in Token, the same field the token logins use;
			/// LoginAction tells the two cases apart.
			/// </summary>
			public static LoginParameters LoginOAuth(OAuthProvider oauthProvider, string code, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail) {
				return new LoginParameters()
				{
					LoginAction = ELoginAction.LoginWithOAuth,
					OAuthProvider = oauthProvider,
					Token = code,
					PhaseUpdate = phaseUpdate,
					OnSuccess = onSuccess,
					OnFail = onFail,
				};
			}

			/// <summary>
			/// Fills exactly the same fields as LoginWithToken, so either factory yields an
			/// equivalent object.
			/// </summary>
			public static LoginParameters LoginWithAccountIdAndToken(DBID accountId, string token, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail) {
				return new LoginParameters() {
					LoginAction = ELoginAction.LoginWithToken,
					AccountId = accountId,
					Token = token,
					PhaseUpdate = phaseUpdate,
					OnSuccess = onSuccess,
					OnFail = onFail,
				};
			}
			
			/// <summary>
			/// Start, LastConnectAttempt, ServerAddress, OAuthUserId, Attempt and
			/// MaintenanceModeStatus are set by none of the factories and begin at their defaults.
			/// </summary>
			public long Start;
			public long LastConnectAttempt;
			public string ServerAddress;
			public ELoginAction LoginAction;
			public DBID AccountId;
			public string Email;
			public byte[] Password;
			public string Token;
			public DBID GuestAccount = DBID.Invalid;
			public string GuestPassword;
			public ulong ReconnectToken;
			public bool Reconnect;
			public OAuthProvider OAuthProvider;
			public string OAuthUserId;
			public System.Action<ELoginPhase> PhaseUpdate;
			public System.Action OnSuccess;
			public System.Action<LoginParameters, string> OnFail;
			public System.Action OnTFA;
			public int Attempt;
			/// <summary>
			/// Starts at 20000 for every factory, since none of them assign it.
			/// </summary>
			public long Timeout = 20000;
			public MaintenanceModeStatus MaintenanceModeStatus;
		}

		/// <summary>
		/// Idle is pinned to 0, so a default-initialised GameState is Idle.
		/// </summary>
		private enum GameState {
			Idle = 0,
			StartingGame_SP,
			InGame,
		}

		public enum MatchMakingEvent
		{
			MatchOnDeck,
			StatusUpdate,
			ReturnToQueue,
			Cancelled,
		}
	}
	
	/// <summary>
	/// Carries the player total and ready count as readonly fields, fixed when the event is raised.
	/// </summary>
	public class MatchOnDeckUpdatedArgs : EventArgs
	{
		public MatchOnDeckUpdatedArgs(int playerTotal, int readyCount)
		{
			this.PlayerTotal = playerTotal;
			this.ReadyCount = readyCount;
		}
		
		public readonly int PlayerTotal;
		public readonly int ReadyCount;
	}

	/// <summary>
	/// Names the scene a load event refers to; the value cannot change after construction.
	/// </summary>
	public class SceneLoadArgs : EventArgs {
		public SceneLoadArgs(string sceneName) {
			this.SceneName = sceneName;
		}
		public readonly string SceneName;
	}
}
