/*
 * Holds the game's sound assets and audio settings in one global component, and brings up the
 * audio system when it wakes. GetCreationParams loads a prefab named "AudioData" through the asset
 * bundle loader and offers it as the default for auto-instantiation. Awake then picks up the
 * MusicController on the same GameObject and initializes the Moona sound system with the
 * configured settings. Last, it refreshes any Moona listener already in the scene so it follows
 * that setup. The sound fields are plain inspector slots grouped by screen.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
    public class AudioData : GlobalSingleton<AudioData> {
        /// <summary>
        /// Set once in Awake from a MusicController on the same GameObject. It stays null before
        /// Awake, or if base Awake rejects this instance.
        /// </summary>
        public MusicController MusicController { get; private set; }

        [Tooltip("Time to fade out music on scene change, etc")]
        public float MusicFadeOutTime = 1f;

        /// <summary>
        /// Read only in Awake, where it is handed to Moona.MSetup.Initialize before the listener
        /// refresh.
        /// </summary>
        public Moona.MConfig MoonaAudioConfiguration;

        [Header("Deck Editor")]
        public Moona.MSound DeckEditorAddCard;
        public Moona.MSound DeckEditorRemoveCard;

        [Header("Gameplay")]
        public Moona.MSound GameplayMatchstartDecksDown;
        public Moona.MSound GameplayCombatSceneAmbient;
        public Moona.MSound GameplayButtonHover;
        public Moona.MSound GameplayButtonClick;
        public Moona.MSound GameplayCardDraw;
        public Moona.MSound GameplayCardToHand;
        public Moona.MSound GameplayCardToGraveyard;
        public Moona.MSound GameplayCardSelectOn;
        public Moona.MSound GameplayCardSelectOff;
        public Moona.MSound GameplayCardShift;
        public Moona.MSound GameplayCardSnap;
        public Moona.MSound GameplayCardUnsnap;
        public Moona.MSound GameplayCardHoverOn;
        public Moona.MSound GameplayCardHoverOff;
        [Tooltip("Card moving to presentation target, e.g. above the deck when two stage casting or after a single " +
            " stage spell cast. Also, when presenting a card being burned.")]
        public Moona.MSound GameplayCardToPlayTarget;
        public Moona.MSound GameplayCardZoom;
        public Moona.MSound GameplayCardUnzoom;
        public Moona.MSound GameplayUnitSelectOn;
        public Moona.MSound GameplayUnitAttackHoverOn;
        public Moona.MSound GameplayError;
        public Moona.MSound GameplayCardWheelOpen;
        public Moona.MSound GameplayCardWheelClose;
        public Moona.MSound GameplayTargetHover;
        public Moona.MSound GameplayCancelTargeting;
        public Moona.MSound GameplayConcede;

        [Header("Pack Opening")]
        public Moona.MSound PackOpeningClickPack;
        public Moona.MSound PackOpeningDropPack;
        public Moona.MSound PackOpeningDragHoverStart;
        public Moona.MSound PackOpeningDragHoverLoop;
        public Moona.MSound PackOpeningOpenPack;
        public Moona.MSound PackOpeningDealCard;
        public Moona.MSound PackOpeningCardThreatenRevealLoop;
        public Moona.MSound PackOpeningCardFlipCommon;
        public Moona.MSound PackOpeningCardFlipUncommon;
        public Moona.MSound PackOpeningCardFlipRare;
        public Moona.MSound PackOpeningCardFlipMythic;
        public Moona.MSound PackOpeningCardFlipPrestige;

        [Header("Rewards")]
        public Moona.MSound RewardsText;

        [Header("UI")]
        public Moona.MSound UiHomeScreenLoad;
        public Moona.MSound UiHomeScreenAmbient;

        [Tooltip("Movement of the Next Mission message box in the main menu.")]
        public Moona.MSound UiNextMissionMove;
        public Moona.MSound UiBack;
        public Moona.MSound UiOptionsClose;
        public Moona.MSound UiPanelTransition;
        public Moona.MSound UiPanelTransitionMinor;
        public Moona.MSound UiNotificationLow;
        public Moona.MSound UiNotificationHigh;

        /// <summary>
        /// Builds the singleton's creation settings: auto-instantiation on, with the "AudioData"
        /// asset from the bundle loader as template.
        /// </summary>
        public static CreationParams GetCreationParams() {
            GameObject prefab = GlobalSingleton<AssetBundleLoader>.GetOrCreateInstance()
                .Load<GameObject>("AudioData");
            // Unity's object bool check treats a missing or destroyed asset as false, so a failed
            // load yields a null DefaultPrefab instead of a call on a dead object. A loaded object
            // without an AudioData component also gives null.
            var prefabComponent = prefab ? prefab.GetComponent<AudioData>() : null;
            return new CreationParams {
                AutoInstantiate = true, DefaultPrefab = prefabComponent
            };
        }

        /// <summary>
        /// Returns false without touching audio when base Awake returns false, so only an instance
        /// the base accepts initializes Moona or looks for a MusicController.
        /// </summary>
        public override bool Awake() {
            if (!base.Awake()) {
                return false;
            }
            MusicController = GetComponent<MusicController>();
            XDebug.Verify(MusicController != null);
            // Runs before the listener refresh below, so that refresh happens against the
            // configuration just applied.
            Moona.MSetup.Initialize(MoonaAudioConfiguration);

            // We need to instantly update the Mona audio listener
            var moonaAudioListener = FindObjectOfType<MoonaAudioListener>();
            // FindObjectOfType returns null when no active listener exists, so a scene without one
            // simply skips the refresh.
            if (moonaAudioListener != null) {
                moonaAudioListener.UpdateMoonListener();
            }
            return true;
        }
    }
}
