/*
 * Manages the client's connection to the game server, from sending messages through the login
 * handshake. It also handles application pause, focus and quit events, local reminder
 * notifications, and the login details kept between sessions. A login starts in ConnectAndLogin,
 * which stores loginParams and calls DoConnectAndLogin. Each time it is called, DoConnectAndLogin
 * carries out the first stage not yet done: fetch the maintenance status, fetch the site config,
 * connect, send the hello, then run the login action. Each asynchronous callback calls
 * DoConnectAndLogin again, and updateConnecting and updateSendingHello move the socket and hello
 * stages forward when called repeatedly. loginParams is the shared state for one attempt and is
 * set to null on success, failure, cancel or reboot, so any stage still running stops at its null
 * check.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg
{
	public partial class ClientController : GlobalSingleton<ClientController>
	{
		/// <summary>
		/// A message is serialized once, and the same string goes to the reliable buffer and to the
		/// wire. While logged in or reconnecting, it is also queued for reliable delivery and
		/// tagged with a token. While reconnecting it is not written to the socket at all and waits
		/// in the buffer instead.
		/// </summary>
		public void Send(NetMessage message)
		{
			if (!XDebug.Verify(clientConnection != null, XDebug.PG))
			{
				return;
			}

			// The token stays 0 for messages that are not queued, such as the client hello, which
			// is sent while the state is still SendingHello.
			ulong reliableMessageToken = 0;

			// Serialize the message as a string. If it needs to be sent through the reliable buffer, send it pre-serialized.
			var serializedMessageAsString = clientConnection.GetSerializedMessageAsString(message);

			if (ConnectionState == Ccg.ConnectionState.LoggedIn || IsReconnecting)
			{
				bool success = netMessageReliableBuffer.EnqueueReliableMessage(message.EMessage, serializedMessageAsString, LogLevel.IncomingMessages, null, out reliableMessageToken);
				if (!success)
				{
					// rebootConnection clears loginParams and forces a disconnect, but it does not
					// stop the wire send below.
					rebootConnection("Error enqueuing reliable message");
				}
			}
			if (!IsReconnecting)
			{
				var preserializedMessageNode = new NetMessageNode(message.EMessage, serializedMessageAsString, LogLevel.IncomingMessages, null, reliableMessageToken);

				clientConnection.SendPreserialized(preserializedMessageNode);
			}
		}

		/// <summary>
		/// Unreliable messages get no token and skip the reliable buffer, so they are lost for good
		/// if sent while reconnecting or with no connection.
		/// </summary>
		public void SendUnreliable(NetMessage message)
		{
			if (!IsReconnecting) // Don't send any messages while we are restoring a session, to avoid a dependent message changing the server state of things.
			{
				if (XDebug.Verify(clientConnection != null, XDebug.PG))
				{
					clientConnection.SendUnreliable(message);
				}
			}
		}

		public static bool CheatsEnabled => false;

		public static bool SinglePlayerCheatsEnabled => false;

		/// <summary>
		/// Get the card sets that are currently active.
		/// </summary>
		public HashSet<CardSet> CurrentCardSet
		{
			// The set is rebuilt on every read, and the same HashSet instance is cleared and
			// returned each time. A caller that keeps an earlier result will see it change on the
			// next read. Both window bounds are exclusive: a set whose NotAfter equals the current
			// time is left out. With no card set data, only Core is active.
			get
			{
				if (currentSet == null)
				{
					currentSet = new HashSet<CardSet>();
				}
				lock (currentSet)
				{
					currentSet.Clear();
					HashSet<CardSetData> currentCardSetData = GameSettings?.CurrentCardSetData;
					if (currentCardSetData == null) // No card sets configured
					{
						currentSet.Add(CardSet.Core);
					}
					else
					{
						DateTime now = DateTime.UtcNow;
						foreach (CardSetData data in currentCardSetData)
						{
							if (data.NotBefore < now && now < data.NotAfter)
							{
								currentSet.Add(data.CardSet);
							}
						}
					}
				}
				return currentSet;
			}
		}

		/// <summary>
		/// AutoInstantiate is false, so the singleton is not created on demand. If the prefab
		/// cannot be loaded, the Unity null check leaves DefaultPrefab null.
		/// </summary>
		public static GlobalSingleton<ClientController>.CreationParams GetCreationParams()
		{
			GameObject go = AssetBundleLoader.Instance.Load<GameObject>("ClientController");
			var p = new GlobalSingleton<ClientController>.CreationParams
			{
				AutoInstantiate = false,
				DefaultPrefab = go ? go.GetComponent<ClientController>() : null
			};
			return p;
		}

		/// <summary>
		/// Steps the async enumerator on the calling thread until it ends and ignores each value it
		/// yields.
		/// </summary>
		public static void ApplicationInitialize()
		{
			var e = ApplicationInitializeAsync();
			while (e.MoveNext()) ;
		}

		/// <summary>
		/// Mobs are loaded only after the bundle manifest and resource database have loaded, and
		/// players only after the mobs. The inner player enumerator's values are passed up so the
		/// caller steps through it.
		/// </summary>
		public static IEnumerator ApplicationInitializeAsync()
		{
			AssetBundleLoader.Instance.LoadJson<JsonAssetBundleManifest, ResourceDatabase>("bundle", new JsonAssetBundleManifest(), new ResourceDatabase(), out AsyncOperation ao);

			yield return ao;

			// Load all mobs
			loadAllMobs();

			// Now we're ready to load players
			var e = PlayerSaveData.LoadAllPlayersAsync();
			while (e.MoveNext()) yield return e.Current;
		}

		/// <summary>
		/// Goes through every mob in the world database by GUID and hands each non-editor mob to
		/// PlayerSaveData.
		/// </summary>
		private static void loadAllMobs()
		{
			foreach (var kv in WorldDatabase.Instance.mobdb.byguid)
			{
				// Only load non-editor-only mobs
				if (kv.Value.editorOnly)
				{
					continue;
				}

				PlayerSaveData.LoadMob(kv.Value);
			}
		}

		/// <summary>
		/// Removes the handlers that Init added and disposes the connection. Setting the connection
		/// to null makes later Send and SendUnreliable calls fail their Verify check and return.
		/// </summary>
		public override void OnDestroy()
		{
			SceneManager.sceneLoaded -= OnSceneLoaded;
			if (GameSettingsHandle != null)
			{
				GameSettingsHandle.OnGameSettingsChanged -= OnGameSettingsChanged;
			}
			if (clientConnection != null)
			{
				clientConnection.Dispose();
				clientConnection = null;
			}
		}

		/// <summary>
		/// Does nothing until GameDatabase exists; after that it sets or clears the LostFocus modal
		/// state to match focus.
		/// </summary>
		public void OnApplicationFocus(bool hasFocus)
		{
			if (!GameDatabase.IsInstantiated)
			{
				return;
			}

			if (hasFocus)
			{
				ModalStates.Instance.Clear(ModalState.LostFocus);
			}
			else
			{
				ModalStates.Instance.Set(ModalState.LostFocus);
			}
		}

		/// <summary>
		/// On pause, records the time and schedules the reminder. On resume, reboots the connection
		/// only if a pause time was recorded and the gap exceeds ReconnectExpiry. For example, a
		/// pause at 1000 ms and a resume at 1000 + ReconnectExpiry + 1 ms triggers a reboot. The
		/// pause time is then reset to 0, so a second resume with no pause in between never
		/// reboots.
		/// </summary>
		public void OnApplicationPause(bool paused)
		{
			if (paused)
			{
				ApplicationPauseTime = XTime.Milliseconds;
				TryScheduleLocalNotification();
			}
			else
			{
				ApplicationResumeTime = XTime.Milliseconds;

				if (ApplicationPauseTime > 0 && ApplicationResumeTime - ApplicationPauseTime > ReconnectExpiry)
				{
					// Forced disconnect since connection has been stale for too long
					rebootConnection("Application awaken");
				}

				ApplicationPauseTime = 0;
				StartTryCancelLocalNotificationCoroutine();
			}
		}

		/// <summary>
		/// Saves the screen resolution, marks the application as quit, and schedules the mission
		/// reminder one last time.
		/// </summary>
		private void OnApplicationQuit()
		{
			OptionsGraphicsPanel.SaveResolutionOnQuit();

			HasApplicationQuit = true;
			TryScheduleLocalNotification();
		}


		/// <summary>
		/// Cancels notification 10 first so only one reminder is ever pending. It then schedules a
		/// reminder one day ahead for the first in-progress mission, in dictionary order, that is
		/// not dev-only, not hidden, and has a non-empty translated reminder text.
		/// </summary>
		private void TryScheduleLocalNotification()
		{
			var notificationController = GlobalSingleton<LocalNotificationController>.Instance;
			DoCancelLocalNotifications(notificationController);

			if (HasMissionState)
			{
				foreach (GUID gid in MissionState.InProgress.Keys)
				{
					MissionData mission = MTSingleton<WorldDatabase>.Instance.GetMission(gid);
					if (mission != null && !mission.DevOnly && !mission.Hide)
					{
						if (string.IsNullOrEmpty(mission.ReminderNotification))
						{
							continue;
						}

						// If the text cannot be translated, the result is empty and the loop moves
						// on to the next mission.
						string translatedString = Localization.TryGet(mission.ReminderNotification);

						if (!(string.IsNullOrEmpty(translatedString)))
						{
							// Fire reminder in 1 day
							DateTime reminderTime = DateTime.UtcNow + TimeSpan.FromDays(1.0);
							notificationController.SendNotification(
								10,
								reminderTime,
								Localization.Get("GameTitle"),
								translatedString,
								NotificationImportance.High);
							break;
						}
					}
				}
			}
		}

		private void StartTryCancelLocalNotificationCoroutine()
		{
			this.SafeStartSingleCoroutine(ref TryCancelLocalNotificationCoroutine, TryCancelLocalNotification());
		}

		/// <summary>
		/// Waits one frame at a time until the notification controller singleton exists, cancels
		/// the reminder, and then clears the stored coroutine handle.
		/// </summary>
		private IEnumerator TryCancelLocalNotification()
		{
			LocalNotificationController notificationController;
			while ((notificationController = GlobalSingleton<LocalNotificationController>.Instance) == null)
			{
				yield return null;
			}

			DoCancelLocalNotifications(notificationController);
			TryCancelLocalNotificationCoroutine = null;
		}

		/// <summary>
		/// Uses the same notification id that TryScheduleLocalNotification passes to
		/// SendNotification.
		/// </summary>
		private static void DoCancelLocalNotifications(LocalNotificationController notificationController)
		{
			notificationController.CancelNotification(10);
		}

		public void StartUpdateActivityCoroutine()
		{
			this.SafeStartSingleCoroutine(ref updateActivityCoroutine, DoUpdateActivityCoroutine());
		}

		/// <summary>
		/// Runs until the coroutine is stopped, marking the player active once per activity-log
		/// chunk. It skips a tick when there is no player data or activity log. BaseUtcOffset is
		/// the zone's standard offset and leaves out daylight saving.
		/// </summary>
		private IEnumerator DoUpdateActivityCoroutine()
		{
			while (true)
			{
				if (HasPlayerData && PlayerData.PlayerActivityLog != null)
				{
					PlayerData.PlayerActivityLog.MarkActive(DateTime.UtcNow, TimeZoneInfo.Local.BaseUtcOffset);
				}
				yield return new WaitForSeconds((float)PlayerActivityLog.ChunkDuration.TotalSeconds);
			}
		}

		/// <summary>
		/// ReconnectExpiry was exceeded or a message could not be queued for reliable delivery.
		/// </summary>
		private void rebootConnection(string reason)
		{
			XDebug.Log("Reboot connection: {0}", reason);
			// Clearing loginParams first makes any pending maintenance, site config or connect
			// callback stop at its null check. AllowAutoConnect is then set so a new connection
			// can be started.
			loginParams = null;
			ForceDisconnect();
			AllowAutoConnect = true;
		}

		/// <summary>
		/// A missing PlayerPrefs key reads as 0, so the default is false.
		/// </summary>
		public bool LoginOnDisk => PlayerPrefs.GetInt(LoginOnDiskKey) != 0;

		public bool IsMob => false;

		private void initializeStandAloneServers()
		{
		}

		/// <summary>
		/// Initialize all static state.
		/// </summary>
		public void Init(bool setStandAloneIfNotInitialized = false)
		{
			// Runs its body only once, because initialized is set at the very end.
			if (initialized)
			{
				return;
			}

			// Removing the handler before adding it keeps a single subscription even if this is
			// reached again.
			SceneManager.sceneLoaded -= OnSceneLoaded;
			SceneManager.sceneLoaded += OnSceneLoaded;

			GameSettingsHandleInternal = new GameSettingsHandleSimple(XDebug.LogInstance);
			GameSettingsHandle.OnGameSettingsChanged += OnGameSettingsChanged;

			DBID.Init(0);

			GameVersioning.Init();
			CardDatabase.Instantiate();
			ClientCrashReporter.Initialize();

			SStoreWeeklyChest = new SStoreWeeklyChest(new StoreWeeklyChestDataAccessor());
			PaymentHandler = GetComponentInChildren<PaymentHandler>();

			// A forced stand-alone start first resets login state through onLogout. Otherwise,
			// stand-alone mode comes from the saved preference and applies only when
			// AllowStandAlone is true.
			if (setStandAloneIfNotInitialized)
			{
				onLogout();
				IsStandAlone = true;
			}
			else
			{
				IsStandAlone = AllowStandAlone && PlayerPrefs.GetInt("IsStandAlone") == 1;
			}

			// Stand-alone mode applies default settings through the normal settings-message
			// handler. Online mode starts with empty settings.
			if (IsStandAlone)
			{
				handleGameSettingsMessage(new GameSettingsMessage(0, new GameSettings()));
				ConnectionState = ConnectionState.StandAlone;
			}
			else
			{
				GameSettingsHandleInternal.GameSettings = new GameSettings();
			}

			ChatFilter = new ChatFilter(GameSettingsHandle);

			configureServerAddressInitial();

			AllowAutoConnect = true;

			loadLoginInfo();

			StartTryCancelLocalNotificationCoroutine();

			this.SafeStartSingleCoroutine(ref matchMakingNotificationCoroutine, matchMakingNotificationUpdate());

			// Sets a resume timestamp so it is defined before the first pause.
			ApplicationResumeTime = XTime.Milliseconds;
			initialized = true;
		}

		// Cleanup to do regardless of how the client stops communicating with the server.
		private void onLogout()
		{
			// Runs on every path that ends server communication. It cancels matchmaking, resets
			// the hello flag so the next connection sends a new hello, clears social data if that
			// manager exists, and clears player data.
			CancelMatchQueue();
			ConnectionState = Ccg.ConnectionState.LoggedOut;
			isHelloResponseReceived = false;
			HasStartedWelcomeMissionImmediatelyOnLogin = false;
			if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
			{
				GlobalSingleton<ClientSocialManager>.Instance.Clear();
			}
			ClearPlayerData();
		}

		private void configureServerAddressInitial()
		{
			// Fallback used when the site config has no server instance.
			ServerAddress = "frontend.cardgame.example:5222"; // Default, in case Site Config is unavailable
			if (SiteConfig.ServerInstance != null)
			{
				ServerAddress = SiteConfig.ServerInstance.FrontendServerAddress;
			}
		}

		public PlayerSaveData LocalPlayerSave
		{
			get { return localPlayerSave; }
			set { localPlayerSave = value; }
		}

		public void SetServerAddress(string serverAddress)
		{
			ServerAddress = serverAddress;
			PlayerPrefs.SetString(ServerAddressKey, ServerAddress);
		}

		public void SetLoginOnDisk(bool value)
		{
			PlayerPrefs.SetInt(LoginOnDiskKey, value ? 1 : 0);
		}

		/// <summary>
		/// Writes the login info to exactly one place, chosen by LoginOnDisk: a file under the
		/// executable's settings path, or PlayerPrefs. Both use the same JSON options, so
		/// loadLoginInfo can read either one.
		/// </summary>
		public void SaveLoginInfo()
		{
			if (LoginOnDisk)
			{
				string path = FileSystem.GetExecutableSettingsPath() + LoginOnDiskFile;
				FileSystem.WriteAllTextRobust(path,
					Json.Write(LoginInfo,
						Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence));
				XDebug.Log("LoginOnDisk written to: {0}", path);
			}
			else
			{
				PlayerPrefs.SetString(LoginInfoKey,
					Json.Write(LoginInfo, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence));
			}
		}

		/// <summary>
		/// Always deletes the PlayerPrefs copy. The on-disk file is overwritten with empty info
		/// only when LoginOnDisk is set.
		/// </summary>
		public void ClearLoginInfo()
		{
			XDebug.Log("ClearLoginInfo");
			LoginInfo = new PersistedLoginInfo();
			PlayerPrefs.DeleteKey(LoginInfoKey);
			if (LoginOnDisk)
			{
				SaveLoginInfo();
			}
		}

		/// <summary>
		/// Keeps only the email address and writes the result to whichever location LoginOnDisk
		/// selects.
		/// </summary>
		public void ClearLoginInfoExceptEmail()
		{
			XDebug.Log("ClearLoginInfoExceptEmail");
			LoginInfo = new PersistedLoginInfo
			{
				Email = LoginInfo.Email
			};
			SaveLoginInfo();
		}

		/// <summary>
		/// Reads from the same place SaveLoginInfo writes to. With empty data, LoginInfo and
		/// RememberMe are left as they are. RememberMe becomes true only when the parsed info has a
		/// non-empty token.
		/// </summary>
		private void loadLoginInfo()
		{
			string jsonData = null;
			if (LoginOnDisk)
			{
				jsonData = FileSystem.ReadAllText(FileSystem.GetExecutableSettingsPath() + LoginOnDiskFile);
			}
			else
			{
				jsonData = PlayerPrefs.GetString(LoginInfoKey);
			}

			if (!string.IsNullOrEmpty(jsonData))
			{
				if (Json.Parse(jsonData, out LoginInfo, out string parseError))
				{
					RememberMe = !string.IsNullOrEmpty(LoginInfo.Token);
				}
				else
				{
					XDebug.LogWarning("Failed to load login info: {0}", parseError);
				}
			}
		}

		/// <summary>
		/// Turn on server independent gameplay mode.
		/// </summary>
		public void SetStandAlone(bool value)
		{
			// Clearing data and logging out happen only when the mode actually changes. The
			// preference is written on every call, though.
			if (value != IsStandAlone)
			{
				clearData();
				IsStandAlone = value;
				if (value)
				{
					// Drop any connections
					clientConnection.Close(true);
					onLogout();
					ConnectionState = ConnectionState.StandAlone;
					handleGameSettingsMessage(new GameSettingsMessage(0, new GameSettings()));
				}
			}
			PlayerPrefs.SetInt("IsStandAlone", IsStandAlone ? 1 : 0);
		}

		public void OpenUrl(string url)
		{
			if (!string.IsNullOrEmpty(url))
			{
				url = HttpUtil.PrefixWithHttpOrHttpsIfMissing(url);
				Application.OpenURL(url);
			}
		}

		/// <summary>
		/// Connect to server, check security and send auth token.
		/// </summary>
		public void ConnectAndLogin(LoginParameters data)
		{
			// A fresh login clears player data, but a reconnect keeps it. Start is stamped here,
			// and tryConnect measures its overall timeout from this time across all attempts.
			if (!XDebug.Verify(data != null, XDebug.PG))
			{
				return;
			}

			if (!data.Reconnect)
			{
				ClearPlayerData();
			}

			loginParams = data;
			loginParams.Start = XTime.Milliseconds;
			DoConnectAndLogin();
		}

		/// <summary>
		/// Each call resumes at the first unfinished stage. For example, on the first call the
		/// maintenance status is null, so it is fetched. Its callback stores it and calls again,
		/// which finds no site config and fetches that. The next call finds no socket and connects.
		/// Once connected, a hello is sent, and after the greeting the login action runs.
		/// </summary>
		private void DoConnectAndLogin()
		{
			if (loginParams == null)
			{
				return;
			}

			if (loginParams.MaintenanceModeStatus == null)
			{
				phaseUpdate(LoginParameters.ELoginPhase.FetchingMaintenanceStatus);
				GetMaintenanceModeStatus(DoConnectAndLoginReceivedMaintenanceStatus);
				return;
			}

			if (SiteConfig.Instance == null)
			{
				phaseUpdate(LoginParameters.ELoginPhase.FetchingSiteConfig);
				GetSiteConfigRetry(DoConnectAndLoginReceivedSiteConfig, 10);
				return;
			}


			// A server address in the parameters overrides the controller's address. With no
			// address given, the current address is copied into the parameters so tryConnect has
			// one.
			if (!IsConnected)
			{
				if (!string.IsNullOrEmpty(loginParams.ServerAddress))
				{
					ServerAddress = loginParams.ServerAddress;
				}
				else
				{
					loginParams.ServerAddress = ServerAddress;
				}

				tryConnect();
			}
			else if (!isHelloResponseReceived)
			{
				sendHello();
			}
			else
			{
				performLoginAction();
			}
		}

		/// <summary>
		/// A network, JSON or unrecognized error ends the login. An HTTP error is logged and
		/// treated as a stand-alone instance status, and the login continues. loginParams may be
		/// null if the attempt was cancelled meanwhile; the final DoConnectAndLogin call then
		/// returns at once.
		/// </summary>
		private void DoConnectAndLoginReceivedMaintenanceStatus(XResult<MaintenanceModeStatus> maintenanceStatus)
		{
			if (maintenanceStatus.IsFaulted)
			{
				if (maintenanceStatus.Error is XResultErrorNetwork netErr)
				{
					XDebug.LogWarning($"Failed to get maintenance status NetworkError: {netErr}");
					connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, "MainMenu_ConnectFailed");
					return;
				}
				else if (maintenanceStatus.Error is XResultErrorHttp httpErr)
				{
					XDebug.LogWarning($"Failed to get maintenance status: {httpErr.Uri} code: {httpErr.StatusCode}");

					if (loginParams != null)
					{
						loginParams.MaintenanceModeStatus = MaintenanceModeStatus.StandaloneInstance;
					}
				}
				else if (maintenanceStatus.Error is XResultErrorJson jsonErr)
				{
					XDebug.LogWarning("Failed to parse maintenance status: " + jsonErr.JsonParseError);
					connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, "Maintenance mode");
					return;
				}
				else
				{
					XDebug.LogWarning($"Unhandled error: {maintenanceStatus.Error}");
					connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, "InternalError");
					return;
				}
			}
			else
			{
				XDebug.Log($"Fetched maintenance status: {maintenanceStatus.Result}");

				if (loginParams != null)
				{
					loginParams.MaintenanceModeStatus = maintenanceStatus.Result;
				}
			}

			DoConnectAndLogin();
		}

		/// <summary>
		/// A non-null error string fails the login with that string as the error. Otherwise the
		/// stage machine runs again and now finds a site config.
		/// </summary>
		private void DoConnectAndLoginReceivedSiteConfig(SiteConfig siteConfig, string error)
		{
			if (error != null)
			{
				connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, error);
				return;
			}
			DoConnectAndLogin();
		}

		/// <summary>
		/// Disables automatic reconnection before disconnecting and drops loginParams, so pending
		/// callbacks stop.
		/// </summary>
		public void CancelConnectAndLogin()
		{
			AllowAutoConnect = false;
			Disconnect();
			ConnectionState = ConnectionState.None;
			loginParams = null;
		}

		/// <summary>
		/// The phase update runs before loginParams is cleared, because phaseUpdate reads it. Both
		/// loginParams and OnFail are cleared before the callback runs. This means the callback
		/// fires at most once, and a callback that starts a new login keeps its new parameters.
		/// </summary>
		private void connectAndLoginFail(ConnectionState state, string error)
		{
			XDebug.Log("connectAndLoginFail state:{0}; error: {1}", state, error);
			AllowAutoConnect = false;
			ConnectionState = state;
			if (state == Ccg.ConnectionState.ConnectFailed)
			{
				isHelloResponseReceived = false; // Force re-hello upon reconnect (i.e. retry from ConnectFailed/Login Screen)
			}
			if (loginParams != null)
			{
				phaseUpdate(LoginParameters.ELoginPhase.Failed);
				var data = loginParams;
				loginParams = null;
				var callback = data.OnFail;
				data.OnFail = null;
				callback?.Invoke(data, error);
			}
		}

		/// <summary>
		/// Resets matchmaking activity flags, clears loginParams, and sends the locale before
		/// calling OnSuccess. loginParams must be non-null when this is called.
		/// </summary>
		private void connectAndLoginSuccess()
		{
			MatchQueueActivityFlags = 0;
			AllowAutoConnect = true;
			LoginParameters data = loginParams;
			loginParams = null;
			SendLocale();
			data.OnSuccess?.Invoke();
		}

		private void phaseUpdate(LoginParameters.ELoginPhase phase)
		{
			if (loginParams != null && loginParams.PhaseUpdate != null)
			{
				loginParams.PhaseUpdate(phase);
			}
		}

		/// <summary>
		/// The timeout counts from the login's Start, not from each attempt. For example, with
		/// Start at 5000 and Timeout at 30000, any attempt at 35000 or later fails. A reconnect
		/// keeps the existing reliable buffer so queued messages survive, while a fresh connect
		/// replaces it.
		/// </summary>
		private void tryConnect()
		{
			if (loginParams == null)
			{
				return;
			}
			if (XTime.Milliseconds - loginParams.Start >= loginParams.Timeout)
			{
				connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, "Timeout");
				return;
			}

			bool reconnect = loginParams.LoginAction == LoginParameters.ELoginAction.Reconnect;
			ConnectionState = reconnect ? Ccg.ConnectionState.Reconnecting : Ccg.ConnectionState.Connecting;
			isHelloResponseReceived = false;
			ping.Reset();

			if (!reconnect)
			{
				netMessageReliableBuffer = new NetMessageReliableBuffer();
			}
			string serverAddress = loginParams.ServerAddress;
			if (!XDebug.Verify(serverAddress != null, XDebug.PG))
			{
				serverAddress = "frontend.cardgame.example:5222";
			}
			XDebug.Log("Try {0} to:{1}   attempt:{2}", reconnect ? "reconnect" : "connect", serverAddress, ++loginParams.Attempt);
			phaseUpdate(LoginParameters.ELoginPhase.Connecting);
			loginParams.LastConnectAttempt = XTime.Milliseconds;

			clientConnection.PreferredAddressFamily = getPreferredSocketAddressFamily();
			// A configured connect timeout is used only if it is over 1000 ms. A setting of 500,
			// for example, falls back to 10000 ms.
			clientConnection.ConnectTimeout = TimeSpan.FromMilliseconds(MTSingleton<ClientSettings>.Instance.ConnectTimeoutMs > 1000 ? MTSingleton<ClientSettings>.Instance.ConnectTimeoutMs : 10000);

			string urlTemplate = "mythgardsecure://{0}/ws/";
			// Only a BadURI result fails immediately. Any other result leaves the state as
			// Connecting or Reconnecting for updateConnecting to check.
			if ((clientConnection.Connect(Util.Network.GetServerUrl(urlTemplate, serverAddress), ValidateServerCertificate) == ClientServerConnection.ConnectResult.BadURI))
			{
				connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, "BadURI");
			}
		}

		/// <summary>
		/// Once the socket connects, saves its address family and sends the hello. If the socket
		/// has closed, it retries at most once per 250 ms until tryConnect's overall timeout ends
		/// the attempt.
		/// </summary>
		private void updateConnecting()
		{
			if (!XDebug.Verify(loginParams != null, XDebug.PG))
			{
				return;
			}

			if (clientConnection.IsConnected)
			{
				savePreferredSocketAddressFamily();
				ConnectionState = Ccg.ConnectionState.Connected;
				sendHello();
			}
			else if (clientConnection.IsClosed && XTime.Milliseconds > loginParams.LastConnectAttempt + 250) // Try reconnecting if socket has failed and we have not retried in the last 250 ms
			{
				tryConnect();
			}
		}

		/// <summary>
		/// Remembers the address family that worked, and getPreferredSocketAddressFamily offers it
		/// on the next connect. Any other family deletes the key, which means no preference.
		/// </summary>
		private void savePreferredSocketAddressFamily()
		{
			switch (clientConnection.AddressFamily)
			{
				case AddressFamily.InterNetwork: PlayerPrefs.SetString("PreferredSocketAddressFamily", "ipv4"); break;
				case AddressFamily.InterNetworkV6: PlayerPrefs.SetString("PreferredSocketAddressFamily", "ipv6"); break;
				default: PlayerPrefs.DeleteKey("PreferredSocketAddressFamily"); break;
			}

		}
		private AddressFamily? getPreferredSocketAddressFamily()
		{
			switch (PlayerPrefs.GetString("PreferredSocketAddressFamily"))
			{
				case "ipv4": return AddressFamily.InterNetwork;
				case "ipv6": return AddressFamily.InterNetworkV6;
				default: return null;
			}
		}

		/// <summary>
		/// The reply handler is registered under the token sent in the hello. A greeting stores
		/// ServerTimeDelta as server time minus local time; for example, server 12:00:05 and local
		/// 12:00:00 give +5 s. It then moves on to the login action. Any other reply is handled as
		/// a connect error.
		/// </summary>
		private void sendHello()
		{
			ulong loginToken = RegisterMessageHandler(this, (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) =>
			{
				if (untypedResponse is GreetingsMessage greetingsMessage)
				{
					XDebug.Log("Received greetings message from server: {0}", greetingsMessage);
					ConnectionState = Ccg.ConnectionState.ReceivedHelloResponse;
					isHelloResponseReceived = true;
					ServerTimeDelta = greetingsMessage.ServerTimeUtc - DateTime.UtcNow;
					performLoginAction();
				}
				else
				{
					handleConnectAndLoginError(untypedResponse);
				}
			});

			// Setting SendingHello before Send means the LoggedIn branch in Send does not apply.
			ConnectionState = ConnectionState.SendingHello;
			phaseUpdate(LoginParameters.ELoginPhase.VersionCheck);
			Send(new ClientHelloMessage(loginToken, "0.17.3.16"));
			XDebug.Log("Sent client hello token: {0} version: {1}", loginToken, "0.17.3.16");
		}

		/// <summary>
		/// Drains received messages while the state stays SendingHello. A handler that changes the
		/// state ends the loop, as does an empty queue. Each message goes to its typed handler and
		/// then to handleMessage. A closed socket is handled after the loop.
		/// </summary>
		private void updateSendingHello()
		{
			while (ConnectionState == ConnectionState.SendingHello)
			{
				var message = tryReceiveMessage();
				if (message == null)
				{
					break;
				}
				switch (message.EMessage)
				{
					case EMessage.Hello:
						handleTypedMessage<GreetingsMessage>(message, handleGreetingsMessage);
						break;
					case EMessage.Error:
						handleTypedMessage<ErrorMessage>(message, handleErrorMessageWhileConnecting);
						break;
					default:
						defaultMessageHandler(message);
						break;
				}
				handleMessage(message);
			}
			if (clientConnection.IsClosed)
			{
				handleDisconnectWhileConnecting();
			}
		}

		/// <summary>
		/// An ErrorMessage fails the login with its own error text; any other type fails with
		/// UnexpectedResponse.
		/// </summary>
		private void handleConnectAndLoginError(NetMessage untypedResponse)
		{
			ErrorMessage errorMessage = untypedResponse as ErrorMessage;
			if (errorMessage != null)
			{
				handleErrorMessageWhileConnecting(errorMessage);
				return;
			}
			connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, "UnexpectedResponse");
		}

		/// <summary>
		/// The server's error text becomes the error passed to OnFail.
		/// </summary>
		private bool handleErrorMessageWhileConnecting(ErrorMessage message)
		{
			if (XDebug.Verify(message != null, XDebug.PG))
			{
				connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, message.Error);
			}
			else
			{
				connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, "BadCast");
			}
			return false;
		}

		/// <summary>
		/// Ends the login with ConnectFailed and a fixed closed-beta error key.
		/// </summary>
		private bool handleClosedBetaAccessRequiredMessage(ClosedBetaAccessRequiredMessage_FeCl message)
		{
			connectAndLoginFail(Ccg.ConnectionState.ConnectFailed, "ErrorClosedBetaAccessRequired");
			return false;
		}
	}
}
