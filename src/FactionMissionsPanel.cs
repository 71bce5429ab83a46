/*
 * Drives a panel of six per-faction daily mission slots. It fills each slot from the client's
 * mission collection, tracks pointer hover and clicks to pick the player's current faction, and
 * runs the reward claim flow. Setup starts in OnEnable, which registers for GetPlayerData messages
 * and rebuilds the slots on every such message, or at once if a collection is already loaded.
 * Update raycasts under the pointer each frame, and a completed click on another slot sends a
 * "faction" option whose reply handleSetFaction applies to the collection, the selection, the cues
 * and the menu background. Claiming shows a coin-limit check and sends the claim, then plays a
 * gold effect and a rewards screen while the top bar gold counter's animation is held off until
 * the effect's contact time.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class FactionMissionsPanel : MonoBehaviour
	{
		/// <summary>
		/// Faction of the last request sent by setCurrentFaction. Together with selecting it stops
		/// the same request going out again while a reply is pending.
		/// </summary>
		private ManaType selectingFaction = ManaType.Clear;

		/// <summary>
		/// Slots indexed by the integer value of ManaType; reinitialize requires exactly six
		/// entries.
		/// </summary>
		public DailyMission[] FactionMissions;

		public Text Caption;

		/// <summary>
		/// Set on the first OnEnable, so that later enables do not register the message handler a
		/// second time.
		/// </summary>
		private bool hasStartedInitializing;

		private DailyMission highlight;

		/// <summary>
		/// Slot under the pointer when the left button went down; a click only counts when the
		/// release lands on this same slot.
		/// </summary>
		private DailyMission mouseDown;

		private DailyMission selected;

		/// <summary>
		/// Token returned by GoldCounter.DisableAnimation, handed back by ref in onClaimFxContact
		/// to restore the animation.
		/// </summary>
		private int animatedNumberCounterToken;

		private bool selecting;

		/// <summary>
		/// Set in Awake and cleared in OnDestroy only while it still points at this panel, so a
		/// newer panel's registration is kept.
		/// </summary>
		public static FactionMissionsPanel Instance;

		public static bool IsInstantiated => Instance != null;

		private void Awake()
		{
			Instance = this;
		}

		private void OnEnable()
		{
			initialize();
		}

		/// <summary>
		/// Rebuilds all slots on every GetPlayerData reply, so the panel follows fresh player data.
		/// </summary>
		private void onPlayerDataLoaded(NetMessage unused)
		{
			reinitialize();
		}

		private void OnDestroy()
		{
			if (GlobalSingleton<ClientController>.IsInstantiated)
			{
				// The check skips unregistering when no ClientController instance exists.
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onPlayerDataLoaded);
			}
			if (Instance == this)
			{
				Instance = null;
			}
		}

		/// <summary>
		/// Labels each slot by position. Index i is passed as the slot's ManaType and also builds
		/// the title key, so slot 2 gets "FactionMission_Faction2". The caption key depends on
		/// whether a GameController is instantiated.
		/// </summary>
		protected void Start()
		{
			if (XDebug.Verify(FactionMissions != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 65))
			{
				for (int i = 0; i < FactionMissions.Length; i++)
				{
					DailyMission dailyMission = FactionMissions[i];
					if (XDebug.Verify(dailyMission != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 70))
					{
						dailyMission.InitFactionPanel((ManaType)i);
						if (XDebug.Verify(dailyMission.Title != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 73))
						{
							dailyMission.Title.text = Localization.Get($"FactionMission_Faction{i}");
						}
					}
				}
			}
			if (XDebug.Verify(Caption != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 80))
			{
				string key = (SceneSingleton<GameController>.IsInstantiated ? "FactionPanel_CaptionInGame" : "FactionPanel_CaptionMainMenu");
				Caption.text = Localization.Get(key);
			}
		}

		/// <summary>
		/// Turns a slot into its completed state. Initialize(null) clears it first; then details,
		/// title and instructions are shown, and progress, icons, reward, subtitle and claim button
		/// are hidden. getFaction falls back to the slot's array position when the slot has no
		/// Data.
		/// </summary>
		public void DisplayComplete(DailyMission missionPanel)
		{
			if (!XDebug.Verify(missionPanel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 90))
			{
				return;
			}
			missionPanel.Initialize(null);
			ManaType faction = getFaction(missionPanel);
			if (XDebug.Verify(missionPanel.Details != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 94))
			{
				missionPanel.Details.SetGameObjectActive(value: true);
			}
			if (XDebug.Verify(missionPanel.Title != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 98))
			{
				// Only faction values 0 to 5 build a title key; any other value leaves the old
				// title text but still shows the title.
				if (XDebug.Verify(((int)faction >= 0) && ((int)faction < 6), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 100))
				{
					missionPanel.Title.text = Localization.Get($"FactionMission_Faction{(int)faction}");
				}
				missionPanel.Title.SetGameObjectActive(value: true);
			}
			if (XDebug.Verify(missionPanel.Progress != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 106))
			{
				missionPanel.Progress.SetGameObjectActive(value: false);
			}
			if (XDebug.Verify(missionPanel.CardsIcon != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 110))
			{
				missionPanel.CardsIcon.SetGameObjectActive(value: false);
			}
			if (XDebug.Verify(missionPanel.GoldIcon != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 114))
			{
				missionPanel.GoldIcon.SetGameObjectActive(value: false);
			}
			// CardIcon is optional, so a plain null check is used instead of Verify.
			if (missionPanel.CardIcon != null)
			{
				missionPanel.CardIcon.SetGameObjectActive(value: false);
			}
			if (XDebug.Verify(missionPanel.Reward != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 122))
			{
				missionPanel.Reward.SetGameObjectActive(value: false);
			}
			if (XDebug.Verify(missionPanel.Subtitle != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 126))
			{
				missionPanel.Subtitle.SetGameObjectActive(value: false);
			}
			if (XDebug.Verify(missionPanel.Instructions != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 130))
			{
				missionPanel.Instructions.SetGameObjectActive(value: true);
				missionPanel.Instructions.text = Localization.Get("FactionMission_Complete");
			}
			if (XDebug.Verify(missionPanel.ClaimButton != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 135))
			{
				missionPanel.ClaimButton.SetGameObjectActive(value: false);
			}
		}

		/// <summary>
		/// Runs once per component. If no collection is loaded yet, the slots stay as they are
		/// until onPlayerDataLoaded fires.
		/// </summary>
		private void initialize()
		{
			if (!hasStartedInitializing)
			{
				hasStartedInitializing = true;
				GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GetPlayerData, onPlayerDataLoaded);
				if (GlobalSingleton<ClientController>.Instance.HasDailyMissionCollection)
				{
					reinitialize();
				}
			}
		}

		/// <summary>
		/// For each valid slot: deselect it, attach the claim handler, and load its state from the
		/// collection. A slot is shown as complete when the collection has no entry for its
		/// faction. Slots whose faction is missing from DailyMissionDatabase are skipped entirely.
		/// Afterwards the slot matching the collection's Faction is selected; if none matched,
		/// setSelected(null) clears the selection.
		/// </summary>
		private void reinitialize()
		{
			if (!XDebug.Verify(FactionMissions != null && FactionMissions.Length == 6, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 160))
			{
				return;
			}
			CDailyMissionCollection dailyMissionCollection = GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
			if (!XDebug.Verify(MTSingleton<DailyMissionDatabase>.IsInstantiated, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 165))
			{
				return;
			}
			DailyMissionDatabase instance = MTSingleton<DailyMissionDatabase>.Instance;
			if (!XDebug.Verify(instance.FactionMissions != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 170))
			{
				return;
			}
			if (XDebug.Verify(dailyMissionCollection != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 174))
			{
				ManaType faction = dailyMissionCollection.Faction;
				DailyMission currentPanel = null;
				for (ManaType manaType = ManaType.Blue; (int)manaType < 6; manaType++)
				{
					DailyMission missionPanel = FactionMissions[(int)manaType];
					if (!XDebug.Verify(missionPanel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 181))
					{
						continue;
					}
					if (!XDebug.Verify(instance.FactionMissions.TryGetValue(manaType, out var missionDatas) && missionDatas != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 186))
					{
						continue;
					}
					if (manaType == faction)
					{
						currentPanel = missionPanel;
					}
					missionPanel.SetSelected(value: false);
					_ = missionDatas.Count;
					// TryGetValue leaves missionState null when the faction is absent, which
					// initializePanel treats as complete.
					dailyMissionCollection.FactionMissions.TryGetValue(manaType, out var missionState);
					initializePanel(missionPanel, missionState);
				}
				setSelected(currentPanel);
			}
		}

		private void initializePanel(DailyMission missionPanel, CDailyMission missionState)
		{
			addHandlers(missionPanel);
			if (missionState != null)
			{
				missionPanel.Initialize(missionState);
			}
			else
			{
				DisplayComplete(missionPanel);
			}
		}

		/// <summary>
		/// Hover highlighting runs in every scene, but clicks that change the faction are handled
		/// only when no GameController is instantiated.
		/// </summary>
		private void Update()
		{
			DailyMission faction = getFactionPanelRaycast();
			if (faction != highlight)
			{
				setHighlight(faction);
			}
			if (SceneSingleton<GameController>.IsInstantiated)
			{
				return;
			}
			if (Input.GetMouseButtonDown(0))
			{
				mouseDown = faction;
			}
			if (Input.GetMouseButtonUp(0))
			{
				// A click needs the same slot at press and release, and that slot must not already
				// be selected. The current selection is cleared at once; the new slot is selected
				// only when handleSetFaction gets the server reply.
				if (faction != null && mouseDown == faction && faction != selected)
				{
					setSelected(null);
					setCurrentFaction((ManaType)((faction != null) ? ((int)getFaction(faction)) : 6));
				}
				mouseDown = null;
			}
		}

		/// <summary>
		/// Prefers the slot's Data.Faction, then its position in FactionMissions, and returns Clear
		/// for a panel not in the array. For example, the slot at index 3 with null Data yields
		/// (ManaType)3.
		/// </summary>
		private ManaType getFaction(DailyMission panel)
		{
			if (panel.Data != null)
			{
				return panel.Data.Faction;
			}
			for (ManaType manaType = ManaType.Blue; (int)manaType < 6; manaType++)
			{
				if (FactionMissions[(int)manaType] == panel)
				{
					return manaType;
				}
			}
			return ManaType.Clear;
		}

		/// <summary>
		/// Unhighlights the previous slot before highlighting the new one, so at most one slot
		/// shows a highlight.
		/// </summary>
		private void setHighlight(DailyMission missionPanel)
		{
			if (highlight != null)
			{
				highlight.Unhighlight();
			}
			highlight = missionPanel;
			if (highlight != null)
			{
				highlight.Highlight();
			}
		}

		/// <summary>
		/// Same pattern as setHighlight for the selected look; passing null just clears it.
		/// </summary>
		private void setSelected(DailyMission missionPanel)
		{
			if (selected != null)
			{
				selected.SetSelected(value: false);
			}
			selected = missionPanel;
			if (selected != null)
			{
				selected.SetSelected(value: true);
			}
		}

		/// <summary>
		/// Skips only when a request for the same faction is already pending. A different faction
		/// sends a new request even mid-flight, and selectingFaction then tracks the latest one.
		/// </summary>
		private void setCurrentFaction(ManaType faction)
		{
			if (!selecting || selectingFaction != faction)
			{
				selecting = true;
				selectingFaction = faction;
				// The reply is routed to handleSetFaction through the handler registered here.
				ClientController.SendEx(new SetOptionMessage(GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, handleSetFaction), "faction", (int)faction));
			}
		}

		private void updateCues()
		{
			if (XBandPanel<PlayerProgressionBandPanel>.IsInstantiated && XBandPanel<PlayerProgressionBandPanel>.Instance.PlayerProgressionPanel != null)
			{
				XBandPanel<PlayerProgressionBandPanel>.Instance.PlayerProgressionPanel.UpdateCues();
			}
			if (SceneSingleton<MainMenu2>.IsInstantiated)
			{
				SceneSingleton<MainMenu2>.Instance.RefreshQuickLaunchPanel();
			}
		}

		/// <summary>
		/// Works only while a request is pending. A reply whose value differs from selectingFaction
		/// still updates the collection and selection but leaves selecting set, so the newer reply
		/// is still awaited. Values 0 to 7 pass. A value below 7 picks the slot at that index if
		/// the array has one: with six slots, 6 gives null and 7 always gives null, so the
		/// selection is cleared.
		/// </summary>
		private void handleSetFaction(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
		{
			SetOptionMessage setOptionMessage = untypedResponse as SetOptionMessage;
			if (XDebug.Verify(setOptionMessage != null && selecting, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 319))
			{
				if ((long)selectingFaction == setOptionMessage.Value)
				{
					selecting = false;
				}
				if (GlobalSingleton<ClientController>.Instance.HasDailyMissionCollection)
				{
					CDailyMissionCollection dailyMissionCollection = GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
					dailyMissionCollection.Faction = (ManaType)(int)setOptionMessage.Value;
				}
				if (XDebug.Verify(setOptionMessage.Value >= 0 && setOptionMessage.Value <= 7, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 329))
				{
					DailyMission missionPanel = null;
					if (setOptionMessage.Value < 7)
					{
						missionPanel = ((FactionMissions != null && setOptionMessage.Value < FactionMissions.Length) ? FactionMissions[setOptionMessage.Value] : null);
					}
					setSelected(missionPanel);
					updateCues();
					// The background changes only when MainMenu2 is present and has a non-empty
					// entry at the reply's index.
					if (SceneSingleton<MainMenu2>.IsInstantiated && MainMenu2.Backgrounds != null && setOptionMessage.Value < MainMenu2.Backgrounds.Length && !string.IsNullOrEmpty(MainMenu2.Backgrounds[setOptionMessage.Value]))
					{
						SceneSingleton<MainMenu2>.Instance.SetMenuBackground(MainMenu2.Backgrounds[setOptionMessage.Value]);
					}
				}
			}
		}

		/// <summary>
		/// Refreshes the matching mission in this panel, and also in the rewards screen's list when
		/// that controller exists in the scene.
		/// </summary>
		public void UpdateProgress(GUID guid)
		{
			updateProgress(guid, FactionMissions);
			if (SceneSingleton<RewardsController>.Instance.ExistsInScene())
			{
				updateProgress(guid, SceneSingleton<RewardsController>.Instance.DailyMissions);
			}
		}

		/// <summary>
		/// Stops at the first mission with a matching Guid.
		/// </summary>
		private static void updateProgress(GUID guid, IEnumerable<DailyMission> missions)
		{
			if (missions == null)
			{
				return;
			}
			foreach (DailyMission mission in missions)
			{
				if (mission.Guid == guid)
				{
					mission.UpdateProgress();
					break;
				}
			}
		}

		/// <summary>
		/// Subscribes only when ClaimClicked has no handler. Repeated reinitialize calls therefore
		/// don't stack handlers that would claim more than once per click.
		/// </summary>
		private void addHandlers(DailyMission missionPanel)
		{
			if (missionPanel.ClaimClicked == null)
			{
				missionPanel.ClaimClicked += onClaimClicked;
			}
		}

		private void onClaimClicked(object untypedDailyMissionPanel, EventArgs unused)
		{
			DailyMission missionPanel = untypedDailyMissionPanel as DailyMission;
			if (XDebug.Verify<object>(missionPanel != null, "Failed to cast {0} as daily mission", untypedDailyMissionPanel, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 389))
			{
				claim(missionPanel);
			}
		}

		/// <summary>
		/// IsClaiming stays true from here until the coin-limit dialog is declined or the server
		/// reply has been handled. The warning gets the reward gold, or 0 when the slot has no
		/// Data, and a parent from MainMenu2 when one exists.
		/// </summary>
		private void claim(DailyMission missionPanel)
		{
			if (!XDebug.Verify(missionPanel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 398))
			{
				return;
			}
			missionPanel.IsClaiming = true;
			CoinLimitWarning.ShowIfNeeded(missionPanel.Data?.RewardGold ?? 0, SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent, delegate(bool continueAnyway)
			{
				if (continueAnyway)
				{
					// The gold counter's animation is held off before the claim is sent. Every
					// reply path later calls onClaimFxContact to restore it.
					animatedNumberCounterToken = SceneSingleton<TopBar>.Instance.GoldCounter.DisableAnimation();
					GlobalSingleton<ClientController>.Instance.ClaimDailyMissionReward(missionPanel.Guid, this, delegate(NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext)
					{
						if (untypedMessage is DailyMissionClaimResponse_FeCl dailyMissionClaimResponse_FeCl)
						{
							if (!XDebug.Verify(missionPanel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 414))
							{
								return;
							}
							missionPanel.UpdateDisplay(animateUpdate: true);
							// Null Data after the display refresh means no further mission for
							// this slot, so it switches to the completed look.
							if (missionPanel.Data == null)
							{
								DisplayComplete(missionPanel);
							}
							bool hasGold = false;
							bool hasOtherRewards = false;
							if (dailyMissionClaimResponse_FeCl.Rewards != null)
							{
								foreach (Rewards.Reward reward in dailyMissionClaimResponse_FeCl.Rewards)
								{
									if (reward.type == Rewards.Type.Gold)
									{
										// Only a positive gold amount starts the effect. Zero gold
										// plays nothing, and then the counter animation is
										// re-enabled at once.
										if (reward.value.iValue > 0)
										{
											hasGold = true;
										}
									}
									else if (reward.type != Rewards.Type.Gold)
									{
										hasOtherRewards = true;
									}
								}
							}
							if (hasGold)
							{
								// Stays 0 when the effect prefab is missing, so the counter is
								// re-enabled after a zero delay.
								float delayTime = 0f;
								FxRoot dailyMissionReward = GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMissionReward;
								if (dailyMissionReward != null)
								{
									FxParams fxParams = new FxParams(new FxEntity(missionPanel.GoldIcon.gameObject));
									delayTime = FxRoot.PlayFromPrefab(dailyMissionReward, fxParams).ContactTime;
								}
								else
								{
									XDebug.LogWarning("GameDatabase.DailyMissionReward is null.", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 454);
								}
								MonoBehaviourUtil.DoAfterDelay(this, delayTime, onClaimFxContact);
							}
							else
							{
								onClaimFxContact();
							}
							// Non-gold rewards open the rewards screen with the full list, apply
							// the rewards to client state, and show it; its close callback hides
							// it again.
							if (hasOtherRewards)
							{
								RewardsController.Instantiate(null, dailyMissionClaimResponse_FeCl.Rewards, delegate
								{
									SceneSingleton<RewardsController>.Instance.Hide();
								});
								GlobalSingleton<ClientController>.Instance.ApplyRewards(dailyMissionClaimResponse_FeCl.Rewards, MatchType.None, true);
								SceneSingleton<RewardsController>.Instance.Show();
							}
						}
						else if (untypedMessage is ErrorMessage errorMessage)
						{
							// The server's error text is used as a localization key and shown. The
							// counter animation is re-enabled because no effect will play.
							callbackContext.MarkMessageHandled();
							GameDialog.ShowOk(Localization.Get(errorMessage.Error));
							onClaimFxContact();
						}
						else
						{
							GameDialog.ShowOk(Localization.Get("InternalError"));
							onClaimFxContact();
							XDebug.LogError("Unhandled claim response: {0}", untypedMessage, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 476);
						}
						missionPanel.IsClaiming = false;
					});
				}
				else
				{
					missionPanel.IsClaiming = false;
				}
			});
		}

		private void onClaimFxContact()
		{
			SceneSingleton<TopBar>.Instance.GoldCounter.ReenableAnimation(ref animatedNumberCounterToken);
		}

		/// <summary>
		/// Picks the nearest hit. A result replaces the current best when it is closer by more than
		/// 0.01, or within 0.001 and has a greater depth. For example, with distances 5.0 then
		/// 4.995, the gap of 0.005 meets neither test, so the first hit stays. The hit's parent
		/// DailyMission counts only if it is one of this panel's slots.
		/// </summary>
		private DailyMission getFactionPanelRaycast()
		{
			double distanceTolerance = 0.01;
			List<RaycastResult> raycastResults = FramePointerData.Current.GetRaycastResults();
			int nearestIndex = -1;
			for (int i = 0; i < raycastResults.Count; i++)
			{
				if (nearestIndex < 0 || raycastResults[i].distance - raycastResults[nearestIndex].distance < -distanceTolerance || (XMath.Approximately(raycastResults[i].distance, raycastResults[nearestIndex].distance, 0.001) && raycastResults[i].depth > raycastResults[nearestIndex].depth))
				{
					nearestIndex = i;
				}
			}
			if (nearestIndex >= 0)
			{
				DailyMission dailyMission = raycastResults[nearestIndex].gameObject.GetComponentInParent<DailyMission>();
				if (dailyMission != null && FactionMissions != null && Array.FindIndex(FactionMissions, (DailyMission ii) => ii == dailyMission) >= 0)
				{
					return dailyMission;
				}
			}
			return null;
		}

		/// <summary>
		/// Finds the slot whose Data Guid matches and reloads it from the collection's state for
		/// that faction, or marks it complete when there is none. The loop is bounded by both 6 and
		/// the array length and stops at the first match.
		/// </summary>
		public void Claim(GUID guid)
		{
			if (!XDebug.Verify(FactionMissions != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 522))
			{
				return;
			}
			for (ManaType manaType = ManaType.Blue; (int)manaType < 6 && (int)manaType < FactionMissions.Length; manaType++)
			{
				DailyMission dailyMission = FactionMissions[(int)manaType];
				if (XDebug.Verify(dailyMission != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\FactionMissionsPanel.cs", 527) && GlobalSingleton<ClientController>.Instance.HasDailyMissionCollection && dailyMission.Data != null && dailyMission.Data.Guid == guid)
				{
					CDailyMissionCollection dailyMissionCollection = GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
					if (dailyMissionCollection.FactionMissions != null && dailyMissionCollection.FactionMissions.ContainsKey(manaType))
					{
						CDailyMission missionState = dailyMissionCollection.FactionMissions[manaType];
						dailyMission.Initialize(missionState);
					}
					else
					{
						DisplayComplete(dailyMission);
					}
					break;
				}
			}
		}
	}
}
