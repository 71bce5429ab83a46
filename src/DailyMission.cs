using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

/// Represents a single daily mission object or an entry on the missions screen.
public class DailyMission : MonoBehaviour
{
	public LerpToggleBase BackgroundHL; // highlight for the panel material
	public RawImage BackgroundImage;
	public RawImage BackgroundHLImage;
	public RawImage BorderImage;
	public GameObject NormalBorder;
	public GameObject GlowBorder;
	public CanvasGroup Details;
	public CanvasGroup AvailableIn;
	public Text Title;
	public Text Subtitle; // faction missions only
	public Text Instructions;
	public ProgressBar Progress;
	public Text Reward;
	public Text AvailableInCountdown;
	public Text Timer; // elite missions only
	public Button RerollButton;
	public ProxyButton ClaimButton;
	public Animator Animator;

	// only one of these is displayed at a time
	public Image CardsIcon; // only displayed on certain missions
	public Image GoldIcon; // renamed to just be Icon, but leaving this name as it's getting referenced from code
	public RawImage CardIcon;

	private static readonly int AnimatorParamShow = Animator.StringToHash("Show");
	private static readonly int AnimatorParamIn = Animator.StringToHash("In");
	private static readonly int AnimatorParamOut = Animator.StringToHash("Out");
	private static readonly int AnimatorParamDestroy = Animator.StringToHash("Destroy");
	private static readonly int AnimatorParamProgressBar = Animator.StringToHash("ProgressBar");
	private static readonly int AnimatorParamComplete = Animator.StringToHash("Complete");
	private static readonly int AnimatorParamUpdate = Animator.StringToHash("Update");
	private static readonly int AnimatorParamHighlight = Animator.StringToHash("Highlight");

	public Color DefaultTitleColor;
	public Color EliteTitleColor;
	public Color TimerColor;
	public Color ExpiredTimerColor;
	public RawImage SelectedBanner;
	public LerpToggleBase SelectedBannerLerp;

	public EventHandler ClaimClicked;
	public EventHandler RerollClicked;
	public EventHandler AnimatedOut;

	private bool _IsClaiming = false;
	private CDailyMission state;
	private Coroutine UpdateAvailableInCoroutine;
	private Coroutine updateTimerCoroutine;
	private uint lastChecksum;
	private bool timerEnabled;

	public ManaType Faction { get; set; }

	public bool IsClaimEnabled
	{
		get { return _IsClaimEnabled; }
		set
		{
			_IsClaimEnabled = value;
			UpdateIsClaimEnabled();
		}
	}

	private bool _IsClaimEnabled = true;

	public bool IsClaiming
	{
		get { return _IsClaiming; }
		set
		{
			_IsClaiming = value;

			UpdateIsClaimEnabled();
		}
	}

	/// <summary>
	/// Gets the GUID for the mission. State may be null if the card widget is just a placeholder.
	/// </summary>
	/// <returns>The mission guid, if one is assigned. Otherwise <c>GUID.Invalid</c>.</returns>
	public GUID Guid {
	    get {
			if (state != null)
				return state.Guid;
			else
				return GUID.Invalid;
		}
	}

	/// <summary>
	/// Gets the data for the mission.
	/// </summary>
	/// <returns>The mission data, if a valid GUID is assigned. Otherwise <c>null</c>.</returns>
	public DailyMissionData Data {
	    get {
			if (state != null && state.Guid != GUID.Invalid)
				return MTSingleton<DailyMissionDatabase>.Instance.Get( state.Guid );
			return null;
		}
	}

	/// <summary>
	/// Gets the current mission progress
	/// </summary>
	public long CurrentValue {
		get {
			if( state != null ) {
				return state.CurrentValue;
			} else {
				return 0;
			}
		}
	}

	public DateTime Expiration {
		get {
			if( state != null ) {
				return state.Expiration;
			} else {
				return new DateTime();
			}
		}
	}

	public bool IsValid {
	    get { return Guid != GUID.Invalid; }
	}

	/// <summary>
	/// Gets whether a valid mission is assigned and it has been completed.
	/// </summary>
	public bool IsComplete {
		get { return IsValid && state.IsComplete; }
	}

