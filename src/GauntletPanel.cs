/*
 * Draws a gauntlet run from ClientController's GauntletState. It shows a scroll list with a draft
 * or edit-deck node at index 0 and one node per fight after it, plus action buttons, a rewards or
 * abandon button, an expiry countdown, escrowed gold and life pips. Show draws any cached state,
 * disables buttons and requests fresh state, and the reply reruns UpdateState only while this
 * panel is still the active modal. Every node and button click routes to StartGauntlet,
 * ContinueDraft, EditDeck, NextBattle, ContinueBattle or CollectReward, each of which disables the
 * buttons first. Draft and edit flows end in editDone, which checks the deck, and SendDeck, which
 * submits it to the server when logged in or applies it to the local profile in standalone mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class GauntletPanel : XBandPanel<GauntletPanel>
	{
		/// <summary>
		/// Flags handed to both deck editors opened from this panel, by edit and by draftDone.
		/// </summary>
		public static EditorSettings.EFlags EditorFlags =
			EditorSettings.EFlags.DraftFilter
			| EditorSettings.EFlags.DisallowImport
			| EditorSettings.EFlags.DisallowOverInclude;

public UnityEngine.UI.Text LevelText;
public UnityEngine.UI.Text InstructionText;
public UnityEngine.UI.Text CoinText;
public UnityEngine.UI.Text ExpireText;
public ProxyButton ButtonA;
public ProxyButton ButtonB;
public ProxyButton BackButton;
public XScrollList StagesScrollList;
/// <summary>
/// Rich-text size for the second, smaller part of a two-part button label.
/// </summary>
public int DetailTextSize = 48;
public Sprite LifePipFull;
public Sprite LifePipEmpty;
/// <summary>
/// Count of children named Pip0, Pip1 and Pip2 looked up under PipsPanel. A level with more lives
/// still shows at most three pips.
/// </summary>
private const int MaxNumPips = 3;
public GameObject LivesPanel;
public GameObject PipsPanel;
/// <summary>
/// Placeholder portraits for fights with no known opponent art. Indexes wrap modulo the length, so
/// any number of stages reuses the array in a cycle.
/// </summary>
public Texture2D[] UnknownAntagonistImage = new Texture2D[9];
/// <summary>
/// Passed to ScrollIntoView when the list focuses the current node.
/// </summary>
public float ScrollVelocity = 0.05f;
/// <summary>
/// Picture for node 0, the draft or edit-deck node.
/// </summary>
public Texture2D DraftImage;
public ProxyButton RewardsButton;

		override protected void Awake()
		{
			base.Awake();

			// Kept hidden until UpdateState knows the run's state and decides between collect, end
			// and abandon.
			ProxyButton.VerifySetButtonActive(RewardsButton, false);
			ProxyButton.VerifySetButtonActive(BackButton, false);
		}

		override protected void Start()
		{
			if (XDebug.Verify(StagesScrollList != null
				&& StagesScrollList.Content != null))
			{
				// Widens the list content to the panel width, keeping its height, before the base
				// class starts.
				StagesScrollList.Content.sizeDelta = new Vector2(this.Width, StagesScrollList.Content.sizeDelta.y);
			}

			base.Start();
		}

		/// <summary>
		/// Hides a pip when active is false; otherwise shows the full or empty sprite.
		/// </summary>
		private void SetupLifePip(GameObject pipObject, bool active, bool full)
		{
			pipObject.SetActive(active);
			if (active)
			{
				var image = pipObject.GetComponent<Image>();
				if (XDebug.Verify(image != null))
				{
					image.sprite = full ? LifePipFull : LifePipEmpty;
				}
			}
		}

		/// <summary>
		/// Example: textA "Enter", size 48 and textB "100" give "Enter
		/// &lt;size=48&gt;100&lt;/size&gt;", so the second part renders smaller.
		/// </summary>
		private string generateDoubleLineButtonText(string textA, string textB)
		{
			return string.Format("{0} <size={1}>{2}</size>", textA, this.DetailTextSize, textB);
		}

		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);

			// Cached state is drawn at once. The fetch below still runs, so the screen updates
			// again when the reply arrives.
			if (ClientController.Instance.HasGauntletState)
			{
				UpdateState();
			}
			else
			{
				// Temp: clear state while info is retrieved.
				MonoBehaviourUtil.SetGameObjectActive(this.ExpireText, false);
				MonoBehaviourUtil.SetGameObjectActive(this.LivesPanel, false);
				ProxyButton.VerifySetButtonActive(RewardsButton, false);

				// Placeholder texts for level 1 are shown until the real level is known.
				setupInstructionText(1);
			}

			// This runs after any UpdateState above, so buttons A and B stay disabled until the
			// reply's UpdateState sets them again.
			disableButtons();
			retrieveGauntletState();
		}

		// Refresh and update state without blanking out the current state.
		private void retrieveGauntletState()
		{
			// The instance is captured at request time. The callback redraws only if this panel is
			// still instantiated and is the active MainMenuLoadInPanel, so a late reply after
			// ClickBack does nothing.
			GauntletPanel capturedInstance = XBandPanel<GauntletPanel>.instance;
			ClientController.Instance.RetrieveGauntletState(() =>
				{
					if (XBandPanel<GauntletPanel>.IsInstantiated && ModalStates.Instance.IsActive(ModalState.MainMenuLoadInPanel, capturedInstance))
					{
						this.UpdateState();
					}
				});
		}

		/// <summary>
		/// Rebuilds every widget from the current GauntletState and ends by making the panel
		/// interactable again. It runs on Show, after a state fetch, and after rewards are
		/// collected.
		/// </summary>
		private void UpdateState()
		{
			ClientController clientController = ClientController.Instance;
			GauntletState gs = clientController.GauntletState;
			if (!XDebug.Verify(gs != null))
			{
				return;
			}

			if (XDebug.Verify(ExpireText != null))
			{
				if (gs.InProgress && (gs.State != GauntletState.EState.Complete))
				{
					MonoBehaviourUtil.SetGameObjectActive(ExpireText, true);

					// Remaining time is LastPlayTime + Expiry - now, clamped at zero. Example:
					// 1,000,000 + 86,400,000 - 50,000,000 = 37,400,000 ms, which is 10h 23m 20s.
					var timeSpan = TimeSpan.FromMilliseconds(Math.Max(0, gs.LastPlayTime + GauntletState.Expiry - XTime.Milliseconds));
					this.ExpireText.text = Localization.GetCountdownTimer("GauntletExpiryCountdown", timeSpan);
				}
				else
				{
					MonoBehaviourUtil.SetGameObjectActive(ExpireText, false);
				}
			}

			// Populate the scroll list with stage details, and return info about the node to focus on.
			if (XDebug.Verify(StagesScrollList != null))
			{
				XDebug.Verify(StagesScrollList.ListItemPrefab != null);

				// The server's stage array is used when present; otherwise the database's stage
				// count for the level is used.
				int numFights = gs.Stages != null ? gs.Stages.Length : MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumStagesInLevel(gs.Level);

				StagesScrollList.ClearItems();
				// Reserves one slot for the draft node plus one per fight. Item i maps to stage i
				// - 1.
				StagesScrollList.Reserve(1 + numFights);

				string draftLabel = (gs.State == GauntletState.EState.Drafting) ? "GauntletNode_Draft" : "GauntletNode_EditDeck";
				GauntletNode node = StagesScrollList.AddItem(Localization.Get(draftLabel), 0, isFixed: true) as GauntletNode;
				if (XDebug.Verify(node != null && DraftImage != null))
				{
					node.SetImage(DraftImage);
				}

				for (int i = 1; i <= numFights; ++i)
				{
					string sFight = string.Format("GauntletNode_Fight{0}", i);
					node = StagesScrollList.AddItem(Localization.Get(sFight), i, isFixed: true) as GauntletNode;
					// First-pass placeholder only; the second pass below may replace the image for
					// each fight.
					if (XDebug.Verify(node != null && UnknownAntagonistImage[i % UnknownAntagonistImage.Length] != null))
					{
						node.SetImage(UnknownAntagonistImage[i % UnknownAntagonistImage.Length]);
					}
				}

				// Set icons and events
				XScrollListItem scrollToItem = null;
				// Second pass: sets icons, interactivity and click actions. scrollToItem keeps the
				// last node assigned, so the list focuses the latest won, lost or current node.
				var items = StagesScrollList.Items;
				node = items[0] as GauntletNode;
				if (XDebug.Verify(node != null))
				{
					// Relies on enum order: every state from OnDeck upward counts the draft as
					// won.
					node.SetIcon((gs.State >= GauntletState.EState.OnDeck) ? GauntletNode.IconStyle.Won : GauntletNode.IconStyle.None);
					node.Interactable = gs.State == GauntletState.EState.Drafting || gs.State == GauntletState.EState.OnDeck;
					// In drafting state, if we're done drafting, have the [Edit Deck] action rather than [Continue Draft]
					bool doneDrafting = gs.State == GauntletState.EState.Drafting && gs.DraftState != null && gs.DraftState.Done;
					// An unfinished draft continues the draft. A finished draft, or the OnDeck
					// state, opens the editor. Other states assign no click action here.
					if (gs.State == GauntletState.EState.Drafting && !doneDrafting)
					{
						node.SetClickAction(() => this.ContinueDraft());
					}
					else if (gs.State == GauntletState.EState.OnDeck || doneDrafting)
					{
						node.SetClickAction(() => this.EditDeck());
					}

					scrollToItem = node;
				}

				for (int i = 1; i < items.Count; ++i)
				{
					// Example: item 1 is stage 0, which is labelled GauntletNode_Fight1.
					int stage = i - 1;
					node = items[i] as GauntletNode;
					if (XDebug.Verify(node != null))
					{
						var nodeState = GauntletState.GauntletStage.EState.None;
						var decal = GUID.Invalid;
						// Without server stages, every fight stays in None and keeps a
						// placeholder.
						if (gs.Stages != null)
						{
							if (XDebug.Verify(stage < gs.Stages.Length)
								&& gs.Stages[stage] != null)
							{
								nodeState = gs.Stages[stage].State;
								decal = gs.Stages[stage].Art;
							}
						}

						switch (nodeState)
						{
						case GauntletState.GauntletStage.EState.None:
							// Example: stage 10 with 9 images picks index 1.
							int index = stage % UnknownAntagonistImage.Length;
							if (XDebug.Verify(
								UnknownAntagonistImage != null 
								&& UnknownAntagonistImage.Length > 0
								&& UnknownAntagonistImage[index] != null
								))
							{
								node.SetImage(UnknownAntagonistImage[index]);
							}
							node.SetIcon(GauntletNode.IconStyle.None);
							// Only the current stage while OnDeck is clickable, and clicking it
							// starts the next battle.
							if ((gs.State == GauntletState.EState.OnDeck) && gs.Stage == stage)
							{
								node.Interactable = true;
								node.SetClickAction(() => this.NextBattle());
								scrollToItem = node;
							}
							else
							{
								node.Interactable = false;
								node.SetClickAction(null);
							}
							break;

						case GauntletState.GauntletStage.EState.InProgress:
							// An in-progress node is activated only when it is the current stage
							// during combat; otherwise this case leaves the node's earlier
							// settings in place.
							if (XDebug.Verify(stage == gs.Stage)
								&& gs.State == GauntletState.EState.InCombat)
							{
								node.SetImage(decal);
								node.SetIcon(GauntletNode.IconStyle.None);
								node.Interactable = true;
								node.SetClickAction(() => this.ContinueBattle());
								scrollToItem = node;
							}
							break;

						case GauntletState.GauntletStage.EState.Won:
							node.SetImage(decal);
							node.SetIcon(GauntletNode.IconStyle.Won);
							node.Interactable = false;
							node.SetClickAction(null);
							scrollToItem = node;
							break;

						case GauntletState.GauntletStage.EState.Lost:
							node.SetImage(decal);
							// A lost current stage while still OnDeck can be replayed, so it stays
							// clickable with no loss icon. Any other lost stage shows the loss
							// icon and is locked.
							if (XDebug.Verify(stage == gs.Stage) && gs.State == GauntletState.EState.OnDeck)
							{
								node.SetIcon(GauntletNode.IconStyle.None);
								node.Interactable = true;
								node.SetClickAction(() => this.NextBattle());	// do over!
							}
							else
							{
								node.SetIcon(GauntletNode.IconStyle.Lose);
								node.Interactable = false;
								node.SetClickAction(null);
							}
							scrollToItem = node;
							break;
						}
					}
				}

				if (scrollToItem != null)
				{
					StagesScrollList.ScrollIntoView(scrollToItem, ScrollVelocity);
				}
			}

			if (!XDebug.Verify(ButtonA != null && ButtonB != null))
			{
				return;
			}

			// Controls the rewards button's visibility, not ButtonB's. It is true only in OnDeck
			// and Complete.
			bool showButtonB = false;
			switch (gs.State)
			{
			case GauntletState.EState.None:
			case GauntletState.EState.Expired:
				ButtonA.gameObject.SetActive(true);
				int entryfee = ClientController.Instance.GameSettings.GauntletEntryFeeGold;
				// A fee of zero or less gives a single-line label. Entry is enabled only when Gold
				// is at least the fee.
				if (entryfee > 0) {
					ButtonA.Text = generateDoubleLineButtonText(Localization.Get("Enter Gauntlet"), Localization.GetFormatted("Enter Gauntlet Gold", entryfee));
				} else {
					ButtonA.Text = Localization.Get("Enter Gauntlet");
				}
				ButtonA.Instance.Interactable = ClientController.Instance.Gold >= entryfee;
				ProxyButton.VerifySetButtonClickHandler(ButtonA, () => this.StartGauntlet(true));
				ButtonB.gameObject.SetActive(false);
				break;

			case GauntletState.EState.Drafting:
				ButtonA.gameObject.SetActive(true);
				if (gs.DraftState == null || !gs.DraftState.Done)
				{
					ButtonA.Text = Localization.Get("Continue Draft");
					ProxyButton.VerifySetButtonClickHandler(ButtonA, () => this.ContinueDraft());
				}
				else
				{
					ButtonA.Text = Localization.Get("Edit Deck");
					ProxyButton.VerifySetButtonClickHandler(ButtonA, () => this.EditDeck());
				}
				ButtonA.Instance.Interactable = true;
				ButtonB.gameObject.SetActive(false);
				break;

			case GauntletState.EState.OnDeck:
				ButtonA.gameObject.SetActive(true);
				// Stage is zero-based while the fight labels start at 1. Example: Stage 2 uses
				// GauntletNode_Fight3, matching the node label.
				ButtonA.Text = Localization.GetFormatted("Next Battle", Localization.Get(string.Format("GauntletNode_Fight{0}", gs.Stage + 1)));
				// The next battle stays disabled until the deck is valid, while Edit Deck on
				// ButtonB stays available.
				ButtonA.Instance.Interactable = gs.IsDeckValid;
				ProxyButton.VerifySetButtonClickHandler(ButtonA, () => this.NextBattle());
				// Extra option: edit pre-battle
				ButtonB.Text = Localization.Get("Edit Deck");
				ButtonB.Instance.Interactable = true;
				ProxyButton.VerifySetButtonClickHandler(ButtonB, () => this.EditDeck());
				ButtonB.gameObject.SetActive(true);
				showButtonB = true;
				break;

			case GauntletState.EState.InCombat:
				ButtonA.gameObject.SetActive(true);
				ButtonA.Text = Localization.Get("Continue Battle");
				ButtonA.Instance.Interactable = true;
				ProxyButton.VerifySetButtonClickHandler(ButtonA, () => this.ContinueBattle());
				ButtonB.gameObject.SetActive(false);
				showButtonB = false;
				break;

			case GauntletState.EState.Complete:
				ButtonA.gameObject.SetActive(false);
				ButtonB.gameObject.SetActive(false);
				showButtonB = true;
				break;
			}

			if (XDebug.Verify(RewardsButton != null))
			{
				ProxyButton.VerifySetButtonActive(RewardsButton, showButtonB);
				ProxyButton.VerifySetButtonInteractable(RewardsButton, showButtonB);
				if (gs.State == GauntletState.EState.Complete)
				{
					ProxyButton.VerifySetButtonClickHandler(RewardsButton, this.CollectReward);
					// The label depends on whether Stage is above zero; both labels run
					// CollectReward.
					RewardsButton.Text = (gs.Stage > 0) ? ("Collect Reward") : ("End Gauntlet");
				}
				else
				{
					RewardsButton.Text = "Abandon Gauntlet";
					// Abandoning asks for confirmation and locks the panel meanwhile. OK runs
					// CollectReward; Cancel only re-enables the panel.
					ProxyButton.VerifySetButtonClickHandler(RewardsButton, () =>
						{
							// ask for confirmation
							this.Interactable = false;

							GameDialog.Show(
								Localization.Get((gs.Stage > 0) ? "AbandonGauntletWarning" : "AbandonGauntletNoRewards"),
								Localization.Get("OK"),
								tok => { GameDialog.Hide(tok); CollectReward(); },
								Localization.Get("Cancel"),
								tok => { GameDialog.Hide(tok); this.Interactable = true; }
								);
						});
				}
			}

			// Rebuild the layout of the buttons' parent
			if (XDebug.Verify(ButtonA != null
				&& ButtonA.transform.parent != null))
			{
				RectTransform rt = ButtonA.transform.parent.GetComponent<RectTransform>();
				if (rt != null)
				{
					// Forces the layout now so the parent reflects this frame's changed button
					// visibility and labels.
					LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
				}
			}

			setupInstructionText((int)gs.Level);

			// Update coins gained per win
			if (XDebug.Verify(CoinText != null))
			{
				// Shows the gold total in escrow, or 0 when there is no escrow.
				int coins = gs.RewardsEscrow?.GetTotal(Rewards.Type.Gold) ?? 0;
				CoinText.text = coins.ToString();
			}

			// Update life pips.
			var level = MTSingleton<WorldDatabase>.Instance.gauntletdb.GetLevel(gs.Level);
			if (level != null)
			{
				if (XDebug.Verify(LivesPanel != null && PipsPanel != null))
				{
					// Pips appear only when another bout is possible and the level grants more
					// than one life.
					if (gs.HasNextBout && level.Lives > 1)
					{
						LivesPanel.SetActive(true);

						// Whack-a-MonoBehaviour
						for (var pipIndex = 0; pipIndex < MaxNumPips; pipIndex++)
						{
							var t = PipsPanel.transform.Find(string.Format("Pip{0}", pipIndex));
							if (XDebug.Verify(t != null))
							{
								// Example: level.Lives 2 and gs.Lives 1 give Pip0 full, Pip1 empty
								// and Pip2 hidden.
								SetupLifePip(t.gameObject, pipIndex < level.Lives, pipIndex < gs.Lives);
							}
						}
					}
					else
					{
						LivesPanel.SetActive(false);
					}
				}
			}

			// Restores interactivity that the abandon dialog or the reward flow may have switched
			// off.
			this.Interactable = true;
		}

		/// <summary>
		/// Fills the level name and instruction text from keys numbered by level. The instruction
		/// is formatted with the estimated gold reward, a highlight or lowlight colour, and an
		/// optional first-daily-win sentence.
		/// </summary>
		private void setupInstructionText(int level)
		{
			if (XDebug.Verify(LevelText != null))
			{
				LevelText.text = Localization.Get(string.Format("GauntletLevel_Name{0}", level));
			}

			if (XDebug.Verify(InstructionText != null))
			{
				bool highlight;
				int avg = BaseGameMode.EstimateTrickleGoldReward(
					ClientController.Instance.GameSettings,
					ClientController.Instance.PlayerData,
					false,
					true,
					MatchType.Gauntlet,
					1.0f,
					out highlight);

				var uiData = GameDatabase.UiData;
				Color32 color = highlight ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;

				GameSettings gameSettings = StandaloneSettingsHandle.Instance.ServerSettings.GameSettings;
				// Of the preview outputs, firstDailyWinGold is the one that feeds the text below.
				GauntletState.GetRewardsPreview(
					StandaloneSettingsHandle.Instance.ServerSettings,
					ClientController.Instance.PlayerData,
					out var _,
					out var _,
					out var moreDailyWinCount,
					out var _,
					out var firstDailyWinGold,
					out var _);

				// A negative first-win amount leaves that sentence out as an empty string.
				string sFirstWin = (firstDailyWinGold >= 0) ?
					(Localization.GetFormatted("RulesSingleCard18", firstDailyWinGold, gameSettings.DailyWinRewards))
					: "";
				InstructionText.text = Localization.GetFormatted(
					string.Format("GauntletLevel_Instruction{0}", level),
					avg, color.ToHtmlColorString(), sFirstWin);

			}
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}

		public void ClickBack()
		{
			// Clears this instance's MainMenuLoadInPanel modal state; retrieveGauntletState's
			// callback checks that state before redrawing.
			ModalStates.Instance.Clear(ModalState.MainMenuLoadInPanel, instance);
		}

		/// <summary>
		/// Precondition: ButtonA and ButtonB are assigned, because they are not checked here.
		/// </summary>
		private void disableButtons()
		{
			ButtonA.Instance.Interactable = false;
			ButtonB.Instance.Interactable = false;
		}

		public void StartGauntlet(bool gold)
		{
			this.disableButtons();
			// On a true reply, draft animates node 0 and opens the draft; on false, draft does
			// nothing.
			ClientController.Instance.StartGauntlet(gold, success => this.draft(success));
		}

		public void ContinueDraft()
		{
			this.disableButtons();
			draft(true);
		}

		public void EditDeck()
		{
			this.disableButtons();
			edit();
		}

		/// <summary>
		/// Lets callers pass a null callback.
		/// </summary>
		private static void doOnComplete(Action<bool> onComplete, bool value)
		{
			if (onComplete != null)
			{
				onComplete(value);
			}
		}

		/// <summary>
		/// Static, so editor callbacks can call it without the panel. If the client is neither
		/// logged in nor standalone, onComplete is never called.
		/// </summary>
		public static void SendDeck(Action<bool> onComplete)
		{
			if (ClientController.Instance.IsLoggedIn)
			{
				Deck deck = ClientController.Instance.GauntletState.Deck;
				if (!XDebug.Verify(deck != null))
				{
					return;
				}

				ulong tag = ClientController.Instance.RegisterMessageHandler(null, (a, b) =>
					{
						var message = a as GauntletAction_FeCl;
						// Success requires a GauntletAction_FeCl reply for the Deck action with
						// Value 1; only then is the pending deck committed locally.
						bool success = message != null && message.Action == GauntletState.EAction.Deck && message.Value == 1;
						if (success)
						{
							ClientController.Instance.GauntletState.SetDeck();
						}
						doOnComplete(onComplete, success);
					});

				ClientController.Instance.Send(new GauntletActionSendDeck_ClFe(
					tag,
					GauntletState.EAction.Deck,
					deck.Cards,
					deck.PlayerModifiers,
					deck.Name,
					deck.Art,
					deck.Cardback));
			}
			else if (ClientController.Instance.IsStandAlone)
			{
				// The run on the local profile takes the deck as the server would.
				var gs = ClientController.Instance.GauntletState;
				Deck deck = gs.Deck;
				// SetDeck signals success by returning null; only then is the local profile saved.
				bool success = deck != null && gs.SetDeck(deck.Cards, deck.PlayerModifiers, deck.Name, deck.Art, deck.Cardback, ClientController.Instance.PlayerData) == null;
				if (success)
				{
					ClientController.Instance.SaveLocal();
				}
				doOnComplete(onComplete, success);
			}
		}

		public void NextBattle()
		{
			this.disableButtons();

			if (!XDebug.Verify(ClientController.Instance.HasGauntletState))
			{
				return;
			}

			var gs = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gs.IsDeckValid))		// cant happen...
			{
				return;
			}

			// Node index is stage + 1 because node 0 is the draft node.
			var node = this.getNode(gs.Stage + 1);
			if (XDebug.Verify(node != null))
			{
				// On success: locks the list, shows the opponent art, animates the node, then
				// loads the combat scene.
				ClientController.Instance.BeginGauntletBout(success =>
					{
						if (success)
						{
							this.StagesScrollList.Interactable = false;
							GUID decal = gs.CurrentOpponentArt;
							// The node is taken now: the panel shown again meanwhile (as player data arrives) rebuilt its nodes.
							node = this.getNode(gs.Stage + 1);
							if (XDebug.Verify(decal != GUID.Invalid))
							{
								node.SetImage(decal);
							}
							node.Activate(() =>
								{
									ClientController.Instance.LoadCombatScene("Gauntlet");
								}
							);
						}
					});
			}
		}

		/// <summary>
		/// Asks the server to resume the current bout and returns true once the request is sent.
		/// The reply handler ignores ResumeGame; it applies a valid next-bout reply and loads
		/// combat; anything else is logged as unexpected.
		/// </summary>
		private bool continueBout()
		{
			if (!XDebug.Verify(ClientController.Instance.GauntletState != null))
			{
				return false;
			}

			if (!XDebug.Verify(ClientController.Instance.GauntletState.InCombat))
			{
				return false;
			}

			if (XDebug.Verify(ClientController.Instance.IsLoggedIn))
			{
				ulong tag = ClientController.Instance.RegisterMessageHandler(this, (untypedMessage, callbackContext) =>
					{
						switch (untypedMessage.EMessage)
						{
						case EMessage.ResumeGame:
							// ClientController itself does all the work.
							return;

						case EMessage.GauntletAction:
							var message = untypedMessage as GauntletActionNextBout_FeCl;
							if (message != null && message.Action == GauntletState.EAction.Next && message.GameSetup != null
								&& message.Stage != null && ClientController.Instance.GauntletState != null)
							{
								// Stuff the decklist.
								ClientController.Instance.SetGameSetup(message.GameSetup);
								// Update gauntlet state
								ClientController.Instance.GauntletState.HandleNextBout(message.Stage);
								// That's it. Switch scenes to combat.
								ClientController.Instance.LoadCombatScene("Gauntlet");
								return;
							}
							break;
						}
						XDebug.Verify(false, "Unexpected response");
					});

				ClientController.Instance.Send(
					new GauntletAction_ClFe(tag,
						GauntletState.EAction.Continue,
						ClientController.Instance.GauntletState.Stage));

				return true;
			}

			return false;
		}

		/// <summary>
		/// Locks the list and animates the current stage's node, then resumes the bout through
		/// continueBout.
		/// </summary>
		public void ContinueBattle()
		{
			disableButtons();
			if (!XDebug.Verify(ClientController.Instance.HasGauntletState))
			{
				return;
			}

			var gs = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gs.InCombat))		// cant happen...
			{
				return;
			}

			var node = this.getNode(gs.Stage + 1);
			if (XDebug.Verify(node != null))
			{
				this.StagesScrollList.Interactable = false;

				node.Activate(() =>
					{
						continueBout();
					});
			}
		}

		/// <summary>
		/// Warns first if the escrowed gold would pass the coin limit. Continuing sends
		/// CollectReward, applies any rewards, and shows them. Closing the rewards screen resets
		/// the run, clears the in-progress flag and redraws. Declining only re-enables the panel.
		/// </summary>
		private void CollectReward()
		{
			XDebug.Log("Collect reward");
			if (!XDebug.Verify(ClientController.Instance.HasGauntletState))
			{
				return;
			}

			var gs = ClientController.Instance.GauntletState;

			CoinLimitWarning.ShowIfNeeded(
				CoinLimitWarning.CalculateGoldRewardMax(gs.RewardsEscrow),
				SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent,
				(bool continueAnyway) =>
				{
					if (continueAnyway)
					{
						disableButtons();
						if (XDebug.Verify(ClientController.Instance.IsLoggedIn || ClientController.Instance.IsStandAlone))
						{
							ulong tag = ClientController.Instance.RegisterMessageHandler(this, (untypedMessage, callbackContext) =>
								{
									switch (untypedMessage.EMessage)
									{
										case EMessage.GauntletAction:
											var actionResponse = untypedMessage as GauntletActionRewards_FeCl;
											if (XDebug.Verify(actionResponse != null))
											{
												// The server's reply is the client's only source for
												// these rewards, so they are applied here before
												// display.
												if (actionResponse.Rewards != null && actionResponse.Rewards.Count > 0)
												{
													// Sync client. Currently no gauntlet reward results are sent to client otherwise via server messages.
													ClientController.Instance.ApplyRewards(actionResponse.Rewards, MatchType.Gauntlet);
												}

												showRewards("No Rewards", actionResponse.Rewards, () =>
												{
													SceneSingleton<RewardsController>.Instance.Hide();
													gs.Reset("collect rewards");
													ClientController.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.GauntletInProgress, false);
													UpdateState();
												});
												return;
											}
											break;
									}
									XDebug.Verify(false, "Unexpected response");
								});

							ClientController.SendEx(new GauntletAction_ClFe(tag, GauntletState.EAction.CollectReward, 0));
						}
					}
					else
					{
						this.Interactable = true;
					}
				});
		}

		private void showRewards(string noRewardsText, Rewards rewards, Action onRewardsComplete)
		{
			RewardsController.InstantiateAndShow("No Rewards", rewards, onRewardsComplete);
		}

		/// <summary>
		/// Builds the deck from the draft if there is none yet, using the favourite cardback. It
		/// pushes MainMenu2 so the editor can return here, then opens the editor with editDone as
		/// its close callback.
		/// </summary>
		private void edit()
		{
			GauntletState gs = ClientController.Instance.GauntletState;
			if (XDebug.Verify(gs != null && (gs.DraftState != null || gs.Deck != null)))
			{
				if (gs.Deck == null)
				{
					gs.Deck = gs.DraftState.ConstructDeck();
					// Cardback may have changed
					gs.Deck.Cardback = ClientController.Instance.FavoriteCardback;
				}

				ClientController.Instance.PushScene("MainMenu2", "Gauntlet");
				ClientController.Instance.ShowEditor(new EditorSettings(
					"Title_GauntletEdit",
					gs.Relics,
					gs.Collection,
					gs.Deck,
					EditorFlags,
					(uint)gs.MinDeckSize,
					ui =>
						{
							editDone(ui);
						}
					));
			}
		}

		/// <summary>
		/// Same as edit, but reached when the draft screen closes, and it needs that screen's
		/// object.
		/// </summary>
		private void draftDone(Draft draftUi)
		{
			GauntletState gs = ClientController.Instance.GauntletState;
			if (XDebug.Verify(gs != null && (gs.DraftState != null || gs.Deck != null)))
			{
				if (gs.Deck == null)
				{
					gs.Deck = gs.DraftState.ConstructDeck();
					// Cardback may have changed
					gs.Deck.Cardback = ClientController.Instance.FavoriteCardback;
				}

				if (XDebug.Verify(draftUi != null))
				{
					ClientController.Instance.PushScene("MainMenu2", "Gauntlet");
					ClientController.Instance.ShowEditor(new EditorSettings(
						"Title_GauntletEdit",
						gs.Relics,
						gs.Collection,
						gs.Deck,
						EditorFlags,
						(uint)gs.MinDeckSize,
						ui =>
							{
							editDone(ui);
							}
						));
				}
			}
		}

		/// <summary>
		/// Closing the editor with an invalid deck shows the minimum-size message and saves
		/// nothing. If CheckPathAndPowerEquipped returns false, it has taken over and saving waits
		/// for its callback.
		/// </summary>
		private static void editDone(DeckEditorUi editorUi)
		{
			if (!XDebug.Verify(editorUi != null))
			{
				return;
			}

			var gs = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gs != null && gs.Deck != null))
			{
				return;
			}

			if (!gs.IsDeckValid)
			{
				GameDialog.Show(
					Localization.GetFormatted("InvalidDraftDeck", gs.MinDeckSize),
					Localization.Get("OK"),
					null);
				return;
			}

			if (!editorUi.CheckPathAndPowerEquipped(() => saveAndExit(editorUi)))
			{
				return;
			}

			saveAndExit(editorUi);
		}

		private static void saveAndExit(DeckEditorUi editorUi)
		{
			// On success, pushes MainMenu2 and loads the last scene; on failure, shows an internal
			// error dialog.
			SendDeck(success =>
				{
					if (XDebug.Verify(editorUi != null))
					{
						if (success)
						{
							ClientController.Instance.PushScene("MainMenu2", "Gauntlet");
							ClientController.Instance.LoadLastScene();
						}
						else
						{
							GameDialog.Show(
								Localization.Get("InternalError"),
								Localization.Get("OK"),
								null);
						}
					}
				});
		}

		/// <summary>
		/// Opens the draft, or the deck editor once the draft is done.
		/// </summary>
		private void draft()
		{
			if (!XDebug.Verify(ClientController.Instance.HasGauntletState))
			{
				return;
			}

			var gs = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gs.DraftState != null))
			{
				return;
			}

			// A finished draft skips the draft screen and goes straight to the editor.
			if (gs.DraftState.Done)
			{
				this.edit();
				return;
			}

			// draftPick runs after each pick; draftDone runs when the draft screen closes.
			ClientController.Instance.LoadDraft(gs.DraftState, "Gauntlet", null, "Title_GauntletDraft", () => draftPick(), draftUi =>
				{
					draftDone(draftUi);
				});
		}

		/// <summary>
		/// Saves the local profile after each pick when standalone; when online it only logs an
		/// error.
		/// </summary>
		private static void draftPick()
		{
			if(ClientController.Instance.IsStandAlone)
			{
				var gs = ClientController.Instance.GauntletState;
				ClientController.Instance.SaveLocal();
			}
			else
			{
				XDebug.LogError("NYI");
			}
		}

		/// <summary>
		/// Called with the server's start result: locks the list, animates node 0, then opens the
		/// draft.
		/// </summary>
		private void draft(bool success)
		{
			if (success)
			{
				var node = this.getNode(0);
				if (XDebug.Verify(node != null))
				{
					this.StagesScrollList.Interactable = false;

					node.Activate(() =>
						{
							this.draft();
						});
				}
			}
		}

		/// <summary>
		/// Returns null when the list is missing or the item at index is not a GauntletNode.
		/// </summary>
		private GauntletNode getNode(int index)
		{
			if (!XDebug.Verify(this.StagesScrollList != null))
			{
				return null;
			}

			return this.StagesScrollList.GetItem(index) as GauntletNode;
		}
	}
}
