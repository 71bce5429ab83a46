/*
 * Controls a combat scene. It builds the game from CombatSceneParameters, keeps the current
 * simulation state and the state before the last action, and maps IIDs to the scene objects that
 * show them. setupGame runs once from Start: it picks the front seat, reorders the player and team
 * objects so that seat sits in the lower places, then either resumes a saved state or begins a new
 * one, and starts the GameRecorder. After that the simulator and performer drive it through
 * SetNextGameState and the turn callbacks, while Update advances the performer, fires queued
 * combat fx and ends the turn when time runs out. The end-of-game methods save the state, work out
 * rewards once, and leave or restart the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class GameController : SceneSingleton<GameController>
	{
		/// <summary>
		/// All also unzooms the zoom target; both styles may close the card wheel.
		/// </summary>
		public enum SoftResetStyle
		{
			All,
			CardWheel,
		}

		/// <summary>
		/// Player objects in authored place order; setupGame reorders them by seat index and drops
		/// extras, after which players[i] shows seat i.
		/// </summary>
		[Header("Board")]
		public List<Player> players = new List<Player>();
		/// <summary>
		/// Likewise reordered in setupGame, so teams[t] shows team t.
		/// </summary>
		public List<Team> teams = new List<Team>();
		public CardWheel cardWheel;
		public CardTracker cardTracker;
		public BattleMat battleMat;
		public CreatureActionMenu creatureActionMenu;
		public CastingChoicePanel castingChoicePanel;
		public ZoomTarget zoomTarget;
		public Marquee marquee;
		public WinLoseController winLoseController;
		public StoryController storyController;
		public ReplayUi replayUi;
		public XPanel matchIdPanel;
		public Text matchIdText;
		public SocialNotification socialNotification;
		public Transform creaturePersistentFxParent;
		public Transform loadInPanelParent;
		public Transform declineActionPanelTarget;
		public GameTimer turnTimer;
		public bool showCastingArrows = true;
		public float exitFadeTime = 0.5f;

		/// <summary>
		/// Maps IIDs to the scene objects shown for them; AddEntity overwrites the entry on a
		/// repeated IID and never stores IID.Invalid.
		/// </summary>
		private readonly Dictionary<IID, IEntity> entities = new Dictionary<IID, IEntity>();
		/// <summary>
		/// IIDs whose objects are on their way out. An IID leaves this set when a new object is
		/// added under it, or when ProcessDestroyQueue finds it gone from the synched state.
		/// </summary>
		private readonly HashSet<IID> pendingDestruction = new HashSet<IID>();
		/// <summary>
		/// GameObjects to destroy on the next ProcessDestroyQueue, each listed once.
		/// </summary>
		private readonly List<GameObject> destroyQueue = new List<GameObject>();
		/// <summary>
		/// One live instance per key; adding under a key that is already used destroys the old
		/// instance.
		/// </summary>
		private readonly Dictionary<string, GameObject> keyedPersistentFx = new Dictionary<string, GameObject>();
		/// <summary>
		/// Pairs of a Time.time deadline and the call to make then; Update runs and removes each
		/// one when it is due.
		/// </summary>
		private readonly List<KeyValuePair<float, Action>> combatFxQueue = new List<KeyValuePair<float, Action>>();
		private readonly HashSet<DBID> mutedPlayers = new HashSet<DBID>();

		private GamePerformer performer;
		private GameSetup gameSetup;
		/// <summary>
		/// The current state, replaced by SetNextGameState after each applied action.
		/// </summary>
		private SGame sgame;
		/// <summary>
		/// Set together with sgame everywhere here; SynchedSGame falls back to sgame when it is
		/// null.
		/// </summary>
		private SGame synchedSGame;
		/// <summary>The state before the last applied action, which the history tile replays it on.</summary>
		private SGame priorSGame;
		private GameHistory history;
		private GameMetrics metrics;
		private Hints hints;
		private ReplayType replayType = ReplayType.Live;
		/// <summary>
		/// Seat index the board is viewed from; setupGame picks it and SwitchViewpoint changes it.
		/// </summary>
		private int frontPlayerIdx;
		private Player currentInViewPlayer;
		private bool hasTurnBegun;
		private bool isExiting;
		private float turnStartTime;
		private float turnTimeLimit;
		/// <summary>
		/// Time.realtimeSinceStartup when the timer was paused, or -1 while it runs.
		/// </summary>
		private float turnTimerPausedAt = -1f;
		private float timeScale = 1f;
		private Creature draggingCreature;
		private Rewards rewards;
		/// <summary>
		/// Set once rewards are known, from GetRewards or from OnGameResults, so they are never
		/// worked out twice.
		/// </summary>
		private bool rewardsWorkedOut;
		private bool resumedFinished;

		public Action<float> OnScrollWheel;

		// ---------------------------------------------------------------- static access

		/// <summary>True while the controller exists and holds a game state.</summary>
		public static bool IsGameValid
		{
			get { return IsInstantiated && Instance.sgame != null && Instance.players.Count > 0; }
		}

		/// <summary>True while a combat scene is up.</summary>
		public static bool IsActive
		{
			get { return IsInstantiated && Instance.isActiveAndEnabled; }
		}

		public static ZoomTarget ZoomTarget
		{
			get { return IsInstantiated ? Instance.zoomTarget : null; }
		}

		public static Player GetPlayer(int index)
		{
			if (!IsInstantiated || index < 0 || index >= Instance.players.Count)
			{
				return null;
			}
			return Instance.players[index];
		}

		public static Team GetTeam(int index)
		{
			if (!IsInstantiated || index < 0 || index >= Instance.teams.Count)
			{
				return null;
			}
			return Instance.teams[index];
		}

		public static void AddEntity(IEntity entity)
		{
			if (!XDebug.Verify(entity != null) || !IsInstantiated)
			{
				return;
			}
			// Entities without an IID are not tracked.
			if (entity.Iid == IID.Invalid)
			{
				return;
			}
			Instance.entities[entity.Iid] = entity;
			// An IID that gets a new object is no longer awaiting destruction.
			Instance.pendingDestruction.Remove(entity.Iid);
		}

		public static void RemoveEntity(IID iid)
		{
			if (!IsInstantiated)
			{
				return;
			}
			Instance.entities.Remove(iid);
		}

		/// <summary>Forwards a card's movement to the deck tracker.</summary>
		public static void TrackCard(int ownerIndex, int controllerIndex, IID iid, GUID cardGuid, BurnState burnState, CardFlags flags, uint revealed, CardTracker.TrackedZone zone = CardTracker.TrackedZone.NoChange)
		{
			if (!IsInstantiated || Instance.cardTracker == null)
			{
				return;
			}
			Instance.cardTracker.TrackCard(ownerIndex, controllerIndex, iid, cardGuid, burnState, flags, revealed, zone);
		}

		/// <summary>The player who acts for the entity: the acting player of a pending decision, else its controller.</summary>
		public static int GetActiveController(IEntity entity)
		{
			// Without a game the entity's own PlayerIdx is used, or -1 when there is no entity.
			if (!IsGameValid)
			{
				return entity != null ? entity.PlayerIdx : -1;
			}
			var game = Instance.SGame;
			if (game.ActingPlayer >= 0)
			{
				return game.ActingPlayer;
			}
			// With no entity, the current turn's player is used.
			return entity != null ? entity.PlayerIdx : game.CurrentPlayerIdx;
		}

		/// <summary>Only a player whose turn it is (in 2v2 either partner of the team's turn), in the play phase, with nothing pending, may act normally.</summary>
		public static bool CanPerformNormalTurnActions(int playerIndex)
		{
			if (!IsGameValid)
			{
				return false;
			}
			var game = Instance.SGame;
			// hasTurnBegun is set by OnBeginTurn and cleared by OnEndTurn and OnEndGame, so normal
			// actions are closed between turns.
			return game.IsNormalPlayGamePhase && !game.IsGameOver && game.IsPlayersTurn(playerIndex) && !game.IsDecisionPending && Instance.hasTurnBegun;
		}

		public static void SwitchViewpoint(int playerIndex)
		{
			if (!IsGameValid || !XDebug.Verify(playerIndex >= 0 && playerIndex < Instance.players.Count))
			{
				return;
			}
			// Only the view index and the in-view player change; players and teams keep the places
			// setupGame gave them.
			Instance.frontPlayerIdx = playerIndex;
			Instance.currentInViewPlayer = Instance.players[playerIndex];
			foreach (var player in Instance.players)
			{
				player.UpdateCreatureActionIndicators();
			}
		}

		// ---------------------------------------------------------------- state

		public SGame SGame { get { return sgame; } }
		public SGame SynchedSGame { get { return synchedSGame ?? sgame; } }
		public GameSetup GameSetup { get { return gameSetup; } }
		public GameHistory History { get { return history; } }
		public GameMetrics Metrics { get { return metrics; } }
		public Hints Hints { get { return hints; } }
		public List<Player> Players { get { return players; } }
		public List<Team> Teams { get { return teams; } }
		public IEnumerable<IEntity> Entities { get { return entities.Values; } }
		public HashSet<IID> PendingDestruction { get { return pendingDestruction; } }
		public CardWheel CardWheel { get { return cardWheel; } }
		public CardTracker CardTracker { get { return cardTracker; } }
		public BattleMat BattleMat { get { return battleMat; } }
		public CreatureActionMenu CreatureActionMenu { get { return creatureActionMenu; } }
		public CastingChoicePanel CastingChoicePanel { get { return castingChoicePanel; } }
		public Marquee Marquee { get { return marquee; } }
		public StoryController StoryController { get { return storyController; } }
		public ReplayUi ReplayUi { get { return replayUi; } }
		public XPanel MatchIdPanel { get { return matchIdPanel; } }
		public Text MatchIdText { get { return matchIdText; } }
		public SocialNotification SocialNotification { get { return socialNotification; } }
		/// <summary>
		/// Both parents fall back to the controller's own transform when none is assigned.
		/// </summary>
		public Transform CreaturePersistentFxParent { get { return creaturePersistentFxParent != null ? creaturePersistentFxParent : transform; } }
		public Transform LoadInPanelParent { get { return loadInPanelParent != null ? loadInPanelParent : transform; } }
		public Transform DeclineActionPanelTarget { get { return declineActionPanelTarget; } }
		public bool ShowCastingArrows { get { return showCastingArrows; } }
		/// <summary>
		/// Demo when there is no setup yet.
		/// </summary>
		public MatchType MatchType { get { return gameSetup != null ? gameSetup.MatchType : MatchType.Demo; } }

		public bool ReceivedGameResults { get; set; }
		public bool DontExpectResults { get; set; }
		public bool UseTrueClientServer { get; set; }
		public bool HasTurnBegun { get { return hasTurnBegun; } }

		public bool IsLive { get { return replayType == ReplayType.Live; } }
		public bool IsReplay { get { return replayType == ReplayType.Replay; } }
		public bool IsSpectator { get { return replayType == ReplayType.Spectate; } }
		public bool IsGameStarted { get { return sgame != null && sgame.IsGameStarted; } }
		public bool IsFourPlayer { get { return gameSetup != null && gameSetup.IsFourPlayer; } }

		/// <summary>A match of one player (practice, story, brawl, gauntlet...), as its match type counts them, saved on this device (its SaveFunc, which Suspend saves with); an online game against the server's AI seat is not, nor a bout played on the server.</summary>
		public bool IsSinglePlayer { get { return GameSetup.IsSinglePlayerFromMatchType(MatchType) && gameSetup != null && gameSetup.SaveFunc != null; } }

		/// <summary>
		/// True when some other seat hostile to the front seat is neither AI nor a mob; allied
		/// seats are ignored.
		/// </summary>
		public bool IsVsHuman
		{
			get
			{
				if (gameSetup == null)
				{
					return false;
				}
				foreach (var player in players)
				{
					if (player.Index != frontPlayerIdx && !player.IsAi && !player.SetupData.id.IsMob && GetRelation(frontPlayerIdx, player.Index).IsRelationHostile())
					{
						return true;
					}
				}
				return false;
			}
		}

		public int FrontPlayerIdx { get { return frontPlayerIdx; } }
		public int FrontTeamIdx { get { return sgame != null ? sgame.GetTeamIndex(frontPlayerIdx) : 0; } }
		public Player FrontPlayer { get { return GetPlayer(frontPlayerIdx); } }
		/// <summary>
		/// Null before setup, or when the front index is past the setup's seats.
		/// </summary>
		public PlayerSetup FrontPlayerSetup { get { return gameSetup != null && frontPlayerIdx < gameSetup.players.Count ? gameSetup.players[frontPlayerIdx] : null; } }

		/// <summary>The first opponent of the front player.</summary>
		public Player BackPlayer
		{
			get
			{
				if (sgame == null)
				{
					return null;
				}
				return GetPlayer(sgame.GetOppositePlayerIndex(frontPlayerIdx));
			}
		}

		/// <summary>The first player this device controls; the front player when none is.</summary>
		public Player LocalPlayer
		{
			get
			{
				foreach (var player in players)
				{
					if (player.IsLocal && !player.IsAi)
					{
						return player;
					}
				}
				return FrontPlayer;
			}
		}

		public Player CurrentInViewPlayer
		{
			get { return currentInViewPlayer != null ? currentInViewPlayer : FrontPlayer; }
			set { currentInViewPlayer = value; }
		}

		/// <summary>
		/// Setting this also sets Unity's global Time.timeScale, which OnDestroy, Retry and
		/// ExitGame put back to 1.
		/// </summary>
		public float TimeScale
		{
			get { return timeScale; }
			set
			{
				timeScale = value;
				Time.timeScale = value;
			}
		}

		/// <summary>
		/// Jumping back needs a replay past turn 0; jumping forward works in any non-live game
		/// while the recorder still has actions.
		/// </summary>
		public bool CanJumpBack { get { return IsReplay && sgame != null && sgame.Turn > 0; } }
		public bool CanJumpForward { get { return !IsLive && GameRecorder.IsInstantiated && GameRecorder.Instance.HasMoreActions; } }

		/// <summary>
		/// The signed-in account, or DBID.Invalid when there is no ClientController.
		/// </summary>
		private static DBID LocalController
		{
			get
			{
				var cc = GlobalSingleton<ClientController>.Instance;
				return cc != null ? cc.AccountId : DBID.Invalid;
			}
		}

		/// <summary>
		/// Returns the local account when it controls a seat of the setup. Otherwise it returns the
		/// controller of the seat that CombatSceneParameters.PlayerIndex names, using seat 0 when
		/// that index is out of range.
		/// </summary>
		public DBID GetLocalController(GameSetup setup)
		{
			if (setup == null)
			{
				return LocalController;
			}
			var local = LocalController;
			foreach (var ps in setup.players)
			{
				if (ps.controller == local)
				{
					return local;
				}
			}
			// Replays and spectated games are seen from the first player of the setup.
			var parameters = GlobalSingleton<CombatSceneParameters>.Instance;
			int index = parameters != null ? parameters.PlayerIndex : 0;
			if (index < 0 || index >= setup.players.Count)
			{
				index = 0;
			}
			// An empty setup falls back to the local account.
			return setup.players.Count > 0 ? setup.players[index].controller : local;
		}

		public Relation GetRelation(int player1, int player2)
		{
			// Without a state, any two players count as opponents.
			if (!XDebug.Verify(sgame != null))
			{
				return Relation.Opponent;
			}
			return sgame.GetRelation(player1, player2);
		}

		public Player GetAlliedPlayer(int playerIndex)
		{
			if (sgame == null)
			{
				return null;
			}
			int allied = GetAlliedPlayerIndex(playerIndex);
			// Null when the seat has no ally or is reported as its own ally.
			return allied >= 0 && allied != playerIndex ? GetPlayer(allied) : null;
		}

		public int GetAlliedPlayerIndex(int playerIndex)
		{
			return sgame != null ? sgame.GetAlliedPlayerIndex(playerIndex) : -1;
		}

		public Player GetOppositePlayer(int playerIndex)
		{
			return sgame != null ? GetPlayer(sgame.GetOppositePlayerIndex(playerIndex)) : null;
		}

		public bool IsPlayersTurn(int playerIndex)
		{
			// False once the game is not on, even if the state still names a current player.
			return sgame != null && sgame.IsGameOn && sgame.IsPlayersTurn(playerIndex);
		}

		// ---------------------------------------------------------------- entities

		public T GetObject<T>(IID iid) where T : class
		{
			T result = TryGetObject<T>(iid);
			// Same as TryGetObject, except that a miss is reported through XDebug.Verify.
			XDebug.Verify(result != null, "GameController.GetObject<{0}>: no object with IID {1}", typeof(T).Name, iid);
			return result;
		}

		/// <summary>
		/// Tries the entity itself as T first, then its MonoBehaviour. A component type can
		/// therefore be looked up by the IID of an entity that is not that component.
		/// </summary>
		public T TryGetObject<T>(IID iid) where T : class
		{
			IEntity entity;
			if (!entities.TryGetValue(iid, out entity) || entity == null)
			{
				return null;
			}
			var direct = entity as T;
			if (direct != null)
			{
				return direct;
			}
			var behaviour = entity.ToMonoBehaviour();
			if (behaviour == null)
			{
				return null;
			}
			return behaviour as T;
		}

		public TEntity TryGetEntity<TEntity>(ISEntity sentity) where TEntity : class, IEntity
		{
			if (sentity == null)
			{
				return null;
			}
			return TryGetObject<TEntity>(sentity.Iid);
		}

		public ISEntity GetEntity(IEntity entity)
		{
			if (entity == null || sgame == null)
			{
				return null;
			}
			// Looks the IID up in the current state; null when the state no longer holds it.
			return sgame.GetEntity<SEntity>(entity.Iid) as ISEntity;
		}

		public ISEntity GetEntity(ISEntity sentity)
		{
			if (sentity == null || sgame == null)
			{
				return null;
			}
			return sgame.GetEntity<SEntity>(sentity.Iid) as ISEntity;
		}

		public void ScheduleForDestruction(GameObject go)
		{
			if (go != null && !destroyQueue.Contains(go))
			{
				destroyQueue.Add(go);
			}
		}

		/// <summary>Destroys the objects scheduled for destruction and forgets the entities whose state is gone.</summary>
		public void ProcessDestroyQueue()
		{
			if (destroyQueue.Count > 0)
			{
				// The queue is copied and cleared before the loop, so the list being walked never
				// changes and new schedules go to the next call.
				var queue = destroyQueue.ToArray();
				destroyQueue.Clear();
				foreach (var go in queue)
				{
					if (go != null)
					{
						Destroy(go);
					}
				}
			}
			// IIDs are released only once the performer's presentation queue is empty and the
			// synched state has no entity for them; until then they stay pending.
			if (pendingDestruction.Count > 0 && synchedSGame != null && performer != null && performer.PresentationQueueEmpty)
			{
				// Collected first, because a HashSet can't be changed while it is enumerated.
				var done = new List<IID>();
				foreach (var iid in pendingDestruction)
				{
					if (synchedSGame.GetEntity<SEntity>(iid) == null)
					{
						done.Add(iid);
					}
				}
				foreach (var iid in done)
				{
					pendingDestruction.Remove(iid);
				}
			}
		}

		public void DestroyTempGraveyardCards()
		{
			foreach (var player in players)
			{
				if (player.Graveyard != null)
				{
					player.Graveyard.DestroyTempCards();
				}
			}
		}

		public void AddKeyedPersistentFx(string key, GameObject fxPrefab, Entity entity)
		{
			// Empty keys and null prefabs are ignored. Otherwise the old instance under the key is
			// destroyed before the new one is made under the entity, or under
			// CreaturePersistentFxParent when there is no entity.
			if (string.IsNullOrEmpty(key) || fxPrefab == null)
			{
				return;
			}
			RemoveKeyedPersistentFx(k => k == key);
			Transform parent = entity != null ? entity.transform : CreaturePersistentFxParent;
			var fx = Instantiate(fxPrefab, parent, false);
			keyedPersistentFx[key] = fx;
		}

		public void RemoveKeyedPersistentFx(Func<string, bool> match)
		{
			// A null match removes every keyed fx. The keys are gathered first so the dictionary
			// isn't changed while it is enumerated.
			var keys = new List<string>();
			foreach (var kv in keyedPersistentFx)
			{
				if (match == null || match(kv.Key))
				{
					keys.Add(kv.Key);
				}
			}
			foreach (var key in keys)
			{
				var fx = keyedPersistentFx[key];
				keyedPersistentFx.Remove(key);
				if (fx != null)
				{
					Destroy(fx);
				}
			}
		}

		/// <summary>Plays a combat fx when the given time (Time.time) is reached.</summary>
		public void EnqueueCombatFx(float time, FxRoot fx, FxParams fxParams)
		{
			if (fx == null)
			{
				return;
			}
			// The root is checked again when the time comes, since it may have been destroyed in
			// the meantime.
			combatFxQueue.Add(new KeyValuePair<float, Action>(time, () => { if (fx != null) fx.StartFx(fxParams); }));
		}

		public void AddVisualHistory(DBID accountId, GameAction gameAction)
		{
			// Nothing is added before the first applied action, while priorSGame is still null.
			if (VisualHistory.IsInstantiated && priorSGame != null)
			{
				VisualHistory.Instance.AddTile(priorSGame, accountId, gameAction);
			}
		}

		public void MutePlayer(DBID accountId)
		{
			mutedPlayers.Add(accountId);
		}

		public bool IsMuted(DBID accountId)
		{
			return mutedPlayers.Contains(accountId);
		}

		public bool IsCreatureDragging()
		{
			return draggingCreature != null;
		}

		public Creature GetDraggingCreature()
		{
			return draggingCreature;
		}

		public void SetDraggingCreature(Creature creature)
		{
			draggingCreature = creature;
		}

		// ---------------------------------------------------------------- setup

		public override void Awake()
		{
			base.Awake();
			performer = new GamePerformer();
			// Players and teams are taken from the children, inactive ones included, only when
			// none are assigned. Their order here is the place order that setupGame reorders.
			if (players.Count == 0)
			{
				players.AddRange(GetComponentsInChildren<Player>(true));
			}
			if (teams.Count == 0)
			{
				teams.AddRange(GetComponentsInChildren<Team>(true));
			}
			// Zoom target, marquee and story controller are looked up among the children and
			// otherwise added to this object, so they are never null after Awake.
			// winLoseController may stay null, which OnEndGame handles.
			if (zoomTarget == null)
			{
				zoomTarget = GetComponentInChildren<ZoomTarget>(true);
			}
			if (zoomTarget == null)
			{
				zoomTarget = gameObject.AddComponent<ZoomTarget>();
			}
			if (marquee == null)
			{
				marquee = GetComponentInChildren<Marquee>(true);
			}
			if (marquee == null)
			{
				marquee = gameObject.AddComponent<Marquee>();
			}
			if (storyController == null)
			{
				storyController = GetComponentInChildren<StoryController>(true);
			}
			if (storyController == null)
			{
				storyController = gameObject.AddComponent<StoryController>();
			}
			if (winLoseController == null)
			{
				winLoseController = GetComponentInChildren<WinLoseController>(true);
			}
		}

		void Start()
		{
			ClientController.ApplicationInitialize();
			setupGame();
			// The tutorial's steps are registered once the board is set up, before its first Update.
			if (TutorialController.IsInstantiated)
			{
				TutorialController.Instance.Init();
			}
		}

		public override void OnDestroy()
		{
			GameRecorder.Shutdown();
			// Only the live singleton puts the global time scale back, so destroying a duplicate
			// doesn't affect the running scene.
			if (IsInstantiated && ReferenceEquals(Instance, this))
			{
				Time.timeScale = 1f;
			}
			base.OnDestroy();
		}

		private void setupGame()
		{
			var parameters = GlobalSingleton<CombatSceneParameters>.Instance;
			// Without a setup or a saved state the controller is left without a state, and
			// IsGameValid stays false.
			if (!XDebug.Verify(parameters != null && (parameters.GameSetup != null || parameters.SGame != null), "GameController: no game to play"))
			{
				return;
			}

			replayType = parameters.ReplayType;
			SGame resumeSGame = parameters.SGame;
			// A finished game resumed was rewarded when it ended.
			resumedFinished = resumeSGame != null && resumeSGame.IsGameOver;
			// A resumed state brings its own setup; parameters.GameSetup is used only when there
			// is none.
			gameSetup = resumeSGame != null ? resumeSGame.GameSetup : parameters.GameSetup;
			UseTrueClientServer = gameSetup.UseTrueClientServer;
			metrics = new GameMetrics();
			hints = new Hints(this);
			ReceivedGameResults = false;
			// A game without a server connection gets no result message.
			DontExpectResults = !GlobalSingleton<ClientController>.Instance.IsInGame;

			var localController = GetLocalController(gameSetup);
			frontPlayerIdx = 0;
			// The front seat is the first human seat the local account controls, else seat 0.
			for (int i = 0; i < gameSetup.players.Count; i++)
			{
				if (gameSetup.players[i].controller == localController && !gameSetup.players[i].isAi)
				{
					frontPlayerIdx = i;
					break;
				}
			}
			// Replays and spectated games use the seat the parameters name, when it is in range.
			if (!IsLive && parameters.PlayerIndex >= 0 && parameters.PlayerIndex < gameSetup.players.Count)
			{
				frontPlayerIdx = parameters.PlayerIndex;
			}
			// The seats take the scene's places from the front one's: his below the lanes (place 0), an enemy's above
			// (1), in a 2v2 his partner's beside his (2) and the other enemy's (3); his team takes the lower row.
			var four = gameSetup.IsFourPlayer;
			// places and rows are copies taken before the loops, so each seat reads the authored
			// order and not the partly reordered list.
			var places = players.ToArray();
			var rows = teams.ToArray();
			for (int i = 0; i < places.Length; i++)
			{
				// Worked example: in a four-seat game viewed from seat 2, seat 2 (d = 0) takes
				// place 0, seat 3 (d = 1) place 2, seat 0 (d = 2) place 1 and seat 1 (d = 3) place
				// 3. Then teams[1] takes row 0. With two seats viewed from seat 1, the places
				// simply swap.
				int d = i ^ frontPlayerIdx;
				players[i] = places[four ? (d & 1) * 2 + d / 2 : d];
			}
			for (int t = 0; t < rows.Length; t++)
			{
				teams[t] = rows[t ^ (four ? frontPlayerIdx / 2 : frontPlayerIdx)];
			}
			// Player objects beyond the setup's seat count are removed from the end and
			// deactivated.
			while (players.Count > gameSetup.players.Count)
			{
				var extra = players[players.Count - 1];
				players.RemoveAt(players.Count - 1);
				if (extra != null)
				{
					extra.gameObject.SetActive(false);
				}
			}
			XDebug.Verify(players.Count == gameSetup.players.Count, "GameController: {0} player objects for {1} seats", players.Count, gameSetup.players.Count);

			// Only a live game resumes a saved state; a replay or spectated game starts a new
			// SGame from the setup.
			if (resumeSGame != null && IsLive)
			{
				// The saved history is kept and initialized with parameters.ResumeTurnTimeOffset;
				// a missing history starts empty.
				history = parameters.History ?? new GameHistory();
				history.Init(parameters.ResumeTurnTimeOffset);
				sgame = resumeSGame;
				synchedSGame = sgame;
				GameSimulator.SetupGame(sgame, localController, true);
				// A failed resume only logs a warning, and play goes on from the saved state as it
				// is.
				if (!GameSimulator.ResumeGame(sgame))
				{
					XDebug.LogWarning("GameController: the saved game could not be resumed");
				}
			}
			else
			{
				history = new GameHistory();
				history.Init();
				sgame = new SGame(gameSetup);
				synchedSGame = sgame;
				GameSimulator.SetupGame(sgame, localController, false);
				GameSimulator.BeginGame(sgame);
			}

			GameRecorder.Start(this, replayType, parameters.History, parameters.ReplaySpeed, parameters.ReplayToTurn);
			if (replayUi != null)
			{
				if (IsLive)
				{
					replayUi.Hide(true);
				}
				else
				{
					replayUi.Show(true);
				}
			}
		}

		/// <summary>The simulator hands over the state after an applied action.</summary>
		public void SetNextGameState(SGame next)
		{
			if (!XDebug.Verify(next != null))
			{
				return;
			}
			priorSGame = sgame;
			sgame = next;
			synchedSGame = next;
			// Live games with a SaveFunc save after every applied action, so the saved state
			// always matches the last one applied.
			if (IsLive && gameSetup != null && gameSetup.SaveFunc != null)
			{
				sgame.SaveState(history);
			}
		}

		public void OnApplyAction()
		{
			UpdateActionIndicators();
		}

		public void UpdateActionIndicators()
		{
			foreach (var player in players)
			{
				player.UpdateCreatureActionIndicators();
				player.Power.UpdateActionIndicators();
			}
		}

		public void ChangedShadowQuality()
		{
			foreach (var team in teams)
			{
				team.ChangedShadowQuality();
			}
		}

		// ---------------------------------------------------------------- turns

		public void OnBeginTurn()
		{
			hasTurnBegun = true;
			// The turn timer runs in real time, so TimeScale doesn't affect it. The limit is the
			// current seat's TurnTime, and a limit of 0 (no such seat) means no timer.
			turnStartTime = Time.realtimeSinceStartup;
			turnTimerPausedAt = -1f;
			turnTimeLimit = 0f;
			if (sgame != null && gameSetup != null)
			{
				int current = sgame.CurrentPlayerIdx;
				if (current >= 0 && current < gameSetup.players.Count)
				{
					turnTimeLimit = gameSetup.players[current].TurnTime;
				}
			}
			if (performer != null)
			{
				performer.ResetIdleEmoteTimer();
			}
		}

		public void OnBeginTurnPresentation(bool resume, SGame presentationSGame)
		{
			if (presentationSGame != null)
			{
				var current = GetPlayer(presentationSGame.CurrentPlayerIdx);
				// The view follows the current player only when that player is local, or in any
				// replay or spectated game.
				if (current != null && (current.IsLocal || !IsLive))
				{
					currentInViewPlayer = current;
				}
				// The shown stages follow the game again: the turn's players begin it not yet ended.
				foreach (var player in players)
				{
					player.EndTurnStage = presentationSGame.GetPlayer(player.Index).EndTurnStage;
				}
				hints.OnTurnBegin(presentationSGame);
			}
			UpdateActionIndicators();
			SendToScene<IBeginPlayPhaseHandler>(handler => handler.OnBeginPlayPhase(resume, presentationSGame));
			foreach (var player in players)
			{
				if (player.Hand != null)
				{
					player.Hand.UpdateCastableHighlights();
				}
			}
		}

		public void OnEndTurn()
		{
			// Closes the window for normal actions and drops any timer pause.
			hasTurnBegun = false;
			turnTimerPausedAt = -1f;
			TutorialController.OnEndTurn();
			SendToScene<IEndPlayPhaseHandler>(handler => handler.OnEndPlayPhase());
		}

		/// <summary>Sends an event to the scene's active handlers, as ExecuteEvents does to each.</summary>
		static void SendToScene<T>(Action<T> send)
		{
			// Each call searches the whole scene, and only active, enabled behaviours that
			// implement T receive the event.
			foreach (var handler in FindObjectsOfType<MonoBehaviour>().Where(behaviour => behaviour.isActiveAndEnabled).OfType<T>())
			{
				send(handler);
			}
		}

		public void OnTurnEndedPresentation()
		{
			UpdateActionIndicators();
		}

		/// <summary>
		/// The players of the current turn have ended it (or one has ended it for good): the shown
		/// stages follow the game, and the seats this device plays end the turn for good.
		/// </summary>
		public void EndTurnAll(int turnNumber)
		{
			if (sgame == null)
			{
				return;
			}
			foreach (var player in players)
			{
				var splayer = sgame.GetPlayer(player.Index);
				if (splayer == null)
				{
					continue;
				}
				player.EndTurnStage = splayer.EndTurnStage;
				// The hard end is sent only in a live game, for a local seat whose turn it still
				// is in the given turn number and that hasn't ended hard yet. A call for an old
				// turn, or a second call, therefore sends nothing.
				if (IsLive && player.IsLocal && sgame.IsGameOn && sgame.Turn == turnNumber && splayer.IsCurrentTurn
					&& splayer.EndTurnStage < EndTurnStage.Hard && GamePerformer.IsInstantiated)
				{
					GamePerformer.Instance.Perform(player, GameAction.BuildEndTurn(splayer, EndTurnStage.Hard), true, false);
				}
			}
		}

		public bool IsTurnTimerActive()
		{
			// Active only in a live game, during a begun turn that has a limit, while the game is
			// on.
			return IsLive && hasTurnBegun && turnTimeLimit > 0f && sgame != null && sgame.IsGameOn;
		}

		public bool IsTurnTimerPaused()
		{
			// During BetweenTurns the time-out check is held, but GetTurnTimeRemaining keeps
			// counting; only PauseTurnTimer freezes the clock.
			return turnTimerPausedAt >= 0f || ModalStates.Instance.IsActive(ModalState.BetweenTurns);
		}

		public void PauseTurnTimer(bool pause)
		{
			// Repeated pauses or resumes are ignored. Resuming moves turnStartTime forward by the
			// paused span: started at 100, paused at 110 and resumed at 125, it becomes 115, so 10
			// seconds count as used.
			if (pause && turnTimerPausedAt < 0f)
			{
				turnTimerPausedAt = Time.realtimeSinceStartup;
			}
			else if (!pause && turnTimerPausedAt >= 0f)
			{
				turnStartTime += Time.realtimeSinceStartup - turnTimerPausedAt;
				turnTimerPausedAt = -1f;
			}
		}

		/// <summary>Seconds left in the current turn; without a time limit it never runs out.</summary>
		public float GetTurnTimeRemaining()
		{
			if (turnTimeLimit <= 0f)
			{
				return float.MaxValue;
			}
			// While paused, the clock is read at the pause time, so the remainder stays fixed.
			// With a 60-second limit, 45 seconds in gives 15, and past the limit it gives 0.
			float now = turnTimerPausedAt >= 0f ? turnTimerPausedAt : Time.realtimeSinceStartup;
			return Mathf.Max(0f, turnTimeLimit - (now - turnStartTime));
		}

		// ---------------------------------------------------------------- marquee and messages

		public void DisplayStartGameMarquee(float displayTime, int currentPlayerIdx)
		{
			var player = GetPlayer(currentPlayerIdx);
			// The front player gets the first-person text and others their name; an unknown index
			// shows empty text.
			string text = player == null ? "" : (player == FrontPlayer ? Localization.Get("Marquee_YouGoFirst") : Localization.GetFormatted("Marquee_PlayerGoesFirst", new object[] { player.Name }));
			marquee.Display(text, displayTime);
		}

		public void DisplayBeginTurnMarquee(float displayTime, int currentPlayerIdx)
		{
			var player = GetPlayer(currentPlayerIdx);
			string text = player == null ? "" : (player == FrontPlayer ? Localization.Get("Marquee_YourTurn") : Localization.GetFormatted("Marquee_PlayerTurn", new object[] { player.Name }));
			marquee.Display(text, displayTime);
		}

		public void DisplayInstruction(string text, float displayTime)
		{
			marquee.Display(text, displayTime);
		}

		public void DisplayError(string text)
		{
			// Empty errors show nothing; others stay up for 2 seconds.
			if (!string.IsNullOrEmpty(text))
			{
				marquee.Display(text, 2.0f);
			}
		}

		public void DisableHints()
		{
			if (hints != null)
			{
				hints.Enabled = false;
			}
		}

		// ---------------------------------------------------------------- end of game

		public void OnEndGame(int winnerIndex)
		{
			// Turn actions close at once, and the tutorial and scene handlers are told before the
			// final state is saved.
			hasTurnBegun = false;
			TutorialController.OnEndGame();
			SendToScene<IEndGameHandler>(handler => handler.OnEndGame(winnerIndex));
			if (IsLive && gameSetup != null && gameSetup.SaveFunc != null && sgame != null)
			{
				sgame.SaveState(history);
			}
			// With no result message to come (stand-alone), the game's result is recorded and its rewards applied here.
			if (IsLive && DontExpectResults && !resumedFinished && GlobalSingleton<ClientController>.Instance.IsStandAlone)
			{
				GameResult result = BuildGameResult();
				// result.Players is indexed by LocalPlayer.Index, which matches BuildGameResult's
				// one entry per seat in seat order.
				GameResultPlayer own = result.Players[LocalPlayer.Index];
				// GetRewards is called twice but works the rewards out only once, so the result
				// and ApplyRewards get the same object.
				own.Rewards = GetRewards();
				GlobalSingleton<ClientController>.Instance.RecordGameResult(result, own);
				GlobalSingleton<ClientController>.Instance.ApplyRewards(GetRewards(), MatchType, false);
			}
			// A won tutorial lesson tells the lesson menu it returns to.
			if (IsLive && sgame != null && sgame.players[frontPlayerIdx].IsWinner)
			{
				GlobalSingleton<ClientController>.Instance.SetSubscene(Globals.TutorialMenuSceneName, null, true);
			}
			// Without a WinLoseController, the game-end modal state is set directly.
			if (winLoseController != null)
			{
				winLoseController.WinLose(winnerIndex);
			}
			else
			{
				XDebug.Log("GameController.OnEndGame: winner {0}", winnerIndex);
				ModalStates.Instance.Set(ModalState.GameEnd, null, null);
			}
		}

		/// <summary>
		/// The rewards of the local player, worked out by the game mode from the result of this
		/// game once it is over. Working them out charges the player's bonus pools, so it is done
		/// once and later calls return the same rewards.
		/// </summary>
		public Rewards GetRewards()
		{
			// Before the game is over nothing is worked out, and null is returned unless
			// OnGameResults has set rewards.
			if (!rewardsWorkedOut && sgame != null && sgame.IsGameOver)
			{
				rewards = workOutRewards();
				rewardsWorkedOut = true;
			}
			return rewards;
		}

		private Rewards workOutRewards()
		{
			// Null unless the game is live and has a state, a setup, a client and player data.
			// Rewards already in the built result are used; otherwise the game mode computes them
			// from a fresh RNG, the server settings and the server time.
			if (!IsLive || sgame == null || gameSetup == null)
			{
				return null;
			}
			var cc = GlobalSingleton<ClientController>.Instance;
			var playerData = ClientController.IPlayerData;
			if (cc == null || playerData == null)
			{
				return null;
			}
			var result = BuildGameResult();
			var own = result.GetPlayerResult(playerData.AccountId);
			if (own != null && own.Rewards != null)
			{
				return own.Rewards;
			}
			return BaseGameMode.GetRewards(cc.CreateRng(), gameSetup, ClientController.IServerSettings, cc.ServerTimeUtc, result, playerData);
		}

		/// <summary>The server's result for the local player: its rewards are the game's, and the end-of-game screen may show them.</summary>
		public void OnGameResults(GameResultPlayer own)
		{
			// A null result still marks the rewards as known, so GetRewards returns null and does
			// not work them out.
			rewards = own != null ? own.Rewards : null;
			rewardsWorkedOut = true;
			ReceivedGameResults = true;
			if (winLoseController != null)
			{
				winLoseController.OnGameResultsReceived();
			}
		}

		public GameResult BuildGameResult()
		{
			// Needs sgame to be set. Gives one entry per seat in seat order, and hadHumanOpponent
			// is true when any other hostile seat is not AI; unlike IsVsHuman, mob seats are not
			// excluded.
			var result = new GameResult(sgame.GameId, sgame.MatchType, sgame.Turn);
			for (int i = 0; i < sgame.players.Count; i++)
			{
				var splayer = sgame.players[i];
				var setup = splayer.SetupData;
				bool hadHumanOpponent = false;
				for (int j = 0; j < sgame.players.Count; j++)
				{
					if (j != i && !sgame.players[j].IsAi && sgame.GetRelation(i, j).IsRelationHostile())
					{
						hadHumanOpponent = true;
					}
				}
				// The name comes from the scene's player object, and is empty when there is none.
				string name = GetPlayer(i) != null ? GetPlayer(i).Name : "";
				result.Add(new GameResultPlayer(setup.controller, setup.flags, setup.MatchType, name, setup.portrait, setup.mobGuid, setup.deckId,
					setup.RP, setup.Level, splayer.IsWinner, splayer.IsLoser, hadHumanOpponent, null));
			}
			return result;
		}

		/// <summary>Offers the same game again (an emote's answer or the end-of-game button).</summary>
		public void PlayAgain(int playerIndex, bool accept)
		{
			if (!accept || gameSetup == null)
			{
				return;
			}
			// Only an accepted offer in a live game while ClientController.IsInGame is false
			// restarts, through Retry.
			if (IsLive && !GlobalSingleton<ClientController>.Instance.IsInGame)
			{
				Retry();
			}
		}

		/// <summary>Starts the same setup over in a fresh combat scene; a puzzle of the puzzle list starts over from its own position.</summary>
		public void Retry()
		{
			// isExiting makes Retry and ExitGame one-shot, so a second press while the scene loads
			// does nothing.
			if (isExiting || gameSetup == null)
			{
				return;
			}
			isExiting = true;
			if (MatchType == MatchType.Puzzle && gameSetup.MissionGuid.IsValid)
			{
				ModalStates.Instance.Clear(ModalState.GameEnd);
				GlobalSingleton<ClientController>.Instance.BeginPuzzleGame(gameSetup.MissionGuid);
				return;
			}
			var parameters = GlobalSingleton<CombatSceneParameters>.Instance;
			// The parameters are reset to a new live game of the same setup, so setupGame in the
			// reloaded scene neither resumes nor replays.
			parameters.SGame = null;
			parameters.History = null;
			parameters.GameSetup = gameSetup;
			parameters.ReplayType = ReplayType.Live;
			ModalStates.Instance.Clear(ModalState.GameEnd);
			// Time.timeScale carries across scene loads, so it is put back before loading.
			Time.timeScale = 1f;
			SceneManager.LoadScene(Globals.CombatSceneName);
		}

		public void SoftReset(SoftResetStyle style)
		{
			if (style == SoftResetStyle.All && zoomTarget != null)
			{
				zoomTarget.Unzoom();
			}
			// The card wheel is cancelled only when it is open and reports that it closes on a
			// soft reset.
			if (cardWheel != null && cardWheel.IsActive && cardWheel.CloseOnSoftReset())
			{
				cardWheel.Cancel();
			}
		}

		public void ExitGame()
		{
			if (isExiting)
			{
				return;
			}
			isExiting = true;
			Time.timeScale = 1f;
			// A game left while it is on (suspended) is saved as it stands.
			if (IsLive && sgame != null && !sgame.IsGameOver && gameSetup != null && gameSetup.SaveFunc != null)
			{
				sgame.SaveState(history);
			}
			// The recorder is shut down before the client ends the combat and loads the previous
			// scene.
			GameRecorder.Shutdown();
			ModalStates.Instance.Clear(ModalState.GameEnd);
			var cc = GlobalSingleton<ClientController>.Instance;
			cc.EndCombat();
			cc.LoadLastScene();
		}

		public void ExitGameAfterFade()
		{
			if (isExiting)
			{
				return;
			}
			// isExiting is set only when ExitGame runs, so a second call during the wait starts
			// another wait whose ExitGame returns at once.
			StartCoroutine(exitAfterFade());
		}

		private IEnumerator exitAfterFade()
		{
			// Unscaled time makes the wait last exitFadeTime even while the game is paused or
			// slowed.
			float end = Time.unscaledTime + exitFadeTime;
			while (Time.unscaledTime < end)
			{
				yield return null;
			}
			ExitGame();
		}

		/// <summary>Rebuilds the shown game at the given time offset of the replay.</summary>
		public void JumpTimeline(float seconds)
		{
			if (!GameRecorder.IsInstantiated)
			{
				return;
			}
			GameRecorder.Instance.Jump(seconds);
		}

		// ---------------------------------------------------------------- frame

		void Update()
		{
			// Each frame the performer advances, due combat fx play, the scroll wheel is reported,
			// then the turn timer is checked.
			if (performer != null)
			{
				performer.Update();
			}
			if (combatFxQueue.Count > 0)
			{
				float now = Time.time;
				// The index stays put after a removal, so the entry shifted into slot i is checked
				// next; entries that a running action adds are seen in the same pass.
				for (int i = 0; i < combatFxQueue.Count; )
				{
					if (combatFxQueue[i].Key <= now)
					{
						var action = combatFxQueue[i].Value;
						// Removed before it runs, so an action that enqueues again or throws is
						// not run twice.
						combatFxQueue.RemoveAt(i);
						action();
					}
					else
					{
						i++;
					}
				}
			}
			if (OnScrollWheel != null)
			{
				float wheel = Input.GetAxis("Mouse ScrollWheel");
				// Only nonzero wheel movement is reported.
				if (wheel != 0f)
				{
					OnScrollWheel(wheel);
				}
			}
			updateTurnTimer();
		}

		/// <summary>When the turn's time runs out the turn is ended for each seat played here whose turn it is (in 2v2 either partner).</summary>
		private void updateTurnTimer()
		{
			if (!IsTurnTimerActive() || IsTurnTimerPaused() || GetTurnTimeRemaining() > 0f)
			{
				return;
			}
			foreach (var current in players)
			{
				if (current.IsLocal && current.IsCurrentTurn && !current.EndTurnReady && GamePerformer.IsInstantiated)
				{
					// Zeroing the limit makes the timer inactive, so the end is sent once, until
					// OnBeginTurn sets a new limit.
					turnTimeLimit = 0f;
					GamePerformer.Instance.Perform(current, GameAction.BuildEndTurn(sgame.GetPlayer(current.Index), EndTurnStage.Ready), true, false);
				}
			}
		}
	}
}