	/// <summary>
	/// Disables/enables the reroll button for this daily mission. Note the button itself
	/// must be visible in order to be enabled.
	/// </summary>
	public bool RerollButtonAvailable {
		// Reports availability from the button's own active flag, not from its parents.
		get { return RerollButton != null && RerollButton.gameObject.activeSelf; }
		set { if (RerollButton != null) {
				RerollButton.SetGameObjectActive(value);
			} }
	}

	public void Initialize( CDailyMission state )
	{
		if( state != null ) {
			uint checksum = state.Checksum();
			// Zero means nothing was shown yet, so the first assignment never counts as a change
			// and never fires the Update animation.
			bool checksumChanged = (lastChecksum != 0 && checksum != lastChecksum);
			this.lastChecksum = checksum;
			this.state = state;
			UpdateDisplay(checksumChanged);
		} else {
			this.lastChecksum = 0;
			this.state = null;
		}
	}


    void Awake()
    {
        SetGlowBorder(false);
    }

    /// <summary>
    /// Enables/disables the glowing border around a daily mission
    /// This is broken out into a separate method so it can be called by CSO
    /// </summary>
    /// <param name="value">Value.</param>
    public void SetGlowBorder(bool value)
    {
        if (XDebug.Verify(NormalBorder != null))
        {
            NormalBorder.SetActive(!value);
        }
        if (XDebug.Verify(GlowBorder != null))
        {
            GlowBorder.SetActive(value);
        }
    }

	/// <summary>
	/// Enables/disables the timer for this daily mission. Default it off until explicitly enabled.
	/// Note that this will not disable the timer for faction daily or normal daily missions.
	/// </summary>
	/// <param name="value">Value.</param>
	public void EnableTimer(bool value)
	{
		if (Timer != null)
		{
			Timer.SetGameObjectActive(value);
			timerEnabled = value;
		}
	}

	public void UpdateDisplay( bool animateUpdate )
	{
		if (gameObject.activeInHierarchy)
		{
			this.SafeStartSingleCoroutine(ref UpdateAvailableInCoroutine, doUpdateAvailableIn());
		}

		if( animateUpdate ) {
			Animator.SetTrigger(AnimatorParamUpdate);
		}

		onMissionGuidChanged();

		// Re-reads the checksum so a direct call to UpdateDisplay leaves the next Initialize
		// comparing against what is now shown.
		lastChecksum = (uint)(state != null ? state.Checksum() : 0);
	}

	private void OnEnable()
	{
		this.SafeStartSingleCoroutine(ref UpdateAvailableInCoroutine, doUpdateAvailableIn());
		this.SafeStartSingleCoroutine(ref updateTimerCoroutine, doUpdateTimer());
	}

	private void OnDisable()
	{
		this.SafeStopCoroutine(ref UpdateAvailableInCoroutine);
		this.SafeStopCoroutine(ref updateTimerCoroutine);
	}

	private void OnDestroy()
	{
		this.SafeStopCoroutine(ref UpdateAvailableInCoroutine);
		this.SafeStopCoroutine(ref updateTimerCoroutine);
	}

	/// <summary>
	/// Toggles the display highlight for this widget type on.
	/// </summary>
	public void Highlight() {

		if( BackgroundHL != null && Animator != null ) {

			Animator.SetBool(AnimatorParamHighlight, true );
		}
	}

	/// <summary>
	/// Toggles the display highlight for this widget type off.
	/// </summary>
	public void Unhighlight() {

		if( BackgroundHL != null && Animator != null ) {

			Animator.SetBool(AnimatorParamHighlight, false );
		}
	}

	/// <summary>
	/// Lerps selected display for needs of reroll ui (used to communicate which mission the player is considering rerolling)
	/// </summary>
	/// <param name="value"><c>true</c> to show selectd highlight, false to hide it.</param>
	public void SetSelected(bool value) {
		if( XDebug.Verify( SelectedBannerLerp != null ) ) {
			SelectedBannerLerp.LerpTo( value ? 1.0f : 0.0f );
		}
	}

