/*
 * Holds the scene-wide tutorial state and the static gates that game code calls before moving,
 * attacking, casting, burning, targeting, ending the turn or letting the AI think. Each gate
 * passes everything unless the controller is active and a tutorial is running or pending; only
 * then does it consult the lockout flags. The controller also runs character dialog: a localized
 * key is resolved with a survey-dependent prefix, then shown one numbered step at a time (key +
 * counter), each with an optional voice sequence that ducks the music. Steps advance by timer or
 * by click, and clickable hint popups are placed under the tutorial area and tracked so they can
 * be removed together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Moona;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


namespace BrisaTec.Ccg
{
	public partial class TutorialController : SceneSingleton<TutorialController>
	{
		public const float HelperCardAlpha = 0.65f;
		
		/// <summary>
		/// Minimum seconds between timed dialog steps. At zero or below, no timer is scheduled, so
		/// steps advance by click or after DefaultClickActionDelay.
		/// </summary>
		public float AutoAdvanceTextDelay = 0f;

		public const float HelperAnimationInitialDelay = 1.5f;
		public const float HelperAnimationCycleDelay = 5.0f;
		/// <summary>
		/// Used as the default wait before a fullscreen click can advance. It is also the fallback
		/// timer for a dialog step that has neither an auto-advance delay nor a click action.
		/// </summary>
		const float DefaultClickActionDelay = 2.0f;
		
		public LerpToggleCanvasGroup TutorialInfoHintPrefab;
		public LerpToggleCanvasGroup TutorialPopupPrefab;
		public TutorialHelperAttack AttackHelperPrefab;
		public TutorialHelperAttackArrows AttackArrowsHelperPrefab;
		public TutorialHelperBurn BurnHelperPrefab;
		public TutorialHelperCastCard CastHelperPrefab;
		public CharacterDialog CharacterDialogPrefab;

		public RectTransform TutorialArea;
		public RectTransform TutorialBurnTarget;
		public RectTransform TopDialog;
		public RectTransform CenterDialog;
		public RectTransform BottomDialog;

		public Texture2D PercyPortrait;
		public Texture2D IngridPortrait;

		public LerpToggleCanvasGroup TutorialLerpToggle;

		/// <summary>
		/// Target of every dialog step. The dialog methods here dereference it without a null
		/// check, so it has to be assigned before any dialog text is shown.
		/// </summary>
		CharacterDialog	CurrentDialog = null;
		TutorialHelperAttack AttackHelper = null;
		TutorialHelperAttackArrows AttackArrowsHelper = null;
		TutorialHelperBurn BurnHelper = null;
		TutorialHelperCastCard CastHelper = null;
		
		const float TutorialInfoHintArrowOffset = 100f;
		LerpToggleCanvasGroup TutorialPopup = null;
		/// <summary>
		/// The coroutine playing the current voice clips and the handle of the clip now playing.
		/// stopVoiceSequence stops the coroutine and nulls the handle.
		/// </summary>
		Coroutine tutorialVoicePlayer = null;
		MHandle tutorialVoiceHandle = null;

		/// <summary>
		/// A pending tutorial lets lockouts apply before currentTutorial is set. A non-null
		/// currentTutorial is what makes a tutorial count as active.
		/// </summary>
		bool pendingTutorial = false;
		TutorialInfo currentTutorial = null;

		LockoutHelper Lockouts = new LockoutHelper ();
		/// <summary>
		/// The fail-text key is stored with its resolved prefix already applied. The counter picks
		/// which numbered line the next failed attempt shows.
		/// </summary>
		string lockoutAttemptFailTextKey = null;
		string[] lockoutAttemptFailTextKeyArgs = null;
		int lockoutAttemptFailTextCounter = 0;

		private Coroutine autoAdvanceTextCoroutine = null;
		private Coroutine delayedFullscreenClickAction = null;
		private Func<bool> EndTurnReminderAction = null;
		private Coroutine delayedDialogClickAction = null;
		private Coroutine HelperAnimationCycler = null;

		bool GameTwoMultiblockerShown = false;
		bool GameTwoLurkerShown = false;

		bool isTutorialActive { get { return currentTutorial != null; }}

		/// <summary>
		/// Turns on the canvas that holds the burn target. Each step runs only when its Verify
		/// check passes.
		/// </summary>
		void Start()
		{
			if( XDebug.Verify( TutorialBurnTarget != null ) )
			{
				Canvas canvas = MonoBehaviourUtil.GetComponentInParent<Canvas>( TutorialBurnTarget, false );
				if( XDebug.Verify( canvas != null ) )
				{
					MonoBehaviourUtil.SetGameObjectActive( canvas, true );
				}
			}
		}
		
		/// <summary>
		/// False while a tutorial is active, while the card wheel is open, or in Puzzle and Demo
		/// matches. Otherwise true, including when no GameController exists.
		/// </summary>
		public static bool AllowHints
		{
			get 
			{ 
				if( IsTutorialActive() == true )
				{
					return false;
				}

				if( GameController.IsInstantiated && GameController.Instance.CardWheel != null && GameController.Instance.CardWheel.IsActive == true )
				{
					return false;
				}

				if( GameController.IsInstantiated && 
				    (GameController.Instance.MatchType == MatchType.Puzzle || GameController.Instance.MatchType == MatchType.Demo) )
				{
					return false;
				}
					
				return true;
			}
		}

		/// <summary>
		/// Requires both that the singleton exists and that its game object is active in the
		/// hierarchy. A disabled controller therefore turns off every tutorial gate.
		/// </summary>
		public static bool IsActive()
		{
			if( TutorialController.IsInstantiated == true && Instance.gameObject.activeInHierarchy == true )
			{
				return true;
			}

			return false;
		}

		public static bool IsTutorialActive()
		{
			return IsActive() && Instance.isTutorialActive;
		}

		/// <summary>
		/// When this is false, every Can* gate below returns true, so lockouts only bite while a
		/// tutorial is active or pending.
		/// </summary>
		static bool AllowLockouts()
		{
			return IsActive() && ( IsTutorialActive() || Instance.pendingTutorial == true );
		}

		public static bool AllowVisualHistory()
		{
			// During a tutorial, visual history is blocked only while the character dialog is on
			// screen.
			return !IsTutorialActive() || !Instance.CurrentDialog.Shown;
		}

		public static bool AllowHandInteraction()
		{
			return !AllowLockouts() || !Instance.Lockouts.lockoutHandInteraction;
		}

		public static bool AllowHoverTooltips()
		{
			return !AllowLockouts() || !Instance.Lockouts.lockoutHoverTooltips;
		}

		/// <summary>
		/// A restricted card of GUID.Invalid means any card may act. When it is set to one card's
		/// GUID, only the creature with that GUID can move. Lanes are not checked here.
		/// </summary>
		public static bool CanMove(Creature creature)
		{
			return !AllowLockouts() || 
				(!Instance.Lockouts.lockoutCreatureMove && (Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == creature.CardGuid) );
		}

		/// <summary>
		/// Adds a lane check to the CanMove rules: the lane's index bit must be set in
		/// lockoutRestrictedLanes, so an empty lane mask blocks every move.
		/// </summary>
		public static bool CanMoveToLane( Creature creature, Lane lane )
		{		
			if( AllowLockouts() )
			{
				return !Instance.Lockouts.lockoutCreatureMove && 
					( Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == creature.CardGuid ) && 
					Instance.Lockouts.lockoutRestrictedLanes.IsSet( lane.Index );
			}
			return true;
		}

		public static bool CanAttack(Creature creature)
		{
			return !AllowLockouts() || 
				( !Instance.Lockouts.lockoutCreatureAttack && (Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == creature.CardGuid) );
		}

		/// <summary>
		/// Same rule as CanMoveToLane, but for attacks, with the lane given as an index.
		/// </summary>
		public static bool CanAttackLane(Creature creature, int lane)
		{
			if( AllowLockouts() )
			{
				return !Instance.Lockouts.lockoutCreatureAttack && 
					( Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == creature.CardGuid ) && 
					Instance.Lockouts.lockoutRestrictedLanes.IsSet( lane );
			}
			return true;
		}

		public static bool CanActivate(PlayerModifier playerModifier)
		{
			return !AllowLockouts() || !Instance.Lockouts.lockoutArtifactCanActivate;
		}

		public static bool CanActivateAbilities(Creature creature)
		{
			return !AllowLockouts() || !Instance.Lockouts.lockoutCreatureCanActivateAbilities;
		}

		public static bool CanBurn(Card card)
		{
			return !AllowLockouts() || 
				( !Instance.Lockouts.lockoutBurn && ( Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == card.CardGuid ) );
		}

		public static bool CanCast(BaseCard card)
		{
			return !AllowLockouts() || 
				( !Instance.Lockouts.lockoutCast && (Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == card.CardGuid ) );
		}

		/// <summary>
		/// A set restricted target rejects a null target and any entity with a different IID.
		/// Separately, a non-null target must sit in an allowed lane even when no restricted target
		/// is set. A null target passes when no target is restricted.
		/// </summary>
		public static bool CanTarget( IEntity target )
		{
			if( AllowLockouts() )
			{
				if( !( Instance.Lockouts.lockoutRestrictedTarget == IID.Invalid ) )
				{
					if( target == null || Instance.Lockouts.lockoutRestrictedTarget != target.Iid )
					{
						return false;
					}
				}

				if( target != null )
				{
					if( !Instance.Lockouts.lockoutRestrictedLanes.IsSet(target.Lane) )
					{
						return false;
					}
				}
			}
			return true;
		}

		public static bool CanEndTurn()
		{
			return !AllowLockouts() || !Instance.Lockouts.lockoutEndTurn;
		}

		public static bool CanThinkAI()
		{
			return !AllowLockouts() || !Instance.Lockouts.lockoutAI;
		}

		/// <summary>
		/// While a tutorial dialog is shown, a rejected drop advances the fail text (if any) and
		/// sends the card back to hand. Returning true tells the caller the error has been dealt
		/// with here.
		/// </summary>
		public static bool HandleCardDropError( Card card )
		{
			if( TutorialController.IsInstantiated && Instance.isTutorialActive && Instance.CurrentDialog.Shown )
			{
				Instance.TryAdvanceAttemptFailText();
				card.SnapBackToHand();

				return true;
			}
			return false;
		}

		/// <summary>
		/// Backslash-1 opens a color tag and backslash-0 closes it. For example, "Play \1this\0"
		/// becomes "Play &lt;color=#RRGGBB&gt;this&lt;/color&gt;" with the instance's highlight
		/// color, or the default color when no instance exists.
		/// </summary>
		public static string ConvertToRichText( string text )
		{
			if( TutorialController.IsInstantiated )
			{
				return text.Replace("\\1", string.Format("<color=#{0}>", ColorUtility.ToHtmlStringRGB(Instance.TextHighlightColor) ) ).Replace("\\0", "</color>");
			}
			return text.Replace("\\1", string.Format("<color=#{0}>", ColorUtility.ToHtmlStringRGB(DefaultTextHighlightColor) ) ).Replace("\\0", "</color>");
		}

		/// <summary>
		/// Tries a survey-specific prefix first, with only the first matching survey flag
		/// consulted. It then tries "Tutorial_", then the bare key. The prefix out value reports
		/// which one matched, so later numbered keys can reuse it. On total failure the prefix ends
		/// as an empty string and text holds whatever the last lookup left.
		/// </summary>
		bool TryGetTutorialLoc( string keybase, out string text, out string prefix )
		{
			if( ClientController.Instance.PlayerData.PlayerSurvey.PlayedMagicTheGathering )
			{
				prefix = "TutorialMG_";
				if( Localization.TryGet( prefix + keybase, out text ) )
				{
					text = ConvertToRichText( text );
					return true;
				}
			}
			else if( ClientController.Instance.PlayerData.PlayerSurvey.PlayedHearthstone )
			{
				prefix = "TutorialHS_";
				if( Localization.TryGet( prefix + keybase, out text ) )
				{
					text = ConvertToRichText( text );
					return true;
				}
			}
			prefix = "Tutorial_";
			if( Localization.TryGet( prefix + keybase, out text ) )
			{
				text = ConvertToRichText( text );
				return true;
			}
			prefix = "";
			if( Localization.TryGet( keybase, out text ) )
			{
				text = ConvertToRichText( text );
				return true;
			}
			return false;
		}

		bool TryGetTutorialLoc( string keybase, out string text )
		{
			string dummy;
			return TryGetTutorialLoc( keybase, out text, out dummy );
		}

		/// <summary>
		/// When no lookup matches, this returns whatever the final TryGet left in text.
		/// </summary>
		string GetTutorialLoc( string keybase )
		{
			string text;
			TryGetTutorialLoc( keybase, out text );
			return text;
		}

		/// <summary>
		/// True whenever a fail-text series has been registered for the current step.
		/// </summary>
		bool HasAttemptFailTextForAction( Card card )
		{
			return !string.IsNullOrEmpty( lockoutAttemptFailTextKey );
		}

		/// <summary>
		/// Looks up key + counter, e.g. "Tutorial_Foo0" and then "Tutorial_Foo1" on the next
		/// failure. When the next numbered line is missing or empty, it returns false, leaves the
		/// counter unchanged, and the dialog keeps its last line.
		/// </summary>
		bool TryAdvanceAttemptFailText()
		{
			string text = null;

			if( !string.IsNullOrEmpty( lockoutAttemptFailTextKey ) && Localization.TryGet( lockoutAttemptFailTextKey + lockoutAttemptFailTextCounter, out text ) == true && string.IsNullOrEmpty( text ) == false )
			{
				if( lockoutAttemptFailTextKeyArgs != null )
				{
					// Placeholders are filled before the rich-text markers are converted.
					text = string.Format( text, lockoutAttemptFailTextKeyArgs );
					text = ConvertToRichText( text );
				}
				else
				{
					text = ConvertToRichText( text );
				}

				// Stops any running voice so the fail line's clips do not overlap the previous
				// ones.
				stopVoiceSequence();
				playVoiceSequence( lockoutAttemptFailTextKey, lockoutAttemptFailTextCounter );

				CurrentDialog.ChangeText( text );

				lockoutAttemptFailTextCounter++;
				return true;
			}

			return false;
		}

		void ClearAttemptFailTextKey()
		{
			lockoutAttemptFailTextKey = null;
			lockoutAttemptFailTextKeyArgs = null;
			lockoutAttemptFailTextCounter = 0;
		}

		/// <summary>
		/// Probes key + "0" to find which prefix holds the series, then stores prefix + key.
		/// TryAdvanceAttemptFailText can then query Localization directly without resolving the
		/// prefix again. If the first line is missing, the series is cleared.
		/// </summary>
		void SetAttemptFailTextKey( string errorTextKey, params string[] args )
		{
			string text, prefix;

			if( TryGetTutorialLoc( errorTextKey + "0", out text, out prefix ) )
			{
				lockoutAttemptFailTextKey = prefix + errorTextKey;
				lockoutAttemptFailTextKeyArgs = args;
				lockoutAttemptFailTextCounter = 0;
			}
			else
			{
				ClearAttemptFailTextKey();
			}
		}

		/// <summary>
		/// For counter 0, a key with no numbered series acts as a single step. If the key is not a
		/// localization key at all, the raw string is shown, which is what lets
		/// ShowCharacterDialogDontLocalize pass plain text through. For any later counter, a failed
		/// lookup ends the sequence.
		/// </summary>
		bool getAutoAdvanceText( string textKey, int textCounter, out string text )
		{
			bool success = Localization.TryGet( textKey + textCounter, out text );

			// If the try fails at the very beginning (ex Localization does not have the key),
			// It is okay to try to find the key explicilty without appending the textkey with the textCounter.
			// And in that case set text to itself.
			if( success == false && textCounter == 0 )
			{
				if( Localization.HasKey( textKey ) == true )
				{
					text= Localization.Get( textKey );
				}
				else
				{
					text = textKey;
				}
				success = true;
			}

			return success;
		}

		/// <summary>
		/// The table value is a comma-separated list of asset paths. It is looked up first for the
		/// numbered step and then for the unnumbered key. The method returns the summed length of
		/// the clips that loaded, and returns 0 without starting anything when no entry exists.
		/// </summary>
		float playVoiceSequence( string textKey, int textCounter )
		{
			// Find the voice clip associated with the text.
			// NOTE - will fallback to 'set' voice if specific voice over the authored textCounter does not exist.
			
			string voicePaths;
			if( !tableVoiceLookup.TryGetValue( textKey + textCounter, out voicePaths ) )
			{
				tableVoiceLookup.TryGetValue(textKey, out voicePaths );
			}

			float totalTime = 0f;
			if( !string.IsNullOrEmpty( voicePaths ) == true )
			{
				string []voices = voicePaths.Split( new char[] { ',' } );
				List<MPlayable> voicePlayables = new List<MPlayable>();
				foreach( string voicePath in voices )
				{
					MPlayable mplayable = AssetBundleLoader.Instance.Load<MPlayable>( voicePath );
					if( mplayable != null )
					{
						voicePlayables.Add( mplayable );
						totalTime = totalTime + mplayable.Length;
					}
				}

				MonoBehaviourUtil.SafeStartSingleCoroutine( this, ref tutorialVoicePlayer, playVoiceSequence( voicePlayables.ToArray() ) );
			}

			return totalTime;
		}

		/// <summary>
		/// Caps music at 0.2 and plays the clips one after another, polling every 0.1 s. It then
		/// ramps the cap back to 1 over 0.5 s; for example, 0.25 s into the ramp the lerp value is
		/// 0.5, giving a cap of 0.6.
		/// </summary>
		IEnumerator playVoiceSequence( MPlayable[] voicePlayables )
		{
			AudioData.Instance.MusicController.MusicVolumeCap = 0.2f;

			WaitForSeconds delayYield = new WaitForSeconds( 0.1f );

			foreach( MPlayable voicePlayable in voicePlayables )
			{
				tutorialVoiceHandle = voicePlayable.Play2D( delay: 0f );
				while( tutorialVoiceHandle.IsPlaying() == true )
				{
					yield return delayYield;
				}
			}

			float startTime = Time.time;
			float endTime = startTime + 0.5f;
			while( endTime > Time.time )
			{
				float lerpValue = ( Time.time - startTime ) / ( endTime - startTime );
				AudioData.Instance.MusicController.MusicVolumeCap = XMath.Lerp( 0.2f, 1f, lerpValue );
				yield return null;
			}

			AudioData.Instance.MusicController.MusicVolumeCap = 1f;
		}

		/// <summary>
		/// Restores the music cap at once, because stopping the coroutine skips its own ramp back
		/// to 1.
		/// </summary>
		void stopVoiceSequence()
		{
			AudioData.Instance.MusicController.MusicVolumeCap = 1f;

			MonoBehaviourUtil.SafeStopCoroutine( this, ref tutorialVoicePlayer );

			if( tutorialVoiceHandle != null )
			{
				tutorialVoiceHandle.Stop( 0.2f );
				tutorialVoiceHandle = null;
			}
		}

		/// <summary>
		/// Shows one numbered dialog step, then schedules the next step by timer, by click, or
		/// both. A call whose counter finds no text is the end of the sequence.
		/// </summary>
		void onAutoAdvanceText( string textKey, string[] args, bool clickToAdvance, bool clickToComplete, Action onComplete, int textCounter )
		{
			// Cancels the previous step's timer, so advancing by click cannot leave an old timer
			// to skip a step later.
			MonoBehaviourUtil.SafeStopCoroutine( this, ref autoAdvanceTextCoroutine );

			string text;
			if( getAutoAdvanceText( textKey, textCounter, out text ) )
			{
				string textToNext = string.Empty;
				try
				{
					// If formatting throws, textToNext stays empty and this step shows empty text.
					textToNext = string.Format( text, args ?? new string[ 0 ] );
				}
				catch( FormatException ex )
				{
					XDebug.LogWarning( string.Format( "Format tutorial text '{0}':'{1}' failed with exception {2}.", textKey, text, ex ) );
				}
				textToNext = ConvertToRichText( textToNext );

				// The first step opens the dialog; later steps replace its text in place.
				if( CurrentDialog.Shown == true )
				{
					CurrentDialog.ChangeText( textToNext );
				}
				else
				{
					CurrentDialog.Show( textToNext, -1f );
				}

				stopVoiceSequence();
				float totalVoiceTime = playVoiceSequence( textKey, textCounter );

				// There is an auto-advance delay, so schedule the next auto-advance.
				// NOTE: the AutoAdvanceTextDelay is the *minimum* time between advance.
				if( AutoAdvanceTextDelay > 0f )
				{
					// Example: a delay of 3 with 4.5 s of voice gives max(3, 5.5) = 5.5 s. With no
					// voice, the result is 3 s.
					float delayToNext = Mathf.Max( AutoAdvanceTextDelay, totalVoiceTime > 0f ? totalVoiceTime + 1f : 0f );
					autoAdvanceTextCoroutine = MonoBehaviourUtil.DoAfterDelay( this, delayToNext, () =>
						{
							onAutoAdvanceText( textKey, args, clickToAdvance, clickToComplete, onComplete, textCounter + 1 );
						} );
				}

				// Schedule a click-to-advance if the NEXT text advance exists and we clickToAdvance
				// or if the NEXT text advance does not exist and we clickToComplete
				if( getAutoAdvanceText( textKey, textCounter + 1, out text ) ? clickToAdvance : clickToComplete )
				{
					SetDialogClickAction( () =>
					{
						onAutoAdvanceText( textKey, args, clickToAdvance, clickToComplete, onComplete, textCounter + 1 );
					} );
				}
				else
				{
					// The NEXT text advance exists but we are NOT clickToAdvance or
					// the NEXT text advance does not exist and we are NOT clickToComplete
					SetDialogClickAction( null );

					// If the click-to-advance is going to continue to the next text in NO time, set a minimum delay on this text advance.
					if( autoAdvanceTextCoroutine == null )
					{
						// With no timer and no click action, the step still moves on after 2 s, so
						// the sequence cannot stall.
						autoAdvanceTextCoroutine = MonoBehaviourUtil.DoAfterDelay( this, DefaultClickActionDelay, () =>
							{
								onAutoAdvanceText( textKey, args, clickToAdvance, clickToComplete, onComplete, textCounter + 1 );
							} );
					}
				}
			}
			else
			{
				// Ends the sequence: removes the click action and runs onComplete at the end of
				// the frame.
				SetDialogClickAction( null );

				MonoBehaviourUtil.DoAtEndOfFrame( this, () =>
					{
						if( onComplete != null )
						{
							onComplete();
						}
					} );
			}
		}

		/// <summary>
		/// Resolves the prefix for either the plain key or its key + "0" series and prepends it, so
		/// onAutoAdvanceText reads the numbered keys directly. If neither lookup matches, the
		/// prefix is empty and the bare key is used.
		/// </summary>
		void ShowCharacterDialog( string textKey, string[] args, bool clickToAdvance, bool clickToComplete, Action onComplete = null )
		{
			string text;
			string dummy;
			if( !TryGetTutorialLoc( textKey, out text, out dummy ) )
			{
				TryGetTutorialLoc( textKey + "0", out text, out dummy );
			}

			onAutoAdvanceText( dummy + textKey, args, clickToAdvance, clickToComplete, onComplete, 0 );
		}

		/// <summary>
		/// The text itself is passed as the key. Since it normally matches no localization key,
		/// getAutoAdvanceText shows it unchanged as a single step.
		/// </summary>
		void ShowCharacterDialogDontLocalize( string text, string[] args, bool clickToAdvance, bool clickToComplete, Action onComplete )
		{
			onAutoAdvanceText( text, args, clickToAdvance, clickToComplete, onComplete, 0 );
		}

		void HideCharacterDialog()
		{
			stopVoiceSequence();
			CurrentDialog.Hide();
		}

		/// <summary>
		/// The popup is created once and reused. It is snapped hidden before IsOn is set so it
		/// fades in. Showing it also sets the TutorialModal state and unzooms the front player when
		/// that is allowed.
		/// </summary>
		void ShowTutorialPopup( string text, UnityAction onClick )
		{
			// Instatiate the popup if it does not exist yet.
			if( TutorialPopup == null )
			{
				TutorialPopup = Instantiate<LerpToggleCanvasGroup>( TutorialPopupPrefab, TutorialArea );
				TutorialPopup.gameObject.SetActive( true );
				TutorialPopup.SnapTo( 0f );
			}

			Text popupText = TutorialPopup.GetComponentInChildren<Text>();
			if( XDebug.Verify( popupText != null ) )
			{
				popupText.text = text;
			}

			ProxyButton.VerifySetButtonClickHandler( TutorialPopup.GetComponentInChildren<ProxyButton>(), onClick );

			TutorialPopup.IsOn = true;

			ModalStates.Instance.Set( ModalState.TutorialModal, null, null );

			if( SelectionController.FrontPlayer != null && SelectionController.FrontPlayer.CanBeUnzoomed() )
			{
				SelectionController.FrontPlayer.Unzoom();
			}
		}

		void HideTutorialPopup()
		{
			// The modal state is cleared only when a popup was ever created.
			if( TutorialPopup != null )
			{
				TutorialPopup.IsOn = false;
				ModalStates.Instance.Clear( ModalState.TutorialModal, null );
			}
		}

		/// <summary>
		/// A null action clears the Tutorial modal. Otherwise the modal is set with the action as
		/// its click handler, and click-to-clear is enabled after the delay.
		/// </summary>
		private void SetFullscreenClickToAdvance( Action clickAction = null, float delay = DefaultClickActionDelay, bool consumesClicks = false )
		{
			// Stops the previous step's delayed enable so it cannot switch on click-to-clear for
			// the new modal early.
			MonoBehaviourUtil.SafeStopCoroutine( this, ref delayedFullscreenClickAction );

			if( clickAction != null )
			{
				// Setup a new Tutorial modal if Tutorial modal state is not active or not found at all.
				// DANGER! This assumes that the modal state stack is clean when the Tutorial previously ended.
				if( XDebug.Verify( !ModalStates.Instance.IsActive( ModalState.Tutorial ) ) )
				{
					// Setup a new tutorial modal state to accept clicks.
					ModalStates.Instance.Set( ModalState.Tutorial, null, clickAction );
					ModalStates.Instance.SetConsumesClicks( ModalState.Tutorial, consumesClicks );
				}
				else
				{
					// The modal state stack is not clean: a Tutorial modal is active even though there is no
					// tutorial active.
					// Ending the current tutorial is a drastic solution, but one that will only occur in a very odd situation.
					EndCurrentTutorial();
				}

				if( delay > 0 )
				{
					// Delay the activation of the click 'ClickToClear' so that there are no click events that fall through by accident.
					delayedFullscreenClickAction = MonoBehaviourUtil.DoAfterDelay( this, delay, () =>
					{
						ModalStates.Instance.EnableClickToClear( ModalState.Tutorial );
					} );
				}
				else
				{
					ModalStates.Instance.EnableClickToClear( ModalState.Tutorial );
				}
			}
			else
			{
				ModalStates.Instance.Clear( ModalState.Tutorial, null );
			}
		}

		/// <summary>
		/// Builds a hint under the tutorial area, shows one arrow, and offsets the hint away from
		/// its point by half its size plus TutorialInfoHintArrowOffset. For example, an Up arrow on
		/// an 80-unit-tall hint gives a y offset of -(40 + 100) = -140. The prefab needs a "Layout"
		/// child holding all four arrow children.
		/// </summary>
		LerpToggleCanvasGroup createTutorialHintInfo( string text, Vector2 offset, TutorialHintInfoArrow arrowDir, float delay )
			{
			LerpToggleCanvasGroup infoHint = Instantiate<LerpToggleCanvasGroup>( TutorialInfoHintPrefab, TutorialArea );
			infoHint.gameObject.SetActive( true );
			infoHint.SnapTo( 0f );

			Text hintText = infoHint.GetComponentInChildren<Text>();
			if( XDebug.Verify( hintText != null ) )
			{
				hintText.text = text;
			}

			RectTransform rectTf = infoHint.GetComponent<RectTransform>();

			// Lay the object out immediately to determine the size.
			LayoutRebuilder.ForceRebuildLayoutImmediate( rectTf );

			// Setup the correct Arrow.
			Transform layoutTf = infoHint.transform.Find( "Layout" );
			Transform arrowUp = layoutTf.Find( "ArrowUp" );
			Transform arrowDown = layoutTf.Find( "ArrowDown" );
			Transform arrowLeft = layoutTf.Find( "ArrowLeft" );
			Transform arrowRight = layoutTf.Find( "ArrowRight" );

			arrowUp.gameObject.SetActive( arrowDir == TutorialHintInfoArrow.Up );
			arrowDown.gameObject.SetActive( arrowDir == TutorialHintInfoArrow.Down );
			arrowLeft.gameObject.SetActive( arrowDir == TutorialHintInfoArrow.Left );
			arrowRight.gameObject.SetActive( arrowDir == TutorialHintInfoArrow.Right );

			// Move the popup away from the object by changing the offset.
			// This is automatically determined from the arrow direction.
			Vector2 arrowOffset = Vector2.zero;
			switch( arrowDir )
			{
				case TutorialHintInfoArrow.Up:
					arrowOffset.y -= rectTf.rect.size.y / 2f + TutorialInfoHintArrowOffset;
					break;
				case TutorialHintInfoArrow.Down:
					arrowOffset.y += rectTf.rect.size.y / 2f + TutorialInfoHintArrowOffset;
					break;
				case TutorialHintInfoArrow.Left:
					arrowOffset.x += rectTf.rect.size.x / 2f + TutorialInfoHintArrowOffset;
					break;
				case TutorialHintInfoArrow.Right:
					arrowOffset.x -= rectTf.rect.size.x / 2f + TutorialInfoHintArrowOffset;
					break;
			}

			// Apply the offset to anchord position for the hit popup UI graphic.
			rectTf.anchoredPosition += offset + arrowOffset;

			// Turn the hint on with a delay if one was specified.
			if( delay == 0 )
			{
				infoHint.IsOn = true;
			}
			else
			{
				// The delay runs on the hint itself, so destroying the hint also stops its pending
				// turn-on.
				MonoBehaviourUtil.DoAfterDelay( infoHint, delay, () =>
					{
						infoHint.IsOn = true;
					} );
			}

			return infoHint;
		}

		/// <summary>
		/// The hint is tracked in TutorialInfoHints so HideAllTutorialHintInfos can remove it.
		/// </summary>
		LerpToggleCanvasGroup ShowTutorialHintInfo( string text, Vector2 offset, TutorialHintInfoArrow arrowDir, float delay = 0f )
		{
			LerpToggleCanvasGroup infoHint = createTutorialHintInfo(text, offset, arrowDir, delay);
			TutorialInfoHints.Add( infoHint );

			return infoHint;
		}


		/// <summary>
		/// This hint is not tracked. It fades out at delay + hideDelay (e.g. 1 + 3 = 4 s) and
		/// destroys itself when the fade completes.
		/// </summary>
		void ShowTutorialHintInfoAutoHide( string text, Vector2 offset, TutorialHintInfoArrow arrowDir, float hideDelay, float delay = 0f )
		{
			LerpToggleCanvasGroup infoHint = createTutorialHintInfo( text, offset, arrowDir, delay );

			// Destroy after duration.
			MonoBehaviourUtil.DoAfterDelay( infoHint, delay + hideDelay, () =>
				{
					infoHint.SetIsOnWithComplete( false, ( s, a ) =>
						{
							MonoBehaviourUtil.SafeDestroyGameObject( ref infoHint );
						} );
				} );
		}


		/// <summary>
		/// A visible hint fades out and is destroyed when the fade ends. A hint not yet shown is
		/// destroyed at once, which also cancels its pending turn-on.
		/// </summary>
		void HideTutorialHintInfo( LerpToggleCanvasGroup infoHint )
		{
			TutorialInfoHints.Remove( infoHint );
			if( infoHint.IsOn == true )
			{
				infoHint.SetIsOnWithComplete( false, ( s, a ) =>
					{
						MonoBehaviourUtil.SafeDestroyGameObject( ref infoHint );
					} );
			}
			else
			{
				MonoBehaviourUtil.SafeDestroyGameObject( ref infoHint );
			}
		}

		void HideAllTutorialHintInfos()
		{
			// Iterates over a copy, because HideTutorialHintInfo removes each hint from the list.
			foreach( LerpToggleCanvasGroup infoHint in new List<LerpToggleCanvasGroup>( TutorialInfoHints ) )
			{
				HideTutorialHintInfo( infoHint );
			}
		}

		/// <summary>
		/// Projects a world position to the screen with the canvas camera, converts that to a local
		/// point in TutorialArea, then adds the offset.
		/// </summary>
		Vector2 getTutorialHintOffset( Transform transform, Vector2 offset )
		{
			Camera worldCamera = null;
			Canvas canvas = GetComponentInParent<Canvas>();
			if( XDebug.Verify( canvas != null ) )
			{
				worldCamera = canvas.worldCamera;
			}

			Vector2 screenPoint = worldCamera.WorldToScreenPoint( transform.position );
			Vector2 localPoint;
			RectTransformUtility.ScreenPointToLocalPointInRectangle( TutorialArea, screenPoint, worldCamera, out localPoint);

			return localPoint + offset;
		}

		Vector2 getTutorialHintOffset_EndTurnButton()
		{
			return getTutorialHintOffset( TutorialPlayer.endTurnButton.transform, new Vector2( -20f, 30f ) );
		}

		/// <summary>
		/// Keeps the hint's on-screen x and y, but moves it to the target's camera distance plus
		/// zoffset, so it sits at a depth relative to that target.
		/// </summary>
		void fixupTutorialHintOffsetZ( LerpToggleCanvasGroup hint, Transform transform, float zoffset )
		{
			Camera worldCamera = null;
			Canvas canvas = GetComponentInParent<Canvas>();
			if( XDebug.Verify( canvas != null ) )
			{
				worldCamera = canvas.worldCamera;
			}
			// WorldToViewportPoint().z reports the distance in world units from the camera.
			if( XDebug.Verify( worldCamera != null ) )
			{
				float ztf = worldCamera.WorldToViewportPoint( transform.position ).z + zoffset;
				Vector3 xyHint = worldCamera.WorldToViewportPoint( hint.transform.position );
				hint.transform.position = worldCamera.ViewportToWorldPoint( new Vector3( xyHint.x, xyHint.y, ztf ) );
			}
		}
	}
}
