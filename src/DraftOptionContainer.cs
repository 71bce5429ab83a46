/*
 * Lays out one draft round as stacks of editor cards, where each stack holds an option's card
 * first and any booster variants fanned around it. Show works out whether the options are path or
 * power cards and sets the instructions. It then calls Clear, whose coroutine flies the old cards
 * out before the show coroutine flies new ones from Entry to their targets. Picks come from a
 * right click, from the Begin button in display-only mode, or from dragging a clone onto the
 * Draft's picks drop target; each route raises Draft.PendingPicks before Draft.SendPick releases
 * it. currentOptions is the shared state, and a stack's position in it is the option index sent to
 * Draft.
 */
namespace BrisaTec.Ccg
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;
	using UnityEngine;
	using Util;
	using TMPro;

	/// <summary>
	/// Receives the pointer and drag callbacks of every card whose container is set to this
	/// instance, through IEditorCardContainer.
	/// </summary>
	public class DraftOptionContainer : MonoBehaviour, IEditorCardContainer
	{
		/// <summary>
		/// True from a left-button OnBeginDrag until OnEndDrag resets the clone to null.
		/// </summary>
		public bool IsDraggingCard => draggingCard != null;

		public Vector3 CardScale => cardScale;

		public ParticleSystem NewCardVfx => null;

		public SettingsController.FilterView FilterView => SettingsController.FilterView.Default;

		/// <summary>
		/// Set by Show when any option's first GUID is a path card; it can be true together with
		/// IsPower, which selects the combined instructions.
		/// </summary>
		public bool IsPath { get; private set; }

		public bool IsPower { get; private set; }

		public bool DisplayOnly { get; private set; }

		/// <summary>
		/// Slots for regular options; show indexes this by option position and stops if there are
		/// fewer slots than options.
		/// </summary>
		public Transform[] CardTargets = new Transform[6];

		/// <summary>
		/// Used instead of CardTargets when any option is a path or power card.
		/// </summary>
		public Transform[] PathTargets = new Transform[3];

		public Transform Entry;

		/// <summary>
		/// Wait after launching each option's entry flight, keyed by option index; a missing or
		/// non-positive entry means the next card launches at once.
		/// </summary>
		public float[] EntryDelay = new float[5];

		public float EntryFlight = 0.35f;

		public Transform Exit;

		public float ExitAttackDelay = 0.3f;

		/// <summary>
		/// Order in which clear flies top cards out, as indexes into the list of top cards; every
		/// value used must be below the number of options that were shown.
		/// </summary>
		public int[] CardExitOrder = new int[] {2, 1, 0, 5, 4, 3};

		/// <summary>
		/// Wait after each exit step, keyed by step rather than by option.
		/// </summary>
		public float[] CardExitDelay = new float[] {0.1f, 0.1f, 0.25f, 0.1f, 0.1f, 0f};

		/// <summary>
		/// Used in place of CardExitOrder when the cleared cards are path cards.
		/// </summary>
		public int[] PathPowerExitOrder = new int[] {2, 1, 0, 5, 4, 3};

		public float[] PathPowerExitDelay = new float[] {0.1f, 0.1f, 0.25f, 0.1f, 0.1f, 0f};

		/// <summary>
		/// Option visiting order for the pick-all sweep; steps beyond its length fall back to the
		/// step index itself.
		/// </summary>
		public int[] SelectAllOrder = new int[] {2, 1, 0, 5, 4, 3};

		public float[] SelectAllDelay = new float[] {0.1f, 0.1f, 0.25f, 0.1f, 0.1f, 0f};

		public float ExitFlight = 0.4f;

		/// <summary>
		/// Final pause after the exit flights, before the Clear callback runs.
		/// </summary>
		public float ExitReleaseDelay = 0.2f;

		public Draft Draft;

		public ProxyButton BeginButton;

		public GameObject ColorWeightPanel;

		/// <summary>
		/// Indexed by mana type ordinal; also used as the effect target for cull and boost cards by
		/// their burn value.
		/// </summary>
		public Text[] ColorWeightLabels;

		public MouseOver[] ColorWeightMouseOvers;

		public TextMeshProUGUI Instructions;

		public TextMeshProUGUI Round;

		public Transform[] DragGuides;

		/// <summary>
		/// Duration of the move toward or away from the camera on select and unselect.
		/// </summary>
		public float InteractableZoomSec;

		/// <summary>
		/// Distance a selected card moves toward the camera from its resting point.
		/// </summary>
		public float InteractableZoomDz;

		public ScreenSizeCanvasScaler CanvasScaler;

		/// <summary>
		/// Multiplied by the container's rect height to get cardScale.
		/// </summary>
		public float DefaultCardScale;

		/// <summary>
		/// Fan offset between stacked cards, in units of rect height; the scaled copy lives in
		/// boosterOffset.
		/// </summary>
		public Vector3 BoosterOffset = new Vector3(0.02f, 0.033f, 0.004f);

		/// <summary>
		/// Pause between animating each card of a picked stack.
		/// </summary>
		public float BoosterDelay = 0.1f;

		public float SendPickDelay = 0.1f;

		public FxRoot DraftBoostFx;

		public FxRoot DraftCullFx;

		private Dangly dangly;

		/// <summary>
		/// One list per shown option, in option order. Element 0 is the card created in show, and
		/// boosters are appended after its entry flight lands. findIndex, getTop and setPicked all
		/// rely on this layout.
		/// </summary>
		private List<List<BaseEditorCard>> currentOptions = new List<List<BaseEditorCard>>();

		/// <summary>
		/// Non-null exactly while this container is subscribed to the global pointer-down event;
		/// Select keeps the two in step.
		/// </summary>
		private BaseEditorCard selectedCard;

		/// <summary>
		/// Option card that started the current drag; drag callbacks for any other card are
		/// ignored.
		/// </summary>
		private BaseEditorCard sourceDraggingCard;

		/// <summary>
		/// Clone made by beginPick that follows the pointer during a drag.
		/// </summary>
		private BaseEditorCard draggingCard;

		private Vector3 cardScale = Vector3.one;

		/// <summary>
		/// Holds Vector3.one until OnRectTransformDimensionsChange scales BoosterOffset by the rect
		/// height.
		/// </summary>
		private Vector3 boosterOffset = Vector3.one;

		private Coroutine animateBeginCoroutine;

		/// <summary>
		/// Negative infinity, so the first left click can never count as the second half of a
		/// double click.
		/// </summary>
		private float lastClickTime = float.NegativeInfinity;

		/// <summary>
		/// Each options entry is a GUID list whose first GUID is the option card and whose rest are
		/// booster variants. currentPicks is a bitmask of already picked option indexes, and
		/// concurrentPicks is the count shown in the instructions.
		/// </summary>
		public void Show(List<List<GUID>> options, uint currentPicks, int concurrentPicks, int[] colorWeights, bool displayOnly)
		{
			DisplayOnly = displayOnly;
			IsPath = IsPower = false;

			if (XDebug.Verify(BeginButton != null))
			{
				BeginButton.SetGameObjectActive(false);
				BeginButton.Text = Localization.Get("DraftBegin");
			}

			if (XDebug.Verify(options != null))
			{
				foreach (List<GUID> iter in options)
				{
					// A null or empty option becomes GUID.Invalid and is skipped when detecting
					// path or power types.
					var guid = XDebug.Verify(iter != null && iter.Count > 0) ? iter[0] : GUID.Invalid;

					if (XDebug.Verify(guid != BrisaTec.GUID.Invalid))
					{
						var card = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
						
						if (XDebug.Verify(card != null))
						{
							if (card.type == CardType.Path)
								IsPath = true;
							if (card.type == CardType.Power)
								IsPower = true;
						}
					}
				}
			}

			if (IsPath || IsPower && XDebug.Verify(ColorWeightPanel != null))
			{
				ColorWeightPanel.SetGameObjectActive(false);
			}

			if (XDebug.Verify(Instructions != null))
			{
				if (IsPath && IsPower)
				{
					Instructions.text = Localization.GetFormatted("DraftPathsAndPowers");
				}
				else if (IsPath)
				{
					Instructions.text = Localization.GetFormatted("DraftPickPath");
				}
				else if (IsPower)
				{
					Instructions.text = Localization.GetFormatted("DraftPickPower");
				}
				else
				{
					// concurrentPicks fills the placeholder of the regular instructions text.
					Instructions.text = Localization.GetFormatted("DraftPickNCards", concurrentPicks);
				}
			}

			// Drops any zoom target and pending double click left over from the previous round's
			// cards.
			Draft.ZoomCandidate = null;
			lastClickTime = float.NegativeInfinity;
			// The new cards are built only in Clear's callback, after the old ones have flown out;
			// the Draft argument the callback receives is ignored.
			Clear(draft => StartCoroutine(show(IsPath || IsPower, options, currentPicks, concurrentPicks, colorWeights)));
		}

		/// <summary>
		/// Starts the exit animation; action, if not null, is called with Draft only after the
		/// flights and ExitReleaseDelay have finished.
		/// </summary>
		public void Clear(Action<Draft> action)
		{
			StartCoroutine(clear(action));
		}

		private IEnumerator clear(Action<Draft> action)
		{
			var wasPathOrPower = false;
			var clearlist = new List<BaseEditorCard>();

			// Every card is made non-interactive and set to disappear. Top cards are kept for the
			// exit flight, while boosters fade out on the spot.
			foreach (var iter in currentOptions)
			{
				if (XDebug.Verify(iter != null))
				{
					for (var ii = 0; ii < iter.Count; ii++)
					{
						var card = iter[ii];

						setInteractable(card, false);
						card.SetState(BaseEditorCard.State.Disappear);
						wasPathOrPower = card.CardData.UsePathCard;

						if (ii == 0)
						{
							clearlist.Add(card);
						}
						else
						{
							fadeAndDestroy(card);
						}
					}
				}
			}
			// Emptied before the waits, so findIndex and getTop no longer find the departing cards
			// while they animate.
			currentOptions.Clear();
			yield return new WaitForSeconds(ExitAttackDelay);

			if (clearlist.Count > 0)
			{
				// wasPathOrPower, as left by the last card visited above, chooses which exit order
				// and delays are used.
				int[] exitOrder = wasPathOrPower ? PathPowerExitOrder : CardExitOrder;
				var exitDelay = wasPathOrPower ? PathPowerExitDelay : CardExitDelay;

				if (XDebug.Verify(exitOrder != null && exitOrder.Length >= clearlist.Count))
				{
					for (var ii = 0; ii < clearlist.Count; ii++)
					{
						// The order indexes top cards rather than options; with the default order,
						// step 0 flies clearlist[2], the third option's card.
						var card = clearlist[exitOrder[ii]];

						if (XDebug.Verify(Exit != null) &&
							card != null && card.gameObject != null)
						{
							// Draws the flying card above the overlay layer.
							CcgUtil.SetLayerRecursively(card.gameObject, Layers.AboveOverlay);

							// The card is destroyed when it reaches the Exit pose.
							AnimPath.Animate(card.gameObject,
								new[] { new AnimPath.Node(Exit.position, Exit.rotation, ExitFlight) },
								() => Destroy(card.gameObject));

							if (exitDelay != null &&
								ii < exitDelay.Length && exitDelay[ii] > 0f)
							{
								yield return new WaitForSeconds(exitDelay[ii]);
							}
						}
					}
				}
			}

			yield return new WaitForSeconds(ExitReleaseDelay);
			if (action != null)
				action(Draft);
		}

		/// <summary>
		/// Draft.Round is zero-based, so round 0 of 3 target rounds shows as 1/3.
		/// </summary>
		private void updateRound()
		{
			if (XDebug.Verify(Round != null))
			{
				Round.text = string.Format("{0}/{1}", Draft.Round + 1, Draft.TargetRounds);
			}
		}

		private IEnumerator show(bool usePathCards, List<List<GUID>> options, uint currentPicks, int concurrentPicks, int[] colorWeights)
		{
			// Pause before the first card launches, so the entry animation starts smoothly.
			yield return new WaitForSeconds(0.1f); // pause for smooth animation at start

			if (options != null)
			{
				// Path and power rounds use the three path slots, and other rounds use the six
				// card slots.
				var targets = usePathCards ? PathTargets : CardTargets;

				if (!XDebug.Verify(targets != null && targets.Length >= options.Count))
					yield break;

				for (var ii = 0; ii < options.Count; ii++)
				{
					var guidlist = options[ii];
					var guid = guidlist != null && guidlist.Count > 0 ? guidlist[0] : GUID.Invalid;

					if (XDebug.Verify(guid != BrisaTec.GUID.Invalid))
					{
						var target = targets[ii];
						var targetTransform = target.transform;
						// The card is parented to its slot, so a zero local position places it at
						// the slot's origin.
						var card = instantiateCard(guid, targetTransform);

						if (XDebug.Verify(card != null))
						{
							// For the option card, BoosterGuid is the option's own GUID; the pick
							// routines read it back to look up card data for each stacked card.
							card.BoosterGuid = guid;
							card.SetState(BaseEditorCard.State.Appear);

							CcgUtil.SetLayerRecursively(card.gameObject, Layers.AboveOverlay);
							card.transform.localPosition = Vector3.zero;
							card.transform.localScale = CardScale;
							card.InteractableHighlight.sortingOrder = 1;

							var tutorial = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(guid);
							card.info = new EditorCardInfo(guid, 1, true, tutorial);
							card.Setup(false, true);
							var editorCard = card as EditorCard;
							if (editorCard != null)
							{
								editorCard.HideCount();
							}
							card.container = this;
							// An entry is added only when a card is created, so its position here
							// equals ii only while no earlier option was skipped.
							currentOptions.Add(new List<BaseEditorCard>() { card });

							card.SetInteractable(false); // enabled in setPicked after entry animation

							if (XDebug.Verify(Entry != null))
							{
								card.transform.position = Entry.position;
								card.transform.rotation = Entry.rotation;
								// Copies of the loop values for the completion lambda, since a
								// for-loop variable is shared across iterations and would
								// otherwise be read after it has changed.
								var index = ii;
								var done = index == options.Count - 1;
								// The option card flies to stack slot 0; with three GUIDs, for
								// example, it lands at -boosterOffset and the boosters take the
								// centre and the right.
								var scaledPosition = targetTransform.TransformPoint(getTargetOffset(0, guidlist.Count));

								AnimPath.Animate(card.gameObject,
									new[] { new AnimPath.Node(scaledPosition, targetTransform.rotation, EntryFlight) }, () =>
								{
									CcgUtil.SetLayerRecursively(card.gameObject, Layers.Default);

									card.SetState(BaseEditorCard.State.Idle);
									// Boosters are created only after the option card lands, so
									// they appear in place without an entry flight.
									instantiateBoosters(index, guidlist, targetTransform);
									// Tests this option's bit; currentPicks 0b101, for example,
									// marks options 0 and 2 as already picked.
									var picked = ((currentPicks & (1u << index)) != 0u);
									setPicked(index, picked);

									// Only the last option's landing shows the Begin button or the
									// colour weights, and updates the round label.
									if (done)
									{
										if (DisplayOnly)
										{
											if (XDebug.Verify(BeginButton != null))
											{
												BeginButton.SetGameObjectActive(true);
												BeginButton.SetButtonClickHandler(clickBegin);
											}
										}
										else
										{
											if (XDebug.Verify(ColorWeightPanel != null))
											{
												ColorWeightPanel.SetGameObjectActive(true);
											}
											UpdateColorWeights(colorWeights);
										}

										updateRound();
									}
								});

								if (EntryDelay != null &&
									ii < EntryDelay.Length && EntryDelay[ii] > 0f)
								{
									yield return new WaitForSeconds(EntryDelay[ii]);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Starts at 1 because element 0 is the option card already created. Each listed GUID is
		/// resolved to its variant for display, while BoosterGuid keeps the listed GUID for the
		/// pick.
		/// </summary>
		private void instantiateBoosters(int index, List<GUID> guidlist, Transform target)
		{
			if (XDebug.Verify(guidlist != null && target != null))
			{
				for (var ii = 1; ii < guidlist.Count; ii++)
				{
					var booster = MTSingleton<CardDatabase>.Instance.GetCardDataVariant(guidlist[ii]);

					if (XDebug.Verify(booster != GUID.Invalid))
					{
						var card = instantiateCard(booster, target);

						if (XDebug.Verify(card != null))
						{
							card.BoosterGuid = guidlist[ii];
							card.SetState(BaseEditorCard.State.Idle);

							CcgUtil.SetLayerRecursively(card.gameObject, Layers.Default);
							// Places booster ii at its fan position within the stack, next to the
							// option card.
							card.transform.localPosition = getTargetOffset(ii, guidlist.Count);
							card.transform.localScale = CardScale;
							card.InteractableHighlight.sortingOrder = 1;

							var tutorial = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(booster);
							card.info = new EditorCardInfo(booster, 1, true, tutorial);
							card.Setup(false, true);
							card.SetInteractable(false); // enabled in setPicked after entry animation

							var editorCard = card as EditorCard;
							if (editorCard != null)
							{
								editorCard.HideCount();
							}

							card.container = this;

							// Appends the booster to its option's stack, so picking, clearing and
							// resizing handle it together with the option card.
							if (XDebug.Verify(currentOptions != null && index < currentOptions.Count))
							{
								var cardList = currentOptions[index];
								if (XDebug.Verify(cardList != null))
								{
									cardList.Add(card);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Example: for a stack of 3, index 0 returns -boosterOffset, index 2 returns
		/// +boosterOffset, and index 1 returns zero. A stack of 2 uses half offsets. Any other
		/// count, including 0, logs a warning and centres the card.
		/// </summary>
		private Vector3 getTargetOffset(int index, int count)
		{
			switch (count)
			{
				case 1: return Vector3.zero;
				case 2: // Left, Right
					if (index == 0) return -boosterOffset * 0.5f;
					else return boosterOffset * 0.5f;
				case 3: // Left, Center, Right
					if (index == 0) return -boosterOffset;
					else if (index == 2) return boosterOffset;
					else return Vector3.zero;
				default:
					XDebug.LogWarning("Unexpected guidlist count");
					return Vector3.zero;
			}
		}

		/// <summary>
		/// Sets each label to its weight and sets the hover hint to the weight and its share of the
		/// total; with weights {3, 1}, for example, the hints show 75 and 25 percent.
		/// </summary>
		public void UpdateColorWeights(int[] colorWeights)
		{
			if (XDebug.Verify(colorWeights != null && ColorWeightLabels != null))
			{
				var totalWeight = 0;
				foreach (int weight in colorWeights)
				{
					totalWeight += weight;
				}
				// Stops at the shorter of the weights and the labels.
				for (var ii = 0; ii < colorWeights.Length && ii < ColorWeightLabels.Length; ++ii)
				{
					if (XDebug.Verify(ColorWeightLabels[ii] != null))
					{
						ColorWeightLabels[ii].text = colorWeights[ii].ToString();

						// Requiring a positive total avoids dividing by zero; with all weights
						// zero, the labels update but the hints are left as they were.
						if (XDebug.Verify(ColorWeightMouseOvers != null &&
							ColorWeightMouseOvers[ii] != null &&
							totalWeight > 0))
						{
							// The hint key comes from the ManaType name at this index, so the
							// label order must follow the ManaType order.
							var localKey = "Hint_ColorWeight" + ((ManaType)ii).ToString();
							int percent = (int)((float)(colorWeights[ii] / (double)totalWeight * 100d)).Round();
							ColorWeightMouseOvers[ii].MouseOverString = Localization.GetFormatted(localKey,
								colorWeights[ii], percent);
						}
					}
				}
			}
		}

		#region PickAllButton
		/// <summary>
		/// Only acts in display-only mode. It disables the Begin button so it can't be pressed
		/// again, then starts the pick-all sweep.
		/// </summary>
		private void clickBegin()
		{
			if (!XDebug.Verify(DisplayOnly))
				return;

			ProxyButton.VerifySetButtonInteractable(BeginButton, false);
			this.SafeStartSingleCoroutine(ref animateBeginCoroutine, animatePickAll());
			Draft.CheckDraftDone();
		}

		/// <summary>
		/// Raises one pending pick for the whole sweep and animates each option card without
		/// sending. The single SendPick with GUID.Invalid and -1 at the end releases that pending
		/// pick.
		/// </summary>
		private IEnumerator animatePickAll()
		{
			Draft.PendingPicks++;

			int[] order = SelectAllOrder;
			var delay = SelectAllDelay;

			if (XDebug.Verify(currentOptions != null))
			{
				for (var ii = 0; ii < currentOptions.Count; ii++)
				{
					var index = order != null && ii < order.Length ? order[ii] : ii;
					// The index taken from SelectAllOrder must be within currentOptions; the
					// default order needs six options.
					var optionslist = currentOptions[index];

					if (XDebug.Verify(optionslist != null && optionslist.Count > 0))
					{
						// Send top only
						var card = optionslist[0];
						if (XDebug.Verify(card != null))
						{
							animatePick(card, false);
						}
					}

					if (delay != null && ii < delay.Length)
					{
						// Waits after every step that has a delay entry, even when it is zero.
						yield return new WaitForSeconds(delay[ii]);
					}
				}
			}
			Draft.SendPick(GUID.Invalid, -1); // subtracts from Draft.PendingPicks
		}

		/// <summary>
		/// Returns null when the database has no data for the GUID. Path cards use the path prefab
		/// with its lock plate hidden, and other cards use a full-art or regular editor card.
		/// </summary>
		private BaseEditorCard instantiateCard(GUID cardGuid, Transform parent)
		{
			var card = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
			if (!XDebug.Verify(card != null))
			{
				return null;
			}

			if (card.UsePathCard) // check before check IsFullArt since path and power cards may also be FullArt
			{
				var editorCard = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard, parent);
				editorCard.ShowLockPlate(false);
				return editorCard;
			}
			else
			{
				var editorCard = EditorCard.InstantiateEditorCard(card.IsFullArt, parent);
				editorCard.HideCount();

				// Use the same card back that base game deck editor uses for the initial card back
				if (GlobalSingleton<ClientController>.IsInstantiated)
				{
					editorCard.SetupCardback(GlobalSingleton<ClientController>.Instance.FavoriteCardback);
				}

				return editorCard;
			}
		}

		/// <summary>
		/// Event-type cards are treated as cull or boost picks: they play an effect instead of
		/// moving their stack to the picks.
		/// </summary>
		private bool isCullOrBoostCard(BaseEditorCard card)
		{
			return card != null && card.CardData.type == CardType.Event;
		}
		#endregion

		#region HoverPick
		/// <summary>
		/// Matches any GUID in an option list, not only the first, and returns -1 when Draft has no
		/// options.
		/// </summary>
		private int findOption(GUID guid)
		{
			var options = Draft.CurrentOptions;
			if (options == null)
				return -1;

			return options.FindIndex(ii => ii != null && ii.IndexOf(guid) >= 0);
		}

		private bool canPick(BaseEditorCard card)
		{
			if (!Draft.CanPick)
				return false;

			if (findOption(card.Guid) < 0)
				return false;

			// Example: two picked bits plus one pending pick against ConcurrentPicks 3 gives 3 <
			// 3, which is false, so no further pick is allowed.
			return ((BitMath.CountSetBits(Draft.CurrentPicks) + Draft.PendingPicks) < Draft.ConcurrentPicks);
		}

		// Called from right click
		private void AnimatePick(BaseEditorCard card)
		{
			// Redirect options to their top cards
			var top = getTop(card);
			// getTop returns null for a card no longer held in currentOptions; a booster is
			// redirected to its stack's option card, which is then selected.
			if (top == null)
				return;

			if (top != card)
			{
				card = top;
				Select(card);
			}

			if (canPick(card))
			{
				// Raised before the animation so that a second click meanwhile is counted in
				// canPick; it is rolled back when the card has no stack.
				Draft.PendingPicks++;
				if (!animatePick(card, true))
				{
					Draft.PendingPicks--;
				}
			}
		}

		/// <summary>
		/// Matches option cards only, so a booster gives -1.
		/// </summary>
		private int findIndex(BaseEditorCard card)
		{
			return currentOptions.FindIndex(ii => ii != null && ii.Count > 0 && ii[0] == card);
		}

		/// <summary>
		/// Disabling also hides tooltips, clears the card-zoom modal state and removes the
		/// highlight, which moves the card back to rest and drops the zoom candidate.
		/// </summary>
		private void setInteractable(BaseEditorCard card, bool value)
		{
			if (value)
			{
				card.SetInteractable(true);
			}
			else
			{
				CardTooltipCollection.HideAll();
				card.ShowTooltipCollection(false);
				card.SetInteractable(false);
				ModalStates.Instance.Clear(ModalState.CardZoom);
				RemoveInteractableHighlight(card);
			}
		}

		/// <summary>
		/// Returns false only when the card is not the first card of any stack. Cull and boost
		/// cards send their pick through the effect callback whatever send is, and other cards run
		/// the slot animation.
		/// </summary>
		private bool animatePick(BaseEditorCard card, bool send)
		{
			setInteractable(card, false);

			var index = findIndex(card);
			if (!XDebug.Verify(index >= 0))
			{
				return false;
			}

			if (isCullOrBoostCard(card))
			{
				// The pick is sent at the effect's contact time.
				playCullOrBoostFx(card, () => Draft.SendPick(card.Guid, index));
			}
			else
			{
				StartCoroutine(animatePickSlot(card, index, send));
			}

			card.ShowLockPlate(true);
			return true;
		}

		/// <summary>
		/// Hands Draft a clone of each stacked card, one every BoosterDelay, together with that
		/// card's booster data. Draft later calls OnAnimatePickFinish to fade each moving clone.
		/// </summary>
		private IEnumerator animatePickSlot(BaseEditorCard top, int index, bool send)
		{
			if (!XDebug.Verify(currentOptions != null && index < currentOptions.Count))
				yield break;

			var cardsInSlot = currentOptions[index];
			// Stops when the stack has been cleared or no longer starts with this card.
			if (!XDebug.Verify(cardsInSlot != null && cardsInSlot.Count > 0 && cardsInSlot[0] == top))
				yield break;

			var topguid = top.Guid;
			for (var ii = 0; ii < cardsInSlot.Count; ++ii)
			{
				var card = cardsInSlot[ii];
				if (XDebug.Verify(card != null))
				{
					var guid = card.BoosterGuid;
					// Card data comes from BoosterGuid and is null when that GUID is invalid.
					var cardData = XDebug.Verify(guid != GUID.Invalid) ? MTSingleton<CardDatabase>.Instance.GetCardData(guid) : null;
					Draft.AnimatePick(beginPick(card), cardData, index);
				}
				yield return new WaitForSeconds(BoosterDelay);
			}

			// Only right-click picks send here; the pick-all sweep sends once at its end.
			if (send)
			{
				yield return new WaitForSeconds(SendPickDelay);
				Draft.SendPick(topguid, index); // subtracts from Draft.PendingPicks
			}
		}

		/// <summary>
		/// Picks the boost or cull effect by the card's Boost tag. With no prefab set, it runs
		/// action at once and returns 0; otherwise it delays action by the effect's contact time
		/// and returns that time.
		/// </summary>
		private float playCullOrBoostFx(BaseEditorCard card, Action action)
		{
			var fxPrefab = card.CardData.HasTag("Boost") ? DraftBoostFx : DraftCullFx;

			if (!XDebug.Verify(fxPrefab != null))
			{
				if (action != null)
					action();

				return 0f;
			}

			// The burn value indexes ColorWeightLabels to pick the effect's target label;
			// out-of-range values leave no target.
			var label = ColorWeightLabels != null && (int)card.CardData.burn < ColorWeightLabels.Length ?
				ColorWeightLabels[(int)card.CardData.burn] : null;
			var fxParams = new FxParams(card.gameObject, label != null ? label.gameObject : null, (int)card.CardData.burn);
			var fxRoot = FxRoot.PlayFromPrefab(fxPrefab, fxParams);

			if (action != null)
			{
				this.DoAfterDelay(fxRoot.ContactTime, action);
			}
			return fxRoot.ContactTime;
		}

		/// <summary>
		/// Show(0f, true) fades the card out, and the lerp-complete action destroys it once the
		/// fade finishes.
		/// </summary>
		private void fadeAndDestroy(BaseEditorCard card)
		{
			if (XDebug.Verify(card != null))
			{
				card.SetLerpCompleteAction(() => Destroy(card.gameObject));
				card.Show(0f, true);
			}
		}

		// Sent from draft at the right moment to destroy the card
		public void OnAnimatePickFinish(BaseEditorCard movingCard)
		{
			fadeAndDestroy(movingCard);
		}
		#endregion

		#region DragPick
		/// <summary>
		/// card is the option card and dragcard the clone that was dropped. A pending pick is
		/// raised before either branch sends.
		/// </summary>
		private void dragPick(BaseEditorCard card, BaseEditorCard dragcard)
		{
			RemoveInteractableHighlight(card);
			card.ShowLockPlate(true);

			var index = findIndex(card);
			if (!XDebug.Verify(index >= 0))
			{
				return;
			}

			Draft.PendingPicks++;

			if (isCullOrBoostCard(card))
			{
				// The effect plays from the clone. At contact the drop target is turned off, the
				// pick is sent and Draft checks whether drafting is done; the clone fades after
				// 0.1 seconds.
				playCullOrBoostFx(dragcard, () =>
				{
					Draft.DraftPicksContainer.SetDropTargetActive(false);
					Draft.SendPick(card.Guid, index);
					Draft.CheckDraftDone();
				});
				dragcard.DoAfterDelay(0.1f, () => fadeAndDestroy(dragcard));
			}
			else
			{
				Draft.DraftPicksContainer.SetDropTargetActive(false);
				// The clone fades and is destroyed before the stack is moved into the picks
				// container.
				dragcard.SetLerpCompleteAction(() =>
				{
					Destroy(dragcard.gameObject);
					dragPickSlot(card, index);
				});
				dragcard.Show(0f, true);
			}
		}

		/// <summary>
		/// Unlike the right-click path, the option's own cards, not clones, are passed to the picks
		/// container and the histogram, then grayed and made non-interactive before the pick is
		/// sent.
		/// </summary>
		private void dragPickSlot(BaseEditorCard top, int index)
		{
			if (!XDebug.Verify(top != null && currentOptions != null && index < currentOptions.Count))
			{
				return;
			}

			var cardsInSlot = currentOptions[index];
			if (!XDebug.Verify(cardsInSlot != null && cardsInSlot.Count > 0 && cardsInSlot[0] == top))
			{
				return;
			}

			for (var ii = 0; ii < cardsInSlot.Count; ++ii)
			{
				var card = cardsInSlot[ii];
				if (XDebug.Verify(card != null))
				{
					var cardData = card.BoosterGuid != GUID.Invalid ? MTSingleton<CardDatabase>.Instance.GetCardData(card.BoosterGuid) : null;
					Draft.DraftPicksContainer.Add(card, cardData);

					Draft.CardHistogram.Add(card);

					card.gameObject.layer = Layers.IgnoreRaycast;
					setInteractable(card, false);
					card.ForceGrayed = true;
				}
			}

			Draft.SendPick(top.Guid, index);
		}
		#endregion

		#region IEditorCardContainer
		public bool IsTouchDrag => false;

		public BaseEditorCard LastSelectedCard => null;

		public BaseEditorCard SelectedCard => selectedCard;

		/// <summary>
		/// Returns the inverse of the canvas scale factor, so a factor of 2 gives 0.5, and returns
		/// 1 when no scaler is set.
		/// </summary>
		public float GetCanvasScaleFactor()
		{
			var retval = 1f;

			if (CanvasScaler != null)
			{
				CanvasScaler.UpdateCanvasScaleFactor();
				retval = 1f / CanvasScaler.CanvasScaleFactor;
			}

			return retval;
		}

		/// <summary>
		/// No keyboard navigation between draft options.
		/// </summary>
		public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap)
		{
			return null;
		}

		public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap)
		{
			return null;
		}

		public bool IsFullyInView(BaseEditorCard card)
		{
			return true;
		}

		/// <summary>
		/// Reuses or adds a LerpToggleTransform. It starts from the current position and is
		/// switched on toward dest over time seconds.
		/// </summary>
		private void lerpPosition(BaseEditorCard card, Vector3 dest, float time)
		{
			var lerper = card.GetComponent<LerpToggleTransform>();
			if (lerper == null)
			{
				lerper = card.gameObject.AddComponent<LerpToggleTransform>();
			}
			lerper.PositionAffected = true;
			lerper.PositionOff = card.transform.position;
			lerper.PositionOn = dest;
			lerper.TransitionSec = time;
			lerper.ConversionProportion = 0f;
			lerper.IsOn = true;
		}

		/// <summary>
		/// Gives the card's position within its stack and the stack size. When the card is not
		/// found it returns false, with 0 and 1 as the defaults.
		/// </summary>
		private bool getIndexAndCount(BaseEditorCard card, out int index, out int count)
		{
			index = 0;
			count = 1;

			if (XDebug.Verify(currentOptions != null))
			{
				for (var ii = 0; ii < currentOptions.Count; ++ii)
				{
					var cardlist = currentOptions[ii];
					if (XDebug.Verify(cardlist != null))
					{
						for (var jj = 0; jj < cardlist.Count; ++jj)
						{
							if (cardlist[jj] == card)
							{
								index = jj;
								count = cardlist.Count;
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Moves the card from its resting fan position toward the camera by InteractableZoomDz,
		/// clamped horizontally so the moved card stays inside the viewport.
		/// </summary>
		private void selectAnimate(BaseEditorCard card)
		{
			int index, count;
			if (getIndexAndCount(card, out index, out count))
			{
				Vector3 scaledPosition = card.transform.parent.TransformPoint(getTargetOffset(index, count));
				Vector3 offsetPosition = (Camera.main.transform.position - scaledPosition).normalized;
				Vector3 zoomPosition = scaledPosition + offsetPosition * InteractableZoomDz;
				var cardPos = new CardPositioningParams();
				cardPos.CardZOffset = -0.5f;
				zoomPosition = ViewportClamp.Horizontal(zoomPosition, card.InteractableHighlight.transform.lossyScale, additionalScaleX:1, viewportPadding:cardPos.ViewportPaddingX);
				lerpPosition(card, zoomPosition, InteractableZoomSec);
			}
		}

		/// <summary>
		/// Lerps the card back to its resting fan position.
		/// </summary>
		private void unselectAnimate(BaseEditorCard card)
		{
			int index, count;
			if (getIndexAndCount(card, out index, out count))
			{
				Vector3 scaledPosition = card.transform.parent.TransformPoint(getTargetOffset(index, count));
				lerpPosition(card, scaledPosition, InteractableZoomSec);
			}
		}

		/// <summary>
		/// A picked option, outside display-only mode, is grayed, ignores raycasts and is
		/// non-interactive, with the lock plate only on its first card. Otherwise the option is
		/// restored: the first card is interactive only if canPick allows it, and boosters are
		/// interactive with a narrowed collider.
		/// </summary>
		private void setPicked(int index, bool value)
		{
			if (XDebug.Verify(currentOptions != null && index < currentOptions.Count))
			{
				var cardlist = currentOptions[index];
				if (XDebug.Verify(cardlist != null))
				{
					if (value && !DisplayOnly)
					{
						for (var ii = 0; ii < cardlist.Count; ++ii)
						{
							var card = cardlist[ii];
							if (XDebug.Verify(card != null))
							{
								card.gameObject.layer = Layers.IgnoreRaycast;
								card.ForceGrayed = true;
								setInteractable(card, false);

								card.ShowLockPlate(ii == 0);
							}
						}
					}
					else
					{
						for (var ii = 0; ii < cardlist.Count; ++ii)
						{
							var card = cardlist[ii];
							if (XDebug.Verify(card != null))
							{
								card.gameObject.layer = Layers.Default;
								card.ForceGrayed = false;

								if (ii == 0)
								{
									setInteractable(card, canPick(card));
								}
								else
								{
									setBoosterColliderExtents(card);
									setInteractable(card, true); // Boosters are always interactable (by design)
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Sets the collider height to 0.13, centred at y 0.6 in local units, and leaves x and z
		/// unchanged.
		/// </summary>
		private void setBoosterColliderExtents(BaseEditorCard card)
		{
			if (card != null &&
				card.Collider != null)
			{
				var size = card.Collider.size;
				size.y = 0.130f;
				card.Collider.size = size;

				var center = card.Collider.center;
				center.y = 0.6f;
				card.Collider.center = center;
			}
		}

		/// <summary>
		/// Only marks options as picked and never unmarks them; picked 0b100, for example, marks
		/// option 2.
		/// </summary>
		public void SetPicked(uint picked)
		{
			for (var ii = 0; ii < currentOptions.Count; ++ii)
			{
				if ((picked & (1 << ii)) != 0)
				{
					setPicked(ii, true);
				}
			}
		}

		/// <summary>
		/// Subscribes to the global pointer-down event when the selection goes from none to a card,
		/// and unsubscribes when it goes back to none. The previous card is released before the new
		/// one is set.
		/// </summary>
		private void Select(BaseEditorCard card)
		{
			// If we're not supposed to be able to unselect, bail
			if (ModalStates.Instance.IsSelectionDisabled())
				return;

			if (selectedCard != card)
			{
				// See if we leave an empty state with no selected cards
				if (selectedCard != null && card == null)
				{
					GlobalSingleton<InputController>.Instance.OnPointerDown -= OnPointerDown;
				}
				else if (selectedCard == null && card != null)
				{
					GlobalSingleton<InputController>.Instance.OnPointerDown += OnPointerDown;
				}

				if (selectedCard != null)
				{
					var lastSelectedCard = selectedCard;
					selectedCard = null;
					
					// Unfocus the indicator when deselecting
					lastSelectedCard.Unfocus();
					RemoveInteractableHighlight(lastSelectedCard);
				}

				selectedCard = card;
				
				// Select the new card
				if (selectedCard != null)
				{
					selectAnimate(selectedCard);
					selectedCard.Focus();
					// The adapter lets Draft zoom the selected card toward its ZoomTarget, and it
					// calls OnCardZoomEnd when the zoom changes.
					Draft.ZoomCandidate = new DraftOptionContainerZoomAdapter(this, card, Draft.ZoomTarget.transform, card.transform.parent, CardScale, this.OnCardZoomEnd);

					card.EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.SelectedHighlightColor);
				}
			}
		}

		/// <summary>
		/// Does nothing while the modal state disables selection.
		/// </summary>
		private void TryUnselect(BaseEditorCard card)
		{
			if (!ModalStates.Instance.IsSelectionDisabled())
			{
				Select(null);

				if (card != null)
				{
					RemoveInteractableHighlight(card);
				}
			}
		}

		/// <summary>
		/// React to a change in zoom state (i.e. the card was zoomed or unzoomed).
		/// Checks if the pointer is over a card or not. If the card is hovered over
		/// then the card is selected.
		/// </summary>
		/// <param name="zoom">Zoomed: true, otherwise false</param>
		public void OnCardZoomEnd(bool zoom)
		{
			if (!zoom)
			{
				selectCardUnderPointer();
			}
		}

		/// <summary>
		/// Check if the pointer is over a card and select it.
		/// </summary>
		protected void selectCardUnderPointer()
		{
			var card = FramePointerData.Current.GetPointerOverObject<EditorCard>();
			
			if (card != null)
			{
				// Pointer is over a card, make sure the card blongs to 'this'
				var candidate = card.GetComponent<EditorCard>();

				if (candidate != null && candidate.container == this)
				{
					// If pointing at the card that was last selected then preserve any zoom state,
					// else select the candidate card.
					if (SelectedCard == candidate)
					{
						SelectedCard.Focus();
					}
					else
					{
						Select(candidate);
					}
				}
			}
		}

		public void OnCardZoomBegin()
		{
			// Make sure the tooltip collection is hidden
			CardTooltipCollection.HideAll();
		}

		/// <summary>
		/// The original card stays in place, grayed and ignoring raycasts, while the returned clone
		/// draws above the overlay without interaction. Any LerpToggleTransform on the clone is
		/// removed so it cannot lerp the clone toward the original's positions.
		/// </summary>
		private BaseEditorCard beginPick(BaseEditorCard card)
		{
			CardTooltipCollection.HideAll();
			card.Unfocus();

			card.gameObject.layer = Layers.IgnoreRaycast;

			var clone = card.Clone();
			clone.ShowTooltipCollection(false); // Also prevents card tooltips from being added to recent feedback
			CcgUtil.SetLayerRecursively(clone.gameObject, Layers.AboveOverlay);
			clone.DisableInteractableHighlight();
			clone.SetInteractable(false);

			var lerper = clone.gameObject.GetComponent<LerpToggleTransform>();
			if (lerper != null)
			{
				Destroy(lerper);
			}

			card.ForceGrayed = true;

			return clone;
		}

		public bool IsSelectionEnabled()
		{
			// If we're not supposed to be able to unselect, bail
			if (ModalStates.Instance.IsSelectionDisabled())
			{
				return false;
			}

			return true;
		}
		#endregion

		#region Drag
		// Try to redirect the card to its top card
		private BaseEditorCard getTop(BaseEditorCard card)
		{
			if (currentOptions == null)
				return null;

			// Any card in a stack, booster or not, maps to the stack's first card.
			for (var ii = 0; ii < currentOptions.Count; ++ii)
			{
				var group = currentOptions[ii];
				if (group != null && group.IndexOf(card) >= 0)
				{
					return group[0];
				}
			}

			return null;
		}

		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
		{
			if (!IsSelectionEnabled())
			{
				// Setting pointerDrag to null cancels the drag in Unity's event system.
				eventData.pointerDrag = null;
				return;
			}

			// Redirect options to their top cards
			var top = getTop(card);
			if (top == null)
			{
				// Option has been picked; use eventData.pointerDrag = null to make the card undragggable
				eventData.pointerDrag = null;
				return;
			}

			if (top != card)
			{
				Select(top);
				// Moves the drag to the option card, so later drag events arrive for it.
				eventData.pointerDrag = top.gameObject;
				card = top;
			}

			// Only drag when left mouse button is down
			if (eventData.button == PointerEventData.InputButton.Left)
			{
				CardTooltipCollection.HideAll();
				ModalStates.Instance.Set(ModalState.CardDragging);
				// Any modal state change during the drag ends it through
				// OnModalStatesChangedWhileDragging.
				ModalStates.Instance.Changed += OnModalStatesChangedWhileDragging;

				if (!XDebug.Verify(dangly == null))
				{
					Destroy(dangly.gameObject);
				}

				draggingCard = beginPick(card);
				sourceDraggingCard = card;

				Draft.DraftPicksContainer.SetDropTargetActive(true);

				dangly = Instantiate<Dangly>(GlobalSingleton<GameDatabase>.Instance.prefabs.Dangly, transform, false);
				dangly.transform.rotation = Quaternion.LookRotation(Vector3.up, new Vector3(0, 0, -1));
				dangly.Init(draggingCard.transform, GlobalSingleton<GameDatabase>.Instance.uiData.EditorDanglyScaler);

				// The source card returns to rest while the clone follows the pointer.
				unselectAnimate(card);
			}
			else
			{
				eventData.pointerDrag = null;
			}
		}

		public void OnDrag(PointerEventData eventData, BaseEditorCard card)
		{
			if (sourceDraggingCard == card)
			{
				if (XDebug.Verify(draggingCard != null))
				{
					var cam = Camera.main;
					// Projects the pointer onto a plane through the clone that faces the
					// container's forward direction, keeping the clone at its depth.
					var plane = new Plane(transform.forward, draggingCard.transform.position);
					var ray = cam.ScreenPointToRay(new Vector3(eventData.position.x, eventData.position.y));
					var enter = 0.0f;
					plane.Raycast(ray, out enter);
					draggingCard.transform.position = ray.GetPoint(enter);

					// change the highlight depending on whether the pointer is over the drop target
					if (eventData.pointerCurrentRaycast.gameObject == Draft.DraftPicksContainer.DropTarget.gameObject)
						draggingCard.EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.CastingHighlightColor);
					else
						draggingCard.EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.SelectedHighlightColor);
				}
			}
		}

		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
		{
			OnEndDrag(eventData.pointerCurrentRaycast.gameObject, card);
		}

		private void OnEndDrag(GameObject raycastTarget, BaseEditorCard card)
		{
			if (sourceDraggingCard == card)
			{
				ModalStates.Instance.Changed -= OnModalStatesChangedWhileDragging;
				ModalStates.Instance.Clear(ModalState.CardDragging);

				if (draggingCard != null)
				{
					draggingCard.DisableInteractableHighlight();
				}

				// A pick needs both a drop on the picks drop target and a free pick slot;
				// otherwise the source card is restored and the clone is destroyed.
				if (raycastTarget == Draft.DraftPicksContainer.DropTarget.gameObject &&
					canPick(card))
				{
					dragPick(card, draggingCard);
				}
				else
				{
					card.gameObject.layer = Layers.Default;
					card.ForceGrayed = false;

					TryUnselect(card);

					if (XDebug.Verify(draggingCard != null))
					{
						Destroy(draggingCard.gameObject);
					}

					Draft.DraftPicksContainer.SetDropTargetActive(false);
				}

				// The drag state is reset after either branch.
				draggingCard = null;

				Destroy(dangly.gameObject);
				dangly = null;

				sourceDraggingCard = null;
			}
		}

		private void OnModalStatesChangedWhileDragging(object sender, ModalStateChangedArgs args)
		{
			OnEndDrag((GameObject)null, dangly.gameObject.GetComponent<BaseEditorCard>());
		}

		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
		{
			// No-op
		}

		public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
		{
			switch (eventData.button)
			{
				case PointerEventData.InputButton.Left:
					// Example: with a sensitivity of 0.3 seconds, clicks at 1.0 and 1.2 seconds
					// select the card and zoom it. The time is updated on every left click.
					if (Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity)
					{
						Select(card);

						var zoomCandidate = Draft.ZoomCandidate;
						if (zoomCandidate != null && zoomCandidate.CanBeZoomed())
						{
							zoomCandidate.Zoom();
						}
					}
					lastClickTime = Time.time;
					break;

				case PointerEventData.InputButton.Right:
					// A right click picks the option directly.
					AnimatePick(card);
					break;
			}
		}

		public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
		{
			// No-op
		}

		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
		{
			Select(card);
		}

		public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
		{
			TryUnselect(card);
		}

		public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
		{
			// No-op
		}

		public void OnScroll(PointerEventData eventData, BaseEditorCard card)
		{
			// No-op
		}

		/// <summary>
		/// Runs only while a card is selected. Outside a card zoom, a press whose physics hit is
		/// not the selected card's collider unselects it.
		/// </summary>
		private void OnPointerDown(object sender, EventArgs args)
		{
			// No longer hovering over any card, clear highlights
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && selectedCard != null)
			{
				if (FramePointerData.Current.GetMainCameraPhysicsRaycastHit().collider != selectedCard.Collider)
				{
					TryUnselect(selectedCard);
				}
			}
		}

		#region IInteractable
		/// <summary>
		/// Moves the card back to rest, hides tooltips, drops the zoom candidate and turns off the
		/// highlight.
		/// </summary>
		public void RemoveInteractableHighlight(BaseEditorCard card)
		{
			unselectAnimate(card);
			CardTooltipCollection.HideAll();
			Draft.ZoomCandidate = null;
			card.DisableInteractableHighlight();
		}

		public void OnUnzoomed(BaseEditorCard card)
		{
			// No-op
		}
		#endregion
		#endregion

		/// <summary>
		/// The interface's Select is a no-op; the container's own selection uses the private
		/// Select.
		/// </summary>
		void IEditorCardContainer.Select(BaseEditorCard card) { }
		public void SetLastSelectedCard(BaseEditorCard card) { }
		public void ScrollToTarget(BaseEditorCard card, bool instant = false) { }

		/// <summary>
		/// Unity calls this when the rect size changes. Card scale and booster offsets follow the
		/// rect height: with height 1000, for example, BoosterOffset (0.02, 0.033, 0.004) becomes
		/// (20, 33, 4). Every card shown is then rescaled and re-placed in its fan.
		/// </summary>
		protected void OnRectTransformDimensionsChange()
		{
			var height = GetComponent<RectTransform>().rect.height;
			var scale = DefaultCardScale * height;

			cardScale = new Vector3(scale, scale, scale);
			boosterOffset = BoosterOffset * height;

			foreach (var list in currentOptions)
			{
				if (XDebug.Verify(list != null))
				{
					for (var ii = 0; ii < list.Count; ++ii)
					{
						var card = list[ii];
						if (XDebug.Verify(card != null))
						{
							card.transform.localScale = CardScale;
							card.transform.localPosition = getTargetOffset(ii, list.Count);
						}
					}
				}
			}
		}
	}
}
