/*
 * Shows the player's portrait, name, level, experience bar, slot counts, rank and equipped deck in
 * the main menu, and sends its seven menu buttons to MainMenu2 actions. Start wires the click
 * handlers, then lateStart waits one fixed update before it registers six property and message
 * handlers on ClientController and runs the first Refresh; OnDestroy unregisters the same six.
 * Refresh redraws everything from ClientController and WorldDatabase data, while the handlers
 * redraw only the parts tied to their event. Hide and Show slide the panel between InTarget and
 * OutTarget and share the hiding flag with OnMoveEnd, which deactivates the panel or triggers the
 * menu animator when the slide ends.
 */
using BrisaTec;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PlayerProfilePanel : XPanel
	{
		#region Members

		/// <summary>
		/// Duration handed to MoveTo for every non-immediate slide in Hide and Show.
		/// </summary>
		public float            MoveTime                = 0.4f;
		/// <summary>
		/// Aspect ratio passed with the portrait art when Refresh sets the portrait button
		/// material.
		/// </summary>
		public float            PortraitAspectRatio     = 1f;
		public float 			DefaultHeight 			= 38f;

		public RectTransform    Background;
		public RectTransform    SafeArea;
		public Text             Level;
		public Text             Experience;
		public XPanel           ExperienceFrame;
		public XPanel           ExperienceBar;
		public Text             RelicSlots;
		public Text             ArtifactSlots;

		public XPanel           RankPanel;
		public Text             Rank;
		public XPanel           RankPointsPanel;
		public Text             RankPoints;
		public XPanel           RankPointsBar;
		
		/// <summary>
		/// Anchored position the panel ends at after Hide; Show slides from here back to InTarget.
		/// </summary>
		public RectTransform    OutTarget;
		public RectTransform    InTarget;
		
		/// <summary>
		/// Chosen by refreshEquippedDeck according to whether the equipped deck counts as legal.
		/// </summary>
		public Material         LegalDeckArtMaterial;
		public Material         InvalidDeckArtMaterial;
		public Color            LegalDeckNameColor;
		public Color            InvalidDeckNameColor;

		public Animator         MainMenuAnimator;

		public MainMenuProxyButton PortraitButton;
		public MainMenuProxyButton DeckButton;
		public MainMenuProxyButton CollectionButton;
		public ProxyButton         PlayButton;
		public MainMenuProxyButton StoreButton;
		public MainMenuProxyButton MissionsButton;
		public MainMenuProxyButton SocialButton;

		/// <summary>
		/// True from Hide until the next successful Show; it blocks repeated slides and tells
		/// OnMoveEnd to deactivate the object.
		/// </summary>
		private bool            hiding = false;
		/// <summary>
		/// The Play button shows focus through this animator bool instead of a force-selected
		/// state, and page navigation reads it back.
		/// </summary>
		private static readonly int AnimatorBoolActive = Animator.StringToHash("Active");
		
		/// <summary>
		/// When not GUID.Invalid, Refresh shows this portrait instead of the player's; overrideName
		/// likewise replaces the player name while it is non-null.
		/// </summary>
		private GUID		    overridePortrait = GUID.Invalid;
		private string          overrideName;

		/// <summary>
		/// Stays null if DeckButton is unassigned, which refreshEquippedDeck checks before using
		/// it.
		/// </summary>
		public Image DeckTagIcon { get; private set; }

		#endregion

		#region Unity

		protected override void Awake()
		{
			base.Awake();

			if (XDebug.Verify(DeckButton != null))
				DeckTagIcon = DeckButton.FindAnchorChild<Image>("TagIcon");
		}

		protected override void OnDestroy()
		{
			// Skipped when no ClientController is instantiated, so teardown order does not matter
			// here.
			cleanupHandlers();
			base.OnDestroy();
		}
		
		protected override void Start()
		{
			base.Start();
			// Each lambda reads MainMenu2.Instance at click time, not when the handler is wired.
			if (XDebug.Verify(MainMenu2.IsInstantiated))
			{
				ProxyButton.VerifySetButtonClickHandler(PortraitButton, () => {MainMenu2.Instance.ProfileClick();});
				ProxyButton.VerifySetButtonClickHandler(DeckButton, () => {MainMenu2.Instance.DeckClick();});
				ProxyButton.VerifySetButtonClickHandler(CollectionButton, () => {MainMenu2.Instance.CollectionMenuClick();});
				ProxyButton.VerifySetButtonClickHandler(PlayButton, () => {MainMenu2.Instance.PlayMenuClick();});
				ProxyButton.VerifySetButtonClickHandler(StoreButton, () => {MainMenu2.Instance.StoreMenuClick();});
				ProxyButton.VerifySetButtonClickHandler(MissionsButton, () => {MainMenu2.Instance.QuestsMenuClick();});
				ProxyButton.VerifySetButtonClickHandler(SocialButton, () => {MainMenu2.Instance.CommunityMenuClick();});
			}

			StartCoroutine(lateStart());
		}
		
		/// <summary>
		/// Checks the panel stack in a fixed priority order and gives focus to the first match
		/// only; if both DeckSelect and Store are on the stack, only the deck button is selected,
		/// and every other button is cleared.
		/// </summary>
		public void RefreshMenuButtons()
		{
			bool playerProfileFocus = false;
			bool equippedDeckFocus = false;
			bool collectionFocus = false;
			bool playMenuFocus = false;
			bool storeFocus = false;
			bool progressionFocus = false;
			bool socialFocus = false;
			
			if (ClientController.Instance.PanelStack.Contains(EPanel.PlayerProfileMenu))
				playerProfileFocus = true;
			else if (ClientController.Instance.PanelStack.Contains(EPanel.DeckSelect))
				equippedDeckFocus = true;
			else if (ClientController.Instance.PanelStack.Contains(EPanel.CollectionMenu))
				collectionFocus = true;
			else if (ClientController.Instance.PanelStack.Contains(EPanel.PlayMenu))
				playMenuFocus = true;
			else if (ClientController.Instance.PanelStack.Contains(EPanel.Store))
				storeFocus = true;
			else if (ClientController.Instance.PanelStack.Contains(EPanel.PlayerProgression))
				progressionFocus = true;
			else if (ClientController.Instance.PanelStack.Contains(EPanel.Community))
				socialFocus = true;

			PortraitButton.SetButtonForceSelected(playerProfileFocus);
			DeckButton.SetButtonForceSelected(equippedDeckFocus);
			CollectionButton.SetButtonForceSelected(collectionFocus);
			// The Play button's animator is only touched while it is active and enabled.
			if (PlayButton.Instance.isActiveAndEnabled)
				PlayButton.Instance.animator.SetBool(AnimatorBoolActive, playMenuFocus);
			StoreButton.SetButtonForceSelected(storeFocus);
			MissionsButton.SetButtonForceSelected(progressionFocus);
			SocialButton.SetButtonForceSelected(socialFocus);

			UpdateCues();
		}

		private void cleanupHandlers()
		{
			if (ClientController.IsInstantiated)
			{
				ClientController.Instance.UnregisterPropertyChangeHandler(Property.Experience, onExperienceChanged);
				ClientController.Instance.MessageHandler.Unregister(EMessage.SetEquippedDeck, onEquippedDeck);
				ClientController.Instance.MessageHandler.Unregister(EMessage.GuestAccountRegisterPending, onGuestAccountRegisterPending);
				ClientController.Instance.MessageHandler.Unregister(EMessage.JoinRanked, onJoinLeague);
				ClientController.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onGetPlayerData); 
				ClientController.Instance.UnregisterPropertyChangeHandler(Property.RP, onRPChanged);
			}
		}

		private void onClickPortrait()
		{
			if (MainMenu2.IsInstantiated)
				MainMenu2.Instance.ProfileClick();
		}
		
		private void onClickDeck()
		{
			if (MainMenu2.IsInstantiated)
				MainMenu2.Instance.DeckClick();
		}
		
		private System.Collections.IEnumerator lateStart()
		{
			// Every handler registered below must also appear in cleanupHandlers, or it stays
			// registered after the panel is destroyed.
			yield return TempObject.WaitForFixedUpdate;
			ClientController.Instance.RegisterPropertyChangeHandler(Property.Experience, onExperienceChanged);
			ClientController.Instance.MessageHandler.Register(EMessage.SetEquippedDeck, onEquippedDeck);
			ClientController.Instance.MessageHandler.Register(EMessage.GuestAccountRegisterPending, onGuestAccountRegisterPending);
			ClientController.Instance.MessageHandler.Register(EMessage.JoinRanked, onJoinLeague);
			ClientController.Instance.MessageHandler.Register(EMessage.GetPlayerData, onGetPlayerData);
			ClientController.Instance.RegisterPropertyChangeHandler(Property.RP, onRPChanged);
			Refresh();
		}

		private void onGetPlayerData(NetMessage untypedMessage)
		{
			// Ignored while the panel is inactive or outside the scene.
			if (this.ExistsInScene() && isActiveAndEnabled)
				Refresh();
		}
	
		private void onEquippedDeck(NetMessage untypedMessage)
		{
			// Any other message type is ignored, leaving the deck display unchanged.
			if (!XDebug.Verify(untypedMessage is SetEquippedDeckMessage))
				return;
			refreshEquippedDeck();
		}
		
		private void onGuestAccountRegisterPending(NetMessage untypedMessage)
		{
			if (!XDebug.Verify(untypedMessage is GuestAccountRegisterPendingMessage))
				return;

			// Refresh the profile panel to show the cue.
			Refresh();
		}
		
		private void onJoinLeague(NetMessage untypedMessage)
		{
			// A failed cast gives null, and an invalid league leaves the rank display as it is.
			JoinLeague_FeCl msg = untypedMessage as JoinLeague_FeCl;
			if (msg != null && msg.League != DBID.Invalid)
				updateRanking();
		}

		/// <summary>
		/// The arguments are ignored; updateRanking rereads the ranking from ClientController.
		/// </summary>
		private void onRPChanged(Property property, int value)
		{
			updateRanking();
		}

		private void onMmrChanged(Property property, int value)
		{
		}
		
		/// <summary>
		/// Passing a null name brings back the player's name through the null-coalescing fallback
		/// in Refresh.
		/// </summary>
		public void SetOverride(string name, GUID portrait = default(GUID))
		{
			overrideName = name;
			overridePortrait = portrait;
			Refresh();
		}

		/// <summary>
		/// Only the texts change here; the experience bar width is recomputed only by Refresh.
		/// </summary>
		private void onExperienceChanged(Property property, int value)
		{
			if (XDebug.Verify(Experience != null))
				Experience.text = Localization.GetFormattedNumber(ClientController.Instance.Experience);

			if (XDebug.Verify(Level != null))
				Level.text = ClientController.Instance.PlayerLevel.ToString();				
		}


		/// <summary>
		/// Button interactability is set even without player data; everything after the
		/// HasPlayerData check needs it.
		/// </summary>
		public void Refresh()
		{
			ProxyButton.VerifySetButtonInteractable(CollectionButton, MainMenu2.Instance.CollectionMenuValidateEnabled());
			ProxyButton.VerifySetButtonInteractable(PlayButton, ClientController.Instance.HasPlayerData);
			
			ProxyButton.VerifySetButtonInteractable(MissionsButton, MainMenu2.Instance.QuestsMenuValidateEnabled());
			ProxyButton.VerifySetButtonInteractable(StoreButton, MainMenu2.StoreMenuValidateEnabled());
			
			if (!ClientController.Instance.HasPlayerData)
				return;

			var level = ClientController.Instance.PlayerLevel;
			var exp = ClientController.Instance.Experience;
			
			int relicSlots = 0;
			int artifactSlots = 0;
			
			// Missing level data leaves both slot counts at 0 and the experience bar empty.
			var data = WorldDatabase.Instance.GetPlayerLevelData(level);
			if (data != null)
			{
				relicSlots = data.RelicSlots;
				artifactSlots = data.ArtifactSlots;
			}

			var barPercent = 0f;
			// For mobs and at the maximum level, barPercent stays 0, so the bar is drawn at zero
			// width.
			if (!ClientController.Instance.IsMob)
			{
				if (level < WorldDatabase.Instance.MaxPlayerLevel)
				{
					var nextLvlData = WorldDatabase.Instance.GetPlayerLevelData(level+1);
					if (data != null && XDebug.Verify(nextLvlData != null))
					{
						// Example: level threshold 1000, next threshold 1500, exp 1250 gives 250
						// of 500, so 0.5; casting the divisor keeps the division in floating
						// point, and the clamp holds results to 0–1.
						var currentExp = exp - data.Experience;
						var expTillNextLevel = nextLvlData.Experience - data.Experience;
						barPercent = XMath.Clamp(currentExp/((float)expTillNextLevel), 0f, 1f);		
					}					
				}
			}
			

			GUID portrait = (overridePortrait != GUID.Invalid) ? overridePortrait : ClientController.Instance.Portrait;
			if (XDebug.Verify(PortraitButton != null))
			{
				PortraitButton.SetArtMaterial(null, portrait, PortraitAspectRatio);
				PortraitButton.Text = overrideName ?? ClientController.Instance.PlayerName;						
			}
			
			// Display level and experience in the panel.
			if (XDebug.Verify(Level != null))
				Level.text = level.ToString();
			if (XDebug.Verify(Experience != null))
				Experience.text = Localization.GetFormattedNumber(exp);

			// Update the experience bar image width.
			if (XDebug.Verify((ExperienceBar != null) && (ExperienceFrame != null)))
			{
				// Example: the bar sits at x = 4 in a frame 200 wide, so the padding is 8, the
				// maximum width is 192, and half progress gives a width of 96.
				float barPaddingWidth = ExperienceBar.AnchoredPosition.x*2f; // Multiple by two because the bar is anchored at the center and we want to account for padding on the right and left side and the xPos of bar is based on the left side.
				float barMaxWidth  = ExperienceFrame.Width - barPaddingWidth;
				// A non-positive maximum width leaves the bar's previous width in place.
				if (XDebug.Verify(barMaxWidth > 0))
					ExperienceBar.Width = XMath.Round(barPercent * barMaxWidth, 1f);
			}
			updateRanking();


			// Display player inventory counts in the panel.
			if (XDebug.Verify(RelicSlots != null))
				RelicSlots.text = relicSlots.ToString();
			if (XDebug.Verify(ArtifactSlots != null))
				ArtifactSlots.text = artifactSlots.ToString();
			
			// Display equipped deck.
			refreshEquippedDeck();
			
			UpdateCues();
			
			// Redraws open band panels that depend on the same player data; hidden ones are left
			// alone.
			if (XBandPanel<PlayBuffetPanel>.IsInstantiated && XBandPanel<PlayBuffetPanel>.Instance.PanelShown)
				XBandPanel<PlayBuffetPanel>.Instance.Refresh();

			if (XBandPanel<CollectionBuffetPanel>.IsInstantiated && XBandPanel<CollectionBuffetPanel>.Instance.PanelShown)
				XBandPanel<CollectionBuffetPanel>.Instance.Refresh();	

			if (XBandPanel<PlayerProgressionBandPanel>.IsInstantiated && XBandPanel<PlayerProgressionBandPanel>.Instance.PanelShown)
				XBandPanel<PlayerProgressionBandPanel>.Instance.PlayerProgressionPanel.UpdateCues();
		}

		private void updateRanking()
		{
			// With a null ranking or a missing widget, none of the rank UI is changed.
			var ranking = ClientController.Instance.Ranking;
			if (XDebug.Verify(RankPanel != null && RankPointsPanel != null && Rank != null && RankPoints != null && RankPointsBar != null) && ranking != null)
			{
				// Falls back to -1 when there is no current or previous season, and -1 is passed
				// to the ranking queries as it is.
				var rankSeasonIndex = WorldDatabase.Instance.GetCurrentOrPrevSeasonData()?.Index ?? -1;
				// The panels are hidden when ranked mode is locked or there is no ranking for the
				// season, but their texts are still written below.
				bool haveRanking = ClientController.Instance.RankedModeUnlocked && ranking.HasRanking(rankSeasonIndex);
				RankPanel.gameObject.SetActive(haveRanking);
				RankPointsPanel.gameObject.SetActive(haveRanking);
				
				Rank.text = ranking.GetRankCode(rankSeasonIndex);
				var tier = ranking.GetRankTier(rankSeasonIndex);
				var tierColor = Ranking.GetRankColor(tier);
				Rank.color = tierColor;
				
				RankPoints.text = Ranking.GetRankPointsShort(ranking, rankSeasonIndex);
			}
		}
		
		private void refreshEquippedDeck()
		{
			// Without an equipped digest, the button shows an empty name, the invalid material and
			// the new-deck art.
			string deckName = "";
			bool isLegalDeck = false;
			GUID deckArt = GUID.Invalid;
			var digest = ClientController.Instance.EquippedDigest;
			if (digest != null)
			{
				// && binds tighter than ||, so mobs always count as legal; other decks must be
				// standard legal and not phantom.
				isLegalDeck = ClientController.Instance.IsMob || digest.IsStandardLegal && !digest.IsPhantom;
				deckName = digest.Name;
				deckArt = digest.Art;
			}
			// Also covers a digest whose own art is GUID.Invalid.
			if (deckArt == GUID.Invalid)
				deckArt = Globals.NewDeckArt;

			if (XDebug.Verify(DeckTagIcon != null))
				MonoBehaviourUtil.SetGameObjectActive(DeckTagIcon, digest != null && digest.IsFeatured);
			
			if (XDebug.Verify(DeckButton != null))
			{
				// Art material determined by legality.
				DeckButton.SetHighlightArtTexture(deckArt, GameDatabase.Instance.uiData.DeckArtAspectRatio);
				DeckButton.SetArtMaterial(isLegalDeck ? LegalDeckArtMaterial : InvalidDeckArtMaterial, deckArt, GameDatabase.Instance.uiData.DeckArtAspectRatio);
				DeckButton.Text = deckName;
			}
		}

		/// <summary>
		/// Unlike Refresh, this does no null checks, and the Play button has no cue.
		/// </summary>
		public void UpdateCues()
		{
			PortraitButton.SetCueEnabled(MainMenu2.Instance.ProfileHasCue());
			DeckButton.SetCueEnabled(MainMenu2.Instance.DecksHasCue());
			CollectionButton.SetCueEnabled(MainMenu2.Instance.CollectionsHasCue());
			StoreButton.SetCueEnabled(MainMenu2.Instance.StoreHasCue());
			MissionsButton.SetCueEnabled(MainMenu2.Instance.QuestsHasCue());
			SocialButton.SetCueEnabled(MainMenu2.Instance.SocialHasChallengeCue());
		}
		#endregion

		#region Moving

		// This moves the panel into view when we are transitioning into the main menu and off when we go to 
		// others
		private void slideInOut(bool immediate, RectTransform target, RectTransform origin, float time)
		{
			// Immediate mode jumps straight to the target; otherwise MoveTo receives the target
			// first, then the origin, then the duration.
			if (XDebug.Verify(target != null && origin != null))
			{
				if (immediate)
					AnchoredPosition = target.anchoredPosition;
				else
					MoveTo(target.anchoredPosition, origin.anchoredPosition, time);
			}
		}

		/// <summary>
		/// A second Hide during or after the slide does nothing; the MainMenu modal state is
		/// cleared before the slide starts.
		/// </summary>
		public override void Hide(bool immediate = false)
		{
			if (!hiding)
			{
				hiding = true;
				ModalStates.Instance.Clear(ModalState.MainMenu, this);
				slideInOut(immediate, OutTarget, InTarget, MoveTime);				
			}
		}

		/// <summary>
		/// Only acts after a Hide, so Show on a fresh panel does nothing; without player data it
		/// returns with hiding still true, so a later Show can retry.
		/// </summary>
		public override void Show(bool immediate = false) 
		{
			if (hiding)
			{
				if (!ClientController.Instance.HasPlayerData)
					return;	
				
				hiding = false;
				// Reactivated first because OnMoveEnd deactivates the object after a hide slide.
				gameObject.SetActive(true);
				slideInOut(immediate, InTarget, OutTarget, MoveTime);
			}
		}

		/// <summary>
		/// Steps backward through Portrait, Deck, Collection, Play, Store, Missions, Social,
		/// wrapping from Portrait to Social; with nothing selected it clicks Play.
		/// </summary>
		private void onPageLeft()
		{
			if (PortraitButton.IsForceSelected)
				SocialButton.Instance.Click();
			else if (DeckButton.IsForceSelected)
				PortraitButton.Instance.Click();
			else if (CollectionButton.IsForceSelected)
				DeckButton.Instance.Click();
			else if (PlayButton.Instance.animator.GetBool((AnimatorBoolActive)))
				CollectionButton.Instance.Click();
			else if (StoreButton.IsForceSelected)
				PlayButton.Instance.Click();
			else if (MissionsButton.IsForceSelected)
				StoreButton.Instance.Click();
			else if (SocialButton.IsForceSelected)
				MissionsButton.Instance.Click();
			else
				PlayButton.Instance.Click();
		}

		/// <summary>
		/// Same cycle as onPageLeft but forward, wrapping from Social to Portrait; with nothing
		/// selected it also clicks Play.
		/// </summary>
		private void onPageRight()
		{
			if (PortraitButton.IsForceSelected)
				DeckButton.Instance.Click();
			else if (DeckButton.IsForceSelected)
				CollectionButton.Instance.Click();
			else if (CollectionButton.IsForceSelected)
				PlayButton.Instance.Click();
			else if (PlayButton.Instance.animator.GetBool((AnimatorBoolActive)))
				StoreButton.Instance.Click();
			else if (StoreButton.IsForceSelected)
				MissionsButton.Instance.Click();
			else if (MissionsButton.IsForceSelected)
				SocialButton.Instance.Click();
			else if (SocialButton.IsForceSelected)
				PortraitButton.Instance.Click();
			else
				PlayButton.Instance.Click();
		}

		#endregion

		#region MoveImplementation

		/// <summary>
		/// If Show ran while a hide slide was still moving, hiding is already false, so the object
		/// stays active and the animator trigger fires.
		/// </summary>
		public override void OnMoveEnd()
		{
			base.OnMoveEnd();
			
			if (hiding)
				gameObject.SetActive(false);
			else
			{
				if (XDebug.Verify(MainMenuAnimator != null))
					MainMenuAnimator.SetTrigger("Boop");
			}
		}

		#endregion
	}
}
