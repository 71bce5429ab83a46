/*
 * Shows one story mission as a clickable art button with a completion check mark, and reports
 * clicks to its owning StoryPanel. Init stores the slot's index, mission and progress flags, fits
 * the mission art to the button's aspect ratio and shows the check only when the mission is
 * complete. Setting State, Selected or Invalid reruns onUpdateState, which sets whether the button
 * can be pressed and binds its click handler again. OnEnable reruns it too, so a reactivated slug
 * shows its current flags.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;


using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StorySlug : MonoBehaviour, ISlug
    {
        public MainMenuProxyButton ArtButton;

        public Image Check;

        private StoryPanel storyPanel;

        private int index;
        private MissionData missionData;
        private bool complete;
        private bool inprogress;

        public GameObject GameObject
        {
            get { return gameObject; }
        }

        public Transform Transform
        {
            get { return transform; }
        }

        private bool Highlighted
        {
            get { return (State == SlugState.Highlighted); }
        }

        SlugState _State = SlugState.Normal;

        public SlugState State
        {
            get { return _State; }
            set { _State = value; onUpdateState(); }
        }

        bool _Selected;
        public bool Selected
        {
            get { return _Selected; }
            set { _Selected = value; onUpdateState(); }
        }


        bool _Invalid;
        public bool Invalid
        {
            get { return _Invalid; }
            set { _Invalid = value; onUpdateState(); }
        }

        void updateAnimationState()
        {
        }

        /// <summary>
        /// The button can be pressed whenever Invalid is false, whatever Selected is. The click
        /// handler is bound again on each call, and the lambda reads storyPanel only when clicked,
        /// so the panel set by Init is the one notified.
        /// </summary>
        protected virtual void onUpdateState()
        {
            updateAnimationState();

            if (Invalid)
            {
                ProxyButton.VerifySetButtonInteractable(ArtButton, false);
            }
            else if (Selected)
            {
                ProxyButton.VerifySetButtonInteractable(ArtButton, true);
            }
            else
            {
                ProxyButton.VerifySetButtonInteractable(ArtButton, true);
            }

            ProxyButton.VerifySetButtonClickHandler(ArtButton, () => { storyPanel.OnClickSlug(this); });
        }

        public int Index { get { return index; } }
        public MissionData MissionData { get { return missionData; } }
        public bool Complete { get { return complete; } }
        public bool InProgress { get { return inprogress; } }
        /// <summary>
        /// A mission counts as available when it is finished or started, so Init marks a slug with
        /// neither flag as Invalid.
        /// </summary>
        public bool Available { get { return (complete || inprogress); } }



        public void Init(StoryPanel container, int index, MissionData missionData, bool complete, bool inprogress)
        {
            storyPanel = container;

            this.index = index;
            this.missionData = missionData;
            this.complete = complete;
            this.inprogress = inprogress;

            if (XDebug.Verify(ArtButton != null))
            {
                var rect = ArtButton.GetComponent<RectTransform>();
                // Width over height of the button's rect is passed so the framing art fits the
                // button; for example, a 200 by 100 rect gives 2.
                ArtButton.SetArtTexture(missionData.StoryPanelFraming, rect.rect.width / rect.rect.height);
                ArtButton.SetHighlightArtTexture(missionData.StoryPanelFraming, rect.rect.width / rect.rect.height);
            }

            if (XDebug.Verify(Check != null))
            {
                Check.gameObject.SetActive(complete);
            }
            
            Invalid = !Available;
        }

        private void OnEnable()
        {
            onUpdateState();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
        }
    }
}
