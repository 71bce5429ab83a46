/*
 * Lists every puzzle in the puzzle database in a scroll list and tracks two slugs: Selected
 * follows clicks and Highlighted follows the pointer. Their slug states, the description and the
 * gold reward area follow those two slugs. Show wires the buttons once, then rebuilds the list,
 * preselecting the puzzle whose GUID arrives as the param if one is given. A double click on the
 * same unlocked slug, or the OK button, starts the puzzle after the coin limit warning, while the
 * import button or Shift+P starts a game from SGame.Import. Puzzles in
 * ClientController.PuzzleCompleted get a short effect when the list is built.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PuzzlePanel : XBandPanel<PuzzlePanel>
	{
		public XScrollList ScrollList;
		public Text DescriptionText;
		public Image RewardImage;
		public Image ClaimCheck;
		public Text RewardText;
		public RectTransform RewardContainer;
		public ProxyButton OKButton;
		public ProxyButton ImportButton;
		public ProxyButton BackButton;
		public Color32 DefaultSlugColor = new Color32(0, 0, 0, 255);
		public Color32 SelectedSlugColor = new Color32(45, 45, 45, 255);
		public Color32 LockedSlugColor = new Color32(0, 0, 0, 255);
		public Material ArtMaterial;
		public Material InvalidArtMaterial;
		public Sprite LockImage;
		public Sprite CheckImage;
		public FxRoot CompleteFx;
		/// <summary>
		/// Velocity passed to ScrollIntoView when the initial slug is brought into view.
		/// </summary>
		public float ScrollVelocity = 0.05f;

		/// <summary>
		/// Returns true in every case, so init always shows and wires ImportButton.
		/// </summary>
		public bool CanImport
		{
			get
			{
				return true;
			}
		}

		public PuzzleSlug Selected { get; private set; }
		public PuzzleSlug Highlighted { get; private set; }

		bool initialized = false;
		/// <summary>
		/// Works with lastClickSlug to detect a double click in onClick.
		/// </summary>
		float lastClickTime;
		PuzzleSlug lastClickSlug;
		Coroutine completeFxCoroutine;

		void init()
		{
			if (!initialized)
			{
				if (XDebug.Verify(DescriptionText != null))
				{
					DescriptionText.text = Localization.Get("PuzzleRules");
				}

				if (XDebug.Verify(ScrollList != null && ScrollList.Content != null))
				{
					ScrollList.OnClick = onClick;
				}

				ProxyButton.VerifySetButtonClickHandler(OKButton, ClickOk);

				if (CanImport)
				{
					ProxyButton.VerifySetButtonActive(ImportButton, true);
					ProxyButton.VerifySetButtonClickHandler(ImportButton, ClickImport);
				}
				else
				{
					ProxyButton.VerifySetButtonActive(ImportButton, false);
				}

				ProxyButton.VerifySetButtonActive(BackButton, false);

				initialized = true;
			}
		}

		public override void Show(bool immediate = false, object param = null)
		{
			ScrollList.Interactable = true;

			init();

			initSlugs(param);

			base.Show(immediate, param);
		}

		public override void Hide(bool immediate = false)
		{
			ScrollList.Interactable = false;

			base.Hide(immediate);
		}

		void Update()
		{
			if (InputController.IsShiftModifier && Input.GetKeyUp(KeyCode.P))
			{
				ClickImport();
			}
		}

		void popPanel()
		{
			if (MainMenu2.IsInstantiated)
			{
				MainMenu2.Instance.PopPanel(EPanel.Puzzle);
			}
		}

		void initSlugs(object param)
		{
			if (!XDebug.Verify(ScrollList != null && ScrollList.Content != null))
			{
				return;
			}

			ScrollList.ClearItems();

			HashSet<GUID> set = new HashSet<GUID>();

			PuzzleSlug initSlug = null;
			PuzzleSlug lastSlug = null;
			GUID defaultChooseGuid = GUID.Invalid;

			// param, when given, must be a GUID naming the puzzle to preselect.
			if (param != null)
			{
				if (XDebug.Verify(param is GUID))
				{
					defaultChooseGuid = (GUID)param;
				}
			}

			int idx = 0;
			foreach (PuzzleData data in WorldDatabase.PuzzleDatabase.Data)
			{
				if (!set.Contains(data.guid))
				{
					set.Add(data.guid);

					// idx counts only first occurrences, so item indices stay contiguous after
					// duplicate GUIDs are skipped.
					PuzzleSlug slug = ScrollList.AddItem(data.name, idx, true) as PuzzleSlug;

					if (XDebug.Verify(slug != null))
					{
						bool unlocked = Puzzle.IsUnlocked(ClientController.Instance.PuzzleProgress, data.guid);
						bool completed = Puzzle.IsCompleted(ClientController.Instance.PuzzleProgress, data.guid);
						slug.Init(this, data, unlocked, completed);
						if (ClientController.Instance.PuzzleCompleted.Contains(data.guid))
						{
							if (XDebug.Verify(CompleteFx != null))
							{
								this.SafeStartCoroutine(ref completeFxCoroutine, completeFx(slug));
							}
						}
						// A param GUID matching this puzzle wins. Without a param, the first
						// unlocked, incomplete puzzle is chosen, and if nothing matches the last
						// slug is used. Example: P1 completed, P2 unlocked and incomplete, P3
						// locked gives P2; P1 and P2 both completed gives P2 as the last slug.
						if (defaultChooseGuid != GUID.Invalid)
						{
							if (defaultChooseGuid == data.guid)
							{
								initSlug = slug;
							}
						}
						else
						{
							if (unlocked && !completed && initSlug == null)
							{
								initSlug = slug;
							}
						}
						lastSlug = slug;
					}

					idx++;
				}
			}

			// Any hover left from an earlier opening is cleared before the initial selection.
			highlight(null);
			select(initSlug != null ? initSlug : lastSlug);

			if (Selected != null)
			{
				ScrollList.ScrollIntoView(Selected, ScrollVelocity, null);
			}
		}

		void updateDescription(PuzzleSlug slug)
		{
			if (!XDebug.Verify(slug != null && slug.Data != null))
			{
				return;
			}

			if (XDebug.Verify(DescriptionText != null))
			{
				string name = Localization.Get(slug.Data.name);
				string description = Localization.GetFormatted(slug.Data.name + "desc", name);
				DescriptionText.text = description;
			}

			if (XDebug.Verify(RewardImage != null && RewardText != null && RewardContainer != null))
			{
				// Gold rewards are summed, so rewards of 50 and 25 show "75". The container shows
				// while the puzzle is incomplete, and the check mark shows once it is complete.
				bool hasGold = false;

				if (slug.Data.Rewards != null)
				{
					int gold = 0;

					foreach (Rewards.Reward reward in slug.Data.Rewards)
					{
						if (reward.type == Rewards.Type.Gold)
						{
							gold += reward.value.iValue;
						}
					}

					if (gold >= 0)
					{
						RewardText.text = gold.ToString();
						hasGold = true;
					}
				}

				MonoBehaviourUtil.SetGameObjectActive(RewardContainer, hasGold && !slug.IsComplete);
				MonoBehaviourUtil.SetGameObjectActive(ClaimCheck, hasGold && slug.IsComplete);
			}
		}

		void highlight(PuzzleSlug slug)
		{
			// Locked slugs never take the highlight, and a selected slug keeps the Selected state
			// while hovered. When the highlight clears, the description falls back to the selected
			// puzzle.
			if (Highlighted == slug || (slug != null && slug.IsLocked))
			{
				return;
			}

			if (Highlighted != null)
			{
				Highlighted.State = Highlighted == Selected ? SlugState.Selected : SlugState.Normal;
			}

			Highlighted = slug;

			if (Highlighted != null)
			{
				Highlighted.State = Highlighted == Selected ? SlugState.Selected : SlugState.Highlighted;
				updateDescription(Highlighted);
			}
			else if (Selected != null)
			{
				updateDescription(Selected);
			}
		}

		public void OnPointerEnter(PuzzleSlug slug)
		{
			highlight(slug);
		}

		public void OnPointerExit(PuzzleSlug slug)
		{
			// Exits from slugs other than the highlighted one are ignored, so a late exit does not
			// clear a newer highlight.
			if (Highlighted == slug)
			{
				highlight(null);
			}
		}

		void select(PuzzleSlug slug)
		{
			// Locked slugs cannot be selected. The old selection drops to Highlighted if the
			// pointer is still on it and to Normal otherwise.
			if (Selected == slug || (slug != null && slug.IsLocked))
			{
				return;
			}

			if (Selected != null)
			{
				Selected.State = (Highlighted == Selected) ? SlugState.Highlighted : SlugState.Normal;
			}

			Selected = slug;

			if (Selected != null)
			{
				Selected.State = SlugState.Selected;
				updateDescription(Selected);
			}

			if (XDebug.Verify(OKButton != null))
			{
				OKButton.Instance.Interactable = !slug.IsLocked;
			}
		}

		void onClick(XScrollListItem item)
		{
			if (!XDebug.Verify(item != null))
			{
				return;
			}

			PuzzleSlug slug = item as PuzzleSlug;

			if (!XDebug.Verify(slug != null))
			{
				return;
			}

			// A second click on the same unlocked slug within DoublePressTimeSensitivity seconds
			// starts the puzzle directly. Any other click records the slug and the time, then
			// selects the slug.
			if (Time.time - lastClickTime < InputNormalizer.DoublePressTimeSensitivity &&
				lastClickSlug == slug &&
				!slug.IsLocked)
			{
				if (XDebug.Verify(slug.Guid != GUID.Invalid))
				{
					startPuzzle(slug.Guid);
					return;
				}
			}

			lastClickSlug = slug;
			lastClickTime = Time.time;
			select(slug);
		}

		void ClickOk()
		{
			if (!XDebug.Verify(Selected != null && Selected.Guid != GUID.Invalid))
			{
				return;
			}

			startPuzzle(Selected.Guid);
		}

		void ClickImport()
		{
			SGame sgame;
			// Import either returns an error message, which is shown in a dialog, or fills sgame,
			// which starts a puzzle game when it is non-null.
			string errorMessage = SGame.Import(out sgame);

			if (!string.IsNullOrEmpty(errorMessage))
			{
				GameDialog.ShowOk(errorMessage);
			}
			else if (sgame != null)
			{
				ClientController.Instance.BeginPuzzleGame(sgame);
			}
		}

		void ClickBack()
		{
			popPanel();
		}

		void startPuzzle(GUID puzzleGuid)
		{
			// The puzzle starts only when the warning callback passes true, and input then stays
			// off. PuzzleCompleted is emptied before the game begins.
			ShowCoinLimitWarningIfNeeded(puzzleGuid, MainMenu2.Instance.LoadInPanelParent, continueAnyway =>
				{
					if (continueAnyway)
					{
						Interactable = false;
						if (XDebug.Verify(ClientController.IsInstantiated))
						{
							ClientController.Instance.PuzzleCompleted.Clear();
							ClientController.Instance.BeginPuzzleGame(puzzleGuid);
						}
					}
				});
		}

		public static void ShowCoinLimitWarningIfNeeded(GUID puzzleGuid, Transform parent, System.Action<bool> callback)
		{
			int gold = 0;
			// An unknown GUID leaves gold at 0 for CoinLimitWarning.ShowIfNeeded.
			if (WorldDatabase.Instance.puzzledb.byguid.TryGetValue(puzzleGuid, out PuzzleData puzzle))
			{
				gold = CoinLimitWarning.CalculateGoldRewardMax(puzzle?.Rewards);
			}
			CoinLimitWarning.ShowIfNeeded(gold, parent, callback);
		}

		System.Collections.IEnumerator completeFx(PuzzleSlug slug)
		{
			yield return new WaitForSeconds(0.25f);

			// Runs 0.25 seconds after the list is built and does nothing if the panel is no longer
			// active or the slug was destroyed. The effect is parented to the slug and uses the
			// slug as its source.
			if (!IsActive() || slug == null)
			{
				yield break;
			}

			FxRoot fx = FxRoot.CreateFromPrefab(CompleteFx);

			if (fx != null)
			{
				fx.transform.SetParent(slug.transform);
				FxParams fxparams = new FxParams();
				fxparams.Source = new FxEntity(slug.gameObject);
				fx.Initialize(fxparams);
				fx.StartFx();
			}
		}
	}
}
