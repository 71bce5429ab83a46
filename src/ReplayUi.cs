/*
 * Drives replay playback controls. Show wires the pause, speed and jump buttons and labels both
 * jump buttons with JumpInterval. Update pauses playback while the settings menu is open and
 * refreshes the text and jump-button availability once per turn change. Speed is changed by
 * stepping GameRecorder.SpeedSetting, and every speed or pause change ends in updateControls,
 * which re-enables buttons and redraws the speed text.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class ReplayUi : XPanel
	{
		// Seems redundant, but it is safer to centralize the handling of speed here.
		public ProxyButton SlowButton;
		public ProxyButton PauseButton;
		public ProxyButton FastButton;
		public ProxyButton JumpBackButton;
		public ProxyButton JumpForwardButton;
		public Text JumpBackText;
		public Text JumpForwardText;
		/// <summary>
		/// Passed to JumpTimeline, negated for jumping back, and shown as the label of both jump
		/// buttons.
		/// </summary>
		public int JumpInterval = 15;

		public Image SlowButtonIcon;
		public Image PauseButtonIcon;
		public Image FastButtonIcon;

		public Sprite PauseIcon;
		public Sprite PlayIcon;

		public Text SpeedText;

		/// <summary>
		/// Last turn the text and jump buttons were refreshed for; -1 makes the first valid game
		/// trigger a refresh.
		/// </summary>
		private int lastTurnUpdate = -1;

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);

			ProxyButton.VerifySetButtonClickHandler(PauseButton, clickPause);
			ProxyButton.VerifySetButtonClickHandler(SlowButton, clickSlow);
			ProxyButton.VerifySetButtonClickHandler(FastButton, clickFast);
			ProxyButton.VerifySetButtonClickHandler(JumpBackButton, clickJumpBack);
			ProxyButton.VerifySetButtonClickHandler(JumpForwardButton, clickJumpForward);

			UITextUtility.VerifySetText(JumpBackText, JumpInterval.ToString());
			UITextUtility.VerifySetText(JumpForwardText, JumpInterval.ToString());

			

			updateControls();


			// The jump buttons stay disabled until Update sees a turn different from
			// lastTurnUpdate and applies CanJumpBack and CanJumpForward.
			ProxyButton.VerifySetButtonInteractable(JumpBackButton, false);
			ProxyButton.VerifySetButtonInteractable(JumpForwardButton, false);
		}

		private void Update()
		{
			// The !IsPaused test makes this pause only once; the condition then fails until
			// playback resumes.
			if (GameRecorder.IsReplay && ModalStates.Instance.IsActive(ModalState.SettingsMenu) && !GameRecorder.IsPaused)
			{
				SetPause(true);
			}

			if (GameController.IsGameValid && lastTurnUpdate != GameController.Instance.SGame.Turn)
			{
				lastTurnUpdate = GameController.Instance.SGame.Turn;
				updateText();
				ProxyButton.VerifySetButtonInteractable(JumpBackButton, GameController.Instance.CanJumpBack);
				ProxyButton.VerifySetButtonInteractable(JumpForwardButton, GameController.Instance.CanJumpForward);
			}
		}

		private void SetPause(bool value)
		{
			GameRecorder.SetPause(value);
			if (XDebug.Verify(PauseButtonIcon != null))
			{
				// Read after SetPause, so the icon shows the next action: play while paused, pause
				// while playing.
				Sprite icon = GameRecorder.IsPaused ? PlayIcon : PauseIcon;
				if (XDebug.Verify(icon != null))
				{
					PauseButtonIcon.sprite = icon;
				}
			}

			updateControls();
		}

		private void clickPause()
		{
			if (XDebug.Verify(GameRecorder.IsInstantiated))
			{
				SetPause(!GameRecorder.IsPaused);
			}
		}

		private void clickSlow()
		{
			if (XDebug.Verify(GameRecorder.IsInstantiated))
			{
				GameRecorder.SpeedSetting--;
				updateControls();
			}
		}

		private void clickFast()
		{
			if (XDebug.Verify(GameRecorder.IsInstantiated))
			{
				GameRecorder.SpeedSetting++;
				updateControls();
			}
		}

		private void clickJumpBack()
		{
			if (XDebug.Verify(GameRecorder.IsInstantiated && GameRecorder.IsReplay))
			{
				GameController.Instance.JumpTimeline(-(float)JumpInterval);
			}
		}

		private void clickJumpForward()
		{
			if (XDebug.Verify(GameRecorder.IsInstantiated))
			{
				GameController.Instance.JumpTimeline((float)JumpInterval);
			}
		}

		private void updateText()
		{
			if (XDebug.Verify(SpeedText != null))
			{
				// SpeedSetting indexes ReplaySpeedText, so it must stay inside that array;
				// GameSpeed fills the format with two significant digits, e.g. 1.5 gives "1.5" and
				// 0.25 gives "0.25".
				string msg = string.Format(Localization.Get(GameRecorder.ReplaySpeedText[GameRecorder.SpeedSetting]), GameRecorder.GameSpeed.ToString("G2"));
				if (GameRecorder.IsPaused)
				{
					msg = msg + " " + Localization.Get("ReplaySpeed_Paused");
				}
				if (GameController.IsGameValid)
				{
					// Turn is shown one-based: Turn 0 displays as 1.
					msg = msg + " " + string.Format(Localization.Get("Replay_TurnIndicator"), GameController.Instance.SGame.Turn + 1);
				}
				SpeedText.text = msg;
			}
		}	

		private void updateControls()
		{
			// Slow is enabled only above MinSpeedSetting and Fast only below MaxSpeedSetting,
			// which keeps the button clicks' decrement and increment inside that range.
			setInteractable(SlowButton, SlowButtonIcon, (GameRecorder.SpeedSetting > GameRecorder.MinSpeedSetting));
			setInteractable(FastButton, FastButtonIcon, (GameRecorder.SpeedSetting < GameRecorder.MaxSpeedSetting));
			updateText();
		}

		private void setInteractable(ProxyButton button, Image icon, bool value)
		{
			ProxyButton.VerifySetButtonInteractable(button, value);
			
			if (XDebug.Verify(icon != null))
			{
				// Disabled icons are dimmed to 75% alpha rather than hidden.
				icon.color = new Color(1f, 1f, 1f, value ? 1f : 0.75f);
			}
		}
	}
}
