using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg
{
	// The missing piece of ClientController: player and game state, the logged-in message loop,
	// scene management and every command the menus call. Each command runs on this machine through
	// the shared server code when IsStandAlone, and otherwise sends its request to the server and
	// handles the reply through the response tables.
	public partial class ClientController : GlobalSingleton<ClientController>
	{
		#region State

		private PlayerData playerData = new PlayerData();
		private GameData gameData = new GameData { GameId = DBID.Invalid, ReplayType = ReplayType.Live };
		private MatchMakingData matchMakingData = new MatchMakingData();
		private ClientServerConnection clientConnection = new ClientServerConnection();
		private ResponseTable responseTable = new ResponseTable();
		private NetMessageReliableBuffer netMessageReliableBuffer = new NetMessageReliableBuffer();
		private Ping ping = new Ping();
		private PropertyChangeResponseTable PropertyChangeHandler = new PropertyChangeResponseTable();
		private static PlayerDigestManager s_playerDigestManagerInstance = new PlayerDigestManager();
		private readonly SceneStack sceneStack = new SceneStack();
		private Rng rng = new Rng((uint)Environment.TickCount);
		private bool localSavePending;
		private bool qModeEnabled;
		private Dictionary<GUID, bool> abilityTooltipOverrides;

		/// <summary>Menu panels shown in the main menu, kept across scene changes.</summary>
		public PanelStack PanelStack { get; } = new PanelStack();

		/// <summary>Every received message is passed to the handlers registered here by message id.</summary>
		public MessageResponseTable MessageHandler { get; } = new MessageResponseTable();

		/// <summary>Receives the messages no token-registered handler took.</summary>
		public MessageResponseTable DefaultMessageHandler { get; } = new MessageResponseTable();

		public PersistedLoginInfo LoginInfo = new PersistedLoginInfo();

		public Rng Rng { get { return rng; } }

		public RankingCacheData RankingCache { get; } = new RankingCacheData();

		public event EventHandler OnQModeEnableChanged;

		public bool QModeAvailable
		{
			get { return HasPlayerData && (playerData.Flags & PlayerDataStatusFlags.QModeAvailable) != 0 && (GameSettings == null || GameSettings.QModeEnabled); }
		}

		public bool QModeEnabled
		{
			get { return qModeEnabled && QModeAvailable; }
			set
			{
				if (value != qModeEnabled)
				{
					qModeEnabled = value;
					PlayerPrefs.SetInt("QModeEnabled", value ? 1 : 0);
					OnQModeEnableChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public bool IsDeveloper { get { return HasPlayerData && playerData.GetFlag(PlayerDataStatusFlags.Developer); } }

		public bool IsPartner { get { return HasPlayerData && playerData.GetFlag(PlayerDataStatusFlags.Partner); } }

		public bool IsTourneyOrganizer { get { return HasPlayerData && playerData.GetFlag(PlayerDataStatusFlags.TourneyOrganizer); } }

		// Tournaments are run by the server only.
		public bool TournamentsEnabled { get { return !IsStandAlone && IsLoggedIn && HasPlayerData && (IsTourneyOrganizer || playerData.TourneyState != null); } }

		public bool UsedNameChange { get { return HasPlayerData && playerData.GetFlag(PlayerDataStatusFlags.UsedNameChange); } }

		public bool RankedModeUnlocked
		{
			get { return HasPlayerData && Ranking != null; }
		}

		public GUID FavoriteCard { get { return playerData.FavoriteCard; } }

		public DeckCardback FavoriteCardback { get { return playerData.FavoriteCardback; } }

		public HashSet<GUID> PuzzleCompleted { get; } = new HashSet<GUID>();

		public bool HasShownFactionPanel { get; set; }

		public bool HasFactionSelected
		{
			get { return HasDailyMissionCollection && DailyMissionCollection.Faction < ManaType.MaxFaction; }
		}

		public bool HasFactionMissionsToClaim
		{
			get { return HasDailyMissionCollection && DailyMissionCollection.FactionMissions.Values.Any(ii => ii.IsComplete); }
		}

		public bool CueDailyMissions
		{
			get { return HasDailyMissionCollection && (HasDailyMissionsToCollect() || CurrentDailyMissionsChecksum != LastViewedDailyMissions); }
		}

		public bool CueFactionMissions
		{
			get { return HasFactionMissionsToClaim; }
		}

		/// <summary>Checksum of the daily missions on offer, so the menu can tell whether new ones arrived since last viewed.</summary>
		public uint CurrentDailyMissionsChecksum
		{
			get
			{
				if (!HasDailyMissionCollection)
				{
					return 0;
				}
				uint crc = 0;
				foreach (var mission in DailyMissionCollection.DailyAndBreadcrumbMissions)
				{
					crc = CRC32.Add(mission.Guid.value, crc);
				}
				return crc;
			}
		}

		public bool IsEquippedDeckUsable
		{
			get { return HasDecklist && IsDeckUsable(DeckList.Equipped); }
		}

		#endregion // State

		#region Message loop

		/// <summary>
		/// Casts the message to the type its id implies and passes it to the handler; a message of
		/// another type is logged and dropped.
		/// </summary>
		private bool handleTypedMessage<T>(NetMessage message, Func<T, bool> handler) where T : NetMessage
		{
			T typed = message as T;
			if (!XDebug.Verify(typed != null, "Message {0} is not a {1}", message, typeof(T).Name))
			{
				return false;
			}
			return handler(typed);
		}

		private void handleMessageLoggedIn(NetMessage message)
		{
			if (message == null)
			{
				return;
			}

			switch (message.EMessage)
			{
				case EMessage.Hello:
					handleTypedMessage<GreetingsMessage>(message, handleGreetingsMessage);
					break;
				case EMessage.GetPlayerData:
					handleTypedMessage<PlayerDataMessage>(message, handlePlayerDataMessage);
					break;
				case EMessage.GetInventory:
					handleTypedMessage<InventoryGetResponse_FeCl>(message, handleInventoryMessage);
					break;
				case EMessage.PropertyChange:
					handleTypedMessage<PropertyChange_FeCl>(message, m => { PropertyChangeHandler.Activate(m); return true; });
					break;
				case EMessage.SocialAdd:
					handleTypedMessage<ClientSocial_FeCl>(message, m => { Social = m.Social; ClientSocialManager.Instance.ReceiveSocial(); return true; });
					break;
				case EMessage.SocialAction:
					handleTypedMessage<SocialAction_FeCl>(message, ClientSocialManager.Instance.HandleSocialActionMessage);
					break;
				case EMessage.SocialNotify:
					handleTypedMessage<SocialNotify_FeCl>(message, ClientSocialManager.Instance.HandleSocialNotifyMessage);
					break;
				case EMessage.SocialChallengeUpdate:
					handleTypedMessage<SocialChallengeStateUpdate_FeCl>(message, ClientSocialManager.Instance.HandleSocialChallengeStateUpdateMessage);
					break;
				case EMessage.TourneyNotify:
					handleTypedMessage<TourneyNotify_FeCl>(message, ClientSocialManager.Instance.HandleTourneyNotifyMessage);
					break;
				case EMessage.NotificationBroadcast:
					handleTypedMessage<NotificationBroadcastMessage>(message, m => { ClientSocialManager.Instance.NotifyNotificationBroadcast(m.Localize, m.Message); return true; });
					break;
				case EMessage.TourneyOrganizerGameUpdate:
					handleTypedMessage<TourneyOrganizerGameUpdate_FeCl>(message, m =>
					{
						TournamentOrganizerPanel.HandleTourneyOrganizerMessage(m);
						// A started game reaches the social log and pop-ups, whose entry watches it.
						if (m.UpdateType == TourneyOrganizerGameUpdate.GameStarted)
							ClientSocialManager.Instance.NotifyTourneyOrganizerMatchBegin("SocialNotify_TourneyOrganizerMatchStart", m.Players.Select(p => p.Name), m.GameId);
						return true;
					});
					break;
				case EMessage.DailyMissionsAdded:
					handleTypedMessage<DailyMissionsAdded_FeCl>(message, m => HasDailyMissionCollection && DailyMissionCollection.HandleDailyMissionsAdded(m));
					break;
				case EMessage.DailyMissionsRemoved:
					handleTypedMessage<DailyMissionsRemoved_FeCl>(message, m => HasDailyMissionCollection && DailyMissionCollection.HandleDailyMissionsRemoved(m));
					break;
				case EMessage.DailyMissionProgressUpdate:
					handleTypedMessage<DailyMissionProgressUpdate_FeCl>(message, m => HasDailyMissionCollection && DailyMissionCollection.HandleDailyMissionProgressUpdate(m));
					break;
				case EMessage.AchievementProgressUpdate:
					handleTypedMessage<AchievementProgressUpdate_FeCl>(message, m => AchievementCollection?.Update(m.AchievementGuid, m.Progress, m.Level, m.Reward) != null);
					break;
				case EMessage.DailyMissionReroll:
					handleTypedMessage<DailyMissionRerollResponse_FeCl>(message, m => HasDailyMissionCollection && DailyMissionCollection.HandleDailyMissionRerollResponseMessage(m));
					break;
				case EMessage.DailyMissionClaim:
					handleTypedMessage<DailyMissionClaimResponse_FeCl>(message, m => HasDailyMissionCollection && DailyMissionCollection.HandleDailyMissionClaimResponse(m));
					break;
				case EMessage.SetOption:
					// The server's answer to a favourite card or cardback: the player's copy takes the value it kept,
					// as stand-alone applies it (the emote slot and the faction panel apply theirs).
					handleTypedMessage<SetOptionMessage>(message, m => m.Option != null && m.Option.StartsWith("fav", StringComparison.Ordinal) && applyOptionLocally(m.Option, m.Value) == null);
					break;
				case EMessage.PaymentConfig:
					handleTypedMessage<PaymentConfigMessage>(message, m =>
					{
						PaymentConfig.Provider = m.Provider;
						PaymentConfig.ProductIdSuffix = m.ProductIdSuffix ?? string.Empty;
						PaymentHandler.UpdatePaymentConfig();
						return true;
					});
					break;
				case EMessage.MatchQueueActivityUpdate:
					handleTypedMessage<MatchQueueActivityUpdate_FeCl>(message, handleMatchQueueActivityUpdate);
					break;
				case EMessage.QueueChallengeGame:
					handleTypedMessage<QueueChallengeGame_FeCl>(message, handleQueueChallengeGame);
					break;
				case EMessage.MatchmakingQueueUpdate:
					handleTypedMessage<MatchmakingQueueUpdate_FeCl>(message, handleMatchmakingQueueUpdate);
					break;
				case EMessage.MatchOnDeck:
					handleTypedMessage<MatchOnDeck_FeCl>(message, handleMatchOnDeck);
					break;
				case EMessage.MatchOnDeckUpdate:
					handleTypedMessage<MatchOnDeckUpdate_FeCl>(message, handleMatchOnDeckUpdate);
					break;
				case EMessage.StartMultiPlayerGame:
					handleTypedMessage<StartMultiPlayerGame_FeCl>(message, handleStartMultiPlayerGame);
					break;
				case EMessage.ResumeGame:
					handleTypedMessage<ResumeGame_FeCl>(message, handleResumeGame);
					break;
				case EMessage.GameAction:
					handleTypedMessage<GameActionMessage_FeCl>(message, handleGameAction);
					break;
				case EMessage.GameEvent:
					handleTypedMessage<GameEvent_FeCl>(message, handleGameEvent);
					break;
				case EMessage.GameResult:
					handleTypedMessage<GameResult_FeCl>(message, handleGameResult);
					break;
				case EMessage.BroadcastGameAction:
					handleTypedMessage<BroadcastGameAction_FeCl>(message, handleBroadcastGameAction);
					break;
				case EMessage.ArenaAction:
					// The server's result of an arena bout.
					handleTypedMessage<ArenaAction_FeCl>(message, m => m is ArenaActionBoutResult_FeCl bout && HasArenaState && ArenaState.HandleBoutResult(bout));
					break;
				case EMessage.LoginNotification:
					// The notice the server picked for this login; the main menu shows it.
					handleTypedMessage<LoginNotificationMessage_FeCl>(message, m => { LoginNotificationGuid = m.LoginNotificationDataGuid; return true; });
					break;
				case EMessage.Success:
					break;
				case EMessage.Error:
					// Errors answer a request; the response table below delivers them.
					break;
				default:
					// Settings, ping, sequence acks and forced logout.
					if (message.EMessage == EMessage.GameSettings || message.EMessage == EMessage.GameSettingsChanged
						|| message.EMessage == EMessage.Ping || message.EMessage == EMessage.SeqAck || message.EMessage == EMessage.ForcedLogout)
					{
						defaultMessageHandler(message);
					}
					break;
			}

			handleMessage(message);
		}

		private bool handleGreetingsMessage(GreetingsMessage message)
		{
			ServerTimeDelta = message.ServerTimeUtc - DateTime.UtcNow;
			ServerAnnouncement = message.ServerAnnouncement;
			ServerAnnouncementChanged?.Invoke(this, EventArgs.Empty);
			return true;
		}

		private bool handleLoginResponseMessage(LoginResponseMessage message)
		{
			if (message.TwoFactorRequired)
			{
				ConnectionState = ConnectionState.LoggingInTFA;
				phaseUpdate(LoginParameters.ELoginPhase.AwaitingTFA);
				if (loginParams != null && loginParams.OnTFA != null)
				{
					loginParams.OnTFA();
				}
				return true;
			}

			if (LoginInfo == null)
			{
				LoginInfo = new PersistedLoginInfo();
			}
			LoginInfo.AccountId = message.AccountId;
			// The token is kept only when the player asked to be remembered (guests always are).
			bool isGuest = loginParams != null && loginParams.LoginAction == LoginParameters.ELoginAction.LoginAsGuest;
			LoginInfo.Token = (RememberMe || isGuest) ? message.LoginToken : null;
			if (loginParams != null && !string.IsNullOrEmpty(loginParams.Email))
			{
				LoginInfo.Email = loginParams.Email;
			}
			ReconnectToken = message.ReconnectToken;
			SaveLoginInfo();
			if (!isGuest)
			{
				HasRegisteredLoggedIn = true;
			}

			ConnectionState = ConnectionState.LoggedIn;
			if (loginParams != null)
			{
				connectAndLoginSuccess();
			}
			else
			{
				SendLocale();
			}
			return true;
		}

		private bool handleReconnectResponseMessage(ReconnectResponseMessage message)
		{
			ReconnectToken = message.ReconnectToken;
			ConnectionState = ConnectionState.LoggedIn;
			// Whatever the server has not seen is sent again in order.
			netMessageReliableBuffer.ResendUnacknowledged(clientConnection, message.LastRecvSeq);
			loginParams = null;
			AllowAutoConnect = true;
			OnReconnectSuccess?.Invoke(message);
			return true;
		}

		private bool handleGameSettingsMessage(GameSettingsMessage message)
		{
			if (!XDebug.Verify(message.GameSettings != null))
			{
				return false;
			}
			GameSettingsHandleInternal.GameSettings = message.GameSettings;
			ClientCrashReporter.Instance.SetErrorReportHost(message.GameSettings.CrashReportHost);
			ClientCrashReporter.Instance.SetEnvironment(message.GameSettings.Environment);
			LocalizationInGameController.PersistedLocalStringTableHashes = message.GameSettings.PublishedLocaleHashes;
			if (StandAloneRewardsController == null)
			{
				StandAloneRewardsController = new SRewardsController(XDebug.LogInstance, playerData, MTSingleton<StandaloneSettingsHandle>.Instance, localGameEvents());
			}
			return true;
		}

		private bool handleGameSettingsChangedMessage(GameSettingsChangedMessage message)
		{
			if (message.SettingChanged != null)
			{
				GameSettingsHandleInternal.ApplyChanges(message.SettingChanged);
			}
			return true;
		}

		private bool handlePingMessage(PingMessage_FeCl message)
		{
			return ping.Receive(message);
		}

		private bool handleSeqAckMessage(SeqAckMessage message)
		{
			netMessageReliableBuffer.ProcessSeqAck(message.Seq);
			return true;
		}

		private bool handleForcedLogout(ForcedLogout message)
		{
			XDebug.Log("Forced logout: {0}", message.Reason);
			AllowAutoConnect = false;
			clientConnection.Close(true);
			onLogout();
			ConnectionState = ConnectionState.ConnectFailed;
			GameDialog.Show(Localization.TryLocalize(string.IsNullOrEmpty(message.Reason) ? "ForcedLogout" : message.Reason), Localization.Get("OK"), tok =>
			{
				GameDialog.Hide(tok);
				LoadMainMenu();
			});
			return true;
		}

		private bool handlePlayerDataMessage(PlayerDataMessage message)
		{
			if (message.Data == null)
			{
				return false;
			}
			setPlayerData(message.Data);
			// The known-user panel of a later start shows the account's name and portrait.
			if (!IsStandAlone && LoginInfo != null)
			{
				LoginInfo.PlayerName = playerData.Name;
				LoginInfo.Portrait = playerData.Portrait;
				ClientCrashReporter.Instance.SetUsername(playerData.Name);
				SaveLoginInfo();
			}
			return true;
		}

		private bool handleInventoryMessage(InventoryGetResponse_FeCl message)
		{
			if (message.Inventory != null)
			{
				playerData.Inventory = message.Inventory;
			}
			return true;
		}

		private bool handleMatchQueueActivityUpdate(MatchQueueActivityUpdate_FeCl message)
		{
			if (MatchQueueActivityFlags != message.Flags)
			{
				MatchQueueActivityFlags = message.Flags;
				OnMatchQueueActvityFlagsChanged?.Invoke();
			}
			return true;
		}

		/// <summary>Takes over player data sent by the server (or built from the local save).</summary>
		private void setPlayerData(PlayerData data)
		{
			bool rankingChanged = !ReferenceEquals(playerData.Ranking, data.Ranking);
			playerData = data;
			playerData.DataReceiveTime = XTime.Milliseconds;
			if (playerData.UserSettings == null)
			{
				playerData.UserSettings = new UserSettings();
			}
			// Stand-alone, the saved state is handed over as the server hands it to a client (every daily slot filled).
			DailyMissionCollection = playerData.DailyMissionStateCollection != null ? new CDailyMissionCollection(IsStandAlone ? SDailyMissionCollection.SerializeForClient(playerData.DailyMissionStateCollection) : playerData.DailyMissionStateCollection) : null;
			AchievementCollection = new CAchievementCollection(playerData.AchievementStateCollection);
			// The arena and gauntlet drafts' parameters are not serialized: they are put back into the state received.
			if (playerData.ArenaState != null)
			{
				playerData.ArenaState.PostReceiveFixup();
			}
			if (playerData.GauntletState != null)
			{
				playerData.GauntletState.PostReceiveFixup();
			}
			if (StandAloneRewardsController != null || IsStandAlone)
			{
				StandAloneRewardsController = new SRewardsController(XDebug.LogInstance, playerData, MTSingleton<StandaloneSettingsHandle>.Instance, localGameEvents());
			}
			qModeEnabled = PlayerPrefs.GetInt("QModeEnabled", 0) != 0;
			// The new profile's amounts go to the property listeners (and are kept for later ones).
			PropertyChangeHandler.Activate(Property.Gold, playerData.Gold);
			PropertyChangeHandler.Activate(Property.Essence, playerData.Essence);
			PropertyChangeHandler.Activate(Property.Mythril, playerData.Premium);
			PropertyChangeHandler.Activate(Property.Emblems, playerData.Emblems);
			PropertyChangeHandler.Activate(Property.Experience, playerData.Experience);
			PropertyChangeHandler.Activate(Property.Maat, playerData.Maat);
			refreshDailyRewards();
			if (rankingChanged)
			{
				OnUpdateRanking();
			}
		}

		private void checkDisconnectWhileLoggedIn()
		{
			if (ConnectionState != ConnectionState.LoggedIn || !clientConnection.IsClosed)
			{
				return;
			}

			XDebug.Log("Connection lost while logged in; reconnecting");
			var reconnect = LoginParameters.LoginReconnect();
			// The maintenance and site config fetched at login still hold.
			reconnect.MaintenanceModeStatus = MaintenanceModeStatus.LastServerInstance ?? MaintenanceModeStatus.StandaloneInstance;
			reconnect.ServerAddress = ServerAddress;
			ConnectAndLogin(reconnect);
		}

		private void OnGameSettingsChanged(object sender, SettingsChangedArgs args)
		{
			if (HasPlayerData)
			{
				refreshDailyRewards();
			}
		}

		private IEnumerator matchMakingNotificationUpdate()
		{
			var wait = new WaitForSeconds(1f);
			while (true)
			{
				// A match on deck that was not readied in time drops back to the queue.
				if (IsMatchOnDeck && matchMakingData.onDeckExpiry != 0 && XTime.Milliseconds > matchMakingData.onDeckExpiry)
				{
					matchMakingData.onDeckGameId = DBID.Invalid;
					matchMakingData.onDeckExpiry = 0;
					matchMakingData.localPlayerReady = false;
					matchMakingData.readyCount = 0;
					OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.ReturnToQueue, matchMakingData.matchType);
				}
				yield return wait;
			}
		}

		private void clearData()
		{
			ClearPlayerData();
			ClearGameId();
			responseTable.Clear();
			PanelStack.Clear();
			ClearSceneStack();
		}

		private void ClearPlayerData()
		{
			playerData = new PlayerData();
			playerData.Clear();
			// The sub-panel the current scene opened on (the Story panel after a mission, say) was the cleared player's.
			if (currentScene != null)
			{
				currentScene.SubScene = null;
			}
			DailyMissionCollection = null;
			AchievementCollection = null;
			PuzzleCompleted.Clear();
			RankingCache.Clear();
			Social = null;
			HasShownFactionPanel = false;
			if (StandAloneRewardsController != null)
			{
				StandAloneRewardsController = new SRewardsController(XDebug.LogInstance, playerData, MTSingleton<StandaloneSettingsHandle>.Instance, localGameEvents());
			}
		}

		private void onGuestAccountRegistered()
		{
			playerData.SetFlag(PlayerDataStatusFlags.IsGuestAccount, false);
			HasRegisteredLoggedIn = true;
			GuestAccountRegistrationStatusChanged?.Invoke(this, EventArgs.Empty);
		}

		public void OnUpdateRanking()
		{
			RankingUpdated?.Invoke(this, EventArgs.Empty);
		}

		#endregion // Message loop

		#region Scene management

		/// <summary>Loads a scene, replacing the current one; the node records where it came from.</summary>
		public void LoadScene(string scene, string subscene = null, object value = null)
		{
			if (!XDebug.Verify(!string.IsNullOrEmpty(scene)))
			{
				return;
			}
			BeforeSceneLoad?.Invoke(this, new SceneLoadArgs(scene));
			// The modal states belong to the scene being left: their actors (escape menu, options
			// panel, dialogs) go with it, so none is left for an escape to end on a dead object.
			if (GlobalSingleton<ModalStates>.IsInstantiated)
			{
				GlobalSingleton<ModalStates>.Instance.HardReset();
			}
			currentScene = new SceneNode(scene, subscene, value);
			IsSceneChanging = true;
			PendingSceneChange = scene;
			SceneManager.LoadScene(scene);
		}

		/// <summary>Remembers a scene (and the sub-panel to reopen in it) to come back to with LoadLastScene.</summary>
		public void PushScene(string scene, string subscene = null, object value = null)
		{
			sceneStack.Push(scene, subscene, value);
		}

		/// <summary>Sets the sub-panel and value the newest stacked instance of scene reopens with.</summary>
		public void SetSubscene(string scene, string subscene, object value = null)
		{
			sceneStack.SetSubscene(scene, subscene, value);
		}

		/// <summary>Returns to the scene pushed last, or to the main menu when none is left.</summary>
		public void LoadLastScene()
		{
			SceneNode node = sceneStack.Pop();
			if (node == null)
			{
				LoadMainMenu();
				return;
			}
			LoadScene(node.Scene, node.SubScene, node.Value);
		}

		public void ClearSceneStack()
		{
			while (sceneStack.Pop() != null)
			{
			}
		}

		public bool IsCurrentScene(string scene)
		{
			if (IsSceneChanging)
			{
				return PendingSceneChange == scene;
			}
			if (currentScene != null)
			{
				return currentScene.Scene == scene;
			}
			return SceneManager.GetActiveScene().name == scene;
		}

		public void LoadMainMenu()
		{
			ClearSceneStack();
			gameState = GameState.Idle;
			LoadScene(Globals.MainMenu2SceneName);
		}

		/// <summary>
		/// Enters the combat scene; leaving it returns to the main menu's sub-panel named by
		/// subscene. A setup given here is handed over through CombatSceneParameters.
		/// </summary>
		public void LoadCombatScene(string subscene, object value = null, GameSetup gameSetup = null, SGame sgame = null)
		{
			var parameters = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
			if (gameSetup != null)
			{
				parameters.GameSetup = gameSetup;
				parameters.SGame = sgame;
				parameters.History = null;
				parameters.ReplayType = ReplayType.Live;
			}
			if (parameters.GameSetup != null && IsStandAlone && parameters.GameSetup.SaveFunc == null)
			{
				parameters.GameSetup.SaveFunc = StandAloneSaveAdapter;
			}
			ClearSceneStack();
			PushScene(Globals.MainMenu2SceneName, subscene, value);
			gameState = IsStandAlone ? GameState.StartingGame_SP : GameState.InGame;
			LoadScene(Globals.CombatSceneName, subscene, value);
		}

		/// <summary>Opens the draft scene; the draft returns to the main menu's sub-panel subscene.</summary>
		public void LoadDraft(SDraft draftState, string subscene, object value, string title, Action pickAction, Action<Draft> doneAction)
		{
			if (!XDebug.Verify(draftState != null))
			{
				return;
			}
			PushScene(Globals.MainMenu2SceneName, subscene, value);
			Draft.ShowDraft(draftState, title, pickAction, doneAction);
		}

		public void ShowEditor(EditorSettings settings)
		{
			DeckEditorUi.ShowDeckEditor(settings);
		}

		public void ShowCardCollection()
		{
			if (HasCollection)
			{
				CardCollectionUi.ShowCardCollection(Collection);
				return;
			}
			RetrieveCollection(collection =>
			{
				if (collection != null)
				{
					CardCollectionUi.ShowCardCollection(collection);
				}
			});
		}

		/// <summary>Game time runs at normal speed outside replays; a replay runs at its chosen speed.</summary>
		public static void UpdateTimeScale()
		{
			float scale = 1f;
			if (IsInstantiated && Instance.ReplayType != ReplayType.Live && GlobalSingleton<CombatSceneParameters>.IsInstantiated)
			{
				switch (GlobalSingleton<CombatSceneParameters>.Instance.ReplaySpeed)
				{
					case ReplaySpeed.Short: scale = 2f; break;
					case ReplaySpeed.Fast: scale = 4f; break;
				}
			}
			Time.timeScale = scale;
		}

		private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
		{
			if (mode != LoadSceneMode.Single)
			{
				return;
			}
			IsSceneChanging = false;
			PendingSceneChange = null;
			if (currentScene == null || currentScene.Scene != scene.name)
			{
				currentScene = new SceneNode(scene.name);
			}
			if (scene.name != Globals.CombatSceneName && gameState == GameState.StartingGame_SP)
			{
				gameState = GameState.Idle;
			}
			UpdateTimeScale();
			AfterSceneStarted?.Invoke(this, EventArgs.Empty);
		}

		#endregion // Scene management

		#region Panels and static helpers

		/// <summary>
		/// Makes a menu panel modal. A panel still on the panel stack when its modal state ends
		/// (escaped, or its Back clicked) is popped and the panel beneath shown; otherwise
		/// endFunction closes it.
		/// </summary>
		public static void SetModalStateForPanel(EPanel panel, ModalState modalState, object actor, bool pushed, Action endFunction = null)
		{
			// Asked when the state ends: a panel is pushed only after its Show has set the state.
			Action end = () =>
			{
				if (IsInstantiated && Instance.PanelStack.Contains(panel) && SceneSingleton<MainMenu2>.IsInstantiated)
				{
					SceneSingleton<MainMenu2>.Instance.PopPanel(panel, true);
				}
				else
				{
					endFunction?.Invoke();
				}
			};
			ModalStates.Instance.Set(modalState, actor, end);
		}

		/// <summary>A popped panel gives up its modal state; one only covered by another panel keeps it, suppressed.</summary>
		public static void ClearOrSuppressModalStateForPanel(ModalState modalState, object actor, bool popped)
		{
			if (!GlobalSingleton<ModalStates>.IsInstantiated)
			{
				return;
			}
			if (popped)
			{
				ModalStates.Instance.Clear(modalState, actor);
			}
			else
			{
				ModalStates.Instance.Suppress(modalState, actor);
			}
		}

		/// <summary>Logs locally and, when logged in, reports the line to the server's log.</summary>
		public static void LogToServer(LogLevel level, string format, params object[] args)
		{
			string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
			switch (level)
			{
				case LogLevel.Error: XDebug.LogError(text); break;
				case LogLevel.Warning: XDebug.LogWarning(text); break;
				default: XDebug.Log(text); break;
			}
			if (IsInstantiated && Instance.IsLoggedIn && !Instance.IsStandAlone)
			{
				Instance.SendUnreliable(new Request_ClFe(EMessage.Log, 0) { Value = (long)level, Text = text });
			}
		}

		/// <summary>
		/// Sends a request, or when stand-alone applies it on this machine and answers it as the
		/// server does (an option with the same message).
		/// </summary>
		public static void SendEx(NetMessage message)
		{
			if (!XDebug.Verify(message != null && IsInstantiated))
			{
				return;
			}
			var cc = Instance;
			if (!cc.IsStandAlone)
			{
				cc.Send(message);
				return;
			}
			NetMessage reply = message;
			var option = message as SetOptionMessage;
			if (option != null)
			{
				string error = cc.applyOptionLocally(option.Option, option.Value);
				if (error != null)
				{
					reply = new ErrorMessage(message.Token, error);
				}
			}
			else
			{
				reply = cc.answerLocally(message);
			}
			cc.deliverLocal(reply);
		}

		/// <summary>Saves a game in progress into the local save (GameSetup.SaveFunc).</summary>
		public static bool StandAloneSaveAdapter(SGame sgame, GameHistory history)
		{
			if (!IsInstantiated || sgame == null)
			{
				return false;
			}
			var cc = Instance;
			if (cc.LocalPlayerSave == null)
			{
				return false;
			}
			bool isPuzzle = sgame.GameSetup != null && sgame.GameSetup.MatchType == MatchType.Puzzle;
			if (isPuzzle)
			{
				cc.SavedPuzzleState = sgame;
			}
			else
			{
				cc.SavedGameState = sgame;
			}
			cc.SavedGameHistory = history;
			// The saved game is offered to continue (and kept at the next load) while it is on.
			bool inProgress = !sgame.IsGameOver;
			switch (sgame.MatchType)
			{
				case MatchType.Story: cc.StoryGameInProgress = inProgress; break;
				case MatchType.Brawl: cc.BrawlGameInProgress = inProgress; break;
				case MatchType.Practice: cc.SetPlayerDataFlag(PlayerDataStatusFlags.PracticeGameInProgress, inProgress); break;
				case MatchType.Puzzle: cc.PuzzleGameInProgress = inProgress; break;
			}
			cc.SaveLocal();
			return true;
		}

		/// <summary>The 2v2 challenge this player hosts (challenge) or was invited to (challenger), for the given match type.</summary>
		public static bool GetActiveChallengeState(out Challenge challenge, out Challenger challenger, MatchType matchType)
		{
			challenge = null;
			challenger = null;
			if (!IsInstantiated || Instance.Social == null)
			{
				return false;
			}
			var social = Instance.Social;
			if (social.CurrentChallenge != null && social.CurrentChallenge.MatchType == matchType)
			{
				challenge = social.CurrentChallenge;
			}
			if (social.Challengers != null)
			{
				challenger = social.Challengers.Values.FirstOrDefault(ii => ii.MatchType == matchType);
			}
			return challenge != null || challenger != null;
		}

		/// <summary>Registers a handler that only logs an error reply; returns the request token.</summary>
		public ulong RegisterErrorMessageHandler(bool showDialog)
		{
			return RegisterMessageHandler(this, (msg, ctx) =>
			{
				var error = msg as ErrorMessage;
				if (error != null)
				{
					XDebug.LogWarning("Request failed: {0}", error.Error);
					if (showDialog)
					{
						GameDialog.Show(Localization.TryLocalize(error.Error), 2f);
					}
				}
			});
		}

		#endregion // Panels and static helpers

		#region Requests

		/// <summary>
		/// A request the client sends for which no dedicated message class exists; the server reads
		/// the fields the command fills in.
		/// </summary>
		private sealed class Request_ClFe : NetMessage
		{
			[OmitIfDefault] public GUID Guid;
			[OmitIfDefault] public DBID Dbid;
			[OmitIfDefault] public long Value;
			[OmitIfDefault] public bool Flag;
			[OmitIfDefault] public bool Flag2;
			[OmitIfDefault] public string Text;
			[OmitIfDefault] public Deck Deck;
			[OmitIfDefault] public UserSettings UserSettings;
			[OmitIfDefault] public IGameEvent GameEvent;

			public Request_ClFe(EMessage emessage, ulong token) : base(emessage, token) { }
		}

		/// <summary>Sends a request whose reply goes to callback (with the owner's lifetime).</summary>
		private void request(NetMessage message, MonoBehaviour owner, Action<NetMessage, ResponseTable.CallbackContext> callback)
		{
			if (callback != null)
			{
				RegisterMessageHandler(owner != null ? owner : this, message.Token, callback);
			}
			Send(message);
		}

		/// <summary>Hands a locally produced reply to the handlers registered for its token, as a server reply would be.</summary>
		private void deliverLocal(NetMessage reply)
		{
			if (reply.Token != 0)
			{
				bool handled;
				string error = responseTable.Activate(reply, out handled);
				if (error != null)
				{
					XDebug.LogWarning(error);
				}
			}
			MessageHandler.Activate(reply);
		}

		/// <summary>The first field of the reply holding a T (replies name their payload fields differently).</summary>
		private static T fieldOf<T>(NetMessage reply) where T : class
		{
			if (reply == null)
			{
				return null;
			}
			foreach (var field in reply.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
			{
				if (typeof(T).IsAssignableFrom(field.FieldType))
				{
					return field.GetValue(reply) as T;
				}
			}
			return null;
		}

		private static string errorOf(NetMessage reply)
		{
			var error = reply as ErrorMessage;
			return error != null ? (error.Error ?? "InternalError") : null;
		}

		/// <summary>Sends a request and reports null on success or the error text.</summary>
		private void requestWithError(EMessage emessage, Action<Request_ClFe> fill, Action<string> callback, bool refreshPlayerData = true)
		{
			ulong token = GetResponseToken();
			var message = new Request_ClFe(emessage, token);
			fill?.Invoke(message);
			request(message, this, (reply, ctx) =>
			{
				handleCommonReply(reply);
				string error = errorOf(reply);
				if (error == null && refreshPlayerData && !(reply is PlayerDataMessage))
				{
					RetrievePlayerData(false);
				}
				callback?.Invoke(error);
			});
		}

		/// <summary>Replies that carry player data or inventory update the local copy at once.</summary>
		private void handleCommonReply(NetMessage reply)
		{
			if (reply is PlayerDataMessage pd && pd.Data != null)
			{
				setPlayerData(pd.Data);
			}
			else if (reply is InventoryGetResponse_FeCl inv && inv.Inventory != null)
			{
				playerData.Inventory = inv.Inventory;
			}
		}

		#endregion // Requests

		#region Player data and local save

		/// <summary>
		/// Fetches the player's data; stand-alone it is read from the local save. Either way the
		/// GetPlayerData handlers of MessageHandler are told.
		/// </summary>
		public void RetrievePlayerData(bool force)
		{
			if (IsStandAlone)
			{
				if (LocalPlayerSave == null || force && !HasPlayerData)
				{
					loadLocalPlayer();
				}
				MessageHandler.Activate(new PlayerDataMessage(0, playerData));
				return;
			}
			if (!IsLoggedIn)
			{
				return;
			}
			ulong token = GetResponseToken();
			request(new GetPlayerDataMessage(token), this, (reply, ctx) => handleCommonReply(reply));
		}

		private void loadLocalPlayer()
		{
			if (LocalPlayerSave == null)
			{
				LocalPlayerSave = PlayerSaveData.LoadLast();
			}
			if (!XDebug.Verify(LocalPlayerSave != null))
			{
				return;
			}
			var data = new PlayerData();
			data.Clear();
			data.InitFromPlayerSave(LocalPlayerSave, IServerSettings);
			bool isLogin = !HasPlayerData;
			// As the server does at login: the missions whose OnLoad condition holds are enabled.
			MissionController.OnLoad(data);
			setPlayerData(data);
			refreshDueLocalDailyMissions();
			// The notice the server picks at login (or on a return to the main menu), shown by the main menu.
			LoginNotificationGuid = SLoginNotificationController.GetNextNotification(XDebug.LogInstance, isLogin, playerData, GameSettings);
		}

		public void GetInventory(bool notify = true)
		{
			if (IsStandAlone)
			{
				if (!HasPlayerData)
				{
					loadLocalPlayer();
				}
				if (notify)
				{
					MessageHandler.Activate(new InventoryGetResponse_FeCl(0, playerData.Inventory));
				}
				return;
			}
			if (IsLoggedIn)
			{
				request(new Request_ClFe(EMessage.GetInventory, GetResponseToken()), this, (reply, ctx) => handleCommonReply(reply));
			}
		}

		public void RetrieveCollection(Action<CardCollection> callback)
		{
			if (IsStandAlone || HasCollection)
			{
				if (IsStandAlone && !HasCollection)
				{
					loadLocalPlayer();
				}
				callback?.Invoke(Collection);
				return;
			}
			request(new Request_ClFe(EMessage.GetCollection, GetResponseToken()), this, (reply, ctx) =>
			{
				handleCommonReply(reply);
				callback?.Invoke(Collection);
			});
		}

		public void RetrieveDecklist(Action<DeckList> callback)
		{
			if (IsStandAlone)
			{
				if (!HasDecklist)
				{
					loadLocalPlayer();
				}
				callback?.Invoke(DeckList);
				return;
			}
			request(new Request_ClFe(EMessage.GetDeckList, GetResponseToken()), this, (reply, ctx) =>
			{
				handleCommonReply(reply);
				// A caller gone meanwhile (the deck list left for the editor) gets no answer.
				if (!(callback?.Target is UnityEngine.Object caller) || caller != null)
				{
					callback?.Invoke(DeckList);
				}
			});
		}

		public void RetrieveDeck(DBID deckId, Action<Deck> callback)
		{
			if (IsStandAlone || playerData.RetrievedDecks.Contains(deckId))
			{
				callback?.Invoke(GetDeck(deckId));
				return;
			}
			request(new Request_ClFe(EMessage.GetDeck, GetResponseToken()) { Dbid = deckId }, this, (reply, ctx) =>
			{
				handleCommonReply(reply);
				if (errorOf(reply) == null)
				{
					playerData.RetrievedDecks.Add(deckId);
				}
				callback?.Invoke(GetDeck(deckId));
			});
		}

		public void RetrieveAllDecks(Action<bool> callback)
		{
			if (IsStandAlone)
			{
				callback?.Invoke(true);
				return;
			}
			request(new Request_ClFe(EMessage.GetAllDecks, GetResponseToken()), this, (reply, ctx) =>
			{
				handleCommonReply(reply);
				bool ok = errorOf(reply) == null;
				if (ok && HasDecklist)
				{
					foreach (var deck in DeckList.Decks)
					{
						playerData.RetrievedDecks.Add(deck.Dbid);
					}
				}
				callback?.Invoke(ok);
			});
		}

		public void RetrieveGauntletState(Action callback)
		{
			if (IsStandAlone)
			{
				callback?.Invoke();
				return;
			}
			request(new Request_ClFe(EMessage.GauntletGetState, GetResponseToken()), this, (reply, ctx) =>
			{
				// The server's run, its draft's parameters put back as for received player data.
				var state = reply as GauntletGetState_FeCl;
				if (state != null && state.State != null && state.State.PostReceiveFixup())
				{
					GauntletState = state.State;
				}
				callback?.Invoke();
			});
		}

		public void RetrieveArenaState(Action callback)
		{
			if (IsStandAlone)
			{
				// The local profile has no run: the panel shows an arena not entered.
				ArenaState = ArenaState ?? new ArenaState();
				callback?.Invoke();
				return;
			}
			request(new Request_ClFe(EMessage.ArenaGetState, GetResponseToken()), this, (reply, ctx) =>
			{
				// The server's run, or an arena not entered when the account has none.
				var state = reply as ArenaGetState_FeCl;
				if (state != null)
				{
					ArenaState = state.State != null && state.State.PostReceiveFixup() ? state.State : new ArenaState();
				}
				callback?.Invoke();
			});
		}

		/// <summary>
		/// Copies the player data into the local save; save writes it to PlayerPrefs now, otherwise
		/// the write is coalesced to the end of the frame. notify tells the player data handlers.
		/// </summary>
		public void SaveLocal(bool save = true, bool notify = false)
		{
			if (!IsStandAlone)
			{
				return;
			}
			if (LocalPlayerSave == null)
			{
				LocalPlayerSave = PlayerSaveData.LoadLast();
				if (LocalPlayerSave == null)
				{
					return;
				}
			}
			playerData.WriteToPlayerSave(LocalPlayerSave);
			if (save)
			{
				localSavePending = false;
				LocalPlayerSave.Save(false);
			}
			else if (!localSavePending)
			{
				localSavePending = true;
				StartCoroutine(flushLocalSave());
			}
			if (notify)
			{
				MessageHandler.Activate(new PlayerDataMessage(0, playerData));
			}
		}

		private IEnumerator flushLocalSave()
		{
			yield return null;
			if (localSavePending && LocalPlayerSave != null)
			{
				localSavePending = false;
				playerData.WriteToPlayerSave(LocalPlayerSave);
				LocalPlayerSave.Save(false);
			}
		}

		/// <summary>Drops the cached save so the next stand-alone read loads it afresh.</summary>
		public void ClearLocalPlayerSave()
		{
			if (localSavePending && LocalPlayerSave != null)
			{
				LocalPlayerSave.Save(false);
				localSavePending = false;
			}
			LocalPlayerSave = null;
		}

		public void LocalUpdateEssence(int essence)
		{
			playerData.Essence = essence;
			PropertyChangeHandler.Activate(Property.Essence, essence);
			SaveLocal(false);
		}

		public void LocalUpdateEmblems(int emblems)
		{
			playerData.Emblems = emblems;
			PropertyChangeHandler.Activate(Property.Emblems, emblems);
			SaveLocal(false);
		}

		public PlayerProfileData GetPlayerProfileData()
		{
			var profile = new PlayerProfileData
			{
				Id = playerData.AccountId,
				Online = true,
				Name = playerData.Name,
				Pic = playerData.Portrait,
				PortraitFrame = playerData.PortraitFrame,
				Level = playerData.Level,
				XP = playerData.Experience,
				Maat = playerData.Maat,
				Wins = playerData.PlayStats.Wins,
				Ranking = playerData.Ranking,
				Creation = playerData.Creation,
				TotalTimePlayed = playerData.TotalTimePlayed,
				FavoriteCard = playerData.FavoriteCard,
				MatchHistory = playerData.MatchHistory ?? new MatchHistory(playerData.AccountId),
				PrivacySetting = PrivacySetting,
			};
			if (playerData.Collection != null)
			{
				profile.Cards = PlayerProfileData.GetCollectionCompletionCount(playerData.Collection);
			}
			return profile;
		}

		public void SendTimeZone()
		{
			if (IsLoggedIn)
			{
				Send(new SetTimeZone_ClFe((long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMilliseconds));
			}
		}

		public void SendLocale()
		{
			if (IsLoggedIn)
			{
				Send(new SetLocale_ClFe(MTSingleton<Localization>.Instance.Locale));
			}
		}

		public void AcknowledgeLoginNotification(GUID notificationGuid)
		{
			if (playerData.PlayerLoginNotificationData == null)
			{
				playerData.PlayerLoginNotificationData = new Dictionary<GUID, PlayerLoginNotificationData>();
			}
			if (!playerData.PlayerLoginNotificationData.ContainsKey(notificationGuid))
			{
				playerData.PlayerLoginNotificationData[notificationGuid] = new PlayerLoginNotificationData(notificationGuid);
			}
			var seen = playerData.PlayerLoginNotificationData[notificationGuid];
			seen.DisplayCount++;
			seen.LastDisplay = ServerTimeUtc;
			if (IsStandAlone)
			{
				SaveLocal(false);
			}
			else if (IsLoggedIn)
			{
				Send(new LoginNotificationAcknowledged_ClFe(notificationGuid));
			}
		}

		public void SetIsSignedUpForMobileNotifications(bool value, Action<string> callback)
		{
			if (IsStandAlone)
			{
				playerData.IsSignedUpForMobileNotifications = value;
				SaveLocal(false);
				callback?.Invoke(null);
				return;
			}
			ulong token = GetResponseToken();
			request(new SetIsSignedUpForMobileNotifications_ClFe(token, value), this, (reply, ctx) =>
			{
				string error = errorOf(reply);
				if (error == null)
				{
					playerData.IsSignedUpForMobileNotifications = value;
				}
				callback?.Invoke(error);
			});
		}

		public void ChangeEmail(string email, Action<string> callback)
		{
			if (IsStandAlone)
			{
				callback?.Invoke("NotSupported");
				return;
			}
			ulong token = GetResponseToken();
			request(new ChangeEmailMessage_ClFe(token, email, MTSingleton<Localization>.Instance.Locale), this, (reply, ctx) =>
			{
				string error = errorOf(reply);
				if (error == null)
				{
					LoginInfo.Email = email;
					playerData.Email = email;
					SaveLoginInfo();
				}
				else
				{
					// The change-e-mail panel shows it in its message box, not also the main menu's error dialog.
					ctx.MarkMessageHandled();
				}
				callback?.Invoke(error);
			});
		}

		public void ChangePlayerName(string name, Action<NetMessage> callback)
		{
			if (IsStandAlone)
			{
				playerData.Name = name;
				playerData.SetFlag(PlayerDataStatusFlags.UsedNameChange, true);
				SaveLocal(false);
				callback?.Invoke(new SuccessMessage(0));
				return;
			}
			ulong token = GetResponseToken();
			request(new Request_ClFe(EMessage.ChangePlayerName, token) { Text = name }, this, (reply, ctx) =>
			{
				if (errorOf(reply) == null)
				{
					playerData.Name = name;
					playerData.SetFlag(PlayerDataStatusFlags.UsedNameChange, true);
					if (LoginInfo != null)
					{
						LoginInfo.PlayerName = name;
						SaveLoginInfo();
					}
				}
				callback?.Invoke(reply);
			});
		}

		/// <summary>Returns false when nothing changes (no request is sent then).</summary>
		public bool ChangePlayerProfile(GUID portrait, GUID portraitFrame, Action<NetMessage> callback)
		{
			if (portrait == playerData.Portrait && portraitFrame == playerData.PortraitFrame)
			{
				return false;
			}
			if (IsStandAlone)
			{
				playerData.Portrait = portrait;
				playerData.PortraitFrame = portraitFrame;
				SaveLocal(false);
				callback?.Invoke(new SetPlayerProfileDataMessage(0, portrait, portraitFrame));
				return true;
			}
			ulong token = GetResponseToken();
			request(new SetPlayerProfileDataMessage(token, portrait, portraitFrame), this, (reply, ctx) =>
			{
				if (errorOf(reply) == null)
				{
					playerData.Portrait = portrait;
					playerData.PortraitFrame = portraitFrame;
					if (LoginInfo != null)
					{
						LoginInfo.Portrait = portrait;
						SaveLoginInfo();
					}
				}
				callback?.Invoke(reply);
			});
			return true;
		}

		public void SetDifficulty(GameDifficulty difficulty)
		{
			playerData.Difficulty = difficulty;
			if (IsStandAlone)
			{
				SaveLocal(false);
			}
			else if (IsLoggedIn)
			{
				Send(new Request_ClFe(EMessage.SetDifficulty, 0) { Value = (long)difficulty });
			}
		}

		public void SetHint(Hint hint)
		{
			if (playerData.Hints == null)
			{
				playerData.Hints = new SHints();
			}
			int value;
			if (!playerData.Hints.Add(hint, out value))
			{
				return;
			}
			if (IsStandAlone)
			{
				SaveLocal(false);
			}
			else if (IsLoggedIn)
			{
				Send(new Request_ClFe(EMessage.SetHint, 0) { Value = (long)hint });
			}
		}

		public void SaveUserSettings()
		{
			if (IsStandAlone)
			{
				SaveLocal(false);
			}
			else if (IsLoggedIn)
			{
				Send(new Request_ClFe(EMessage.SetUserSettings, 0) { UserSettings = playerData.UserSettings });
			}
		}

		public bool GetShowAbilityTooltip(GUID abilityGuid)
		{
			if (abilityTooltipOverrides == null)
			{
				abilityTooltipOverrides = new Dictionary<GUID, bool>();
			}
			bool show;
			if (!abilityTooltipOverrides.TryGetValue(abilityGuid, out show))
			{
				show = PlayerPrefs.GetInt("HideAbilityTooltip" + abilityGuid.value, 0) == 0;
				abilityTooltipOverrides[abilityGuid] = show;
			}
			return show;
		}

		public void SetShowAbilityTooltip(GUID abilityGuid, bool show)
		{
			if (abilityTooltipOverrides == null)
			{
				abilityTooltipOverrides = new Dictionary<GUID, bool>();
			}
			abilityTooltipOverrides[abilityGuid] = show;
			if (show)
			{
				PlayerPrefs.DeleteKey("HideAbilityTooltip" + abilityGuid.value);
			}
			else
			{
				PlayerPrefs.SetInt("HideAbilityTooltip" + abilityGuid.value, 1);
			}
		}

		/// <summary>Full-size art can be viewed for cards the player owns (everything for developers).</summary>
		public bool AllowGallery(GUID cardGuid)
		{
			if (IsDeveloper)
			{
				return true;
			}
			return HasCollection && Collection.GetCardCountAllVariants(cardGuid) > 0;
		}

		/// <summary>Abandons every saved game in progress (story, brawl, practice, puzzle).</summary>
		public void ResetInProgressGames(MonoBehaviour owner, Action callback)
		{
			if (IsStandAlone)
			{
				resetInProgressLocally();
				callback?.Invoke();
				return;
			}
			ulong token = GetResponseToken();
			request(new ResetSaveStateMessage(token, MatchType.None), owner, (reply, ctx) =>
			{
				if (errorOf(reply) == null)
				{
					resetInProgressLocally();
				}
				callback?.Invoke();
			});
		}

		private void resetInProgressLocally()
		{
			playerData.SetFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
			playerData.SetFlag(PlayerDataStatusFlags.BrawlGameInProgress, false);
			playerData.SetFlag(PlayerDataStatusFlags.PracticeGameInProgress, false);
			playerData.SetFlag(PlayerDataStatusFlags.PuzzleGameInProgress, false);
			playerData.SavedGameState = null;
			playerData.SavedPuzzleState = null;
			playerData.SavedGameHistory = null;
			playerData.InProgressGuid = GUID.Invalid;
			playerData.InProgressPuzzleGuid = GUID.Invalid;
			if (LocalPlayerSave != null)
			{
				LocalPlayerSave.SavedGameState = null;
				LocalPlayerSave.SavedPuzzleState = null;
				LocalPlayerSave.SavedGameHistory = null;
				SaveLocal();
			}
		}

		public void ShowPlayerProfile(PlayerProfileDetailsPanel prefab, MonoBehaviour owner, Transform parent, DBID accountId, EPanel panel, ModalState modalState,
			bool saveBackPanel = false, bool clearHistory = true, bool animate = false, string page = null, float scrollPos = 1f, PlayerProfileData profileData = null)
		{
			if (profileData != null || !accountId.IsValid || accountId == AccountId || IsStandAlone)
			{
				PlayerProfileDetailsPanel.InstantiateAndShow(prefab, parent, panel, modalState, clearHistory,
					profileData ?? GetPlayerProfileData(), saveBackPanel, animate, page, scrollPos);
				return;
			}
			ulong token = GetResponseToken();
			request(new GetPlayerProfile_ClFe(token, accountId), owner, (reply, ctx) =>
			{
				var profile = reply as GetPlayerProfile_FeCl;
				if (profile != null && profile.Data != null)
				{
					PlayerProfileDetailsPanel.InstantiateAndShow(prefab, parent, panel, modalState, clearHistory, profile.Data, saveBackPanel, animate, page, scrollPos);
				}
				else
				{
					// Shown here, not also by the main menu's error dialog.
					ctx.MarkMessageHandled();
					GameDialog.Show(Localization.TryLocalize(errorOf(reply) ?? "InternalError"), 2f);
				}
			});
		}

		#endregion // Player data and local save

		#region Decks and collection

		public bool HasDeck(DBID deckId) { return HasDecklist && GetDeck(deckId) != null; }

		public bool HasDigest(DBID deckId) { return HasDecklist && DeckDigests.Any(ii => ii.Dbid == deckId); }

		/// <summary>A deck can be played when it exists, is equippable and holds at least the minimum card count.</summary>
		public bool IsDeckUsable(DBID deckId)
		{
			if (!HasDecklist || !deckId.IsValid)
			{
				return false;
			}
			var digest = DeckDigests.FirstOrDefault(ii => ii.Dbid == deckId);
			return digest != null && digest.IsEquippable && digest.Count >= MinDeckSize;
		}

		public Deck CreateDeck(string name)
		{
			if (IsStandAlone && LocalPlayerSave != null)
			{
				return LocalPlayerSave.CreateDeck(name);
			}
			var deck = new Deck { Name = name, Dbid = DBID.Invalid };
			deck.CheckDefaultEquippedPlayerModifiers();
			return deck;
		}

		public void SaveDeck(Deck deck, Action callback)
		{
			if (!XDebug.Verify(deck != null))
			{
				return;
			}
			if (IsStandAlone)
			{
				// Saving does not equip (PlayerSaveData.SaveDeck makes the deck current): the editor
				// equips a saved deck itself, and only a valid one.
				DBID equipped = HasDecklist ? DeckList.Equipped : DBID.Invalid;
				SaveLocal(false);
				LocalPlayerSave.SaveDeck(deck);
				if (equipped.IsValid)
				{
					LocalPlayerSave.SetEquippedDeck(equipped);
				}
				playerData.InitFromPlayerSave(LocalPlayerSave, IServerSettings);
				LastEditedDeck = deck.Dbid;
				LocalPlayerSave.Save(false);
				callback?.Invoke();
				return;
			}
			request(new Request_ClFe(EMessage.SaveDeck, GetResponseToken()) { Deck = deck }, this, (reply, ctx) =>
			{
				handleCommonReply(reply);
				var saved = fieldOf<Deck>(reply);
				if (errorOf(reply) == null)
				{
					if (saved != null)
					{
						deck.Dbid = saved.Dbid;
						deck.LastModified = saved.LastModified;
					}
					playerData.SetDeck(deck);
					LastEditedDeck = deck.Dbid;
				}
				callback?.Invoke();
			});
		}

		public bool DeleteDeck(DBID deckId)
		{
			if (!HasDigest(deckId))
			{
				return false;
			}
			if (IsStandAlone)
			{
				SaveLocal(false);
				if (!LocalPlayerSave.DeleteDeck(deckId))
				{
					return false;
				}
				playerData.InitFromPlayerSave(LocalPlayerSave, IServerSettings);
				return true;
			}
			DeckList.Remove(deckId);
			Send(new Request_ClFe(EMessage.DeleteDeck, 0) { Dbid = deckId });
			return true;
		}

		public void SetEquippedDeck(DBID deckId)
		{
			if (!HasDecklist || DeckList.Equipped == deckId)
			{
				return;
			}
			DeckList.Equipped = deckId;
			playerData.CurrentDeck = deckId;
			if (IsStandAlone)
			{
				SaveLocal(false);
				LocalPlayerSave.SetEquippedDeck(deckId);
				MessageHandler.Activate(new SetEquippedDeckMessage(0, deckId));
				return;
			}
			Send(new SetEquippedDeckMessage(0, deckId));
		}

		public void ClearDeckRecord(Deck deck, Action<DBID> callback)
		{
			if (!XDebug.Verify(deck != null))
			{
				return;
			}
			deck.Record = null;
			if (IsStandAlone)
			{
				SaveLocal(false);
				callback?.Invoke(deck.Dbid);
				return;
			}
			request(new Request_ClFe(EMessage.ClearDeckRecord, GetResponseToken()) { Dbid = deck.Dbid }, this, (reply, ctx) => callback?.Invoke(deck.Dbid));
		}

		public bool HasNewCards() { return HasCollection && Collection.IsNew != null && Collection.IsNew.Count > 0; }

		public void ClearNewCards()
		{
			if (!HasNewCards())
			{
				return;
			}
			Collection.IsNew.Clear();
			if (IsStandAlone)
			{
				SaveLocal(false);
			}
			else if (IsLoggedIn)
			{
				Send(new Request_ClFe(EMessage.ClearNewCards, 0));
			}
		}

		public uint GetApplicableWildCardCount(CardData cardData)
		{
			return HasCollection && cardData != null ? MTSingleton<CardDatabase>.Instance.GetApplicableWildCardCount(Collection, cardData) : 0u;
		}

		/// <summary>Crafts a card with essence (or a wildcard), or upgrades it to prestige; reports null or the error key.</summary>
		public void MakeCard(GUID cardGuid, bool useWild, bool prestigeUpgrade, Action<string> callback)
		{
			if (!IsStandAlone)
			{
				requestWithError(EMessage.MakeCard, m => { m.Guid = cardGuid; m.Flag = useWild; m.Flag2 = prestigeUpgrade; }, callback);
				return;
			}
			string error = HasCollection ? CardCollection.Make(playerData, GameSettings, cardGuid, useWild, prestigeUpgrade) : "InvalidCard";
			if (error == null)
			{
				PropertyChangeHandler.Activate(Property.Essence, playerData.Essence);
				PropertyChangeHandler.Activate(Property.Mythril, playerData.Premium);
				SaveLocal();
			}
			callback?.Invoke(error);
		}

		public void UnmakeCard(GUID cardGuid, Action<string> callback)
		{
			if (!IsStandAlone)
			{
				requestWithError(EMessage.UnmakeCard, m => m.Guid = cardGuid, callback);
				return;
			}
			string error = HasCollection ? CardCollection.Unmake(playerData, GameSettings, cardGuid) : "InvalidCard";
			if (error == null)
			{
				PropertyChangeHandler.Activate(Property.Essence, playerData.Essence);
				SaveLocal();
			}
			callback?.Invoke(error);
		}

		#endregion // Decks and collection

		#region Economy and rewards

		/// <summary>Opens one pack of the given item type and reports the cards it held.</summary>
		public void OpenPack(GUID itemTypeGuid, Action<List<GUID>, string> callback, float delay = 0f)
		{
			if (!IsStandAlone)
			{
				ulong token = GetResponseToken();
				request(new Request_ClFe(EMessage.OpenPack, token) { Guid = itemTypeGuid }, this, (reply, ctx) =>
				{
					handleCommonReply(reply);
					string error = errorOf(reply);
					List<GUID> cards = error == null ? fieldOf<List<GUID>>(reply) : null;
					RetrievePlayerData(false);
					callback?.Invoke(cards, error);
				});
				return;
			}
			// One pack item of the type is used up; the roll is the server's (LootTableDatabase).
			Item pack = Item.IsBooster(itemTypeGuid) && playerData.Inventory != null && playerData.Inventory.Items != null
				? playerData.Inventory.Items.FirstOrDefault(ii => ii != null && ii.ItemTypeGuid == itemTypeGuid && ii.Quantity > 0)
				: null;
			if (pack == null || !HasCollection)
			{
				callback?.Invoke(null, "NoPackToOpen");
				return;
			}
			string lootTableName;
			List<GUID> cardGuids = LootTableDatabase.OpenPack(IServerSettings, playerData, pack.DbId, itemTypeGuid, out lootTableName, playerData.Karma, rng);
			if (cardGuids == null)
			{
				callback?.Invoke(null, "OpenPackFailed");
				return;
			}
			pack.Quantity--;
			if (pack.Quantity <= 0)
			{
				playerData.Inventory.Items.Remove(pack);
			}
			foreach (GUID card in cardGuids)
			{
				Collection.SetCardCount(card, Collection.GetCardCount(card) + 1);
				Collection.SetIsNew(card, true);
			}
			SaveLocal();
			GetInventory();
			if (delay > 0f)
			{
				this.DoAfterDelay(delay, () => callback?.Invoke(cardGuids, null));
			}
			else
			{
				callback?.Invoke(cardGuids, null);
			}
		}

		public void OpenWeeklyChest(Action<Rewards, string> callback)
		{
			if (!IsStandAlone)
			{
				ulong token = GetResponseToken();
				request(new Request_ClFe(EMessage.OpenWeeklyChest, token), this, (reply, ctx) =>
				{
					var response = reply as WeeklyChestOpenResponse_FeCl;
					if (response != null)
					{
						if (response.Error == null)
						{
							playerData.WeeklyChestLastOpen = response.OpenTime;
							playerData.WeeklyChestEnergyTimestamp = response.EnergyTimestamp;
						}
						callback?.Invoke(response.Rewards, response.Error);
					}
					else
					{
						callback?.Invoke(null, errorOf(reply) ?? "InternalError");
					}
				});
				return;
			}
			var result = SStoreWeeklyChest.OpenChest(IServerSettings, playerData);
			SaveLocal();
			callback?.Invoke(result.Rewards, result.Error);
		}

		/// <summary>Codes are checked by the server only; nothing is granted on this machine.</summary>
		public void RedeemCode(string code, Action<XResult<Rewards>> callback)
		{
			if (IsStandAlone || !IsLoggedIn)
			{
				callback?.Invoke(XResult<Rewards>.FromError("NotSupported"));
				return;
			}
			ulong token = GetResponseToken();
			request(new Request_ClFe(EMessage.RedeemCode, token) { Text = code }, this, (reply, ctx) =>
			{
				string error = errorOf(reply);
				if (error != null)
				{
					// RedemptionCodeTile shows the error with the code, not the main menu's error dialog.
					ctx.MarkMessageHandled();
					callback?.Invoke(XResult<Rewards>.FromError(new XResultErrorRedemptionCode(error, code)));
					return;
				}
				Rewards rewards = fieldOf<Rewards>(reply);
				callback?.Invoke(rewards != null ? XResult.FromResult(rewards) : XResult<Rewards>.FromError(error ?? "InternalError"));
			});
		}

		/// <summary>
		/// Applies rewards to this machine's copy of the player. Online, awardCurrency mirrors what
		/// the server granted (otherwise the player data is fetched again). Stand-alone, rewards
		/// earned on this machine are applied here (awardCurrency false, as WeeklyChestMission and
		/// RedemptionCodeTile pass it); with awardCurrency set they are a reply of the local rules,
		/// which applied them already.
		/// </summary>
		public void ApplyRewards(Rewards rewards, MatchType matchType, bool awardCurrency = false)
		{
			if (rewards == null)
			{
				return;
			}
			for (int i = 0; i < rewards.Count; i++)
			{
				var reward = rewards[i];
				if (reward.type == Rewards.Type.PuzzleGuid && reward.value.iValue != 0)
				{
					PuzzleCompleted.Add(new GUID(reward.value.ulValue));
				}
			}
			if (!awardCurrency && !IsStandAlone)
			{
				RetrievePlayerData(false);
				return;
			}
			if (awardCurrency && IsStandAlone)
			{
				// A reply of the rules run on this machine (a mission claim, say): they applied the
				// rewards to this very player data already.
				SaveLocal(true, true);
				return;
			}
			if (StandAloneRewardsController == null)
			{
				StandAloneRewardsController = new SRewardsController(XDebug.LogInstance, playerData, MTSingleton<StandaloneSettingsHandle>.Instance, localGameEvents());
			}
			List<NetMessage> updates = new List<NetMessage>();
			StandAloneRewardsController.Apply(rewards, ref updates, matchType, "client");
			foreach (var update in updates)
			{
				handleMessageLoggedIn(update);
			}
			PropertyChangeHandler.Activate(Property.Gold, playerData.Gold);
			PropertyChangeHandler.Activate(Property.Essence, playerData.Essence);
			PropertyChangeHandler.Activate(Property.Emblems, playerData.Emblems);
			SaveLocal(true, true);
		}

		#endregion // Economy and rewards

		#region Missions and progression

		private SDailyMissionStateCollection localDailyMissionsState;

		/// <summary>The server's daily mission logic, run on this machine over the saved mission state.</summary>
		private SDailyMissionCollection getLocalDailyMissions()
		{
			if (playerData.DailyMissionStateCollection == null)
			{
				playerData.DailyMissionStateCollection = new SDailyMissionStateCollection();
			}
			// Rebuilt whenever the player data (and so the mission state) was loaded anew.
			if (playerData.LocalDailyMissionCollection == null || !ReferenceEquals(localDailyMissionsState, playerData.DailyMissionStateCollection))
			{
				localDailyMissionsState = playerData.DailyMissionStateCollection;
				// The mission table the server holds loaded (its refresh hands out nothing without it).
				_ = MTSingleton<DailyMissionDatabase>.Instance;
				playerData.LocalDailyMissionCollection = new SDailyMissionCollection(XDebug.LogInstance, MTSingleton<StandaloneSettingsHandle>.Instance, null, localDailyMissionsState);
				playerData.LocalDailyMissionCollection.GameEventDispatcher = localGameEvents();
			}
			return playerData.LocalDailyMissionCollection;
		}

		/// <summary>
		/// Where the game events of rewards applied on this machine (a mission completed, say) go,
		/// as on the server: the achievements and the saved daily missions.
		/// </summary>
		private SGameEventDispatcher localGameEvents()
		{
			var dispatcher = new SGameEventDispatcher();
			dispatcher.InitializeRefereneces(new SAchievementCollection(playerData.AchievementStateCollection), getLocalDailyMissions());
			return dispatcher;
		}

		/// <summary>Hands out the faction missions and the daily missions due since the last refresh, as the server does at login.</summary>
		private void refreshDueLocalDailyMissions()
		{
			bool modified;
			int count = getLocalDailyMissions().Count;
			// The server has its databases loaded; here the missions' database loads on first use.
			_ = MTSingleton<DailyMissionDatabase>.Instance;
			getLocalDailyMissions().UnlockMissionsOnLoad(playerData);
			getLocalDailyMissions().RefreshDailyMissions(playerData, IServerSettings, out modified);
			if (modified || count != getLocalDailyMissions().Count)
			{
				refreshLocalDailyMissions();
				SaveLocal(false);
			}
		}

		private void refreshLocalDailyMissions()
		{
			DailyMissionCollection = new CDailyMissionCollection(getLocalDailyMissions().SerializeForClient());
		}

		public void ClaimDailyMissionReward(GUID missionGuid, MonoBehaviour owner, Action<NetMessage, ResponseTable.CallbackContext> callback)
		{
			ulong token = GetResponseToken();
			if (!IsStandAlone)
			{
				request(new DailyMissionClaim_ClFe(token, missionGuid), owner, callback);
				return;
			}
			RegisterMessageHandler(owner, token, callback);
			PersistenceTableAsFlags changed = PersistenceTableAsFlags.None;
			var result = getLocalDailyMissions().TryClaim(token, missionGuid, rng, IServerSettings, playerData, StandAloneRewardsController, ref changed);
			SaveLocal();
			if (result.IsFaulted)
			{
				deliverLocal(new ErrorMessage(token, result.Error.ErrorMsg));
				return;
			}
			// As the server's replies arrive: the collection the tiles show drops the claimed mission.
			foreach (var reply in result.Result)
			{
				handleMessageLoggedIn(reply);
			}
		}

		public void DailyMissionReroll(GUID missionGuid, Action<NetMessage, ResponseTable.CallbackContext> callback)
		{
			ulong token = GetResponseToken();
			if (!IsStandAlone)
			{
				request(new Request_ClFe(EMessage.DailyMissionReroll, token) { Guid = missionGuid }, this, callback);
				return;
			}
			RegisterMessageHandler(this, token, callback);
			var result = getLocalDailyMissions().Reroll(GameSettings, playerData, missionGuid);
			SaveLocal();
			if (result.IsFaulted)
			{
				deliverLocal(new ErrorMessage(token, result.Error.ErrorMsg));
				return;
			}
			// As the server's reply arrives: the collection the tiles show takes the new mission in the slot.
			handleMessageLoggedIn(new DailyMissionRerollResponse_FeCl(token, missionGuid, result.Result.SerializeForClient(), getLocalDailyMissions().LastReroll));
		}

		public void ClaimAchievementReward(GUID achievementGuid, MonoBehaviour owner, Action<NetMessage, ResponseTable.CallbackContext> callback)
		{
			ulong token = GetResponseToken();
			if (IsStandAlone)
			{
				// As the server pays it: the reward of the next level reached, once.
				RegisterMessageHandler(owner, token, callback);
				AchievementState state = playerData.AchievementStateCollection?.FirstOrDefault(a => a.Guid == achievementGuid);
				Rewards rewards = state?.ClaimNextReward(MTSingleton<AchievementDatabase>.Instance.Get(achievementGuid, "AchievementRewardClaim"));
				if (rewards == null)
				{
					deliverLocal(new ErrorMessage(token, "ErrorAlreadyClaimed"));
					return;
				}
				ApplyRewards(rewards, MatchType.None);
				deliverLocal(new SuccessMessage(token));
				return;
			}
			request(new AchievementRewardClaim_ClFl(token, achievementGuid), owner, callback);
		}

		public void ClaimSeasonRewards(int season, MonoBehaviour owner, Action<NetMessage, ResponseTable.CallbackContext> callback)
		{
			ulong token = GetResponseToken();
			if (!IsStandAlone)
			{
				request(new Request_ClFe(EMessage.SeasonRewardsClaim, token) { Value = season }, owner, callback);
				return;
			}
			RegisterMessageHandler(owner, token, callback);
			var updates = new List<NetMessage>();
			Rewards rewards;
			string clientError, logError;
			if (Ranking == null)
			{
				deliverLocal(new ErrorMessage(token, "NoRanking"));
				return;
			}
			Ranking.TryClaimFinalSeasonRewards(rng, IServerSettings, playerData, season, StandAloneRewardsController, ref updates, out rewards, out clientError, out logError);
			SaveLocal();
			deliverLocal(clientError != null ? (NetMessage)new ErrorMessage(token, clientError) : new SeasonRewardsClaim_FeCl(token, season, rewards));
		}

		public bool HasDailyMissionsToCollect()
		{
			return HasDailyMissionCollection && DailyMissionCollection.DailyAndBreadcrumbMissions.Any(ii => ii.IsComplete);
		}

		public bool HasDailyMissionsInProgress()
		{
			return HasDailyMissionCollection && DailyMissionCollection.DailyAndBreadcrumbMissions.Any(ii => !ii.IsComplete);
		}

		public bool HasLevelUpRewardsToCollect()
		{
			if (!HasPlayerData || ClaimedLevelRewards == null)
			{
				return false;
			}
			for (int level = 2; level <= PlayerLevel; level++)
			{
				var levelData = WorldDatabase.Instance.GetPlayerLevelData(level);
				if (levelData != null && levelData.Rewards != null && levelData.Rewards.Count > 0 && !ClaimedLevelRewards.Get(level))
				{
					return true;
				}
			}
			return false;
		}

		public bool HasMaatRewardsToCollect()
		{
			if (!HasPlayerData || ClaimedMaatRewards == null)
			{
				return false;
			}
			for (int index = 1; index <= MaatIndex; index++)
			{
				if (!ClaimedMaatRewards.Get(index))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>The story mission the player is on, or null when no combat mission is in progress.</summary>
		public MissionData GetCurrentStoryMission()
		{
			return HasMissionState ? MissionState.GetFirstInProgress(true) : null;
		}

		/// <summary>The story mission of the saved game in progress, if any.</summary>
		public MissionData GetStoryGameInProgress()
		{
			if (!StoryGameInProgress || !InProgressGuid.IsValid)
			{
				return null;
			}
			return WorldDatabase.Instance.GetMission(InProgressGuid);
		}

		#endregion // Missions and progression

		#region Games

		private string locale { get { return MTSingleton<Localization>.Instance.Locale; } }

		private PlayerSetup buildLocalPlayerSetup(Deck deck)
		{
			var player = new PlayerSetup
			{
				controller = AccountId,
				portrait = Portrait,
				portraitFrame = PortraitFlair,
				Level = PlayerLevel,
				Emotes = playerData.Emotes,
				cardback = deck != null ? deck.Cardback : FavoriteCardback,
			};
			player.CachedPlayerName.AccountId = AccountId;
			player.CachedPlayerName.Name = PlayerName;
			if (deck != null)
			{
				player.ConfigureDeck(deck);
			}
			return player;
		}

		/// <summary>Hands a setup built on this machine to the combat scene, telling the server when online.</summary>
		private void startLocalGame(GameSetup setup, string subscene, object value = null, SGame sgame = null)
		{
			if (!XDebug.Verify(setup != null))
			{
				return;
			}
			if (!IsStandAlone && IsLoggedIn)
			{
				Send(new Request_ClFe(EMessage.StartSinglePlayerGame, 0) { Dbid = setup.id, Value = (long)setup.MatchType, Guid = setup.MissionGuid });
			}
			if (IsStandAlone)
			{
				setLocalServerPlayer(setup);
			}
			SetGameId(setup.id, ReplayType.Live);
			LoadCombatScene(subscene, value, setup, sgame);
		}

		public void SetGameSetup(GameSetup gameSetup)
		{
			var parameters = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
			parameters.GameSetup = gameSetup;
			parameters.SGame = null;
			parameters.History = null;
			parameters.ReplayType = ReplayType.Live;
			if (gameSetup != null)
			{
				SetGameId(gameSetup.id, ReplayType.Live);
			}
		}

		/// <summary>Practice against the computer with one of the player's decks; the opponent plays a random mob deck, of the mobs random games draw (BrawlWeight), not a mission's scripted opponent or player side.</summary>
		public void BeginSinglePlayerPractice(DBID deckId)
		{
			Deck deck = GetDeck(deckId);
			if (!XDebug.Verify(deck != null))
			{
				return;
			}
			PracticeDeckId = deckId;
			var player = buildLocalPlayerSetup(deck);
			var mobs = WorldDatabase.Instance.mobdb.byguid.Values.Where(ii => !ii.editorOnly && ii.BrawlWeight > 0).ToList();
			PlayerSetup opponent = null;
			for (int attempt = 0; attempt < 8 && opponent == null && mobs.Count > 0; attempt++)
			{
				MobData mob = mobs[(int)rng.GenerateUint((uint)mobs.Count)];
				PlayerSaveData mobSave = PlayerSaveData.LoadMob(mob);
				if (mobSave != null && mobSave.CurrentDeckData != null)
				{
					opponent = BaseGameMode.GetMobPlayerSetup(AccountId, 1, Difficulty, mob, mobSave.CurrentDeckData, Localization.Get(mob.NameKey));
				}
			}
			if (!XDebug.Verify(opponent != null))
			{
				return;
			}
			var setup = Practice.BuildGameSetup(rng, GameSettings, ServerTimeUtc, GUID.Invalid, player, opponent, locale);
			startLocalGame(setup, "DeckSelect");
		}

		public void BeginSinglePlayerBrawl()
		{
			Deck deck = DeckList != null ? DeckList.EquippedDeck : null;
			if (!XDebug.Verify(deck != null))
			{
				return;
			}
			var setup = Brawl.BuildGameSetup(rng, GameSettings, ServerTimeUtc, GUID.Invalid, buildLocalPlayerSetup(deck), playerData.PlayStats.BrawlLevelModifier, locale);
			startLocalGame(setup, "Brawl");
		}

		/// <summary>Starts the player's current story mission of the given chapter.</summary>
		public void BeginStoryMission(int chapter)
		{
			MissionData mission = GetCurrentStoryMission();
			if (mission == null)
			{
				mission = WorldDatabase.Instance.missiondb.byguid.Values.Where(ii => !ii.Hide && !ii.DevOnly && !MissionState.IsComplete(ii.Guid)).OrderBy(ii => ii.Index).FirstOrDefault();
			}
			if (XDebug.Verify(mission != null))
			{
				BeginStoryMission(mission, chapter);
			}
		}

		public void BeginStoryMission(GUID missionGuid, int chapter = 0)
		{
			BeginStoryMission(WorldDatabase.Instance.GetMission(missionGuid), chapter);
		}

		public void BeginStoryMission(MissionData missionData, int chapter = 0)
		{
			if (!XDebug.Verify(missionData != null))
			{
				return;
			}
			var setup = MissionController.BuildGameSetup(rng, GameSettings, ServerTimeUtc, GUID.Invalid, AccountId, PlayerLevel, Difficulty, missionData, locale);
			if (setup == null)
			{
				return;
			}
			playerData.InProgressGuid = missionData.Guid;
			startLocalGame(setup, "Story", chapter);
		}

		public void RetryStoryMission(GUID missionGuid, int chapter)
		{
			BeginStoryMission(missionGuid, chapter);
			if (GlobalSingleton<CombatSceneParameters>.IsInstantiated)
			{
				GlobalSingleton<CombatSceneParameters>.Instance.IsStoryModeMissionRetry = true;
			}
		}

		public void BeginPuzzleGame(GUID puzzleGuid)
		{
			PuzzleData puzzleData = WorldDatabase.GetPuzzleData(puzzleGuid);
			if (!XDebug.Verify(puzzleData != null))
			{
				return;
			}
			BeginPuzzleGame(Puzzle.BuildGame(rng, puzzleData, ServerTimeUtc, GUID.Invalid, AccountId, locale));
		}

		public void BeginPuzzleGame(SGame sgame)
		{
			if (!XDebug.Verify(sgame != null && sgame.GameSetup != null))
			{
				return;
			}
			PuzzleStartTurn = sgame.Turn;
			playerData.InProgressPuzzleGuid = sgame.GameSetup.MissionGuid;
			// An imported game is built as a simulation (SGame.Import); the board presents it.
			sgame.IsSimulation = false;
			startLocalGame(sgame.GameSetup, "Puzzle", null, sgame);
		}

		/// <summary>Resumes the saved story, brawl or practice game; callback runs when there is none.</summary>
		public void ContinueSavedGame(Action onFailed)
		{
			SGame saved = SavedGameState;
			if (saved == null || saved.GameSetup == null)
			{
				onFailed?.Invoke();
				return;
			}
			var parameters = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
			string subscene = saved.MatchType == MatchType.Story ? "Story" : saved.MatchType == MatchType.Brawl ? "Brawl" : "DeckSelect";
			SetGameId(saved.GameSetup.id, ReplayType.Live);
			LoadCombatScene(subscene, null, saved.GameSetup, saved);
			parameters.History = SavedGameHistory;
		}

		public void ContinueSavedPuzzle(Action onFailed)
		{
			SGame saved = SavedPuzzleState;
			if (saved == null || saved.GameSetup == null)
			{
				onFailed?.Invoke();
				return;
			}
			var parameters = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
			SetGameId(saved.GameSetup.id, ReplayType.Live);
			LoadCombatScene("Puzzle", null, saved.GameSetup, saved);
			parameters.History = SavedGameHistory;
		}

		public void StartGauntlet(bool gold, Action<bool> callback)
		{
			if (IsStandAlone)
			{
				var state = GauntletState ?? new GauntletState();
				bool ok = state.Begin(rng, null);
				if (ok)
				{
					if (gold)
					{
						playerData.Gold -= GameSettings.GauntletEntryFeeGold;
					}
					state.DraftState.DealOptions();
					GauntletState = state;
					GauntletInProgress = true;
					SaveLocal();
				}
				callback?.Invoke(ok);
				return;
			}
			ulong token = GetResponseToken();
			request(new GauntletAction_ClFe(token, GauntletState.EAction.Start, gold ? 1 : 0), this, (reply, ctx) =>
			{
				handleCommonReply(reply);
				bool ok = errorOf(reply) == null;
				if (ok)
				{
					GauntletInProgress = true;
					RetrieveGauntletState(() => callback?.Invoke(true));
					return;
				}
				callback?.Invoke(false);
			});
		}

		/// <summary>Enters the next gauntlet bout: built here in stand-alone, else asked of the server.</summary>
		public void BeginGauntletBout(Action<bool> callback)
		{
			if (IsStandAlone && GauntletState != null)
			{
				GameSetup setup = GauntletState.BeginNextBout(rng, GameSettings, buildLocalPlayerSetup(GauntletState.Deck), locale);
				if (setup != null)
				{
					setLocalServerPlayer(setup);
					SetGameSetup(setup);
					SaveLocal();
				}
				callback?.Invoke(setup != null);
				return;
			}
			if (IsStandAlone || !IsLoggedIn || GauntletState == null)
			{
				XDebug.LogWarning("Gauntlet bouts need the server");
				callback?.Invoke(false);
				return;
			}
			ulong token = GetResponseToken();
			// The bout enters the run it was asked for, the one the gauntlet panel keeps: a state or player
			// data reply arriving meanwhile was asked before the bout, and its run lacks the bout.
			GauntletState run = GauntletState;
			request(new GauntletAction_ClFe(token, GauntletState.EAction.Next, run.Stage + 1), this, (reply, ctx) =>
			{
				var next = reply as GauntletActionNextBout_FeCl;
				if (next != null && next.GameSetup != null && next.Stage != null)
				{
					SetGameSetup(next.GameSetup);
					GauntletState = run;
					run.HandleNextBout(next.Stage);
					callback?.Invoke(true);
					return;
				}
				callback?.Invoke(false);
			});
		}

		/// <summary>Mode 0 is free entry, 1 pays with gold, 2 with mythril.</summary>
		public void StartArena(int mode, Action<bool> callback)
		{
			if (IsStandAlone)
			{
				// The arena is played against other players on the server: no draft starts here.
				callback?.Invoke(false);
				return;
			}
			ulong token = GetResponseToken();
			request(new ArenaAction_ClFe(token, ArenaState.EAction.Start, mode), this, (reply, ctx) =>
			{
				handleCommonReply(reply);
				bool ok = errorOf(reply) == null;
				if (ok)
				{
					ArenaInProgress = true;
					RetrieveArenaState(() => callback?.Invoke(true));
					return;
				}
				callback?.Invoke(false);
			});
		}

		public void BeginArenaBout(ulong matchToken)
		{
			JoinMatchmakingQueue(MatchType.Arena, matchToken, null, ArenaState != null && ArenaState.Deck != null ? ArenaState.Deck.Dbid : DBID.Invalid);
		}

		/// <summary>Enters the server's matchmaking queue with the equipped (or given) deck.</summary>
		public void JoinMatchmakingQueue(MatchType matchType, ulong matchToken, Action<NetMessage, ResponseTable.CallbackContext> callback = null, DBID deckId = default(DBID))
		{
			if (IsStandAlone || !IsLoggedIn)
			{
				// No other players without the server: a versus match is played against the computer.
				if (matchType == MatchType.Versus && HasDecklist)
				{
					BeginSinglePlayerPractice(deckId.IsValid ? deckId : DeckList.Equipped);
				}
				return;
			}
			if (!deckId.IsValid && HasDecklist)
			{
				deckId = DeckList.Equipped;
			}
			if (callback != null && matchToken != 0)
			{
				RegisterMessageHandler(this, matchToken, callback);
			}
			matchMakingData = new MatchMakingData
			{
				matchType = matchType,
				matchDeckId = deckId,
				matchQueueEnterTime = XTime.Milliseconds,
				onDeckGameId = DBID.Invalid,
				allowAutoReady = true,
				// Queued alone: a group of one.
				playerCount = 1,
			};
			LookingForMatchTime = Time.time;
			Send(new Request_ClFe(EMessage.EnterMatchmakingQueue, matchToken) { Dbid = deckId, Value = (long)matchType, Flag = AllowAiMatch(matchType) });
			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchType);
		}

		public void CancelMatchQueue()
		{
			if (!InMatchQueue && !IsMatchOnDeck)
			{
				return;
			}
			MatchType matchType = matchMakingData.matchType;
			if (IsLoggedIn && !IsStandAlone)
			{
				Send(new Request_ClFe(EMessage.CancelMatchmakingQueue, 0) { Dbid = matchMakingData.matchSessionId, Value = (long)matchType });
			}
			matchMakingData = new MatchMakingData { onDeckGameId = DBID.Invalid };
			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.Cancelled, matchType);
		}

		public void MatchReady(bool ready)
		{
			if (!IsMatchOnDeck)
			{
				return;
			}
			matchMakingData.localPlayerReady = ready;
			if (IsLoggedIn)
			{
				Send(new Request_ClFe(EMessage.MatchOnDeckUpdate, 0) { Dbid = matchMakingData.onDeckGameId, Flag = ready });
			}
			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
		}

		/// <summary>Spectates a live game of another player.</summary>
		public void WatchMatch(DBID gameId)
		{
			if (IsStandAlone || !IsLoggedIn)
			{
				return;
			}
			ulong token = GetResponseToken();
			request(new Replay_ClFe(token, gameId), this, (reply, ctx) =>
			{
				var replay = reply as Replay_FeCl;
				if (replay != null)
				{
					HandleReplayMessage(replay, DBID.Invalid, ReplayType.Spectate);
				}
			});
		}

		/// <summary>
		/// Shows a game from the point of view of pov (the first player when invalid): the game pov
		/// plays now (as the social lists know it, a friend's) is spectated as it goes on, another replayed.
		/// </summary>
		public void HandleReplayMessage(Replay_FeCl message, DBID pov)
		{
			bool running = message != null && pov.IsValid && ClientSocialManager.Instance.Lookup(pov, out string _, out GUID _, out MatchType _, out DBID playing) && playing == message.GameId;
			HandleReplayMessage(message, pov, running ? ReplayType.Spectate : ReplayType.Replay);
		}

		private void HandleReplayMessage(Replay_FeCl message, DBID pov, ReplayType replayType)
		{
			if (!XDebug.Verify(message != null && message.GameSetup != null))
			{
				return;
			}
			var parameters = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
			parameters.GameSetup = message.GameSetup;
			parameters.SGame = null;
			parameters.History = message.History;
			parameters.ReplayType = replayType;
			parameters.ReplaySpeed = ReplaySpeed.Original;
			var povPlayer = pov.IsValid ? message.GameSetup.GetPlayer(pov) : null;
			parameters.PlayerIndex = povPlayer != null ? message.GameSetup.players.IndexOf(povPlayer) : 0;
			SetGameId(message.GameId, replayType);
			string subscene = CurrentPanel.ToString();
			ClearSceneStack();
			PushScene(Globals.MainMenu2SceneName, subscene);
			gameState = GameState.Idle;
			LoadScene(Globals.CombatSceneName);
		}

		/// <summary>Leaves the game: the server is told the local player exited, local state returns to idle.</summary>
		public void EndCombat()
		{
			if (IsInGame && GameId.IsValid)
			{
				Send(new Request_ClFe(EMessage.ExitGame, 0) { Dbid = GameId });
			}
			ClearGameId();
			if (IsStandAlone)
			{
				SaveLocal();
			}
		}

		public ulong SendGameAction(int gameActionIndex, int playerIndex, GameAction gameAction, uint preChecksum, uint postChecksum, int movesConsidered)
		{
			ulong token = GetResponseToken();
			// Played true client-server, the server answers the sender: its move back (played in turn with the others') or the error that takes it back.
			request(new GameActionMessage_FeCl(token, GameId, gameActionIndex, playerIndex, gameAction, preChecksum, postChecksum, movesConsidered), this, !TrueClientServer ? null : (Action<NetMessage, ResponseTable.CallbackContext>)((reply, ctx) =>
			{
				if (reply is ErrorMessage error)
				{
					GamePerformer.Instance.GameError(token, error.Error, gameActionIndex, playerIndex, gameAction, preChecksum, postChecksum, null);
				}
				else
				{
					GamePerformer.Instance.ClearOnFailAction(token);
				}
			}));
			return token;
		}

		/// <summary>Relays a game event (such as an emote) to the other players, at most a few per second.</summary>
		public void SendGameEvent(IGameEvent gameEvent)
		{
			float now = Time.realtimeSinceStartup;
			currentGameEventThrottle = Math.Max(0f, currentGameEventThrottle - (now - lastGameEventThrottleTime));
			lastGameEventThrottleTime = now;
			if (currentGameEventThrottle > 3f)
			{
				return;
			}
			currentGameEventThrottle += 1f;
			SendUnreliable(new Request_ClFe(EMessage.GameEvent, 0) { Dbid = GameId, GameEvent = gameEvent });
		}

		/// <summary>A 2v2 challenge's team in the queue (the host's request, his partner told by the server): queued as JoinMatchmakingQueue queues, as a group of two.</summary>
		private bool handleQueueChallengeGame(QueueChallengeGame_FeCl message)
		{
			if (!string.IsNullOrEmpty(message.Error))
			{
				return false;
			}
			matchMakingData = new MatchMakingData
			{
				matchType = MatchType.TwoHG,
				matchGroupId = message.MatchGroupId,
				matchDeckId = HasDecklist ? DeckList.Equipped : DBID.Invalid,
				matchQueueEnterTime = XTime.Milliseconds,
				onDeckGameId = DBID.Invalid,
				allowAutoReady = true,
				playerCount = 2,
			};
			LookingForMatchTime = Time.time;
			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, MatchType.TwoHG);
			return true;
		}

		private bool handleMatchmakingQueueUpdate(MatchmakingQueueUpdate_FeCl message)
		{
			if (!InMatchQueue || message.MatchType != matchMakingData.matchType)
			{
				return false;
			}
			matchMakingData.matchSessionId = message.MatchSessionId;
			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
			return true;
		}

		private bool handleMatchOnDeck(MatchOnDeck_FeCl message)
		{
			if (!InMatchQueue || message.MatchType != matchMakingData.matchType)
			{
				return false;
			}
			matchMakingData.onDeckGameId = message.GameId;
			matchMakingData.onDeckExpiry = message.Expiry != 0 ? XTime.Milliseconds + message.Expiry : 0;
			matchMakingData.playerCount = message.PlayerCount;
			matchMakingData.readyCount = 0;
			matchMakingData.localPlayerReady = false;
			matchMakingData.allowAutoReady = message.AllowAutoReady;
			matchMakingData.triggerAutoReady = message.AllowAutoReady;
			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.MatchOnDeck, matchMakingData.matchType);
			return true;
		}

		private bool handleMatchOnDeckUpdate(MatchOnDeckUpdate_FeCl message)
		{
			if (!IsMatchOnDeck || message.GameId != matchMakingData.onDeckGameId)
			{
				return false;
			}
			if (message.ReturnToQueue)
			{
				matchMakingData.onDeckGameId = DBID.Invalid;
				matchMakingData.onDeckExpiry = 0;
				matchMakingData.localPlayerReady = false;
				matchMakingData.readyCount = 0;
				OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.ReturnToQueue, matchMakingData.matchType);
				return true;
			}
			matchMakingData.playerCount = message.PlayerCount;
			matchMakingData.readyCount = message.ReadyCount;
			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
			return true;
		}

		/// <summary>The main menu panel a game of this match type returns to.</summary>
		private static string matchSubscene(MatchType matchType)
		{
			switch (matchType)
			{
				case MatchType.Ranked: return "Ranked";
				case MatchType.TwoHG: return "Casual2v2";
				case MatchType.Arena: return "Arena";
				case MatchType.Gauntlet: return "Gauntlet";
				default: return "Casual1v1";
			}
		}

		/// <summary>The server's game begins: the queue is left and the combat scene plays the setup.</summary>
		private bool handleStartMultiPlayerGame(StartMultiPlayerGame_FeCl message)
		{
			if (!XDebug.Verify(message.GameSetup != null))
			{
				return false;
			}
			matchMakingData = new MatchMakingData { onDeckGameId = DBID.Invalid };
			pregameActionQueue = new Queue<GameActionMessage_FeCl>();
			SetGameId(message.GameSetup.id, ReplayType.Live);
			LoadCombatScene(matchSubscene(message.GameSetup.MatchType), null, message.GameSetup);
			StartCoroutine(performRemoteGameActions());
			return true;
		}

		/// <summary>A running game as the server has it (after a reconnect or a checksum mismatch) is taken up again.</summary>
		private bool handleResumeGame(ResumeGame_FeCl message)
		{
			if (!XDebug.Verify(message.Game != null && message.Game.GameSetup != null))
			{
				return false;
			}
			pregameActionQueue = new Queue<GameActionMessage_FeCl>();
			SetGameId(message.Game.GameId, ReplayType.Live);
			LoadCombatScene(matchSubscene(message.Game.MatchType), null, message.Game.GameSetup, message.Game);
			GlobalSingleton<CombatSceneParameters>.Instance.History = message.History;
			StartCoroutine(performRemoteGameActions());
			return true;
		}

		/// <summary>Another seat's action: played on the board once the game is set up, in the order received.</summary>
		private bool handleGameAction(GameActionMessage_FeCl message)
		{
			if (message.GameId != GameId || pregameActionQueue == null)
			{
				return false;
			}
			pregameActionQueue.Enqueue(message);
			return true;
		}

		private IEnumerator performRemoteGameActions()
		{
			var queue = pregameActionQueue;
			while (queue == pregameActionQueue && IsInGame)
			{
				while (queue.Count > 0 && !IsSceneChanging && GameController.IsGameValid && GameController.Instance.IsGameStarted)
				{
					var message = queue.Dequeue();
					GamePerformer.Instance.Perform(GameController.GetPlayer(message.PlayerIndex), message.Action, false, false,
						message.PreChecksum, message.PostChecksum, false, message.MovesConsidered);
				}
				yield return null;
			}
		}

		/// <summary>A spectated game's next action goes to the recorder that plays it.</summary>
		private bool handleBroadcastGameAction(BroadcastGameAction_FeCl message)
		{
			if (message.GameId != GameId || ReplayType != ReplayType.Spectate || !GameRecorder.IsInstantiated || message.Node == null)
			{
				return false;
			}
			GameRecorder.Instance.Append(message.Node);
			return true;
		}

		private bool handleGameEvent(GameEvent_FeCl message)
		{
			if (message.GameId != GameId || message.GameEvent == null || !GameController.IsGameValid)
			{
				return false;
			}
			GamePerformer.Instance.Perform(message.GameEvent, false);
			return true;
		}

		/// <summary>The server's result of the game: its rewards reach the profile and the end-of-game screen.</summary>
		private bool handleGameResult(GameResult_FeCl message)
		{
			if (message.Result == null || message.Result.GameId != GameId)
			{
				return false;
			}
			var own = message.Result.GetPlayerResult(AccountId);
			if (own != null && own.Rewards != null)
			{
				ApplyRewards(own.Rewards, message.Result.MatchType);
			}
			else
			{
				RetrievePlayerData(false);
			}
			if (GameController.IsGameValid)
			{
				GameController.Instance.OnGameResults(own);
			}
			return true;
		}

		#endregion // Games

		#region Local options

		/// <summary>Applies a SetOption request to the player on this machine; returns an error key or null.</summary>
		private string applyOptionLocally(string option, long value)
		{
			if (string.IsNullOrEmpty(option))
			{
				return "InvalidOption";
			}
			switch (option)
			{
				case "favcard":
					playerData.FavoriteCard = new GUID((ulong)value);
					break;
				case "favcardbackmaterial":
					playerData.FavoriteCardback = new DeckCardback(new GUID((ulong)value), playerData.FavoriteCardback.CardbackTrim);
					break;
				case "favcardbacktrim":
					playerData.FavoriteCardback = new DeckCardback(playerData.FavoriteCardback.CardbackBackground, new GUID((ulong)value));
					break;
				case "faction":
					if (!getLocalDailyMissions().SetFaction((ManaType)value))
					{
						return "InvalidFaction";
					}
					// The client's copy takes it in place: the tiles stay bound to that collection.
					DailyMissionCollection.Faction = (ManaType)value;
					break;
				default:
					if (option.StartsWith("emote", StringComparison.Ordinal))
					{
						// EmoteSlot already changed the player's emotes.
						break;
					}
					return "InvalidOption";
			}
			SaveLocal(false);
			return null;
		}

		#endregion // Local options
	}

	public partial class ClientController
	{
		#region Start and web configuration

		/// <summary>
		/// The first run of the application initialises the controller; stand-alone play follows
		/// the saved preference (see Init) until the network options switch it.
		/// </summary>
		public override bool Awake()
		{
			if (!base.Awake())
			{
				return false;
			}
			// The global presentation scheduler: card views outside a game (the editor's and the
			// collection's rules text) build presentation scopes in dummy games. A game's
			// GamePerformer makes its own, which then takes over.
			if (!PresentationQueue.IsInstantiated)
			{
				new PresentationQueue();
			}
			Init();
			return true;
		}

		/// <summary>Fetches the site configuration (server address, web links); stand-alone gets the built-in one.</summary>
		public void GetSiteConfig(Action<SiteConfig, string> callback)
		{
			if (IsStandAlone)
			{
				callback?.Invoke(SiteConfig.Instance, null);
				return;
			}
			fetchJson<SiteConfig>(MTSingleton<ClientSettings>.Instance.SiteConfigUrl, result =>
			{
				if (result.IsFaulted)
				{
					callback?.Invoke(null, result.Error.ErrorMsg);
					return;
				}
				SiteConfig.ServerInstance = result.Result;
				LocalizationInGameController.PersistedSiteConfigApprovedLocales = result.Result.ApprovedLocales;
				if (!string.IsNullOrEmpty(result.Result.FrontendServerAddress))
				{
					ServerAddress = result.Result.FrontendServerAddress;
				}
				callback?.Invoke(result.Result, null);
			});
		}

		/// <summary>Tries up to retries times, a second apart; a config already fetched is reused.</summary>
		public void GetSiteConfigRetry(Action<SiteConfig, string> callback, int retries)
		{
			if (SiteConfig.Instance != null)
			{
				callback?.Invoke(SiteConfig.Instance, null);
				return;
			}
			GetSiteConfig((config, error) =>
			{
				if (error != null && retries > 1)
				{
					this.DoAfterDelay(1f, () => GetSiteConfigRetry(callback, retries - 1));
					return;
				}
				callback?.Invoke(config, error);
			});
		}

		public void GetMaintenanceModeStatus(Action<XResult<MaintenanceModeStatus>> callback)
		{
			if (IsStandAlone)
			{
				callback?.Invoke(XResult.FromResult(MaintenanceModeStatus.StandaloneInstance));
				return;
			}
			fetchJson<MaintenanceModeStatus>(MTSingleton<ClientSettings>.Instance.MaintenanceModeStatusUrl, result =>
			{
				if (!result.IsFaulted)
				{
					MaintenanceModeStatus.LastServerInstance = result.Result;
				}
				callback?.Invoke(result);
			});
		}

		public void GetMaintenanceModeStatusRetry(Action<XResult<MaintenanceModeStatus>> callback, int retries)
		{
			GetMaintenanceModeStatus(result =>
			{
				if (result.IsFaulted && result.Error is XResultErrorNetwork && retries > 1)
				{
					this.DoAfterDelay(1f, () => GetMaintenanceModeStatusRetry(callback, retries - 1));
					return;
				}
				callback?.Invoke(result);
			});
		}

		private void fetchJson<T>(string url, Action<XResult<T>> callback) where T : class
		{
			HttpAccessFactory.Get().Request("GET", url, null, null, response =>
			{
				if (response.IsFaulted)
				{
					callback(XResult<T>.FromError(new XResultErrorNetwork(response.Error.ErrorMsg)));
					return;
				}
				int status = (int)response.Result.StatusCode;
				if (status < 200 || status >= 300)
				{
					callback(XResult<T>.FromError(new XResultErrorHttp(url, status)));
					return;
				}
				string text = response.Result.Content != null ? Encoding.UTF8.GetString(response.Result.Content) : string.Empty;
				T value;
				string error;
				if (!Json.Parse(text, out value, out error) || value == null)
				{
					callback(XResult<T>.FromError(new XResultErrorJson(error ?? "empty")));
					return;
				}
				callback(XResult.FromResult(value));
			});
		}

		#endregion // Start and web configuration
	}

	/// <summary>Seasons and leagues fetched from the server, kept until the player data is cleared.</summary>
	public partial class ClientController
	{
		public class RankingCacheData
		{
			private readonly Dictionary<DBID, SeasonInfo> seasons = new Dictionary<DBID, SeasonInfo>();
			private readonly Dictionary<DBID, LeagueInfo> leagues = new Dictionary<DBID, LeagueInfo>();

			public void Clear()
			{
				seasons.Clear();
				leagues.Clear();
			}

			/// <summary>DBID.Invalid asks for the current season.</summary>
			public void GetSeason(DBID seasonId, Action<SeasonInfo> callback)
			{
				SeasonInfo season;
				if (seasons.TryGetValue(seasonId, out season))
				{
					callback?.Invoke(season);
					return;
				}
				var cc = Instance;
				// No server to ask: no season arrives.
				if (cc.IsStandAlone || !cc.IsLoggedIn)
				{
					return;
				}
				ulong token = cc.GetResponseToken();
				cc.request(new Request_ClFe(EMessage.GetRankedSeason, token) { Dbid = seasonId }, cc, (reply, ctx) =>
				{
					var info = fieldOf<SeasonInfo>(reply);
					if (info != null)
					{
						seasons[seasonId] = info;
					}
					callback?.Invoke(info);
				});
			}

			public void GetLeague(DBID leagueId, Action<LeagueInfo> callback)
			{
				LeagueInfo league;
				if (leagues.TryGetValue(leagueId, out league))
				{
					callback?.Invoke(league);
					return;
				}
				var cc = Instance;
				if (cc.IsStandAlone || !cc.IsLoggedIn || !leagueId.IsValid)
				{
					callback?.Invoke(null);
					return;
				}
				ulong token = cc.GetResponseToken();
				cc.request(new Request_ClFe(EMessage.GetRanked, token) { Dbid = leagueId }, cc, (reply, ctx) =>
				{
					var info = fieldOf<LeagueInfo>(reply);
					if (info != null)
					{
						leagues[leagueId] = info;
					}
					callback?.Invoke(info);
				});
			}
		}
	}
}
