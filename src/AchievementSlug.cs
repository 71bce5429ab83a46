/*
 * Shows one achievement's title, instructions, level stars, next reward and progress, and lets the
 * player claim that reward once progress reaches the level threshold. Initialize stores the spec
 * and state and calls UpdateDisplay, which picks either the reward and progress view or the
 * completed view. ClaimReward locks the button, may show a coin-limit warning for gold, then
 * disables the matching top-bar counter's animation and sends a claim request. OnClaimed plays an
 * effect and hands the counter token back later, or on failure at once. The counterToken field
 * links that disable to its re-enable, and OnDisable also releases it.
 */
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// UI element that displays one achievement and its progress.
	/// </summary>
	public class AchievementSlug : MonoBehaviour
	{
		public AchievementSpec AchievementSpec { get; private set; }
		public SAchievementState AchievementState { get; private set; }
		/// <summary>
		/// With no state yet, these properties report an invalid GUID, zero progress and not
		/// complete instead of throwing.
		/// </summary>
		public GUID Guid { get { return AchievementState == null ? GUID.Invalid : AchievementState.Guid; } }
		public long CurrentValue { get { return AchievementState == null ? 0 : AchievementState.Progress; } }
		public bool IsComplete { get { return AchievementState == null ? false : AchievementState.IsComplete; } }

		public Text Title;
		public Text Instructions;
		public Image RewardIcon;
		public Text RewardAmount;
		public Image[] Stars;
		
		public ProgressBar ProgressBar;
		public GameObject ProgressCanvasGroup;
		public ProxyButton ClaimButton;
		public GameObject RewardsAndStatusCanvasGroup;
		public GameObject CompleteCanvasGroup;
		public Sprite StarFilled;
		public Sprite StarEmpty;

		/// <summary>
		/// Set in ClaimReward and released by ref in OnClaimFx, in the failure branch of OnClaimed
		/// and in OnDisable.
		/// </summary>
		private int counterToken;				// Used to disable animations on the TopBarCounter while an achievement is being claimed.

		/// <summary>
		/// Spec and state are stored even when null, but the display refreshes only when both are
		/// present. XDebug.Verify reports whichever one is missing.
		/// </summary>
		public void Initialize(AchievementSpec achievementSpec, SAchievementState achievementState)
		{
			AchievementSpec = achievementSpec;
			AchievementState = achievementState;

			if (XDebug.Verify(AchievementSpec != null))
			{
				if (XDebug.Verify(AchievementState != null))
				{
					UpdateDisplay();
				}
			}
		}

		/// <summary>
		/// Releases any held counter token if the slug is disabled while a claim is still in
		/// flight.
		/// </summary>
		public void OnDisable()
		{
			var rewardCounter = GetTopBarRewardCounter();

			if (rewardCounter != null)
			{                
                rewardCounter.ReenableAnimation(ref counterToken);
			}
		}

		/// <summary>
		/// Refresh the display using the available data.
		/// </summary>
		public void UpdateDisplay()
		{
			if (XDebug.Verify(AchievementState != null))
			{
				if (XDebug.Verify(AchievementSpec != null))
				{
					Title.text = Localization.Get(AchievementSpec.Name);

					// The instructions take the threshold of the next unclaimed level, clamped to
					// the last level. With 3 levels and RewardClaimed 3, the index is min(3, 2) =
					// 2.
					string instructions;
					Localization.TryGetLocaleStringFormatted(AchievementSpec.Instructions, out instructions,
						LocaleString.CreateNumber(AchievementSpec.Levels[Math.Min(AchievementState.RewardClaimed, (AchievementSpec.Levels.Length - 1))].Threshold));

					Instructions.text = instructions;

					if (Stars != null)
					{
						// Stars follow LevelCompleted, not RewardClaimed. With LevelCompleted 2
						// and three stars, the first two are filled.
						for (int i = 0; i < Stars.Length; ++i)
						{
							if (i < AchievementState.LevelCompleted)
							{
								Stars[i].sprite = StarFilled;
							}
							else
							{
								Stars[i].sprite = StarEmpty;
							}
						}
					}

					// RewardClaimed is both the count of claimed levels and the index of the next
					// reward. Once it reaches Levels.Length, only the complete view shows.
					if (AchievementState.RewardClaimed < AchievementSpec.Levels.Length)
					{
						var levelSpec = AchievementSpec.Levels[AchievementState.RewardClaimed];

						RewardIcon.sprite = GetCurrencyIcon(levelSpec.RewardCurrency);
						RewardAmount.text = levelSpec.RewardAmount.ToString();
						ProgressBar.CurrentValue = AchievementState.Progress;
						ProgressBar.MaximumValue = levelSpec.Threshold;

						RewardsAndStatusCanvasGroup.SetActive(true);
						CompleteCanvasGroup.SetActive(false);

						// The claim button appears only when no GameController exists in the scene
						// and progress has reached the threshold. For example, progress 50 against
						// a threshold of 50 shows the button, while 49 shows the progress bar.
						if (SceneSingleton<GameController>.Instance == null &&  (ProgressBar.CurrentValue >= ProgressBar.MaximumValue))
						{
							ProgressCanvasGroup.SetActive(false);
							ClaimButton.gameObject.SetActive(true);
						}
						else
						{
							ProgressCanvasGroup.SetActive(true);
							ClaimButton.gameObject.SetActive(false);
						}
					}
					else
					{
						RewardsAndStatusCanvasGroup.SetActive(false);

						CompleteCanvasGroup.SetActive(true);
					}
				}
			}
		}

		/// <summary>
		/// Called when the Claim button is clicked.
		/// </summary>
		public void ClaimReward()
		{
			// The button stays locked until the player declines the warning or a claim response
			// arrives.
			if (XDebug.Verify(ClaimButton != null))
			{
				ClaimButton.Instance.interactable = false;
			}

			//If our reward is gold, do the check for the gold cap and then make the claim request.
			var goldDelta = 0;
			// goldDelta stays 0 for non-gold rewards or when all rewards are claimed, so the cap
			// check sees no gold gain.
			if (AchievementState.RewardClaimed < AchievementSpec.Levels.Length)
			{
				var levelSpec = AchievementSpec.Levels[AchievementState.RewardClaimed];
				if(levelSpec.RewardCurrency == Currency.Gold)
				{
					goldDelta = levelSpec.RewardAmount;
				}						
			}

            // The callback gets whether to proceed, and declining unlocks the button without
            // sending a request. When there is no MainMenu2, null is passed as the parent.
            CoinLimitWarning.ShowIfNeeded(goldDelta, SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent, (continueAnyway) =>
            {
                if (continueAnyway)
				{
                    var rewardCounter = GetTopBarRewardCounter();

                    if (rewardCounter != null)
                    {
                        // The token taken here is held until OnClaimed or OnClaimFx returns it.
                        counterToken = rewardCounter.DisableAnimation();
                    }

                    GlobalSingleton<ClientController>.Instance.ClaimAchievementReward(AchievementState.Guid, this, OnClaimed);
                }
                else if (ClaimButton != null)
                {
                    ClaimButton.Instance.interactable = true;
                }
            });
        }

		/// <summary>
		/// Every response unlocks the button first. Success then plays the claim effect, defers the
		/// counter re-enable and refreshes the display.
		/// </summary>
		private void OnClaimed(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
		{
			if (XDebug.Verify(ClaimButton != null))
			{
				ClaimButton.Instance.interactable = true;
			}

			if (untypedResponse is SuccessMessage)
			{
				// One value sets both the effect's contact time and the wait before OnClaimFx
				// re-enables the counter. It is currently zero.
				var delayBeforeClaimFx = 0.0f;

				var achievementClaimFxSource = GlobalSingleton<GameDatabase>.Instance.prefabs.AchievementClaimFx;

				if (achievementClaimFxSource != null)
				{
					var fxRoot = FxRoot.CreateFromPrefab(achievementClaimFxSource);

					if (fxRoot != null)
					{
						var fxParams = new FxParams();

						// The effect starts from the reward icon.
						fxParams.Source = new FxEntity(RewardIcon.gameObject);
						fxRoot.Initialize(fxParams);

						fxRoot.ContactTime = delayBeforeClaimFx;

						fxRoot.StartFx();
					}
					else
					{
						XDebug.LogWarning("failed to create fx from GameDatabase.AchievementClaimFx");
					}
				}
				else
				{
					XDebug.LogWarning("GameDatabase.AchievementClaimFx is null");
				}

				// The counter is looked up now and handed to the delayed callback.
				var rewardCounter = GetTopBarRewardCounter();

				this.DoAfterDelay(delayBeforeClaimFx, () => OnClaimFx(rewardCounter));

				UpdateDisplay();
			}
			else
			{
				// Error and unknown responses re-enable the counter here; only an unknown one is logged.
				var rewardCounter = GetTopBarRewardCounter();

				if (rewardCounter != null)
				{					
					rewardCounter.ReenableAnimation(ref counterToken);
				}

				if (!(untypedResponse is ErrorMessage))
					XDebug.LogWarning("Unhandled achievement claim response: {0}", untypedResponse);
			}
		}

		private void OnClaimFx(AnimatedNumberCounter counter)
		{			
            if (counter != null)
            {
                counter.ReenableAnimation(ref counterToken);
            }
		}

		/// <summary>
		/// Returns null when there is no TopBar or RewardClaimed is not a valid level index.
		/// Otherwise it returns the counter for that level's currency, and any other currency is
		/// logged and gives null.
		/// </summary>
		private AnimatedNumberCounter GetTopBarRewardCounter()
		{
			if (!SceneSingleton<TopBar>.IsInstantiated)
			{
				return null;
			}

			AnimatedNumberCounter rewardCounter = null;

			if (AchievementSpec.Levels.IsValidIdx(AchievementState.RewardClaimed))
			{
				var levelSpec = AchievementSpec.Levels[AchievementState.RewardClaimed];
				switch (levelSpec.RewardCurrency)
				{
					case Currency.Gold:
                        rewardCounter = SceneSingleton<TopBar>.Instance.GoldCounter;
                        break;
					case Currency.Mythril:
                        rewardCounter = SceneSingleton<TopBar>.Instance.PremiumCounter;
                        break;
					case Currency.Essence:
                        rewardCounter = SceneSingleton<TopBar>.Instance.EssenceCounter;
					break;
					default:
						XDebug.LogWarning("Unhandled reward currency: {0}", levelSpec.RewardCurrency);
						break;
				}
			}

			return rewardCounter;
		}

		/// <summary>
		/// Returns the appropriate currency icon for the specified currency.
		/// </summary>
		public static Sprite GetCurrencyIcon(Currency currency)
		{
			switch (currency)
			{
				case Currency.Gold:
					return GlobalSingleton<GameDatabase>.Instance.uiData.GoldCurrencyIcon;
				case Currency.Mythril:
					return GlobalSingleton<GameDatabase>.Instance.uiData.MythrilCurrencyIcon;
				case Currency.Essence:
					return GlobalSingleton<GameDatabase>.Instance.uiData.EssenceCurrencyIcon;
				default:
					return GlobalSingleton<GameDatabase>.Instance.uiData.PlaceholderCurrencyIcon;
			}
		}
	}
}
