/*
 * Shows a list of rewards one at a time on the overlay canvas and runs a callback when the list
 * runs out. InstantiateAndShow creates the single instance and initializes it, pausing top bar
 * counters for gold, essence, premium and booster rewards. Show then merges duplicate boosters,
 * sorts the list and calls showInternal, which removes rewards from the front until one produces a
 * display. EnableClickAfterDelay arms the DisplayReward modal state; when that state ends,
 * HideEffects reverses every active effect and calls showInternal for the next reward. The pending
 * counters and tokens, shared by Initialize, HideEffects and OnDisable, decide when each top bar
 * counter animates again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Moona;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Scene-wide singleton that also receives pointer clicks on its own rectangle. Rewards are
	/// consumed as they are shown: each one is removed from the list, so one instance walks the
	/// list only once.
	/// </summary>
	public class RewardsController : SceneSingleton<RewardsController>, UnityEngine.EventSystems.IPointerClickHandler
	{ 
		public TMP_Text CardName;
		public TMP_Text CardCount;
		public TMP_Text PathName;
		public TypogenicText AddedToDeck;
		public float GoldHideAnimationLength = 0.5f;

		/// <summary>
		/// Panel holding RewardText. setRewardText turns it on and HideEffects turns it off, so
		/// text rewards appear and vanish with it.
		/// </summary>
		public LerpToggleBase RewardPanel;
		public TypogenicText RewardText;
		/// <summary>
		/// Active only when Show found a non-empty reward list.
		/// </summary>
		public GameObject Fireworks;
		/// <summary>
		/// CardVfx is activated by the Cards case with Sideways false, and PathPowerVfx by the
		/// PlayerModifier case with Sideways true. HideEffects deactivates both.
		/// </summary>
		public Animator CardVfx;
		public Animator PathPowerVfx;
		/// <summary>
		/// These five animators are shown by setting their Enabled bool to true. HideEffects reads
		/// the same bool to decide which ones to turn off and wait for.
		/// </summary>
		public Animator EmblemAnimator;
		public Animator PortraitAnimator;
		public Animator CardbackAnimator;
		public Animator EmoteAnimator;
		public Animator PortraitFlairAnimator;
		/// <summary>
		/// Spawned under RewardTarget for a RankUp reward. At most one copy exists at a time,
		/// tracked by rankLevelController.
		/// </summary>
		public RewardsControllerRankLevel RankLevelControllerPrefab;

		/// <summary>
		/// Mission instances created by instanceDailyMission. HideEffects animates them out and
		/// then clears the list.
		/// </summary>
		public List<DailyMission> DailyMissions { get; set; }

		/// <summary>
		/// When set, HideEffects hands the missions to this delegate instead of animating them out
		/// itself, and it does not wait for them to finish.
		/// </summary>
		public Action<List<DailyMission>> DailyMissionAnimateOutOverride { get; set; }

		/// <summary>
		/// RewardTarget parents the rank display. CardTargetCard and CardTargetPath hold the card
		/// and the path card at a zeroed local transform. CardPackTarget and GoldSpawnTarget parent
		/// the booster pack and the gold or essence effects.
		/// </summary>
		public RectTransform RewardTarget;
		public Transform CardTargetCard;
		public Transform CardTargetPath;
		public Transform CardPackTarget;
		public TypogenicText CardPackText;
		public LerpToggleBase CardPackTextLerpToggle;
		public Transform GoldSpawnTarget;
		public LerpToggleCanvasGroup LerpToggleCanvasGroup;

		public TMP_Text MissionText;
		/// <summary>
		/// Shows daily mission progress. Its DailyMissionContainer also parents the mission
		/// instances built by instanceDailyMission.
		/// </summary>
		public RewardsControllerDailyProgress DailyProgressController;
		public RewardsControllerMiscProgress XpProgressControllerPrefab;

		public float AnimTime = 0.6f;
		/// <summary>
		/// Seconds used by EnableClickAfterDelay. Delay gates the final reward and RewardDelay
		/// gates every earlier one. RewardAutoDelay is how long a text reward stays before it
		/// advances by itself.
		/// </summary>
		public float Delay = 1.5f;
		public float RewardDelay = 0.2f;
		public float RewardAutoDelay = 2.0f;
		
		/// <summary>
		/// Waits that HideEffects applies after turning off each animator before it counts that
		/// effect as hidden. The emote and the portrait flair reuse PortraitHideAnimationLength.
		/// </summary>
		public float EmblemHideAnimationLength = 1.0f;
		public float PortraitHideAnimationLength = 0.5f;
		public float CardbackHideAnimationLength = 0.5f;

		/// <summary>
		/// Hashed once so the animator calls below avoid a string lookup each time.
		/// </summary>
		private static readonly int AnimatorParamEmblemCount = Animator.StringToHash("EmblemCount");
		private static readonly int AnimatorParamEnabled = Animator.StringToHash("Enabled");

		/// <summary>
		/// Runs once showInternal finds the reward list empty.
		/// </summary>
		System.Action OnRewardsComplete;
		private Rewards Rewards;
		/// <summary>
		/// The reward currently on screen. HideEffects reads it to release the matching top bar
		/// counter, then sets it back to null.
		/// </summary>
		private Rewards.Reward showingReward = null;

		/// <summary>
		/// Creates the singleton from the database prefab and initializes it. Three checks must
		/// pass in turn: no existing instance, an overlay camera, and a canvas on that camera. If
		/// any check fails, nothing is created and whatever Instance already holds is returned.
		/// </summary>
		public static RewardsController Instantiate(string noRewardsText, Rewards rewards, System.Action onRewardsComplete)
		{
			if (XDebug.Verify(!SceneSingleton<RewardsController>.IsInstantiated))
			{
				if (XDebug.Verify(SceneSingleton<OverlayCamera>.IsInstantiated))
				{
					if (XDebug.Verify(SceneSingleton<OverlayCamera>.Instance.Canvas != null))
					{
						Transform parent = SceneSingleton<OverlayCamera>.Instance.Canvas.transform;
						// Parented to the overlay canvas with worldPositionStays false, so the
						// prefab keeps its own local layout. The instance is registered before
						// Initialize runs, so Initialize runs on the singleton.
						SceneSingleton<RewardsController>.SetInstance(UnityEngine.Object.Instantiate(GameDatabase.Instance.prefabs.RewardsController, parent, false));

						SceneSingleton<RewardsController>.Instance.Initialize(noRewardsText, rewards, onRewardsComplete);
					}
				}
			}

			return SceneSingleton<RewardsController>.Instance;
		}

		/// <summary>
		/// Creates, initializes and shows in one call. Show is reached only when an instance exists
		/// after creation.
		/// </summary>
		public static void InstantiateAndShow(string noRewardsText, Rewards rewards, System.Action onRewardsComplete)
		{
			RewardsController.Instantiate(noRewardsText, rewards, onRewardsComplete);
			if (RewardsController.Instance != null) 
			{
				RewardsController.Instance.Show ();
			} 
			else 
			{
				UnityEngine.Object.Destroy (RewardsController.Instance.gameObject);
			}
		}

		/// <summary>
		/// Localization key shown for a Nothing reward. It is cleared after one display, so a later
		/// Nothing reward is skipped.
		/// </summary>
		private string NoRewardsText = null;

		/// <summary>
		/// Stores the inputs once; a second call is rejected by the initialized check. For each
		/// positive gold, essence, premium or booster reward, it pauses the matching top bar
		/// counter and counts the reward, so the counter does not roll up before the reward's own
		/// effect is shown. HideEffects counts these back down. Nothing is paused when there is no
		/// top bar.
		/// </summary>
		void Initialize(string noRewardsText, Rewards rewards, System.Action onRewardsComplete)
		{
			if (XDebug.Verify(!initialized))
			{
				this.Rewards = rewards;

				this.OnRewardsComplete = onRewardsComplete;

				this.NoRewardsText = noRewardsText;

                if (this.Rewards != null)
                {
                    if (SceneSingleton<TopBar>.IsInstantiated)
                    {
                        foreach (Rewards.Reward reward in this.Rewards)
                        {
                            switch (reward.type)
                            {
                                case Rewards.Type.Gold:
                                    if (reward.value.iValue > 0)
                                    {
                                        goldCounterToken = TopBar.Instance.GoldCounter.DisableAnimation();
                                        ++pendingRewardsGold;
                                    }
                                    break;

                                case Rewards.Type.Essence:
                                    if (reward.value.iValue > 0)
                                    {
                                        essenceCounterToken = TopBar.Instance.EssenceCounter.DisableAnimation();
                                        ++pendingRewardsEssence;
                                    }
                                    break;

                                case Rewards.Type.Premium:
                                    if (reward.value.iValue > 0)
                                    {
                                        premiumCounterToken = TopBar.Instance.PremiumCounter.DisableAnimation();
                                        ++pendingRewardsPremium;
                                    }
                                    break;

                                case Rewards.Type.Item:
                                    if (reward.value.iValue > 0)
                                    {
                                        // Only boosters pause a counter; other items pass through
                                        // here with no effect.
                                        GUID guid = new GUID(reward.value.ulValue);
                                        if (Item.IsBooster(guid))
                                        {
                                            boosterCounterToken = TopBar.Instance.BoosterCounter.DisableAnimation();
                                            ++pendingRewardsBoosters;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }

				// Set even when Rewards is null. Show depends on this flag and destroys the object
				// when it is false.
				initialized = true;
			}
		}

		/// <summary>
		/// Number of rewards per top bar counter that are still to be hidden. When HideEffects
		/// brings a count back to zero, it re-enables that counter's animation with the stored
		/// token.
		/// </summary>
		private int pendingRewardsGold = 0;
		private int pendingRewardsEssence = 0;
		private int pendingRewardsPremium = 0;
		private int pendingRewardsBoosters = 0;

		private bool initialized = false;

		/// <summary>
		/// Effect instances for the gold or essence reward on screen. HideEffects hides them and
		/// clears the fields.
		/// </summary>
		private RewardGold rewardGoldFx = null;
		private RewardEssence rewardEssenceFx = null;
		/// <summary>
		/// Tokens returned by DisableAnimation in Initialize; -1 is their value before any such
		/// call. ReenableAnimation receives each one by reference.
		/// </summary>
		private int goldCounterToken = -1;
		private int essenceCounterToken = -1;
		private int premiumCounterToken = -1;
		private int boosterCounterToken = -1;

		/// <summary>
		/// Hands back every counter token this controller may hold, so the top bar counters can
		/// animate again even if the controller goes away before all its rewards are hidden.
		/// Skipped when there is no top bar.
		/// </summary>
		void OnDisable()
		{
			if (TopBar.Instance != null)
			{
				TopBar.Instance.GoldCounter.ReenableAnimation(ref goldCounterToken);
				TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
				TopBar.Instance.PremiumCounter.ReenableAnimation(ref premiumCounterToken);
				TopBar.Instance.BoosterCounter.ReenableAnimation(ref boosterCounterToken);
			}
		}
		
		/// <summary>
		/// The rank display and the progress display now showing. HideEffects hides each one, waits
		/// for its HideDelay and clears the field.
		/// </summary>
		RewardsControllerRankLevel rankLevelController = null;
		RewardsControllerMiscProgress miscProgressController = null;

		/// <summary>
		/// Stages that a LevelUp reward passes through. The numeric order matters: showInternal
		/// compares stages with &lt; and &lt;=, so a stage can only move forward. None means no
		/// level-up is in progress.
		/// </summary>
		private enum LevelupState
		{
			None = 0,
			Level,
			Hp,
			MinDeck,
			ArtifactSlots,
			RelicSlots,
			PuzzleModeUnlocked,
			GauntletModeUnlocked,
			TwoVsTwoModeUnlocked,
			RankedModeUnlocked,
			ArenaModeUnlocked,
		}

		private LevelupState levelupState = LevelupState.None;

		/// <summary>
		/// card is destroyed and recreated for each Cards reward. pathcard is created once and
		/// reused. cardPack is handed to HideEffects, which destroys it after its hide animation.
		/// </summary>
		Card card = null;
		PathCard pathcard = null;
		CardPack cardPack = null;

		/// <summary>
		/// Orders rewards by type first, since each type owns a block of 100000 keys. RankUp
		/// rewards are also ordered by iValue / 10, capped at 99999 so they never spill into the
		/// next type's block. For a type whose enum value is 2, an iValue of 250 gives 200025 and
		/// 2000000 gives 299999. Rewards of other types sharing a key keep no defined order,
		/// because List.Sort is not stable.
		/// </summary>
		private int rewardSortOrder(Rewards.Reward reward)
		{
			int value = (int)reward.type*100000;

			if (reward.type == Rewards.Type.RankUp)
			{ 
				value += XMath.Min(reward.value.iValue/10, 99999);
			}

			return value;
		}

		/// <summary>
		/// Prepares the queue and starts showing it. Stopping coroutines first drops any pending
		/// click or auto-advance timer from an earlier showing.
		/// </summary>
		public void Show()
		{
			// An object that never finished Initialize is removed instead of displaying anything.
			if (!initialized)
			{
				UnityEngine.Object.Destroy(gameObject);
				return;
			}

			StopAllCoroutines();

			bool foundRewards = true;
			// A missing or empty list turns off the fireworks. When a no-rewards text is given
			// with a null list, an empty Rewards is created so later code has a non-null list.
			if (Rewards == null || Rewards.Empty) 
			{
				foundRewards = false;
				if (NoRewardsText != null && Rewards == null)
				{
					Rewards = new Rewards();
				}
			} 
			else 
			{
				// We need to combine boosters into a consolidated property only if we don't have a full screen 'no rewards' issue
				Dictionary<GUID, Rewards.Reward> bbopBoosters = new Dictionary<GUID, Rewards.Reward>();
				List<Rewards.Reward> dupedBoosters = new List<Rewards.Reward>();
				// Boosters with the same GUID are merged into the first reward seen for that GUID.
				// For two rewards of one pack worth 2 and 3, the first becomes 5 and the second is
				// removed. Removal waits until after the loop because the list cannot change while
				// it is being enumerated.
				foreach (Rewards.Reward reward in Rewards.rewards)
				{
					if (reward.type == Rewards.Type.Item)
					{
						GUID guid = new GUID(reward.value.ulValue);
						if (Item.IsBooster(guid))
						{
							// Combine
							if (bbopBoosters.TryGetValue(guid, out Rewards.Reward booster))
							{
								booster.value.iValue += reward.value.iValue;
								dupedBoosters.Add(reward);
							}
							else
							{
								bbopBoosters[guid] = reward;
							}
						}
					}
				}
				foreach (Rewards.Reward booster in dupedBoosters)
				{
					Rewards.rewards.Remove(booster);
				}

				// When a LevelUp reward has rewards on both sides, each side is sorted separately
				// so the level-up keeps its place. For example, [Gold, LevelUp, Card, XP] keeps
				// Gold before it and sorts Card and XP after it. When LevelUp is first, last or
				// absent, the whole list is sorted and LevelUp moves with its type's key.
				int levelUpIndex = Rewards.rewards.FindIndex(ii => ii.type == Rewards.Type.LevelUp);
				if (levelUpIndex > 0 && levelUpIndex < (Rewards.rewards.Count - 1))
				{
					List<Rewards.Reward> beforeRewards = Rewards.rewards.GetRange(0, levelUpIndex);

					Rewards.Reward levelUpReward = Rewards.rewards[levelUpIndex];

					List<Rewards.Reward> afterRewards = Rewards.rewards.GetRange(levelUpIndex + 1, Rewards.rewards.Count - levelUpIndex - 1);

					if (XDebug.Verify(beforeRewards != null && afterRewards != null))
					{
						beforeRewards.Sort((a, b) => rewardSortOrder(a).CompareTo(rewardSortOrder(b)));
						afterRewards.Sort((a, b) => rewardSortOrder(a).CompareTo(rewardSortOrder(b)));

						// The rebuilt list replaces the original: the earlier rewards, then the
						// level-up, then the later rewards.
						Rewards.rewards = beforeRewards;
						Rewards.rewards.Add(levelUpReward);
						Rewards.rewards.AddRange(afterRewards);
					}
				}
				else
				{
					// make sure rewards are sorted 
					Rewards.rewards.Sort((a, b) => rewardSortOrder(a).CompareTo(rewardSortOrder(b)));
				}
			}

			if (XDebug.Verify(Fireworks != null))
			{
				Fireworks.gameObject.SetActive(foundRewards);
			}

			showInternal();
		}

		/// <summary>
		/// Shows the next reward that produces a display. A case that shows something records the
		/// reward, arms the click timer and returns. A case whose value does not qualify breaks,
		/// and the loop tries the next reward. This method runs again as HideEffects' callback once
		/// the previous reward has finished hiding.
		/// </summary>
		void showInternal()
		{
			// Clears text left from an earlier card, path or mission reward before deciding what
			// to show next.
			SafeSetActive(CardName, false);
			SafeSetActive(CardCount, false);
			SafeSetActive(PathName, false);
			SafeSetActive(AddedToDeck, false);
			SafeSetActive(MissionText, false);

			// now display the rewards
			if (Rewards != null)
			{
                while (!Rewards.Empty)
                {
                    Rewards.Reward reward = Rewards.rewards[0];
                    Rewards.rewards.RemoveAt(0);

                    switch (reward.type)
                    {
                        case Rewards.Type.Nothing:
                            // Shown only when a no-rewards text was supplied; otherwise the reward
                            // is skipped.
                            if (XDebug.Verify(NoRewardsText != null))
                            {
                                showRewardText(reward, Localization.Get(NoRewardsText));
                                NoRewardsText = null;
                                return;
                            }
                            break;

                        case Rewards.Type.GauntletLevel:
                            // The stored value is a zero-based level, and the localization key
                            // uses it plus one, so 0 reads GauntletLevel_Name1.
                            if (XDebug.Verify(reward.value.iValue < WorldDatabase.Instance.gauntletdb.GetNumLevels()))
                            {
                                int gauntletLevelIndex = reward.value.iValue + 1;
                                string gauntletLevelName = Localization.Get(string.Format("GauntletLevel_Name{0}", gauntletLevelIndex));
                                showRewardText(reward, Localization.GetFormatted("GainedGauntletLevel", gauntletLevelName));
                                return;
                            }
                            break;

                        case Rewards.Type.Experience:
                            // Only positive experience is shown.
                            if (reward.value.iValue > 0)
                            {
                                if (showNumericReward(reward, ref reward.value.iValue, "GainedXP"))
                                {
                                    return;
                                }
                            }
                            break;

                        case Rewards.Type.LevelUp:
                            {
                                // ulValue holds the previous level and iValue the new one. The
                                // reward is shown in several steps. Each step advances
                                // levelupState, shows one line and puts the same reward back at
                                // the front, so the next showInternal call resumes from the
                                // following stage.
                                int previousLevel = (int)reward.value.ulValue;
                                int newLevel = reward.value.iValue;
                                // Both levels must lie inside the player level table, with the new
                                // level strictly higher; otherwise the reward is dropped.
                                if (XDebug.Verify(previousLevel >= 1 && previousLevel < WorldDatabase.Instance.MaxPlayerLevel && newLevel > previousLevel && !(newLevel > WorldDatabase.Instance.MaxPlayerLevel)))
                                {
                                    PlayerLevelData previousLevelData = WorldDatabase.Instance.GetPlayerLevelData(previousLevel);
                                    PlayerLevelData newLevelData = WorldDatabase.Instance.GetPlayerLevelData(newLevel);
                                    if (XDebug.Verify(previousLevelData != null && newLevelData != null))
                                    {
                                        //add in a level up to the front of the rewards list as long as we haven't done this yet
                                        if (levelupState == LevelupState.None)
                                        {
                                            levelupState = LevelupState.Level;
                                            showRewardText(reward, Localization.Get("GainedLevel"));

                                            // Inserted after showRewardText, so
                                            // EnableClickAfterDelay may already have seen an empty
                                            // list. The non-None levelupState is what makes it use
                                            // the short RewardDelay with auto-advance.
                                            Rewards.rewards.Insert(0, reward);

                                            return;
                                        }
                                        else if (levelupState <= LevelupState.Level && newLevelData.HitPoints > previousLevelData.HitPoints)
                                        {
                                            levelupState = LevelupState.Hp;
                                            showRewardText(reward, Localization.GetFormatted("GainedHP", newLevelData.HitPoints - previousLevelData.HitPoints));

                                            Rewards.rewards.Insert(0, reward);

                                            return;
                                        }
                                        else if (levelupState <= LevelupState.Hp && newLevelData.MinDeck > previousLevelData.MinDeck)
                                        {
                                            levelupState = LevelupState.MinDeck;
                                            showRewardText(reward, Localization.GetFormatted("MinDeckSizeIncreased", newLevelData.MinDeck));

                                            Rewards.rewards.Insert(0, reward);

                                            return;
                                        }
                                        else if (levelupState <= LevelupState.MinDeck && newLevelData.ArtifactSlots > previousLevelData.ArtifactSlots)
                                        {
                                            levelupState = LevelupState.ArtifactSlots;

                                            int newSlots = newLevelData.ArtifactSlots - previousLevelData.ArtifactSlots;
                                            showRewardText(reward, Localization.GetFormatted("GainedArtifactSlot", newLevelData.ArtifactSlots, newSlots));

                                            Rewards.rewards.Insert(0, reward);

                                            return;
                                        }
                                        else if (levelupState <= LevelupState.ArtifactSlots && newLevelData.RelicSlots > previousLevelData.RelicSlots)
                                        {
                                            levelupState = LevelupState.RelicSlots;

                                            int newSlots = newLevelData.RelicSlots - previousLevelData.RelicSlots;
                                            showRewardText(reward, Localization.GetFormatted("GainedRelicSlot", newLevelData.RelicSlots, newSlots));

                                            Rewards.rewards.Insert(0, reward);

                                            return;
                                        }
                                        else
                                        {
                                            // Mode unlocks are tied to exact new levels: reaching
                                            // 3 shows puzzle and then gauntlet, 4 two-versus-two,
                                            // 5 ranked and 6 arena. A jump from 2 to 5 shows only
                                            // the ranked unlock.
                                            if (levelupState < LevelupState.PuzzleModeUnlocked && newLevel == 3)
                                            {
                                                levelupState = LevelupState.PuzzleModeUnlocked;
                                                showRewardText(reward, Localization.Get("PuzzleModeUnlocked"));

                                                Rewards.rewards.Insert(0, reward);

                                                return;
                                            }
                                            else if (levelupState < LevelupState.GauntletModeUnlocked && newLevel == 3)
                                            {
                                                levelupState = LevelupState.GauntletModeUnlocked;
                                                showRewardText(reward, Localization.Get("GauntletModeUnlocked"));

                                                Rewards.rewards.Insert(0, reward);

                                                return;
                                            }
                                            else if (levelupState < LevelupState.TwoVsTwoModeUnlocked && newLevel == 4)
                                            {
                                                levelupState = LevelupState.TwoVsTwoModeUnlocked;
                                                showRewardText(reward, Localization.Get("TwoVsTwoModeUnlocked"));

                                                Rewards.rewards.Insert(0, reward);

                                                return;
                                            }
                                            else if (levelupState < LevelupState.RankedModeUnlocked && newLevel == 5)
                                            {
                                                levelupState = LevelupState.RankedModeUnlocked;
                                                showRewardText(reward, Localization.Get("RankedModeUnlocked"));

                                                Rewards.rewards.Insert(0, reward);

                                                return;
                                            }
                                            else if (levelupState < LevelupState.ArenaModeUnlocked && newLevel == 6)
                                            {
                                                levelupState = LevelupState.ArenaModeUnlocked;
                                                showRewardText(reward, Localization.Get("ArenaModeUnlocked"));

                                                Rewards.rewards.Insert(0, reward);

                                                return;
                                            }
                                        }
                                    }
                                }

                                // No further stage applies, so the sequence ends. The state is
                                // reset for the next LevelUp and the reward is dropped with no
                                // further display.
                                levelupState = LevelupState.None;
                                break;
                            }
                        case Rewards.Type.Maat:
                            if (reward.value.iValue > 0)
                            {
                                if (showNumericReward(reward, ref reward.value.iValue, "GainedMaat"))
                                {
                                    return;
                                }
                            }
                            break;

                        case Rewards.Type.Emblem:
                            if (reward.value.iValue > 0)
                            {
                                // The emblem animator receives the count and is enabled.
                                // Auto-advance waits one second longer than a text reward would.
                                EmblemAnimator.SetInteger(AnimatorParamEmblemCount, reward.value.iValue);
                                EmblemAnimator.SetBool(AnimatorParamEnabled, true);
                                EnableClickAfterDelay(1.0f + RewardAutoDelay);
                                showingReward = reward;
                                reward.value.iValue = 0;
                                return;
                            }
                            break;

                        case Rewards.Type.Gold:
                            if (reward.value.iValue > 0)
                            {
                                // The gold effect is spawned under GoldSpawnTarget with the
                                // amount. Auto-advance waits for its show animation plus
                                // RewardAutoDelay. The top bar counter paused in Initialize is
                                // released in HideEffects.
                                rewardGoldFx = Instantiate(GameDatabase.Instance.prefabs.RewardGoldFx, GoldSpawnTarget);
                                rewardGoldFx.Initialize(reward.value.iValue);

                                showingReward = reward;
                                EnableClickAfterDelay(rewardGoldFx.ShowAnimationLength + RewardAutoDelay);
                                return;
                            }
                            break;

                        case Rewards.Type.MaxTrickleGoldPerDayReached:
                            // Shown whatever the value holds.
                            showRewardText(reward, Localization.Get("MaxTrickleGoldPerDayReached"));
                            return;

                        case Rewards.Type.DailyMissionsUnlocked:
                            if (reward.value.iValue > 0)
                            {
                                showRewardText(reward, Localization.Get("DailyMissionsUnlocked"));
                                return;
                            }
                            break;

                        case Rewards.Type.Essence:
                            if (reward.value.iValue > 0)
                            {
                                // Same steps as gold, using the essence effect and the essence
                                // counter.
                                rewardEssenceFx = Instantiate(GameDatabase.Instance.prefabs.RewardEssenceFx, GoldSpawnTarget);
                                rewardEssenceFx.Initialize(reward.value.iValue);

                                showingReward = reward;
                                EnableClickAfterDelay(rewardEssenceFx.ShowAnimationLength + RewardAutoDelay);
                                return;
                            }
                            break;

                        case Rewards.Type.Premium:
                            if (reward.value.iValue > 0)
                            {
                                // Shown as text only. The premium counter paused in Initialize is
                                // released when HideEffects sees this reward.
                                if (showNumericReward(reward, ref reward.value.iValue, "RewardPremium"))
                                {
                                    return;
                                }
                            }
                            break;

                        case Rewards.Type.RP:
                            {
                                // RP can be negative, so there is no positive check.
                                // showNumericReward splits the value by 10 into quotient and
                                // remainder: 125 shows the plus text with 12 and 5, and -37 shows
                                // the minus text with 3 and 7. Zero uses the plus text.
                                int minusBasis = 10;
                                if (showNumericReward(reward, ref reward.value.iValue, "RewardPlusRP", "RewardMinusRP", minusBasis))
                                {
                                    return;
                                }
                            }
                            break;

                        case Rewards.Type.RankUp:
                            if (reward.value.iValue > 0)
                            {
                                // ulValue is the previous rank level and iValue the new one. The
                                // display is built only when the prefab and target exist and no
                                // rank display is already up. The reward is recorded and the click
                                // armed even when these checks fail.
                                int previousLevel = (int)reward.value.ulValue;
                                int newLevel = reward.value.iValue;
                                if (XDebug.Verify(RankLevelControllerPrefab != null))
                                {
                                    if (XDebug.Verify(RewardTarget != null))
                                    {
                                        if (XDebug.Verify(rankLevelController == null))
                                        {
                                            rankLevelController = Instantiate(RankLevelControllerPrefab, RewardTarget);
                                            rankLevelController.Show(previousLevel, newLevel);
                                        }
                                    }
                                }
                                EnableClickAfterDelay(0.0f);
                                showingReward = reward;
                                reward.value.iValue = 0;
                                return;
                            }
                            break;

                        case Rewards.Type.Cards:
                            {
                                GUID cardGuid = new GUID(reward.value.ulValue);
                                // Only the low seven bits of iValue and jValue are read. iValue &
                                // 127 is the copy count, and a non-zero jValue & 127 shows the
                                // added-to-deck line. A count of exactly one hides the count text.
                                uint copiesLeftInDeck = (uint)(reward.value.iValue & 127);
                                bool hasAddedToDeckText = ((reward.value.jValue & 127) != 0);
                                CardData data = CardDatabase.Instance.GetCardData(cardGuid);
                                if (XDebug.Verify(cardGuid != GUID.Invalid && data != null))
                                {
                                    if (XDebug.Verify(CardName != null && Localization.HasKey(data.name)))
                                    {
                                        CardName.gameObject.SetActive(true);
                                        CardName.text = Localization.Get(data.name);
                                    }
                                    if (XDebug.Verify(CardCount != null))
                                    {
                                        if (copiesLeftInDeck == 1)
                                        {
                                            CardCount.gameObject.SetActive(false);
                                        }
                                        else
                                        {
                                            CardCount.gameObject.SetActive(true);
                                            CardCount.text = Localization.GetFormatted("RewardCardCount", copiesLeftInDeck);
                                        }
                                    }
                                    if (XDebug.Verify(AddedToDeck != null))
                                    {
                                        AddedToDeck.gameObject.SetActive(hasAddedToDeckText);
                                        AddedToDeck.Text = Localization.Get("Added to deck");
                                    }
                                    Transform cardTarget = CardTargetCard;
                                    if (XDebug.Verify(cardTarget != null))
                                    {
                                        // Any card from an earlier Cards reward is destroyed
                                        // first. Each card reward then gets a new instance at the
                                        // target's origin with unit scale.
                                        GameObjectUtil.SafeDestroy(ref card);
                                        if (card == null)
                                        {
                                            card = Card.Instantiate(data);
                                            card.transform.SetParent(cardTarget, false);
                                            card.transform.localPosition = Vector3.zero;
                                            card.transform.localRotation = Quaternion.identity;
                                            card.transform.localScale = Vector3.one;
                                        }

										uint fauxGuid8 = uint.MaxValue;
										card.Init(IID.Invalid, data, BurnState.Available, 0, CardFlags.None, fauxGuid8, fauxGuid8, false, false);
										// After a game its abilities are revealed to everyone as its face is (the card data's are revealed to no one).
										if (GameController.IsGameValid)
										{
											var context = new SActivationContext(GameController.Instance.SGame, null);
											var acontext = new AddOrRemoveAbilityContext(ref context, null);
											var abilities = new SAbilities();
											abilities.RevealStealthAll(data, ref acontext);
											card.OverwriteAbilities(abilities);
										}

										card.SetDisplayOnly(null);
                                        card.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show, true);
                                        
                                        // Setting zero without a transition and then one with a
                                        // transition restarts the card's reveal. HideEffects later
                                        // calls ShowCard with zero and true and waits for the
                                        // card's LerpToggle transition time.
                                        card.ShowCard(0.0f, false);
                                        card.ShowCard(1.0f, true);
                                        
                                        if(CardVfx != null) 
                                        {
                                            CardVfx.gameObject.SetActive(true);
                                            CardVfx.SetBool("Sideways", false);
                                        }
                                    }
                                    // Reached only when the card GUID and data are valid;
                                    // otherwise the reward is skipped.
                                    showingReward = reward;
                                    EnableClickAfterDelay(0.0f);
                                    return;
                                }
                            }
                            break;

                        case  Rewards.Type.DailyMissionGuidAdd:
                            {
                                // The client collection is checked here only to report a missing
                                // mission. instanceDailyMission repeats the lookup and decides
                                // whether anything is shown.
                                GUID dailyMissionGuid = new GUID(reward.value.ulValue);
                                if (XDebug.Verify(ClientController.IsInstantiated && ClientController.Instance.DailyMissionCollection != null))
                                {
                                    CDailyMission baseDailyMission = ClientController.Instance.DailyMissionCollection.Get(dailyMissionGuid);
                                    if (baseDailyMission == null)
                                    {
                                        XDebug.Verify(false);
                                    }
                                }

                                if (XDebug.Verify(instanceDailyMission(dailyMissionGuid) != null))
                                {
                                    if (XDebug.Verify(MissionText != null))
                                    {
                                        MissionText.gameObject.SetActive(true);
                                        MissionText.text = Localization.Get("DailyMissionAwarded");
                                    }
                                    showingReward = reward;
                                    EnableClickAfterDelay(0.0f);
                                    return;
                                }
                            }
                            break;

                        case Rewards.Type.DailyMissionProgress:
                            {
                                // iValue is the earlier progress, jValue the new progress, and a
                                // non-zero kValue marks completion. The goal passed to the
                                // progress display is the mission's Threshold from the database. A
                                // mission unknown to the database is logged and skipped.
                                int previousProgress = reward.value.iValue;
                                int newProgress = reward.value.jValue;
                                bool completed = reward.value.kValue != 0;
                                GUID dailyMissionGuid = new GUID(reward.value.ulValue);
                                DailyMissionData find2 = DailyMissionDatabase.Instance.Get(dailyMissionGuid);
                                if (find2 == null)
                                {
                                    XDebug.LogWarning("Failed to find daily mission: {0}", dailyMissionGuid);
                                    break;
                                }

                                if (!XDebug.Verify(DailyProgressController != null))
                                {
                                    break;
                                }

                                DailyMission dailyMissionInstanced = instanceDailyMission(dailyMissionGuid);
                                if (XDebug.Verify(dailyMissionInstanced != null))
                                {
                                    DailyProgressController.Show(dailyMissionInstanced, previousProgress, newProgress, (int)(find2.Threshold), completed);
                                    showingReward = reward;
                                    EnableClickAfterDelay(0.0f);
                                    return;
                                }
                            }
                            break;

                        case Rewards.Type.Portrait:
                            if (reward.value.iValue > 0)
                            {
                                GUID guid = new GUID(reward.value.ulValue);
                                // The component on the animator's object receives the GUID, then
                                // the animator is enabled. HideEffects sees the enabled bool and
                                // turns it off. Cardback, portrait flair and emote follow the same
                                // steps.
                                RewardsControllerPortrait animator = PortraitAnimator.gameObject.GetComponent<RewardsControllerPortrait>();
                                if (XDebug.Verify(animator != null))
                                {
                                    animator.SetPortrait(guid);
                                }
                                PortraitAnimator.SetBool(AnimatorParamEnabled, true);
                                EnableClickAfterDelay(0.0f);
                                showingReward = reward;
                                reward.value.iValue = 0;
                                return;
                            }
                            break;

                        case Rewards.Type.Cardback:
                            if (reward.value.iValue > 0)
                            {
                                RewardsControllerCardback cardbackAnimator = CardbackAnimator.gameObject.GetComponent<RewardsControllerCardback>();
								if (XDebug.Verify(cardbackAnimator != null))
								{
									GUID guid = new GUID(reward.value.ulValue);
									cardbackAnimator.SetCardback(guid);
								}
                                CardbackAnimator.SetBool(AnimatorParamEnabled, true);
                                EnableClickAfterDelay(0.0f);
                                showingReward = reward;
                                reward.value.iValue = 0;
                                return;
                            }
                            break;

                        case Rewards.Type.PortraitFlair:
                            if (reward.value.iValue > 0)
                            {
                                RewardsControllerPortraitFlair flairAnimator = PortraitFlairAnimator.gameObject.GetComponent<RewardsControllerPortraitFlair>();
                                if (XDebug.Verify(flairAnimator != null))
                                {
                                    GUID guid = new GUID(reward.value.ulValue);
                                    flairAnimator.SetPortraitFlair(guid);
                                }
                                PortraitFlairAnimator.SetBool(AnimatorParamEnabled, true);
                                EnableClickAfterDelay(0.0f);
                                showingReward = reward;
                                reward.value.iValue = 0;
                                return;
                            }
                            break;

                        case Rewards.Type.Emote:
                            if (reward.value.iValue > 0)
                            {
                                RewardsControllerEmote emoteAnimator = EmoteAnimator.gameObject.GetComponent<RewardsControllerEmote>();
                                if (XDebug.Verify(emoteAnimator != null))
                                {
                                    GUID guid = new GUID(reward.value.ulValue);
                                    emoteAnimator.SetEmote(guid);
                                }
                                EmoteAnimator.SetBool(AnimatorParamEnabled, true);
                                EnableClickAfterDelay(0.0f);
                                showingReward = reward;
                                reward.value.iValue = 0;
                                return;
                            }
                            break;

                        case Rewards.Type.PlayerModifier:
                            if (reward.value.iValue > 0)
                            {
                                GUID pathPowerGuid = new GUID(reward.value.ulValue);
								// Only ulValue above 1 is looked up as a card. The card's type
								// chooses between the new-path and new-power text. The path card
								// is reused across rewards and stays under CardTargetPath.
								if (reward.value.ulValue > 1)
                                {
                                    CardData data = CardDatabase.Instance.GetCardData(pathPowerGuid);
                                    if (XDebug.Verify(pathPowerGuid != GUID.Invalid && data != null))
                                    {
                                        Transform pathTarget = CardTargetPath;
                                        if (XDebug.Verify(pathTarget != null))
                                        {
                                            if (pathcard == null)
                                            {
                                                pathcard = PathCard.Instantiate();
                                                pathcard.transform.SetParent(pathTarget);
                                                pathcard.transform.localPosition = Vector3.zero;
                                                pathcard.transform.localRotation = Quaternion.identity;
                                                pathcard.transform.localScale = Vector3.one;
                                            }
                                            
                                            pathcard.Init(IID.Invalid, data, 0, CardFlags.None, false);

                                            pathcard.Setup(null);
                                            pathcard.SetDisplayOnly(null);
                                            pathcard.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show, true);
                                            
                                            pathcard.ShowCard(0.0f, false);
                                            pathcard.ShowCard(1.0f, true);

                                            if(PathPowerVfx != null) 
                                            {
                                                PathPowerVfx.gameObject.SetActive(true);
                                                PathPowerVfx.SetBool("Sideways", true);
                                            }

                                            if (XDebug.Verify(PathName != null && Localization.HasKey(data.name)))
                                            {
                                                string powerName = Localization.Get(data.name);
                                                PathName.gameObject.SetActive(true);
                                                if (data.type == CardType.Path)
                                                {
                                                    PathName.text = Localization.GetFormatted("RewardNewPath", powerName);
                                                }
                                                else
                                                {
                                                    PathName.text = Localization.GetFormatted("RewardNewPower", powerName);
                                                }
                                            }
                                            
                                        }
                                        // The reward is recorded once the card data is valid, even
                                        // when the path target is missing.
                                        EnableClickAfterDelay(0.0f);
                                        showingReward = reward;
                                        reward.value.iValue = 0;
                                        return;
                                    }
                                }
                            }
                            break;

                        case Rewards.Type.Item:
                            {
                                GUID itemGuid = new GUID(reward.value.ulValue);
                                int count = reward.value.iValue;
                                // Only boosters with a positive count are shown; other items are
                                // skipped. The pack and all its children are moved to this
                                // object's layer. Its text uses the count merged in Show.
                                if (Item.IsBooster(itemGuid) && count > 0)
                                {
                                    cardPack = Instantiate(GameDatabase.Instance.prefabs.CardPack, CardPackTarget, false);
                                    cardPack.Initialize(new GUID(reward.value.ulValue));
                                    CcgUtil.SetLayerRecursively(cardPack.gameObject, gameObject.layer);
                                    cardPack.AnimateShow();
                                    CardPackText.Text = Localization.GetFormattedCount("RewardPackCore", reward.value.iValue);
                                    if (CardPackTextLerpToggle != null)
                                    {
                                        CardPackTextLerpToggle.IsOn = true;
                                    }
                                    EnableClickAfterDelay(0.0f);
                                    showingReward = reward;
                                    reward.value.iValue = 0;
                                    return;
                                }
                            }
                            break;
                    }
                }
			}

			// The list is empty: the card and the path card are destroyed and the completion
			// callback runs.
			GameObjectUtil.SafeDestroy(ref card);
			GameObjectUtil.SafeDestroy(ref pathcard);
			if (OnRewardsComplete != null)
			{
				OnRewardsComplete();
			}
		}

		/// <summary>
		/// Turns off every effect now showing and calls callback once all of them have finished.
		/// Each effect with a hide animation sets its flag; a delay or completion event later
		/// clears the flag and calls tryCallCallbackIfAllHidden. The final call at the end covers
		/// the case where nothing needed waiting. The flags are locals captured by the closures, so
		/// each call tracks its own set. The VFX, labels and reward panel are switched off without
		/// waiting.
		/// </summary>
		private void HideEffects(System.Action callback)
		{
			bool isEmblemHiding = false;
			bool isPortraitHiding = false;
			bool isEmoteHiding = false;
			bool isPortraitFlairHiding = false;
			bool isCardbackHiding = false;
			bool isCardPackHiding = false;
			bool isCardPackTextHiding = false;
			bool isRewardGoldFxHiding = false;
			bool isRewardEssenceFxHiding = false;
			// A counter rather than a flag, because several missions can be animating out at once.
			int isDailyMissionsHiding = 0;
			bool isCardHiding = false;
			bool isPathCardHiding = false;
			bool isRankLevelHiding = false;
			bool isMiscProgressHiding = false;

			// Called after every flag change. Only the change that clears the last flag passes the
			// check, so the callback runs once even when effects finish at different times.
			System.Action tryCallCallbackIfAllHidden = () =>
			{
				bool allHidden = !isEmblemHiding && !isPortraitHiding && !isCardbackHiding && !isCardPackHiding && !isCardPackTextHiding
					&& isDailyMissionsHiding == 0 && !isEmoteHiding && !isPortraitFlairHiding && !isCardHiding && !isPathCardHiding
					&& !isRankLevelHiding && !isRewardGoldFxHiding && !isRewardEssenceFxHiding && !isMiscProgressHiding;
				if (allHidden && callback != null)
				{
					callback();
				}
			};

			// Each animator is checked through its Enabled bool, so only animators that
			// showInternal turned on are waited for.
			if (EmblemAnimator.GetBool(AnimatorParamEnabled))
			{
				isEmblemHiding = true;
				MonoBehaviourUtil.DoAfterDelay(this, EmblemHideAnimationLength, () =>
				{
					isEmblemHiding = false;
					tryCallCallbackIfAllHidden();
				});
				EmblemAnimator.SetBool(AnimatorParamEnabled, false);
			}

			if (PortraitAnimator.GetBool(AnimatorParamEnabled))
			{
				isPortraitHiding = true;
				MonoBehaviourUtil.DoAfterDelay(this, PortraitHideAnimationLength, () =>
				{
					isPortraitHiding = false;
					tryCallCallbackIfAllHidden();
				});
				PortraitAnimator.SetBool(AnimatorParamEnabled, false);
			}

			if (CardbackAnimator.GetBool(AnimatorParamEnabled))
			{
				isCardbackHiding = true;
				MonoBehaviourUtil.DoAfterDelay(this, CardbackHideAnimationLength, () =>
				{
					isCardbackHiding = false;
					tryCallCallbackIfAllHidden();
				});
				CardbackAnimator.SetBool(AnimatorParamEnabled, false);
			}

			if (EmoteAnimator.GetBool(AnimatorParamEnabled))
			{
				isEmoteHiding = true;
				MonoBehaviourUtil.DoAfterDelay(this, PortraitHideAnimationLength, () =>
				{
					isEmoteHiding = false;
					tryCallCallbackIfAllHidden();
				});
				EmoteAnimator.SetBool(AnimatorParamEnabled, false);
			}

			if (PortraitFlairAnimator.GetBool(AnimatorParamEnabled))
			{
				isPortraitFlairHiding = true;
				MonoBehaviourUtil.DoAfterDelay(this, PortraitHideAnimationLength, () =>
				{
					isPortraitFlairHiding = false;
					tryCallCallbackIfAllHidden();
				});
				PortraitFlairAnimator.SetBool(AnimatorParamEnabled, false);
			}

			if (RewardPanel != null)
			{
				RewardPanel.IsOn = false;
			}

			if (CardVfx != null)
			{
				MonoBehaviourUtil.SetGameObjectActive(CardVfx, false);
			}

			if (PathPowerVfx != null)
			{
				MonoBehaviourUtil.SetGameObjectActive(PathPowerVfx, false);
			}

			SafeSetActive(CardName, false);
			SafeSetActive(CardCount, false);
			SafeSetActive(AddedToDeck, false);

			// The increment keeps pendingRewardsGold above zero until the gold hide animation
			// ends, so the decrement in the switch below cannot re-enable the top bar counter too
			// early. With one gold reward the count goes 1, then 2, then 1 in the switch, then 0
			// after the hide animation, when the counter's animation is re-enabled.
			if (rewardGoldFx != null)
			{
				isRewardGoldFxHiding = true;
				rewardGoldFx.Hide();
				if (showingReward != null && showingReward.type == Rewards.Type.Gold && SceneSingleton<TopBar>.IsInstantiated)
				{
					++pendingRewardsGold;
					MonoBehaviourUtil.DoAfterDelay(this, rewardGoldFx.HideAnimationLength, () =>
					{
						if (--pendingRewardsGold == 0)
						{
							TopBar.Instance.GoldCounter.ReenableAnimation(ref goldCounterToken);
						}
					});
				}
				MonoBehaviourUtil.DoAfterDelay(this, rewardGoldFx.HideAnimationLength, () =>
				{
					isRewardGoldFxHiding = false;
					tryCallCallbackIfAllHidden();
				});
				// Cleared at once so a later HideEffects call does not hide the same effect again.
				rewardGoldFx = null;
			}

			// Same hold-and-release pattern as gold, using the essence counter.
			if (rewardEssenceFx != null)
			{
				isRewardEssenceFxHiding = true;
				rewardEssenceFx.Hide();
				if (showingReward != null && showingReward.type == Rewards.Type.Essence && SceneSingleton<TopBar>.IsInstantiated)
				{
					++pendingRewardsEssence;
					MonoBehaviourUtil.DoAfterDelay(this, rewardEssenceFx.HideAnimationLength, () =>
					{
						if (--pendingRewardsEssence == 0)
						{
							TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
						}
					});
				}
				MonoBehaviourUtil.DoAfterDelay(this, rewardEssenceFx.HideAnimationLength, () =>
				{
					isRewardEssenceFxHiding = false;
					tryCallCallbackIfAllHidden();
				});
				rewardEssenceFx = null;
			}

			// The card is not destroyed here. It fades through ShowCard and is replaced by the
			// next Cards reward, or destroyed when showInternal finishes.
			if (card != null)
			{
				if (XDebug.Verify(card.gameObject != null))
				{
					isCardHiding = true;
					MonoBehaviourUtil.DoAfterDelay(this, card.LerpToggle.TransitionSec, () =>
					{
						isCardHiding = false;
						tryCallCallbackIfAllHidden();
					});
					card.ShowCard(0.0f, true);
				}
			}

			if (pathcard != null)
			{
				if (XDebug.Verify(pathcard.gameObject != null))
				{
					isPathCardHiding = true;
					MonoBehaviourUtil.DoAfterDelay(this, pathcard.LerpToggle.TransitionSec, () =>
					{
						isPathCardHiding = false;
						tryCallCallbackIfAllHidden();
					});
					pathcard.ShowCard(0.0f, true);
				}
			}

			if (rankLevelController != null)
			{
				isRankLevelHiding = true;
				MonoBehaviourUtil.DoAfterDelay(this, rankLevelController.HideDelay, () =>
				{
					isRankLevelHiding = false;
					tryCallCallbackIfAllHidden();
				});
				rankLevelController.Hide();
				rankLevelController = null;
			}

			// With an override, the missions go to the override and this call does not wait for
			// them. Otherwise each mission is animated out and counted until its AnimatedOut
			// event. The list is cleared either way, so the same missions are not hidden twice.
			if (DailyMissions != null)
			{
				if (DailyMissionAnimateOutOverride != null)
				{
					DailyMissionAnimateOutOverride(DailyMissions);
				}
				else
				{
					foreach (DailyMission dailyMission in DailyMissions)
					{
						// Copied into a local so each handler refers to its own mission and
						// removes itself from that mission only.
						DailyMission mission = dailyMission;
						++isDailyMissionsHiding;
						EventHandler onAnimatedOut = null;
						onAnimatedOut = (sender, args) =>
						{
							mission.AnimatedOut -= onAnimatedOut;
							--isDailyMissionsHiding;
							tryCallCallbackIfAllHidden();
						};
						mission.AnimatedOut += onAnimatedOut;
						mission.AnimateOut();
					}
				}
				DailyMissions = null;
			}

			// The pack is destroyed only when its hide animation reports completion. The local
			// copy lets the field be cleared now while the handler still reaches the pack.
			if (cardPack != null)
			{
				isCardPackHiding = true;
				CardPack cardPackLocal = cardPack;
				EventHandler onCardPackHidden = null;
				onCardPackHidden = (sender, args) =>
				{
					cardPackLocal.AnimatedHidden -= onCardPackHidden;
					Destroy(cardPackLocal.gameObject);
					isCardPackHiding = false;
					tryCallCallbackIfAllHidden();
				};
				cardPack.AnimatedHidden += onCardPackHidden;
				cardPack.AnimateHide();
				cardPack = null;
			}

			// Only a completion that leaves the toggle off clears the flag, so a completion for
			// turning on does not count.
			if (CardPackTextLerpToggle != null && CardPackTextLerpToggle.IsOn)
			{
				isCardPackTextHiding = true;
				EventHandler<LerpCompleteArgs> onCardPackTextLerpComplete = null;
				onCardPackTextLerpComplete = (sender, args) =>
				{
					if (!args.IsOn)
					{
						CardPackTextLerpToggle.OnLerpComplete -= onCardPackTextLerpComplete;
						isCardPackTextHiding = false;
						tryCallCallbackIfAllHidden();
					}
				};
				CardPackTextLerpToggle.SetIsOnWithComplete(false, onCardPackTextLerpComplete);
			}

			if (miscProgressController != null)
			{
				isMiscProgressHiding = true;
				MonoBehaviourUtil.DoAfterDelay(this, miscProgressController.HideDelay, () =>
				{
					isMiscProgressHiding = false;
					tryCallCallbackIfAllHidden();
				});
				miscProgressController.Hide();
				miscProgressController = null;
			}

			// Releases the top bar counter hold taken in Initialize for the reward that was on
			// screen. A counter animates again only once its last pending reward has been hidden.
			if (showingReward != null && SceneSingleton<TopBar>.IsInstantiated)
			{
				switch (showingReward.type)
				{
					case Rewards.Type.Gold:
						if (--pendingRewardsGold == 0)
						{
							TopBar.Instance.GoldCounter.ReenableAnimation(ref goldCounterToken);
						}
						break;

					case Rewards.Type.Essence:
						if (--pendingRewardsEssence == 0)
						{
							TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
						}
						break;

					case Rewards.Type.Premium:
						if (--pendingRewardsPremium == 0)
						{
							TopBar.Instance.PremiumCounter.ReenableAnimation(ref premiumCounterToken);
						}
						break;

					case Rewards.Type.Item:
						if (Item.IsBooster(new GUID(showingReward.value.ulValue)))
						{
							if (--pendingRewardsBoosters == 0)
							{
								TopBar.Instance.BoosterCounter.ReenableAnimation(ref boosterCounterToken);
							}
						}
						break;
				}
			}

			// Cleared before the final check so the next showInternal starts with no reward
			// recorded.
			showingReward = null;
			tryCallCallbackIfAllHidden();
		}

		/// <summary>
		/// Handler for a mission's AnimatedOut event. It detaches itself and destroys the mission's
		/// object. A sender that is not a DailyMission fails the check and is left alone.
		/// </summary>
		private void DailyMissionAnimatedOut(object untypedDailyMission, EventArgs unused)
		{
			DailyMission dailyMission = untypedDailyMission as DailyMission;
			if (XDebug.Verify(dailyMission != null))
			{
				dailyMission.AnimatedOut -= DailyMissionAnimatedOut;
				Destroy(dailyMission.gameObject);
			}
		}

		/// <summary>
		/// Hides whatever is on screen and destroys this controller after the last hide animation
		/// finishes.
		/// </summary>
		public void Hide()
		{
			HideEffects(() => Destroy(gameObject));
		}

		/// <summary>
		/// Lets optional text fields be left unassigned.
		/// </summary>
		private static void SafeSetActive<T>(T monoBehaviour, bool active) where T : MonoBehaviour
		{
			if (monoBehaviour != null)
			{
				monoBehaviour.gameObject.SetActive(active);
			}
		}

		/// <summary>
		/// Formats a numeric reward and shows it as text, returning false when nothing is shown.
		/// Without a minus format, zero or negative values are rejected; with one, negative values
		/// use it with their absolute value. The format receives value / basis and value % basis,
		/// so with basis 1 the second argument is always 0. A basis of zero or less is reported and
		/// replaced by 1, so the division is always defined.
		/// </summary>
		private bool showNumericReward(Rewards.Reward reward, ref int value, string formatString, string minusFormatString = null, int basis = 1)
		{
			if (value <= 0 && minusFormatString == null)
			{
				return false;
			}

			if (!XDebug.Verify(basis > 0))
			{
				basis = 1;
			}

			string text;
			if (minusFormatString == null || value >= 0)
			{
				text = Localization.GetFormatted(formatString, value / basis, value % basis);
			}
			else
			{
				int absValue = XMath.Abs(value);
				text = Localization.GetFormatted(minusFormatString, absValue / basis, absValue % basis);
			}

			showRewardText(reward, text);
			return true;
		}

		/// <summary>
		/// Turns the reward panel on along with the text; both are reported and left alone when
		/// unassigned.
		/// </summary>
		private void setRewardText(string text)
		{
			if (XDebug.Verify(RewardText != null))
			{
				if (XDebug.Verify(RewardPanel != null))
				{
					RewardPanel.IsOn = true;
				}
				RewardText.Text = text;
			}
		}

		/// <summary>
		/// Shared path for text rewards. It plays the rewards sound when one is set, shows the
		/// text, records the reward for HideEffects, and arms the click with RewardAutoDelay as the
		/// auto-advance time.
		/// </summary>
		private void showRewardText(Rewards.Reward reward, string text)
		{
			MSound sound = AudioData.Instance.RewardsText;
			if (sound != null)
			{
				sound.Play2D(0f, -1f, 1f, 0f);
			}

			setRewardText(text);
			showingReward = reward;
			EnableClickAfterDelay(RewardAutoDelay);
		}

		/// <summary>
		/// Builds a display-only copy of a client daily mission, or returns null when the
		/// collection or mission is missing. Faction missions use their own prefab. The copy goes
		/// under the progress controller's container, or under this object when that is missing. It
		/// is added to DailyMissions so HideEffects animates it out, and reroll, claim and the
		/// timer are turned off.
		/// </summary>
		private DailyMission instanceDailyMission(GUID dailyMissionGuid)
		{
			CDailyMissionCollection collection = ClientController.Instance.DailyMissionCollection;
			if (!XDebug.Verify(collection != null))
			{
				return null;
			}

			CDailyMission baseDailyMission = collection.Get(dailyMissionGuid);
			if (!XDebug.Verify(baseDailyMission != null))
			{
				return null;
			}

			Transform parent;
			if (XDebug.Verify(DailyProgressController != null && DailyProgressController.DailyMissionContainer != null))
			{
				parent = DailyProgressController.DailyMissionContainer;
			}
			else
			{
				parent = transform;
			}

			bool isFaction = baseDailyMission.Data != null && baseDailyMission.Data.Type == DailyMissionType.Faction;
			DailyMission prefab = isFaction ? GameDatabase.Instance.prefabs.FactionMission : GameDatabase.Instance.prefabs.DailyMission;
			DailyMission dailyMission = Instantiate(prefab, parent);
			if (XDebug.Verify(dailyMission != null))
			{
				if (DailyMissions == null)
				{
					DailyMissions = new List<DailyMission>();
				}
				DailyMissions.Add(dailyMission);

				dailyMission.Initialize(baseDailyMission);
				dailyMission.RerollButtonAvailable = false;
				dailyMission.IsClaimEnabled = false;
				dailyMission.EnableTimer(false);
				dailyMission.AnimateIn();
			}

			return dailyMission;
		}

		/// <summary>
		/// Arms the DisplayReward modal state for the reward just shown and replaces any earlier
		/// timer. While rewards remain or a level-up sequence is running, clicks are allowed after
		/// RewardDelay and the reward clears itself autoadvance seconds later. With the defaults, a
		/// text reward becomes clickable after 0.2 s and advances at 2.2 s. The last reward instead
		/// waits Delay, 1.5 s by default, and then waits for a click.
		/// </summary>
		private void EnableClickAfterDelay(float autoadvance)
		{
			StopAllCoroutines();
			if ((Rewards != null && !Rewards.Empty) || levelupState != LevelupState.None)
			{
				StartCoroutine(enableClickAfterDelay(RewardDelay, autoadvance));
			}
			else
			{
				StartCoroutine(enableClickAfterDelay(Delay, 0.0f));
			}
		}

		/// <summary>
		/// Sets the modal state at once, and registers the end function only after the delay, so an
		/// early click cannot advance. The end function stops the timers and hides the current
		/// effects with showInternal as the callback; this is how the queue advances. When
		/// autoClickDelay is zero, the coroutine ends after enabling clicks and the reward stays
		/// until it is clicked.
		/// </summary>
		private IEnumerator enableClickAfterDelay(float delay, float autoClickDelay = 0.0f)
		{
			ModalStates.Instance.Set(ModalState.DisplayReward, null, null);

			yield return new WaitForSeconds(delay);

			ModalStates.Instance.SetEndFunction(ModalState.DisplayReward, () =>
			{
				StopAllCoroutines();
				HideEffects(showInternal);
			});
			ModalStates.Instance.EnableClickToClear(ModalState.DisplayReward);

			if (autoClickDelay > 0.0f)
			{
				yield return new WaitForSeconds(autoClickDelay);
				ModalStates.Instance.Clear(ModalState.DisplayReward, null);
			}
		}

		/// <summary>
		/// Passes clicks on this controller to the full-screen overlay, but only while the overlay
		/// accepts clicks.
		/// </summary>
		public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
		{
			if (XDebug.Verify(SceneSingleton<FullScreenOverlay>.IsInstantiated) && FullScreenOverlay.Instance.IsClickEnabled)
			{
				FullScreenOverlay.Instance.OnPointerClick(eventData);
			}
		}
	}
}
