/*
 * Runs the draft screen. The static ShowDraft stores the draft state, pick callback, title and
 * done callback in static fields, then loads the "Draft" scene, whose Start reads them back or
 * builds a default SDraft. Start rebuilds the option and pick containers from that state. SendPick
 * resolves a pick locally in standalone mode, or sends it to the server and routes the reply to
 * handleDraftResponse, which updates the state and refreshes the options. The draft ends only
 * after a DraftDone response and once no picked card is still animating; CheckDraftDone then hands
 * the done action over once, and OnDestroy clears the statics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class Draft : MonoBehaviour
    {
        [SerializeField]
        public DraftOptionContainer DraftOptionContainer;

        [SerializeField]
        public DraftPicksContainer DraftPicksContainer;

        [SerializeField]
        public DraftPicksContainerResizer StatsToggle;

        [SerializeField]
        public Transform ZoomTarget;
        /// <summary>
        /// The object the scroll wheel zooms in Update; while it is null, scrolling does nothing.
        /// </summary>
        public IZoomableObject ZoomCandidate;


        public CardHistogram CardHistogram;
        /// <summary>
        /// Set by handleDraftResponse when the draft is reported finished; CheckDraftDone does
        /// nothing until then, so a pick animation that ends before the final response cannot close
        /// the draft.
        /// </summary>
        [NonSerialized] bool Done = false;

		#region State
		/// <summary>
		/// Unlike the members below, Round and TargetRounds read s_draftState without a null check,
		/// so they throw when no draft state exists.
		/// </summary>
		public int Round
		{
			get
			{
				return s_draftState.Round;
			}
		}
		public int TargetRounds
		{
			get
			{
				return s_draftState.TargetRounds;
			}
		}
		public bool CanPick
		{
			get
			{
				return s_draftState != null && s_draftState.CanPick;
			}
		}
		public int ConcurrentPicks
		{
			get
			{
				if (s_draftState == null)
				{
					return 0;
				}
				return s_draftState.ConcurrentPicks;
			}
		}
		public uint CurrentPicks
		{
			get
			{
				if (s_draftState == null)
				{
					return 0;
				}
				return s_draftState.CurrentPicks;
			}
		}
		public bool DisplayOnly
		{
			get
			{
				if (s_draftState == null)
				{
					return false;
				}
				return s_draftState.DisplayOnly;
			}
		}
		public List<List<GUID>> CurrentOptions
		{
			get
			{
				if (s_draftState == null)
				{
					return null;
				}
				return s_draftState.CurrentOptions;
			}
		}
		/// <summary>
		/// Decremented once for every response handleDraftResponse handles, including failed picks.
		/// </summary>
		public int PendingPicks { get; set; }
		public CardList Collection
		{
			get
			{
				if (s_draftState == null)
				{
					return null;
				}
				return s_draftState.Collection;
			}
		}
		/// <summary>
		/// These statics carry data across the scene load, from ShowDraft to Start on the new
		/// scene's instance.
		/// </summary>
		static string s_title;
		internal static SDraft s_draftState;
        static Action<Draft> s_doneAction;
        #endregion

        #region Logic
        /// <summary>
        /// A null draftState fails the verify and returns before anything is stored or loaded. The
        /// pick action is stored on the state object, not on this component.
        /// </summary>
        public static void ShowDraft(SDraft draftState, string title, System.Action pickAction, Action<Draft> doneAction)
		{
            if (!XDebug.Verify(draftState != null))
                return;
            s_draftState = draftState;
			s_draftState.OnPickAction = pickAction;
			s_title = title;
			s_doneAction = doneAction;

			ClientController.Instance.LoadScene("Draft");
		}
		private void Start()
		{
			ClientController.ApplicationInitialize();
			

			SDraftParameters draftConfig = SDraftParameters.GetOrLoadFromResource("DraftParameters");
			XDebug.Verify(draftConfig != null);
			XDebug.Verify(draftConfig.CardSets != null);

			if (XDebug.Verify(CardHistogram != null))
			{
				CardHistogram.Init(StatsToggle, true, EnableStats, true);
			}

			// Used when the scene was opened without ShowDraft or with a null title.
			if (s_title == null)
			{
				s_title = "Title_Draft";
			}

			TopBar.Init(s_title, showCurrencyPanel:false, navButtonType:NavButtonType.Back, onNavButtonClick:OnBackButtonPressed, onEscape: EscapeKeyHandler);

			// This is the fallback when the scene is opened directly. It allows every mana type
			// from Blue up to integer value 5 and uses no relics, an empty card list, a null
			// collection and the default colour weights.
			if(s_draftState == null)
			{
				HashSet<ManaType> colors = new HashSet<ManaType>();
				for (ManaType mt = ManaType.Blue; (int)mt < 6; ++mt)
				{
					colors.Add(mt);
				}
				Dictionary<GUID, uint> collection = null;
				List<int> colorWeights = SDraft.GetDefaultColorWeights();
				s_draftState = new SDraft(ClientController.Instance.CreateRng(), draftConfig, new HashSet<GUID>(), new CardList(), colorWeights, colors, collection, 0);
			}

			startOrContinue();

			// Safe-area margins are applied through a coroutine that waits a frame; the same
			// helper restarts it on resize.
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateSafeAreaCoroutine, updateSafeArea());

            InputNormalizer.Normalize();
            SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();
        }
        #endregion

        #region Visuals

        /// <summary>
        /// Rebuilds the view from the state, so re-entering a draft in progress shows earlier
        /// picks. Relics are added with count 1, and collection entries with their stored counts.
        /// </summary>
        void startOrContinue()
        {
            DraftOptionContainer.Show(s_draftState.CurrentOptions, s_draftState.CurrentPicks, s_draftState.ConcurrentPicks, s_draftState.ColorWeights.ToArray(), s_draftState.DisplayOnly);

            // Show existing relics
            if(s_draftState.Relics != null)
            {
                foreach(GUID cardGuid in s_draftState.Relics)
                {
                    initCard(cardGuid, 1);
                }
            }

            // Show picked cards
            if (s_draftState.Collection != null)
            {
                foreach (KeyValuePair<GUID, uint> cardPair in s_draftState.Collection)
                {
                    initCard(cardPair.Key, cardPair.Value);
                }
            }
        }

        BaseEditorCard instantiatePathCard(GUID guid)
        {
            return Instantiate(GameDatabase.Instance.prefabs.EditorPathCard, DraftPicksContainer.transform, false);
        }

        BaseEditorCard instantiateEditorCard(CardData carddata, uint count)
        {
            EditorCard card = EditorCard.InstantiateEditorCard(carddata.IsFullArt, DraftPicksContainer.transform);
            
            card.HideCount();
            
            if (ClientController.IsInstantiated)
                card.SetupCardback(ClientController.Instance.FavoriteCardback);

            return card;
            
        }

        /// <summary>
        /// The card object exists only to pass its info to DraftPicksContainer.Add and
        /// CardHistogram.Add. It is destroyed right after that; Unity performs the destroy at the
        /// end of the frame.
        /// </summary>
        void initCard(GUID guid, uint count)
        {
            // An invalid GUID or a zero count is rejected before anything is instantiated.
            if (!XDebug.Verify(guid != GUID.Invalid && count != 0))
                return;
            
            if (!XDebug.Verify(DraftPicksContainer != null && DraftOptionContainer != null))
                return;

            // Ownership counts as false when there is no client controller or no collection, so
            // the card still shows.
            bool isOwned = ClientController.IsInstantiated && ClientController.Instance.Collection != null && ClientController.Instance.Collection.GetCardCount(guid) != 0;

            EditorCardInfo cardInfo = new EditorCardInfo(guid, count, interactable: false, owned: isOwned);
            
            BaseEditorCard card = null;
            if (cardInfo.Data.UsePathCard)
            {
                card = instantiatePathCard(guid);
            }
            else
            {
                card = instantiateEditorCard(cardInfo.Data, count);
            }

            if (!XDebug.Verify(card != null))
                return;
            
            card.transform.localPosition = Vector3.zero;
            card.transform.localScale = DraftOptionContainer.CardScale;
            // Raising the sorting order keeps the highlight drawn above the card.
            card.InteractableHighlight.sortingOrder = 1; //Without this, the city setting has a weird z setting

            card.info = cardInfo;
            card.Setup(false, true);
            DraftPicksContainer.Add(card);
            CardHistogram.Add(card);

            Destroy(card.gameObject);
        }

        /// <summary>
        /// The histogram counts the card straight away, while the card itself is added only when
        /// its flight ends. The finish callback may then complete the draft.
        /// </summary>
        public void AnimatePick(BaseEditorCard card, CardData carddata, int index)
		{
			DraftPicksContainer.AnimateAndAdd(card, carddata, () => { OnAnimatePickFinish(card); });
            CardHistogram.Add(card);
        }

		/// <summary>
		/// Round, options, picks and weights are copied before the error check, so a failed pick
		/// still refreshes the state. The UI update below runs only when there is no error.
		/// </summary>
		internal void handleDraftResponse(DraftResponse response)
		{
			PendingPicks--;

			s_draftState.Round = response.Round;
			s_draftState.CurrentOptions = SDraft.CloneOptions(response.CurrentOptions);
			s_draftState.CurrentPicks = response.CurrentPicks;

			if (response.ColorWeights != null)
			{
				s_draftState.ColorWeights = new List<int>(response.ColorWeights);
			}

			if (!XDebug.Verify(response.Error == null, $"Pick failed: {response.Error}")) return;

            //Should move to logic file
            if (!ClientController.Instance.IsStandAlone)
            {
			    s_draftState.HandlePickResponse(response);
            }

            // If the final response arrives while the last pick is still flying, HasCardsInFlight
            // is true and completion waits for OnAnimatePickFinish to call CheckDraftDone.
            if (response.DraftDone)
			{
				Done = true;
				if (!DraftPicksContainer.HasCardsInFlight)
					CheckDraftDone();
			} else if( response.PickRoundDone ) {
				DraftOptionContainer.Show(response.CurrentOptions, response.CurrentPicks, response.ConcurrentPicks, s_draftState.ColorWeights.ToArray(), s_draftState.DisplayOnly);
			}
			else
			{
				DraftOptionContainer.UpdateColorWeights(s_draftState.ColorWeights.ToArray());
			}
		}

		/// <summary>
		/// Standalone mode produces the response synchronously from the local state. Online mode
		/// first registers a handler, then sends the pick tagged with the current round; replies of
		/// any other message type are dropped by the verify.
		/// </summary>
		public void SendPick(GUID cardGuid, int index)
		{
			if (ClientController.Instance.IsStandAlone)
			{
				handleDraftResponse(s_draftState.Pick(cardGuid, index));
				return;
			}
			if (!XDebug.Verify(ClientController.Instance.IsLoggedIn)) return;

			//send pick request
			ulong messageId = ClientController.Instance.RegisterMessageHandler(this, delegate (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
			{
				DraftResponse_FeCl response = untypedResponse as DraftResponse_FeCl;

                if (!XDebug.Verify(response != null && response.Response != null))
					return;

				handleDraftResponse(response.Response);
			});

			ClientController.Instance.Send(new DraftPick_ClFe(messageId, s_draftState.Round, cardGuid, index));
		}

		//to be called by card when it gets to it's destination
		void OnAnimatePickFinish(BaseEditorCard card)
		{
			DraftOptionContainer.OnAnimatePickFinish(card);

			CheckDraftDone();
		}

		/// <summary>
		/// CheckDraftDone can be reached from both a response and an animation callback. Nulling
		/// s_doneAction after handing it to Clear makes sure completion happens only once.
		/// </summary>
		public void CheckDraftDone()
		{
			if (Done && s_doneAction != null)
			{
				DraftPicksContainer.CancelPendingAnimations();
				DraftOptionContainer.Clear(s_doneAction);
				s_doneAction = null;
			}
		}

        public void EnableStats(bool enabled)
        {
            StatsToggle.IsOn = enabled;
        }

        #endregion
        /// <summary>
        /// A negative wheel delta unzooms and a positive one zooms, each only when the candidate
        /// allows it; zero does nothing.
        /// </summary>
        private void Update()
        {
            if (Application.isFocused && ZoomCandidate != null)
            {
                float axis = Input.GetAxis("Mouse ScrollWheel");
                if (axis < 0 && ZoomCandidate.CanBeUnzoomed())
                {
                    ZoomCandidate.Unzoom();
                }
                else if (axis > 0 && ZoomCandidate.CanBeZoomed())
                {
                    ZoomCandidate.Zoom();
                }
            }
        }

        public void OnBackButtonPressed()
        {
			ClientController.Instance.LoadLastScene();
		}

		/// <summary>
		/// An open modal takes the escape first; only if none does it act as the back button.
		/// </summary>
		public void EscapeKeyHandler()
		{
			if (Application.isFocused)
			{
				if (ModalStates.TryEscape()) return;

				OnBackButtonPressed();
			}
		}

		#region Cleanup
		/// <summary>
		/// Clearing the statics means that opening the scene again without ShowDraft gets the
		/// default draft and the default title.
		/// </summary>
		public void OnDestroy()
        {
			s_draftState = null;
			s_doneAction = null;
			s_title = null;
		}
		#endregion

		#region ResponsiveUI
		protected void OnRectTransformDimensionsChange()
		{
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateSafeAreaCoroutine, updateSafeArea());
		}

		Coroutine updateSafeAreaCoroutine;
		/// <summary>
		/// It waits one frame before reading the canvas offsets and passing them to the histogram.
		/// </summary>
		private IEnumerator updateSafeArea()
		{
			yield return null;
			if (XDebug.Verify(CardHistogram != null))
			{
				Margin margins = SafeAreaFitter.GetOffsetsInCanvasCoordinates(transform.GetComponent<Canvas>());
				CardHistogram.UpdateSafeArea(margins);
			}
		}
		#endregion
	}
}
