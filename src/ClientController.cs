/*
 * Holds the client's session state in one singleton: the connection state, the current game and
 * matchmaking queue, the loaded player data, and local preferences stored in PlayerPrefs. Most
 * player-facing properties read through to playerData. Flag and progress setters also copy the
 * value into LocalPlayerSave when one exists, so both stay in step. Matchmaking preference setters
 * write PlayerPrefs only when the value changes, then call updateMatchmakingPreferences. That call
 * sends the full preference set to the server, but only while queued for the same match type.
 * Daily rewards reschedule themselves through Unity Invoke to fire just after each reset boundary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace BrisaTec.Ccg
{
    [Serializable]
    public partial class ClientController : GlobalSingleton<ClientController>
    {
        #region Constants
        const string LoginOnDiskKey = "LoginOnDisk";
        const string LoginOnDiskFile = "/LoginOnDisk.dat";
        const string ServerAddressKey = "ServerAddress";
        const string LoginInfoKey = "LoginInfo";
        /// <summary>
        /// 120000 milliseconds works out to two minutes.
        /// </summary>
        const long ReconnectExpiry = 120000; //in milliseconds
        const string ClosedCaptionKey = "ClosedCaption";
        #endregion

        #region Fields

        private ulong ReconnectToken;
        /// <summary>
        /// Static and set only by Start. Until Start has run it is null, so IsMainThread returns
        /// false on every thread, since Thread.CurrentThread is never null.
        /// </summary>
        private static Thread MainThread;

        private Coroutine TryCancelLocalNotificationCoroutine;
        private SceneNode currentScene;
        private GameSettingsHandleSimple GameSettingsHandleInternal;
        private Coroutine updateActivityCoroutine;
        public GUID LoginNotificationGuid;
        private Queue<GameActionMessage_FeCl> pregameActionQueue;
        private HashSet<CardSet> currentSet;
        private Coroutine matchMakingNotificationCoroutine;
        private float currentGameEventThrottle;
        private float lastGameEventThrottleTime;

        #endregion // Fields

        #region Properties
        /// <summary>
        /// Always reports a non-mobile platform, whatever device is running.
        /// </summary>
        public bool IsMobile
        {
            get { return false; }
        }

        public string ServerAddress { get; private set; }

        public bool RememberMe { get; set; }

        private ConnectionState connectionState;
        /// <summary>
        /// The setter is private, so only this class moves between states. Observers learn of
        /// changes only through ConnectionStateChangedEvent.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get { return this.connectionState; }
            private set
            {
                // Assigning the current state again is a no-op, so the event fires only on a real
                // transition.
                if (value != this.connectionState)
                {
                    // The previous state is captured before overwriting, so handlers receive both
                    // ends of the transition.
                    var oldState = this.connectionState;
                    this.connectionState = value;
                    if (ConnectionStateChangedEvent != null) ConnectionStateChangedEvent(value, oldState);
                }
            }
        }
        /// <summary>
        /// The first argument is the new state and the second is the state just left, matching the
        /// order the setter passes them.
        /// </summary>
        public event Action<ConnectionState, ConnectionState> ConnectionStateChangedEvent;

        private bool isHelloResponseReceived = false;
        public int GameSyncCounter { get; private set; }
        public int PuzzleStartTurn { get; set; }

        public bool HasStartedWelcomeMissionImmediatelyOnLogin { get; set; }

        /// <summary>
        /// Starts Idle. IsInGame needs this to be InGame and the client to be logged in;
        /// ClearGameId puts it back to Idle.
        /// </summary>
        GameState gameState = GameState.Idle;

        /// <summary>
        /// These callbacks are public delegate fields rather than events, so any caller can invoke
        /// them or replace the whole invocation list with a plain assignment.
        /// </summary>
        public Action OnDisconnect;

        public Action<ReconnectResponseMessage> OnReconnectSuccess;

        public Action<string> OnReconnectFailed;

        public SRewardsController StandAloneRewardsController;

        private bool initialized = false;

        public long ApplicationResumeTime;

        public long ApplicationPauseTime;

        public long LastReportedPlayerCount;

        #endregion // Properties


        /// <summary>
        /// Shared across instances because they are static. The progress counter is compared
        /// against the fixed total below.
        /// </summary>
        private static bool applicationInitialized = false;
        private static int applicationInitializeProgressCurrent = 0;
        private const int applicationInitializeProgressTotal = 7;
        /// <summary>
        /// The float cast avoids integer division, and the result is clamped to 0..1. Example: 3 of
        /// 7 steps gives about 0.43, while a counter that passes 7 still reports 1.
        /// </summary>
        public static float ApplicationInitializeProgress { get { return XMath.Clamp(applicationInitializeProgressCurrent / (float)applicationInitializeProgressTotal, 0f, 1f); } }

        /// <summary>
        /// True only on the thread that ran Start, which Unity calls on its main thread.
        /// </summary>
        public static bool IsMainThread
        {
            get { return Thread.CurrentThread == MainThread; }
        }

        /// <summary>
        /// Unity calls Start once, before the first Update of the enabled behaviour. That is the
        /// point where the main thread is recorded.
        /// </summary>
        void Start()
        {

            MainThread = Thread.CurrentThread;

        }

        /// <summary>
        /// Each read constructs a new ClientServerPlayer, so two reads never return the same
        /// object.
        /// </summary>
        public static IServerPlayer ServerPlayer
        {
            get { return new ClientServerPlayer(); }
        }

        public PlayerDigestManager PlayerDigestManager { get { return s_playerDigestManagerInstance; } }

        public PlayerDigest PlayerDigest
        {
            get
            {
                // Builds a fresh digest from the account id, name, portrait and PlayerData.Seq on
                // every read. It hands the digest to the manager's AddOrUpdate and returns that
                // call's result, so PlayerData must be loaded first.
                return this.PlayerDigestManager.AddOrUpdate(new PlayerDigest.Digest(AccountId, PlayerName, Portrait, this.PlayerData.Seq));
            }
        }

        public SStoreWeeklyChest SStoreWeeklyChest { get; private set; }


        public bool IsGuestModeAvailable
        {
            get
            {
                // Guest mode is offered only when a non-empty guest account id is stored and no
                // registered login has been recorded on this device.
                return (!string.IsNullOrEmpty(PlayerPrefs.GetString("GuestAccountId"))
                        && !HasRegisteredLoggedIn);
            }
        }

        public bool HasRegisteredLoggedIn
        {
            // Only the presence of the key matters, not its stored value. Setting false deletes
            // the key, and setting true writes 1.
            get { return PlayerPrefs.HasKey("HasRegisteredLoggedIn"); }
            set
            {
                if (value)
                {
                    PlayerPrefs.SetInt("HasRegisteredLoggedIn", 1);
                }
                else
                {
                    PlayerPrefs.DeleteKey("HasRegisteredLoggedIn");
                }
            }
        }

        private string disabledMatchTypeStr;
        public HashSet<MatchType> DisabledMatchTypes { get; private set; }

        public SceneNode CurrentScene
        {
            get { return currentScene; }
        }

        public ChatFilter ChatFilter { get; private set; }

        public PaymentHandler PaymentHandler { get; private set; }

        public GameSettings GameSettings
        {
            // Yields null instead of throwing while no settings handle has been assigned.
            get { return GameSettingsHandle?.GameSettings; }
        }

        public IGameSettingsHandle GameSettingsHandle
        {
            get { return GameSettingsHandleInternal; }
        }

        public TimeSpan ServerTimeDelta { get; private set; }

        public DateTime ServerTimeUtc
        {
            // Local UTC corrected by the server offset. Example: if the local clock reads T and
            // the delta is +5 seconds, this returns T plus 5 seconds.
            get { return DateTime.UtcNow + ServerTimeDelta; }
        }

        /// <summary>
        /// Always writes the flag into playerData, which must therefore be non-null. It copies the
        /// flag into LocalPlayerSave only when a save is present.
        /// </summary>
        public void SetPlayerDataFlag(PlayerDataStatusFlags flag, bool value = true)
        {
            playerData.SetFlag(flag, value);
            if (LocalPlayerSave != null)
            {
                LocalPlayerSave.SetFlag(flag, value);
            }
        }

        #region Player Preferences

        public int DisplayCueValueGold
        {
            // Both cue values default to 0 when the key has never been written.
            get { return PlayerPrefs.GetInt("DisplayCueValueGold", 0); }
            set { PlayerPrefs.SetInt("DisplayCueValueGold", value); }
        }

        public int DisplayCueValuePacks
        {
            get { return PlayerPrefs.GetInt("DisplayCueValuePacks", 0); }
            set { PlayerPrefs.SetInt("DisplayCueValuePacks", value); }
        }

        public bool IsHintsEnabled
        {
            // Stored inverted under "NoHints", so the default 0 means hints are on, and setting
            // false writes 1.
            get { return PlayerPrefs.GetInt("NoHints", 0) == 0; }
            set { PlayerPrefs.SetInt("NoHints", value ? 0 : 1); }
        }

        public DeckManager.DeckSortMode DeckManagerSort
        {
            get
            {
                DeckManager.DeckSortMode sortOrder;
                // Stored by enum name through ToString. A missing key or text that does not parse
                // as a DeckSortMode falls back to LastPlayed.
                if (!System.Enum.TryParse(PlayerPrefs.GetString("DeckManagerSort"), out sortOrder))
                {
                    return DeckManager.DeckSortMode.LastPlayed;
                }
                return sortOrder;
            }
            set
            {
                PlayerPrefs.SetString("DeckManagerSort", value.ToString());
            }
        }

        public bool VerticalDeckEditor
        {
            // Defaults to on. Only a stored 1 reads as true, so any other integer counts as off;
            // the same pattern holds for the toggles below.
            get { return PlayerPrefs.GetInt("VerticalDeckEditor", 1) == 1; }
            set { PlayerPrefs.SetInt("VerticalDeckEditor", value ? 1 : 0); }
        }

        public bool DisplayFeaturedDecks
        {
            get { return PlayerPrefs.GetInt("DisplayFeaturedDecks", 1) == 1; }
            set { PlayerPrefs.SetInt("DisplayFeaturedDecks", value ? 1 : 0); }
        }

        public bool SmoothScroll
        {
            get { return PlayerPrefs.GetInt("SmoothScroll", 1) == 1; }
            set { PlayerPrefs.SetInt("SmoothScroll", value ? 1 : 0); }
        }

        public bool ScreenShake
        {
            get { return PlayerPrefs.GetInt("ScreenShake", 1) == 1; }
            set { PlayerPrefs.SetInt("ScreenShake", value ? 1 : 0); }
        }

        public bool AlwaysShowPrestigeText
        {
            // Unlike the toggles above, this one defaults to off, because the fallback value is 0.
            get { return PlayerPrefs.GetInt("AlwaysShowPrestigeText", 0) == 1; }
            set { PlayerPrefs.SetInt("AlwaysShowPrestigeText", value ? 1 : 0); }
        }

        public bool AutoArrangeHand
        {
            // Saved under the "HandStyle" key; 1, the default, means the hand is auto-arranged.
            get { return PlayerPrefs.GetInt("HandStyle", 1) == 1; }
            set { PlayerPrefs.SetInt("HandStyle", value ? 1 : 0); }
        }

        public bool DisableAutoDeckPrestigeUpgrade
        {
            // Kept in the player's server-side UserSettings rather than PlayerPrefs. It reads
            // false when player data or settings are missing.
            get { return PlayerData?.UserSettings?.DisableAutoDeckPrestigeUpgrade ?? false; }
            set
            {
                // The write happens only when XDebug.Verify returns true for the non-null check;
                // otherwise the new value is not stored anywhere.
                if ( XDebug.Verify(PlayerData != null && PlayerData.UserSettings != null) )
                {
                    PlayerData.UserSettings.DisableAutoDeckPrestigeUpgrade = value;
                }
            }
        }
        
        public int PrivacySetting
        {
            // Reads 0 when player data or settings are missing; writes follow the same Verify
            // guard as the setting above.
            get { return PlayerData?.UserSettings?.PrivacySetting ?? 0; }
            set
            {
                if ( XDebug.Verify(PlayerData != null && PlayerData.UserSettings != null) )
                {
                    PlayerData.UserSettings.PrivacySetting = value;
                }
            }
        }
        
        public bool ExtendedCombatPreview
        {
            // Always true; there is no stored preference behind it.
            get { return true; }
        }

        public bool GetPlayerPrefs_AllowAiMatch(MatchType matchType)
        {
            // The key is "AllowAiMatch" followed by the MatchType name, so each match type keeps
            // its own choice, defaulting to allowed.
            return PlayerPrefs.GetInt("AllowAiMatch" + matchType, 1) != 0;
        }

        public void SetPlayerPrefs_AllowAiMatch(MatchType matchType, bool value)
        {
            // Comparing with the stored value first means an unchanged value neither rewrites
            // PlayerPrefs nor sends a matchmaking update.
            if (value != GetPlayerPrefs_AllowAiMatch(matchType))
            {
                PlayerPrefs.SetInt("AllowAiMatch" + matchType, value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }

        public bool AllowAiMatch(MatchType matchType)
        {
            bool isForced = false;
            bool canShowToggle = false;
            // GetMatchAiSettings decides, from game settings and player data, whether the player's
            // own choice applies (isForced) and what value to use otherwise.
            PlayerData.GetMatchAiSettings(GameSettings, matchType, out isForced, out canShowToggle);
            // When isForced is true the stored preference is returned. Otherwise canShowToggle is
            // returned directly, so the local preference is not consulted.
            return isForced ? GetPlayerPrefs_AllowAiMatch(matchType) : canShowToggle;
        }

        public bool ShowAllowAiMatchToggle(MatchType matchType)
        {
            bool isForced = false;
            bool canShowToggle = false;
            PlayerData.GetMatchAiSettings(GameSettings, matchType, out isForced, out canShowToggle);
            // The toggle is shown exactly when the stored preference is the one in effect, keeping
            // the UI in line with AllowAiMatch.
            return isForced;
        }

        public bool GetPlayerPrefs_AllowPlayerMatch(MatchType matchType)
        {
            // Per-match-type key, like the AI preference, defaulting to allowed.
            return PlayerPrefs.GetInt("AllowPlayerMatch" + matchType, 1) != 0;
        }

        public void SetPlayerPrefs_AllowPlayerMatch(MatchType matchType, bool value)
        {
            if (value != GetPlayerPrefs_AllowPlayerMatch(matchType))
            {
                PlayerPrefs.SetInt("AllowPlayerMatch" + matchType, value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }

        public bool GetPlayerPrefs_AllowMatchExpandedWindow(MatchType matchType)
        {
            // Unlike the other matchmaking preferences, this one defaults to off (0).
            return PlayerPrefs.GetInt("AllowMatchExpandedWindow" + matchType, 0) != 0;
        }

        public void SetPlayerPrefs_AllowMatchExpandedWindow(MatchType matchType, bool value)
        {
            if (value != GetPlayerPrefs_AllowMatchExpandedWindow(matchType))
            {
                PlayerPrefs.SetInt("AllowMatchExpandedWindow" + matchType, value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }

        public bool AllowMatchExpandedWindow(MatchType matchType)
        {
            bool isForced = false;
            bool canShowToggle = false;
            PlayerData.GetMatchExpandedWindowSettings(GameSettings, matchType, out isForced, out canShowToggle);
            // Same selection rule as AllowAiMatch, using the expanded-window settings from
            // PlayerData.
            return isForced ? GetPlayerPrefs_AllowMatchExpandedWindow(matchType) : canShowToggle;
        }

        public bool ShowAllowMatchExpandedWindowToggle(MatchType matchType)
        {
            bool isForced = false;
            bool canShowToggle = false;
            PlayerData.GetMatchExpandedWindowSettings(GameSettings, matchType, out isForced, out canShowToggle);
            return isForced;
        }

        public bool GetPlayerPrefs_AllowCasualPlayersInRanked(MatchType matchType)
        {
            // A single key shared by every match type; the matchType argument has no effect on
            // which value is read.
            return PlayerPrefs.GetInt("AllowCasualPlayersInRanked", 1) != 0;
        }

        public void SetPlayerPrefs_AllowCasualPlayersInRanked(MatchType matchType, bool value)
        {
            // The matchType argument here selects only which queue gets notified in
            // updateMatchmakingPreferences, not where the value is stored.
            if (value != GetPlayerPrefs_AllowCasualPlayersInRanked(matchType))
            {
                PlayerPrefs.SetInt("AllowCasualPlayersInRanked", value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }

        public bool GetPlayerPrefs_AllowRankedPlayersInCasual(MatchType matchType)
        {
            // Also one shared key for all match types, defaulting to allowed.
            return PlayerPrefs.GetInt("AllowRankedPlayersInCasual", 1) != 0;
        }

        public void SetPlayerPrefs_AllowRankedPlayersInCasual(MatchType matchType, bool value)
        {
            if (value != GetPlayerPrefs_AllowRankedPlayersInCasual(matchType))
            {
                PlayerPrefs.SetInt("AllowRankedPlayersInCasual", value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }

        private void updateMatchmakingPreferences(MatchType matchType)
        {
            // Sends only while the client is in the match queue and the changed type is the one
            // being queued for. A change to another type's preference is just saved locally.
            if (InMatchQueue && XDebug.Verify(MatchQueueMatchType != 0) && MatchQueueMatchType == matchType)
            {
                // All four preferences are gathered again, not only the changed one, so the server
                // always receives a complete, current set.
                var allowAi = AllowAiMatch(MatchQueueMatchType);
                var allowExpandedWindow = AllowMatchExpandedWindow(MatchQueueMatchType);
                var allowCasualInRanked = GetPlayerPrefs_AllowCasualPlayersInRanked(matchType);
                var allowRankedInCasual = GetPlayerPrefs_AllowRankedPlayersInCasual(matchType);

                var preferences = new MatchmakingPreferences
                {
                    AllowAi = allowAi,
                    AllowExpandedWindow = allowExpandedWindow,
                    AllowCasualInRanked = allowCasualInRanked,
                    AllowRankedInCasual = allowRankedInCasual
                };

                // Tagged with MatchSessionId so the server can apply the preferences to the active
                // queue session.
                Send(new MatchmakingUpdatePreferences_ClFe(0, MatchSessionId, preferences));
            }
        }

        #endregion // Player Preferences





        #region Daily Rewards

        private void refreshDailyRewards()
        {
            // Cancels any pending scheduled call first, so at most one refresh stays queued
            // however often this is entered.
            CancelInvoke("refreshDailyRewards");

            // Returns before rescheduling, so the refresh chain stops while no player data is
            // loaded and restarts only when this is called again.
            if (!HasPlayerData) return;

            var now = this.ServerTimeUtc;

            // The property notifications go out only when RefreshDailyRewards reports a change,
            // and they carry the new counter values.
            if (playerData.RefreshDailyRewards(now, GameSettings))
            {
                PropertyChangeHandler.Activate(Property.PveBonusEarnedToday, playerData.PveBonusEarnedToday);
                PropertyChangeHandler.Activate(Property.PvpBonusEarnedToday, playerData.PvpBonusEarnedToday);
                PropertyChangeHandler.Activate(Property.PersistentBonusEarnedToday, playerData.PersistentBonusEarnedToday);
                PropertyChangeHandler.Activate(Property.DailyWins, playerData.DailyWins);
            }

            // Time left until the next daily boundary is the last refresh time plus one day, minus
            // now. Example: a last refresh 20 hours ago leaves 4 hours, so the next call is
            // scheduled 14401 seconds out.
            var nextResetDate = GameSettings.GetLastRewardsRefreshTime(now) + TimeSpan.FromDays(1) - now;
            // Invoke looks the method up by name, so renaming refreshDailyRewards requires
            // updating both string literals. The extra second makes the call land after the
            // boundary rather than on it.
            Invoke("refreshDailyRewards", (float)nextResetDate.TotalSeconds + 1);
        }

        #endregion




        public MatchFlags GetPlayerPrefs_GetMatchFlags(MatchType matchType)
        {
            // Combines the effective preferences into bit flags. Example: AI allowed, expanded
            // window off and both cross-pool options on gives AllowAi | AllowCasualInRanked |
            // AllowRankedInCasual.
            return (AllowAiMatch(matchType) ? MatchFlags.AllowAi : 0) |
                   (AllowMatchExpandedWindow(matchType) ? MatchFlags.AllowExpandedWindow : 0) |
                   (GetPlayerPrefs_AllowCasualPlayersInRanked(matchType) ? MatchFlags.AllowCasualInRanked : 0) |
                   (GetPlayerPrefs_AllowRankedPlayersInCasual(matchType) ? MatchFlags.AllowRankedInCasual : 0);
        }

        /// <summary>
        /// Zero when IsMob is set or when no level data exists for the player's level. Otherwise it
        /// is the MinDeck of the current level's entry in the world database.
        /// </summary>
        public int MinDeckSize
        {
            get
            {
                var minDeckSize = 0;
                if (!IsMob)
                {
                    var playerLevel = PlayerLevel;
                    var levelData = WorldDatabase.Instance.GetPlayerLevelData(playerLevel);
                    if (XDebug.Verify(levelData != null))
                    {
                        minDeckSize = levelData.MinDeck;
                    }
                }

                return minDeckSize;
            }
        }

        #region Server Connectivity

        public ResponseTable ResponseTable { get { return responseTable; } }
        public bool IsConnected { get { return clientConnection.IsConnected; } }
        /// <summary>
        /// Both reconnect phases count, so callers do not need to tell them apart.
        /// </summary>
        public bool IsReconnecting { get { return ConnectionState == ConnectionState.Reconnecting || ConnectionState == ConnectionState.LoggingInReconnect; } }
        public bool AllowStandAlone
        {
            get { return false; }
        }
        public bool IsStandAlone { get; private set; }
        public bool AllowAutoConnect { get; set; }

        public bool CanLoginWithToken
        {
            // Evaluation short-circuits after the Verify check, so a null LoginInfo is never
            // dereferenced. A token login also needs a valid account id and a non-empty token.
            get { return XDebug.Verify(this.LoginInfo != null) && this.LoginInfo.AccountId.IsValid && !string.IsNullOrEmpty( this.LoginInfo.Token); }
        }
    

        /// <summary>
        /// Excluded from Unity serialization, so a save never persists across a serialized copy of
        /// this object.
        /// </summary>
        [System.NonSerialized] PlayerSaveData localPlayerSave = null;


        /// <summary>
        /// Reconnecting counts as logged in, which keeps IsInGame true while a dropped connection
        /// is being restored.
        /// </summary>
        public bool IsLoggedIn { get { return this.ConnectionState == ConnectionState.LoggedIn || IsReconnecting; } }
        public bool IsInGame { get { return gameState == GameState.InGame && IsLoggedIn; } }

        public DBID GameId { get { return gameData.GameId; } }

        /// <summary>
        /// Resets the game id, the replay type (back to Live) and the game state together.
        /// SetGameId, by contrast, leaves gameState untouched.
        /// </summary>
        public void ClearGameId()
        {
            this.gameData.GameId = DBID.Invalid;
            this.gameData.ReplayType = ReplayType.Live;
            this.gameState = GameState.Idle;
        }

        public void SetGameId(DBID dbid, ReplayType replayType)
        {
            this.gameData.GameId = dbid;
            this.gameData.ReplayType = replayType;
        }

        public ReplayType ReplayType { get { return gameData.ReplayType; } }

        LoginParameters loginParams;

        public long TimeInMatchQueue
        {
            get
            {
                // An enter time of 0 marks "not queued". Otherwise the result is elapsed
                // milliseconds. Example: entered at 1000, now 6000, gives 5000.
                if (matchMakingData.matchQueueEnterTime != 0)
                {
                    return XTime.Milliseconds - matchMakingData.matchQueueEnterTime;
                }
                return 0;
            }
        }

        public bool InMatchQueue
        {
            // Queued membership uses the same zero sentinel as TimeInMatchQueue, so the two always
            // agree.
            get { return matchMakingData.matchQueueEnterTime != 0; }
        }

        public bool IsMatchOnDeck
        {
            get { return matchMakingData.onDeckGameId != DBID.Invalid; }
        }

        public DBID MatchOnDeckGameId
        {
            get { return matchMakingData.onDeckGameId; }
        }

        public MatchType MatchQueueMatchType
        {
            get { return matchMakingData.matchType; }
        }

        public long MatchOnDeckExpiry
        {
            get
            {
                // 0 means no on-deck match, and it returns 0 rather than a negative age.
                if (matchMakingData.onDeckExpiry == 0)
                {
                    return 0;
                }
                // Remaining milliseconds, floored at zero. Example: expiry 10000 and now 12000
                // gives 0, not -2000.
                return Math.Max(0, matchMakingData.onDeckExpiry - XTime.Milliseconds);
            }
        }

        public bool MatchLocalPlayerReady
        {
            get { return matchMakingData.localPlayerReady; }
        }

        public bool MatchAllowAutoReady
        {
            get { return matchMakingData.allowAutoReady; }
        }

        public bool MatchTriggerAutoReady
        {
            get { return matchMakingData.triggerAutoReady; }
        }

        public int MatchPlayerCount
        {
            get { return matchMakingData.playerCount; }
        }

        public int MatchReadyCount
        {
            get { return matchMakingData.readyCount; }
        }

        public DBID MatchSelectedDeckId
        {
            get { return matchMakingData.matchDeckId; }
        }

        public DBID MatchSessionId
        {
            get { return matchMakingData.matchSessionId; }
        }

        public event Action<MatchMakingEvent, MatchType> OnMatchMakingDataChanged;

        public uint MatchQueueActivityFlags { get; private set; }

        public event Action OnMatchQueueActvityFlagsChanged;

        public bool IsSceneChanging { get; private set; }

        private string PendingSceneChange { get; set; }

        public event EventHandler<SceneLoadArgs> BeforeSceneLoad;

        public event EventHandler AfterSceneStarted;

        /// <summary>
        /// True only for a connected, non-standalone client that is in a game where GameController
        /// enables true client-server mode.
        /// </summary>
        public bool TrueClientServer { get { return !IsStandAlone && IsInGame && GameController.Instance.UseTrueClientServer; } }
        #endregion

        public ulong GetResponseToken()
        {
            return responseTable.GetToken();
        }

        /// <summary>
        /// The returned token is what UnregisterMessageHandler takes to remove this callback later.
        /// </summary>
        public ulong RegisterMessageHandler(MonoBehaviour behaviour, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            return responseTable.Register(behaviour, callback);
        }

        /// <summary>
        /// Lets the caller reuse a token it already holds, such as one from GetResponseToken,
        /// instead of receiving a new one.
        /// </summary>
        public void RegisterMessageHandler(MonoBehaviour behaviour, ulong tok, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            responseTable.Register(behaviour, tok, callback);
        }

        public void UnregisterMessageHandler(ulong tok)
        {
            responseTable.Unregister(tok);
        }

        public void RegisterPropertyChangeHandler(Property property, PropertyChangeResponseTable.MessageHandler<int> callback)
        {
            PropertyChangeHandler.Register(property, callback);
        }

        public void UnregisterPropertyChangeHandler(Property property, PropertyChangeResponseTable.MessageHandler<int> callback)
        {
            PropertyChangeHandler.Unregister(property, callback);
        }


        public PlayerData PlayerData { get { return this.playerData; } }

        /// <summary>
        /// A level of 0 marks "not loaded". This is not a null check, so playerData itself must
        /// exist.
        /// </summary>
        public bool HasPlayerData { get { return this.playerData.Level != 0; } }
        public event EventHandler RankingUpdated;

        public BrisaTec.DBID AccountId { get { return this.playerData.AccountId; } }
        public string PlayerName { get { return this.playerData.Name; } }
        public GUID Portrait { get { return this.playerData.Portrait; } }
        public GUID PortraitFlair { get { return this.playerData.PortraitFrame; } }
        public GameDifficulty Difficulty { get { return this.playerData.Difficulty; } }
        public int PlayerLevel { get { return this.playerData.Level; } set { this.playerData.Level = value; } }
        public int Experience { get { return this.playerData.Experience; } set { this.playerData.Experience = value; } }
        public int Maat { get { return this.playerData.Maat; } set { this.playerData.Maat = value; } }
        /// <summary>
        /// Converts the raw Maat value into its index through the world database on every read.
        /// </summary>
        public int MaatIndex { get { return WorldDatabase.Instance.GetPlayerMaatIndex(playerData.Maat); } }
        public Ranking Ranking { get { return this.playerData.Ranking; } }
        public int Gold { get { return this.playerData.Gold; } }
        public int Mythril { get { return this.playerData.Premium; } }
        public int Essence { get { return this.playerData.Essence; } }

        public bool HasCollection { get { return this.playerData.Collection != null; } }
        public CardCollection Collection { get { return this.playerData.Collection; } }
        public int CardsInCollection { get { return this.playerData.CardsInCollection; } }

        public bool HasDecklist
        {
            get { return playerData.DeckList != null; }
        }

        public List<DeckDigest> DeckDigests
        {
            get { return this.playerData.GetDeckDigests(); }
        }

        public DeckDigest EquippedDigest
        {
            get { return this.playerData.EquippedDigest; }
        }

        public DeckList DeckList
        {
            get { return this.playerData.DeckList; }
        }

        public DBID LastEditedDeck { get; set; }


        // Relics
        public bool HasRelics
        {
            // The null-conditional makes this false, rather than throwing, when playerData is
            // null.
            get { return this.playerData?.PlayerModifiers != null; }
        }

        public HashSet<GUID> UnlockedRelics
        {
            // Returns null when either playerData or its modifier set is missing, so callers
            // should check HasRelics first.
            get { return this.playerData?.PlayerModifiers; }
        }

        public Deck GetDeck(DBID deckId)
        {
            return this.playerData.GetDeck(deckId);
        }
        public bool HasInventory { get { return this.playerData.Inventory != null; } }
        public Inventory Inventory { get { return this.playerData.Inventory; } }

        /// <summary>
        /// These Has checks guard against a null playerData, unlike the plain getters beside them,
        /// which dereference it directly.
        /// </summary>
        public bool HasMissionState { get { return this.playerData != null && this.playerData.Missions != null; } }
        public MissionState MissionState { get { return this.playerData.Missions; } }

        // Death Gauntlet
        public bool HasGauntletState { get { return this.playerData != null && this.playerData.GauntletState != null; } }

        public bool GauntletInProgress
        {
            // Reads false whenever playerData is null; the setter goes through SetPlayerDataFlag
            // so the local save receives the same flag.
            get { return this.playerData != null && this.playerData.GetFlag(PlayerDataStatusFlags.GauntletInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.GauntletInProgress, value); }
        }


        public GauntletState GauntletState
        {
            get { return this.playerData.GauntletState; }
            set
            {
                // The player data is updated first, then the local save copy when one exists, so
                // both hold the same state object.
                this.playerData.GauntletState = value;
                if (LocalPlayerSave != null)
                {
                    this.LocalPlayerSave.GauntletState = value;
                }
            }
        }

        // Arena Play
        public bool HasArenaState { get { return this.playerData != null && this.playerData.ArenaState != null; } }

        public bool ArenaInProgress
        {
            get { return this.playerData != null && this.playerData.GetFlag(PlayerDataStatusFlags.ArenaInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.ArenaInProgress, value); }
        }

        public ArenaState ArenaState
        {
            // Unlike the Gauntlet and Trials getters, this one tolerates a null playerData and
            // returns null.
            get { return playerData?.ArenaState; }
            set
            {
                this.playerData.ArenaState = value;
                if (LocalPlayerSave != null)
                {
                    this.LocalPlayerSave.ArenaState = value;
                }
            }
        }

        // Trials
        public bool HasTrialsState { get { return this.playerData != null && this.playerData.Trials != null; } }

        public bool TrialsInProgress
        {
            get { return this.playerData != null && this.playerData.GetFlag(PlayerDataStatusFlags.TrialsInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.TrialsInProgress, value); }
        }

        public Trials Trials
        {
            get { return this.playerData.Trials; }
            set
            {
                this.playerData.Trials = value;
                if (LocalPlayerSave != null)
                {
                    this.LocalPlayerSave.Trials = value;
                }
            }
        }

        public bool PuzzleGameInProgress
        {
            get { return this.playerData != null && this.playerData.GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.PuzzleGameInProgress, value); }
        }

        public bool StoryGameInProgress
        {
            get { return this.playerData != null && this.playerData.GetFlag(PlayerDataStatusFlags.StoryGameInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.StoryGameInProgress, value); }
        }

        public bool BrawlGameInProgress
        {
            get { return this.playerData != null && this.playerData.GetFlag(PlayerDataStatusFlags.BrawlGameInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.BrawlGameInProgress, value); }
        }

        public SGame SavedGameState
        {
            get { return this.playerData.SavedGameState; }
            set
            {
                // The chained assignment writes LocalPlayerSave first and then playerData, so both
                // must exist before this is set.
                this.playerData.SavedGameState = this.LocalPlayerSave.SavedGameState = value;
            }
        }

        public SGame SavedPuzzleState
        {
            get { return this.playerData.SavedPuzzleState; }
            set
            {
                this.playerData.SavedPuzzleState = this.LocalPlayerSave.SavedPuzzleState = value;
            }
        }

        public GameHistory SavedGameHistory
        {
            get { return this.playerData.SavedGameHistory; }
            set
            {
                this.playerData.SavedGameHistory = this.LocalPlayerSave.SavedGameHistory = value;
            }
        }

        public bool HasDailyMissionCollection { get { return DailyMissionCollection != null; } }

        public CDailyMissionCollection DailyMissionCollection { get; set; }

        public CAchievementCollection AchievementCollection { get; set; }

        public ClientSocial Social { get; private set; }

        /// <summary>
        /// Falls back to GUID.Invalid when no player data is loaded, and so does the puzzle variant
        /// below.
        /// </summary>
        public GUID InProgressGuid { get { return (this.playerData == null) ? GUID.Invalid : this.playerData.InProgressGuid; } }

        public GUID InProgressPuzzleGuid { get { return (this.playerData == null) ? GUID.Invalid : this.playerData.InProgressPuzzleGuid; } }

        public TitleTextPair ServerAnnouncement { get; private set; }

        public event EventHandler ServerAnnouncementChanged;

        public MatchHistory MatchHistory { get { return this.playerData.MatchHistory; } }

        public Dictionary<int, ulong> PuzzleProgress { get { return this.playerData.PuzzleProgress; } }

        public BitSet ClaimedLevelRewards { get { return this.playerData.ClaimedLevelRewards; } }
        public BitSet ClaimedMaatRewards { get { return this.playerData.ClaimedMaatRewards; } }

        public uint LastViewedDailyMissions { get; set; }

        public Rng CreateRng()
        {
            // Each call builds a separately seeded generator from Rng.GenerateUint, so two
            // generators made in a row do not share a sequence.
            return new Rng(Rng.GenerateUint(100000u));
        }

        #region Hints 

        public SHints SHints { get { return playerData.Hints; } }

        #endregion // Hints 

        public float LookingForMatchTime { get; set; }

        public DBID PracticeDeckId
        {
            get { return this.playerData.PracticeDeckId; }
            set { this.playerData.PracticeDeckId = value; }
        }

        public EPanel CurrentPanel
        {
            get
            {
                // Returns the panel on top of the stack, or Main when the stack is empty, so
                // callers always get a panel.
                if (!PanelStack.Empty)
                {
                    return PanelStack.Top;
                }
                return EPanel.Main;
            }
        }

        public event EventHandler GuestAccountRegistrationStatusChanged;

        public static IPlayerData IPlayerData
        {
            // Static shortcuts that go through the singleton Instance, so they are only usable
            // once that instance exists.
            get { return Instance.PlayerData; }
        }

        public static IServerSettings IServerSettings
        {
            get { return StandaloneSettingsHandle.Instance.ServerSettings; }
        }

        public static bool HasApplicationQuit { get; private set; }

        public bool IsTranslator
        {
            // Defaults to off (0) when never set.
            get { return PlayerPrefs.GetInt("IsTranslator") != 0; }
            set
            {
                PlayerPrefs.SetInt("IsTranslator", value ? 1 : 0);
                // Besides saving the choice, this also switches the in-game localization
                // controller on or off right away.
                LocalizationInGameController.Instance.enabled = value;
            }
        }


    }
}
