/*
 * Drives the in-game and main-menu escape menu. ToggleEscapeMenu activates the object, which runs
 * OnEnable to wire each button for the current game state, fades the menu in and registers
 * closeMenu with the SettingsMenu modal state. Opening a submenu (options, guide, missions) fades
 * the menu out but keeps it active, and closing that submenu fades it back in. When the canvas
 * group finishes fading out, completion handlers switch off the glows and, for a full close, snap
 * the submenus shut and deactivate the object. Ctrl+C or OnClickMatchId copies the match ID to the
 * clipboard.
 */
using System;
using System.Collections;
using BrisaTec.Util;
using BrisaTec;
using Caldavo;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class EscapeMenu : MonoBehaviour
	{
		/// <summary>
		/// Show plays the particles and fades in. Hide fades out but leaves the object active,
		/// which is how submenus cover the menu. HideAndDisable also deactivates the object once
		/// the fade-out completes.
		/// </summary>
		private enum ShowMenuStyle
		{
			Show,
			Hide,
			HideAndDisable
		}

		public LerpToggleCanvasGroup SubmenuParentBoxedCanvas;
		public Transform SubmenuParentBoxed;
		public Transform SubmenuParent;
		public Transform Glows;
		public LerpToggleCanvasGroup LerpToggleCanvasGroup;
		public ParticleSystem[] ParticleSystems;
		public ProxyButton Options;
		public ProxyButton Missions;
		public ProxyButton Concede;
		public ProxyButton Resume;
		public ProxyButton Suspend;
		public ProxyButton Guide;
		public Text      MatchId;
		public PlayerProgressionPanel ProgressionPrefab;
		public GuidePanel GuidePrefab;

		private PlayerProgressionPanel progressionPanel;
		private GuidePanel guidePanel;

		/// <summary>
		/// Captured in Start so the yellow flash from OnClickMatchId can be undone.
		/// </summary>
		private Color matchIdColor;
		/// <summary>
		/// Passed by ref to SafeStartSingleCoroutine to hold the running restore coroutine.
		/// </summary>
		private Coroutine matchIdCoroutine;


		private void Start()
		{
			if (XDebug.Verify(MatchId != null))
			{
				matchIdColor = MatchId.color;
			}
		}

		/// <summary>
		/// Runs on every activation, including the SetActive(true) in ToggleEscapeMenu, so the
		/// button wiring is rebuilt from the current game state each time the menu opens.
		/// </summary>
		private void OnEnable()
		{
			if (!XDebug.Verify(LerpToggleCanvasGroup != null))
			{
				gameObject.SetActive(false);
				return;
			}

			if (XDebug.Verify(SubmenuParentBoxedCanvas != null))
			{
				// Starts the boxed submenu frame hidden; only ClickMissions turns it on.
				SubmenuParentBoxedCanvas.SnapTo(0f);
			}

			if (GameController.IsGameValid)
			{
				ProxyButton.VerifySetButtonClickHandler(Options, ToggleOptionsPanel);
				ProxyButton.VerifySetButtonInteractable(Options, true);

				// Live match in progress: Concede is enabled and Suspend appears only in single
				// player. Live match no longer on: Suspend becomes ExitGame and Concede is shown
				// but disabled. Not live: Suspend is hidden and Concede is relabelled to exit.
				if (SceneSingleton<GameController>.Instance.IsLive)
				{
					if (SceneSingleton<GameController>.Instance.SGame.IsGameOn)
					{
						if (SceneSingleton<GameController>.Instance.IsSinglePlayer)
						{
							ProxyButton.VerifySetButtonActive(Suspend, true);
							ProxyButton.VerifySetButtonClickHandler(Suspend, ClickSuspend);
							ProxyButton.VerifySetButtonInteractable(Suspend, true);
						}
						else
						{
							ProxyButton.VerifySetButtonActive(Suspend, false);
						}

						Concede.Text = "Concede";
						ProxyButton.VerifySetButtonClickHandler(Concede, ClickConcede);
						ProxyButton.VerifySetButtonInteractable(Concede, true);
					}
					else
					{
						Suspend.Text = "ExitGame";
						ProxyButton.VerifySetButtonActive(Suspend, true);
						ProxyButton.VerifySetButtonClickHandler(Suspend, ClickQuit);
						ProxyButton.VerifySetButtonInteractable(Suspend, true);

						Concede.Text = "Concede";
						ProxyButton.VerifySetButtonClickHandler(Concede, ClickConcede);
						ProxyButton.VerifySetButtonInteractable(Concede, false);
					}
				}
				else
				{
					ProxyButton.VerifySetButtonActive(Suspend, false);
					ProxyButton.VerifySetButtonInteractable(Suspend, false);

					Concede.Text = "ExitGame";
					ProxyButton.VerifySetButtonClickHandler(Concede, ClickQuit);
					ProxyButton.VerifySetButtonInteractable(Concede, true);
				}


				if (SceneSingleton<GameController>.Instance.IsLive)
				{
					ProxyButton.VerifySetButtonClickHandler(Missions, ClickMissions);
					ProxyButton.VerifySetButtonInteractable(Missions, true);
				}
				else
				{
					ProxyButton.VerifySetButtonClickHandler(Missions, null);
					ProxyButton.VerifySetButtonInteractable(Missions, false);
				}
			}
			else
			{
				// Outside a valid game the menu must belong to the main menu. Missions is hidden,
				// Suspend quits through the main menu's handler, and Concede becomes logout.
				if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated))
				{
					ProxyButton.VerifySetButtonClickHandler(Options, ToggleOptionsPanel);
					ProxyButton.VerifySetButtonInteractable(Options, true);

					ProxyButton.VerifySetButtonActive(Missions, false);

					Suspend.Text = "Menu_Quit";
					ProxyButton.VerifySetButtonActive(Suspend, true);
					ProxyButton.VerifySetButtonClickHandler(Suspend, SceneSingleton<MainMenu2>.Instance.QuitMenuClick);
					ProxyButton.VerifySetButtonInteractable(Suspend, true);

					Concede.Text = "Menu_Logout";
					// IsInstantiated was already verified above, so in practice this is the login
					// check that decides whether logout is clickable.
					var hasClientControllerInstance = SceneSingleton<MainMenu2>.IsInstantiated && GlobalSingleton<ClientController>.Instance.IsLoggedIn;
					ProxyButton.VerifySetButtonClickHandler(Concede, () =>
					{
						// Clears the settings modal state before logging out.
						ClickClose();
						SceneSingleton<MainMenu2>.Instance.OnClickLogoutButton();
					});
					ProxyButton.VerifySetButtonInteractable(Concede, hasClientControllerInstance);
				}
			}

			ProxyButton.VerifySetButtonClickHandler(Resume, ToggleEscapeMenu);
			ProxyButton.VerifySetButtonInteractable(Resume, true);

			ProxyButton.VerifySetButtonActive(Guide, true);
			ProxyButton.VerifySetButtonClickHandler(Guide, ClickGuide);
			ProxyButton.VerifySetButtonInteractable(Guide, true);
		}

		/// <summary>
		/// Removes both fade handlers in case the object is destroyed while a fade-out is still
		/// pending.
		/// </summary>
		private void OnDestroy()
		{
			LerpToggleCanvasGroup.OnLerpComplete -= OnHideAndDisable;
			LerpToggleCanvasGroup.OnLerpComplete -= OnGlowsFaded;
		}

		#region Menu Methods

		public void ClickClose()
		{
			ModalStates.Instance.Clear(ModalState.SettingsMenu);
		}

		/// <summary>
		/// If the menu is already open, clearing its modal state is the whole toggle. Otherwise an
		/// open card zoom is cleared so the two modals are not active together, and closeMenu is
		/// registered as this state's callback.
		/// </summary>
		public void ToggleEscapeMenu()
		{
			if (ModalStates.Instance.IsActive(ModalState.SettingsMenu))
			{
				ModalStates.Instance.Clear(ModalState.SettingsMenu);
				return;
			}

			if (ModalStates.Instance.IsActive(ModalState.CardZoom))
			{
				ModalStates.Instance.Clear(ModalState.CardZoom);
			}

			gameObject.SetActive(true);
			showMenu(ShowMenuStyle.Show);
			ModalStates.Instance.Set(ModalState.SettingsMenu, null, closeMenu);
		}

		/// <summary>
		/// Submenus fade rather than snap. The object is only deactivated later by
		/// OnHideAndDisable.
		/// </summary>
		private void closeMenu()
		{
			hideSubMenus(false);
			showMenu(ShowMenuStyle.HideAndDisable);
		}

		/// <summary>
		/// immediate snaps panels shut with no animation, which is used once the object is about to
		/// be deactivated; false fades them.
		/// </summary>
		private void hideSubMenus(bool immediate)
		{
			// Hide Unity Panels
			if (!immediate)
			{
				SubmenuParentBoxedCanvas.IsOn = false;
			}
			else
			{
				SubmenuParentBoxedCanvas.SnapTo(0f);
			}

			if (OptionsPanel.Instance != null)
			{
				OptionsPanel.Instance.Hide(immediate);
			}

			if (guidePanel != null)
			{
				guidePanel.Hide(immediate);
			}

			if (progressionPanel != null)
			{
				progressionPanel.Hide(immediate);
			}
		}

		private void showMenu(ShowMenuStyle style)
		{
			var showMenu = style == ShowMenuStyle.Show;

			if (ParticleSystems != null)
			{
				foreach (var ps in ParticleSystems)
				{
					if (showMenu)
					{
						ps.Play();
					}
					else
					{
						ps.Stop();
					}
				}
			}

			if (showMenu)
			{
				Glows.gameObject.SetActive(true);
			}
			else
			{
				// Glows are not hidden right away. OnGlowsFaded hides them after the fade-out, and
				// because it ignores completions that report the shown state, it stays subscribed
				// until a fade-out actually finishes.
				LerpToggleCanvasGroup.AddOnCompleteHandlerAndCallIfComplete(OnGlowsFaded);
			}

			LerpToggleCanvasGroup.IsOn = showMenu;

			// Registered after IsOn is set to false, so any immediate call reports the fade-out
			// state; the handler filters on args.IsOn anyway.
			if (style == ShowMenuStyle.HideAndDisable)
			{
				LerpToggleCanvasGroup.AddOnCompleteHandlerAndCallIfComplete(OnHideAndDisable);
			}

			// set matchId text
			if (XDebug.Verify(MatchId!=null))
			{
				if (GameController.IsGameValid)
				{
					// Mirrors the localized match ID into the game controller's match ID panel and
					// shows that panel; OnHideAndDisable later schedules it to hide.
					MatchId.text = Localization.GetFormatted("MatchId",
						SceneSingleton<GameController>.Instance.SGame.GameId.GetHostAndIncrementor());

					if (XDebug.Verify(SceneSingleton<GameController>.Instance.MatchIdText != null && SceneSingleton<GameController>.Instance.MatchIdPanel != null))
					{
						SceneSingleton<GameController>.Instance.MatchIdText.text = MatchId.text;
						SceneSingleton<GameController>.Instance.MatchIdPanel.Show(false);
					}
				}
				else
				{
					// Outside a game there is no match ID, so the copy shortcut copies an empty
					// string.
					MatchId.text = "";
				}
			}
		}

		private void OnGlowsFaded(object sender, LerpCompleteArgs args)
		{
			if (!args.IsOn)
			{
				// Unsubscribes itself so that one hide produces one glow shutdown.
				LerpToggleCanvasGroup.OnLerpComplete -= OnGlowsFaded;
				Glows.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Runs only for HideAndDisable. On fade-out it removes itself, snaps the submenus closed
		/// and deactivates the menu, which stops Update and its Ctrl+C handling.
		/// </summary>
		private void OnHideAndDisable(object sender, LerpCompleteArgs args)
		{
			if (!args.IsOn)
			{
				LerpToggleCanvasGroup.OnLerpComplete -= OnHideAndDisable;

				hideSubMenus(true);
				gameObject.SetActive(false);
			}

			if (GameController.IsGameValid && SceneSingleton<GameController>.Instance.MatchIdPanel != null)
			{
				// Hides the match ID panel that showMenu revealed 10 seconds after the close.
				SceneSingleton<GameController>.Instance.MatchIdPanel.HideAfterDelay(10f);
			}
		}

		/// <summary>
		/// Subscribes to the panel instance that InstantiateAndShow leaves in
		/// OptionsPanel.Instance. OnOptionsPanelClosing removes the subscription, so repeated opens
		/// do not stack handlers.
		/// </summary>
		public void ToggleOptionsPanel()
		{
			showMenu(ShowMenuStyle.Hide);
			OptionsPanel.InstantiateAndShow(GlobalSingleton<GameDatabase>.Instance.prefabs.OptionsPanel,
				SubmenuParent, false);
			OptionsPanel.Instance.Closing += OnOptionsPanelClosing;
		}

		private void OnOptionsPanelClosing(object sender, EventArgs args)
		{
			OptionsPanel.Instance.Closing -= OnOptionsPanelClosing;
			showMenu(ShowMenuStyle.Show);
		}

		/// <summary>
		/// The progression panel is created once under the boxed parent and then reused. It is
		/// hidden immediately after creation so the Show call below starts from a hidden state.
		/// </summary>
		public void ClickMissions()
		{
			if (!XDebug.Verify(ProgressionPrefab != null))
			{
				return;
			}

			if (progressionPanel == null)
			{
				progressionPanel = Instantiate(ProgressionPrefab, SubmenuParentBoxed);

				var dailyMissionsPanel = progressionPanel.gameObject.GetComponentInChildrenCreateProxies<DailyMissionsPanel>();
				if (XDebug.Verify(dailyMissionsPanel != null))
				{
					// turn off chest tile interactable
					dailyMissionsPanel.WeeklyChestMission.TileInteractable = false;
				}

				progressionPanel.Hide(true);
			}

			progressionPanel.Show();

			showMenu(ShowMenuStyle.Hide);
			// Missions is the one submenu that also needs the boxed frame faded in.
			SubmenuParentBoxedCanvas.IsOn = true;
		}

		public void ClickQuit()
		{
			// The menu is open when this button is clicked, so the toggle closes it before the
			// exit fade starts.
			ToggleEscapeMenu();

			if (XDebug.Verify(SceneSingleton<GameController>.IsInstantiated))
			{
				SceneSingleton<GameController>.Instance.ExitGameAfterFade();
			}
		}

		/// <summary>
		/// Closes the menu, then performs a concede action for the front player. The action carries
		/// an emote index chosen by the weighted pick on the "ConcedeEmote" entry.
		/// </summary>
		public void ClickConcede()
		{
			ToggleEscapeMenu();

			var player = SceneSingleton<GameController>.Instance.FrontPlayer;
			var action = GameAction.BuildConcede(player, Localization.GetWeightedIndex("ConcedeEmote"));
			GamePerformer.Instance.Perform(player, action);
		}

		/// <summary>
		/// Behaves exactly like ClickQuit: close the menu, then exit after the fade.
		/// </summary>
		public void ClickSuspend()
		{
			ToggleEscapeMenu();

			if (XDebug.Verify(SceneSingleton<GameController>.IsInstantiated))
			{
				SceneSingleton<GameController>.Instance.ExitGameAfterFade();
			}
		}

		public void ClickGuide()
		{
			if (!XDebug.Verify(GuidePrefab != null))
			{
				return;
			}

			if (guidePanel == null)
			{
				guidePanel = Instantiate(GuidePrefab, SubmenuParent);
				guidePanel.Hide(true);
				// Subscribed only when the panel is created, so the menu gets one restore per
				// guide close.
				guidePanel.OnClosed += () => showMenu(ShowMenuStyle.Show);
			}


			guidePanel.Show();
			showMenu(ShowMenuStyle.Hide);
		}

		#endregion

		#region Reset

		/// <summary>
		/// Walks every child Button and resynchronises its animator.
		/// </summary>
		void ResetButtons()
		{
			var buttons = GetComponentsInChildren<Button>();
			foreach (var button in buttons)
			{
				ResetButton(button);
			}
		}

		/// <summary>
		/// Clears all four transition triggers so no queued transition fires later. It then sets
		/// the requested trigger, or picks normal or disabled from interactable when none is given.
		/// Buttons without an Animator are left untouched.
		/// </summary>
		static void ResetButton(Button button, string state = null)
		{
			var animator = button.GetComponent<Animator>();
			if (animator != null)
			{
				animator.ResetTrigger(button.animationTriggers.disabledTrigger);
				animator.ResetTrigger(button.animationTriggers.highlightedTrigger);
				animator.ResetTrigger(button.animationTriggers.normalTrigger);
				animator.ResetTrigger(button.animationTriggers.pressedTrigger);

				if (state == null)
				{
					if (button.interactable)
					{
						state = button.animationTriggers.normalTrigger;
					}
					else
					{
						state = button.animationTriggers.disabledTrigger;
					}
				}

				animator.SetTrigger(state);
			}
		}

		/// <summary>
		/// Polled every frame while the menu is active.
		/// </summary>
		private void Update()
		{
			if (InputController.IsControlC)
			{
				OnClickMatchId();
			}
		}

		/// <summary>
		/// Flashes the text yellow, logs it, copies it to the system clipboard and plays a sound.
		/// It then schedules the colour restore half a second later.
		/// </summary>
		public void OnClickMatchId()
		{
			if (!XDebug.Verify(MatchId != null))
			{
				return;
			}

			MatchId.color = Color.yellow;
			XDebug.Log(MatchId.text);

			// copy Match ID to Clipboard
			GUIUtility.systemCopyBuffer = MatchId.text;

			GlobalSingleton<AudioData>.Instance.UiOptionsClose?.Play2D();

			// restore Match ID color
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref matchIdCoroutine, restoreMatchIdColor());
		}

		private IEnumerator restoreMatchIdColor()
		{
			yield return new WaitForSeconds(0.5f);
			// Skips the restore if the menu was disabled or left the scene during the wait.
			if (isActiveAndEnabled && gameObject != null && gameObject.ExistsInScene())
			{
				MatchId.color = matchIdColor;
			}
		}

		#endregion
	}
}