	/// <summary>
	/// Updates the UI when the mission GUID changes
	/// </summary>
	private void onMissionGuidChanged() {
		// Any running timer is stopped first; it is restarted below only for an incomplete Elite
		// mission.
		this.SafeStopCoroutine(ref updateTimerCoroutine);

		if( Guid.IsValid ) {
			
			if( XDebug.Verify(Data != null) ) { // check if the mission exists in our database JIC. Could happen in dev if designers are still crafting/testing missions
				
				Details.SetGameObjectActive(true);
				Progress.SetGameObjectActive(true);
				RerollButtonAvailable = true;
				ClaimButton.gameObject.SetActive(true);
				
				if( Data.Type == DailyMissionType.Faction ) {
					// Stores the faction on the Faction property and uses it for the panel theme
					// in one step.
					ManaType faction = Faction = Data.Faction;
					InitFactionPanel(faction);
					
					if( XDebug.Verify(Subtitle != null && !string.IsNullOrEmpty(Data.Name) ) ) {
						Subtitle.text = Localization.Get(Data.Name);
					}
				} else {
					Title.text = Localization.Get( Data.Name );
					Title.color = ( Data.Type == DailyMissionType.Elite ) ? EliteTitleColor : DefaultTitleColor;
				}
				
				Instructions.text = Localization.GetFormatted( Data.Instructions, Data.Threshold );

				if( Timer != null ) {
					Timer.SetGameObjectActive(false);
					if (Data.Type == DailyMissionType.Elite && !IsComplete) {
						// elite mission, get the timer updater going
						timerEnabled = true;
						this.SafeStartSingleCoroutine(ref updateTimerCoroutine, doUpdateTimer());
					}
				}
				
				// reroll button is only exposed in the store. Not when we're in a match. (We need to hide it because it
				// pretty much overlaps the mission objective text). Also rerolling is disabled for faction dailies.
				bool gameControllerExists = GameController.Instance != null;
				// Overrides the true set above: reroll is only offered for plain Daily missions,
				// and only when no GameController exists.
				RerollButtonAvailable = !gameControllerExists && Data.Type == DailyMissionType.Daily;
				
				UpdateProgress();
				
				// update reward icon
				if (Data.RewardGold > 0) {
					GoldIcon.sprite = GameDatabase.UiData.RewardsCoin;
					Reward.text = Data.RewardGold.ToString();
					GoldIcon.SetGameObjectActive(true);
					if( CardIcon != null ) {
						CardIcon.SetGameObjectActive(false);
					}
				} else if (Data.Rewards != null)
				{
					foreach (Rewards.Reward reward in Data.Rewards)
					{
						// assumption: there is only one valid reward type, the last one found will be used
						
						// wild cards
						if (reward.type == Rewards.Type.Cards && reward.value.iValue > 0) {
							
							GUID cardGuid = new GUID(reward.value.ulValue);
							CardData currencycardData = MTSingleton<CardDatabase>.Instance.GetCardData( cardGuid );
							if( currencycardData != null && currencycardData.type == CardType.Wild ) {
								GoldIcon.sprite = GlobalSingleton<GameDatabase>.Instance.GetWildCardIcon( currencycardData.set, currencycardData.rarity, currencycardData.burn );
								Reward.text = reward.value.iValue.ToString();
								GoldIcon.SetGameObjectActive(true);
								if( CardIcon != null ) {
									CardIcon.SetGameObjectActive(false);
								}
								break;
							}
						} else if (reward.type == Rewards.Type.Cardback && reward.value.iValue > 0) {
							
							GUID cardbackGuid = new GUID(reward.value.ulValue);
							CardbackData currencyCardbackData = MTSingleton<WorldDatabase>.Instance.GetCardback( cardbackGuid );
							if( currencyCardbackData != null && !string.IsNullOrEmpty( currencyCardbackData.File ) ) {
								
								Texture2D cardbackTexture = CardUtil.LoadTexture( currencyCardbackData.File );
								if( cardbackTexture != null && CardIcon != null ) {
									CardIcon.SetGameObjectActive( true );
									CardIcon.texture = cardbackTexture;
									GoldIcon.SetGameObjectActive( false );
								}
							}
						}
					}
				}
			}
		} else { // invalid guid, uninitialized
				
				// Missions unlocked but none assigned yet: show an empty slot with progress and
				// icon but no details.
				if( GlobalSingleton<ClientController>.Instance.HasPlayerData &&
				    GlobalSingleton<ClientController>.Instance.PlayerData.GetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked) ) {
					
					Details.SetGameObjectActive(false);
					Progress.SetGameObjectActive(true);
					GoldIcon.SetGameObjectActive(true);
					RerollButtonAvailable = true;
					ClaimButton.gameObject.SetActive(true);
					if( CardIcon != null ) {
						CardIcon.SetGameObjectActive(false);
					}
				} else {
					Details.SetGameObjectActive(true);
					Progress.SetGameObjectActive(false);
					GoldIcon.SetGameObjectActive(false);
					if( CardIcon != null ) {
						CardIcon.SetGameObjectActive(false);
					}
					RerollButtonAvailable = false;
					ClaimButton.gameObject.SetActive(false);
					Title.text = Localization.Get("MainMenu_DailyMissionsLockedTitle");
					Title.color = DefaultTitleColor;
					Instructions.text = Localization.Get("MainMenu_DailyMissionsLocked");
				}
				
				if( Timer != null ) {
					Timer.SetGameObjectActive(false);
				}
			}
	}

	public void InitFactionPanel( ManaType faction )
	{
		// Each themed asset is indexed by the faction's integer value; a value past the end of its
		// array leaves that element unchanged.
		if( XDebug.Verify(BackgroundImage != null && 
		                  GameDatabase.UiData.FactionMissionBackground != null && 
		                  (int)faction < GameDatabase.UiData.FactionMissionBackground.Length) ) {
			BackgroundImage.texture = GameDatabase.UiData.FactionMissionBackground[(int)faction];
		}
		
		if( XDebug.Verify(BackgroundHLImage != null && 
		                  GameDatabase.UiData.FactionMissionBackgroundHL != null &&
		                  (int)faction < GameDatabase.UiData.FactionMissionBackgroundHL.Length) ) {
			BackgroundHLImage.texture = GameDatabase.UiData.FactionMissionBackgroundHL[(int)faction];
		}
		
		if( XDebug.Verify(SelectedBanner != null &&
		                  GameDatabase.UiData.FactionMissionActive != null &&
		                  (int)faction < GameDatabase.UiData.FactionMissionActive.Length) ){
			SelectedBanner.texture = GameDatabase.UiData.FactionMissionActive[(int)faction];
		}

		if( XDebug.Verify(BorderImage != null &&
		                  GameDatabase.UiData.FactionMissionBorderColor != null &&
		                  (int)faction < GameDatabase.UiData.FactionMissionBorderColor.Length) ) {
			BorderImage.color = GameDatabase.UiData.FactionMissionBorderColor[(int)faction];
		}

		if( XDebug.Verify(Progress != null &&
						  GameDatabase.UiData.FactionMissionProgressColor != null &&
						  (int)faction < GameDatabase.UiData.FactionMissionProgressColor.Length) ) {

			Graphic filled = Progress.Filled.GetComponent<Graphic>();
			if( XDebug.Verify(filled != null) ) {
				filled.color = GameDatabase.UiData.FactionMissionProgressColor[(int)faction];
			}
		}
		
		if( XDebug.Verify(Title != null && Subtitle != null && Instructions != null &&
		                  GameDatabase.UiData.FactionMissionTextColor != null &&
		                  GameDatabase.UiData.FactionMissionTextColor.Length > (int)faction) ) {
			
			// The title key is built from the faction number, e.g. faction 2 gives
			// "FactionMission_Faction2".
			Title.text = Localization.Get( string.Format("FactionMission_Faction{0}", (int)faction) );
			
			Title.color = GameDatabase.UiData.FactionMissionTextColor[(int)faction];
			Subtitle.color = GameDatabase.UiData.FactionMissionTextColor[(int)faction];
			Instructions.color = GameDatabase.UiData.FactionMissionTextColor[(int)faction];
		}
	
	}

	/// <summary>
	/// Coroutine for updating the timer text for elite missions
	/// </summary>
	/// <returns>The update timer.</returns>
	private IEnumerator doUpdateTimer()
	{
		// Stops once the mission is complete, is no longer Elite, or has a default Expiration,
		// then hides the timer after the loop.
		while( Data != null && Timer != null && Data.Type == DailyMissionType.Elite && !IsComplete && Expiration != new DateTime() ) {

			// The timer object is only shown when enabled, but the text keeps updating either way.
			if (timerEnabled)
			{
				Timer.SetGameObjectActive(true);
			}
			
			DateTime now = GlobalSingleton<ClientController>.Instance.ServerTimeUtc;
			
			// Stops the coroutine at expiry and leaves "0:00" in the expired colour, without
			// hiding the timer.
			if (now >= Expiration) {
				Timer.text = "0:00";
				Timer.color = ExpiredTimerColor;
				yield break;
			}
			
			Timer.text = Localization.GetCountdownTimer( "EliteMissionExpiry", Expiration-now );
			Timer.color = TimerColor;
			yield return new WaitForSeconds(1);
		}
		
		if( Timer != null ) {
			Timer.SetGameObjectActive(false);
		}
	}

	/// <summary>
	/// Updates the progress bar to match the mission's progress value
	/// </summary>
	public void UpdateProgress()
	{
		if( XDebug.Verify(Guid != GUID.Invalid && Data != null) ) {
			Progress.MaximumValue = Data.Threshold;
			// Clamped so the bar never shows more than full or below zero, e.g. 7 of a threshold
			// of 5 shows 5.
			Progress.CurrentValue = XMath.Clamp(CurrentValue, 0L, Data.Threshold);
			UpdateIsClaimEnabled();
		}
	}

	private void UpdateIsClaimEnabled()
	{
		bool gameControllerExists = GameController.Instance != null;
		// The claim button replaces the progress bar only outside a match, for a completed
		// mission, while claiming is enabled.
		if ( (state != null) && (state.IsComplete) && (!gameControllerExists) && IsClaimEnabled )
		{
			ClaimButton.gameObject.SetActive(true);
			Progress.gameObject.SetActive(false);
			if ( IsClaiming ) {
				// Kept visible but not clickable during a claim, so a claim cannot be sent twice.
				ClaimButton.Interactable = false;
			} else {
				ClaimButton.Interactable = true;
			}
		}
		else
		{
			ClaimButton.gameObject.SetActive(false);
			// With no mission state, both the claim button and progress bar stay hidden.
			Progress.gameObject.SetActive (state != null);
		}
	}


	//
	// Button Callbacks
	//

	/// <summary>
	/// Called when the claim button is clicked
	/// </summary>
	public void Claim() {
		if( ClaimClicked != null ) {
			ClaimClicked(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Called when the reroll button is clicked
	/// </summary>
	public void Reroll() {
		if( RerollClicked != null ) {
			RerollClicked(this, EventArgs.Empty);
		}
	}

    public void Show()
    {

        if (gameObject.activeSelf == false) {
            gameObject.SetActive(true);
        }
        // Clears the other pending triggers so a stale one cannot override Show.
        Animator.ResetTrigger(AnimatorParamIn);
        Animator.ResetTrigger(AnimatorParamOut);
        Animator.ResetTrigger(AnimatorParamDestroy);
        Animator.SetTrigger(AnimatorParamShow);
    }

	/// <summary>
	/// Gets time left until next info update if current GUID is invalid.
	/// </summary>
	/// <returns>The next refresh count down.</returns>
	public TimeSpan GetNextRefreshCountDown()
	{
		// A slot that already holds a mission has no wait, so callers see zero and hide the
		// countdown.
		if( Guid.IsValid ) {
			return TimeSpan.Zero;
		}
		
		int deltaIndex = 0;
		var dailyMissions = GlobalSingleton<ClientController>.Instance.DailyMissionCollection.DailyMissions;
		for( int i=0; i<dailyMissions.Count; i++ ) {
			CDailyMission dailyMission = dailyMissions[i];
			// Compares by reference, so only the exact state object held by this widget stops the
			// scan.
			if( dailyMission == state ) {
				break;
			} else if( !dailyMission.Guid.IsValid ) {
				deltaIndex++;
			}
		}
		
		// Each empty slot ahead of this one in the collection adds a day: with two empty slots
		// before it, this slot unlocks two days after the next refresh.
		return DailyMissionsPanel.NextRewardsRefreshCountDown + TimeSpan.FromDays( deltaIndex );
	}

	private IEnumerator doUpdateAvailableIn()
	{
		
		if( AvailableIn != null ) { // only exists on escape to hand and missions store
			// Waits one frame so the Animator can turn off any launch effect before the countdown
			// panel is shown.
			yield return TempObject.WaitForFixedUpdate; // wait one frame so that we let our Animator to disable the launch effect (if any)
			
			// if we're talking about a no current mission daily or the missions are locked, don't configure this, because it should stay hidden at all times
			if( (state != null && Data != null && Data.Type != DailyMissionType.Daily) || 
			   (GlobalSingleton<ClientController>.Instance.HasPlayerData && GlobalSingleton<ClientController>.Instance.PlayerData.GetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked)) ) {
				TimeSpan countDown = GetNextRefreshCountDown();
				
				if( countDown > TimeSpan.Zero ) {
					AvailableIn.gameObject.SetActive(true);
					
					while( countDown > TimeSpan.Zero ) {
						// Rounds up, so 1.2 days left reads as 2 days and anything under a day
						// reads as 1.
						int daysLeft = (int)Math.Ceiling(countDown.TotalDays);
						AvailableInCountdown.text = Localization.GetFormattedCount("DailyMissionDays", daysLeft);
						
						// Sleeps only the sub-second remainder of the countdown (0 to 999 ms), so
						// the day count is re-read within a second; a zero remainder loops again
						// at once without waiting.
						yield return new WaitForSeconds( countDown.Milliseconds / 1000f );
						countDown = GetNextRefreshCountDown();
					}
				}
				
				AvailableIn.gameObject.SetActive(false);
				
			} else {
				AvailableIn.gameObject.SetActive(false);
			}
		}
		
		// Cleared so SafeStartSingleCoroutine sees no running coroutine and can start a fresh one.
		UpdateAvailableInCoroutine = null;
	}

	public void AnimateIn() {
		if (gameObject.activeSelf == false) {
			gameObject.SetActive(true);
		}
		Animator.ResetTrigger(AnimatorParamShow);
		Animator.ResetTrigger(AnimatorParamOut);
		Animator.ResetTrigger(AnimatorParamDestroy);
		Animator.SetTrigger(AnimatorParamIn);
	}

	public void AnimateProgressBar() {
		Animator.SetTrigger(AnimatorParamProgressBar);
	}

	public void AnimateComplete() {
		Animator.SetTrigger(AnimatorParamComplete);
	}
	
	public void AnimateOut() {
		Animator.ResetTrigger(AnimatorParamShow);
		Animator.ResetTrigger(AnimatorParamIn);
		Animator.ResetTrigger(AnimatorParamDestroy);
		Animator.SetTrigger(AnimatorParamOut);
	}
	
	public void OnAnimatedOut() {
		// Deactivated before AnimatedOut is raised, so handlers see the widget already hidden.
		gameObject.SetActive(false);
		if( AnimatedOut != null ) {
			AnimatedOut(this, EventArgs.Empty);
		}
	}
	
	public void AnimateDestroy() {
		// Reactivated first, because an inactive Animator would not play the destroy animation
		// that calls OnAnimatedDestroy.
		if (gameObject.activeSelf == false) {
			gameObject.SetActive(true);
		}
		Animator.ResetTrigger(AnimatorParamShow);
		Animator.ResetTrigger(AnimatorParamIn);
		Animator.ResetTrigger(AnimatorParamOut);
		Animator.SetTrigger(AnimatorParamDestroy);
	}
	
	public void OnAnimatedDestroy() {
		Destroy(gameObject);
	}

}

}
