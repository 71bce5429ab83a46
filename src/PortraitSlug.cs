using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

#if UNITY_EDITOR
using UnityEditor;
#endif

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PortraitSlug : UnityEngine.MonoBehaviour, IPointerClickHandler, ISlug
    {
        #region Colors
        /// <summary>
        /// The color when selected.
        /// </summary>
        public Color BorderColorSelected = new Color(0, 0, 0, 0);

        /// <summary>
        /// The color when highlighted.
        /// </summary>
        public Color BorderColorHighlight = new Color(0, 0, 0, 0);

        /// <summary>
        /// The color for normal, "unselected" state.
        /// </summary>
        public Color BorderColorNormal = new Color(0, 0, 0, 0);

        /// <summary>
        /// The color for invalid, unselectable state.
        /// </summary>
        public Color BorderColorInvalid = new Color(0, 0, 0, 0);

        /// <summary>
        /// The color for locked state.
        /// </summary>
        public Color BorderColorLocked = new Color(0, 0, 0, 0);
        #endregion

        #region Animator Triggers
        /// <summary>
        /// The animator for the card.
        /// </summary>
        public Animator animator;

        private static readonly int AnimatorTriggerSelected = Animator.StringToHash("Selected");
        private static readonly int AnimatorTriggerInvalid = Animator.StringToHash("Invalid");
        private static readonly int AnimatorTriggerHighlighted = Animator.StringToHash("Highlighted");
        private static readonly int AnimatorTriggerNormal = Animator.StringToHash("Normal");
        private static readonly int AnimatorTriggerDisabled = Animator.StringToHash("Disabled");
        #endregion

        public SliceMaskedImage ArtImage;

        public Graphic Border;

        public Graphic BorderGlow;

        public Graphic BorderGlowInner;

        public Material ArtMaterial;
        public Material InvalidArtMaterial;

        public GameObject Lock;
        public bool IsLocked;
        
        public GameObject GameObject { get { return this.gameObject; } }
        public Transform Transform { get { return this.transform; } }
        public GUID Art { get { return this.portraitArt; } }

        public PlayerPortraitData Data
        {
            get
            {
                return WorldDatabase.Instance.GetPlayerPortrait(this.portraitArt);
            }
        }

        private GUID portraitArt;

        private void OnDestroy()
        {
            MonoBehaviourUtil.SafeDestroyObject(ref this.ArtMaterialInstance);
        }

        public void Init(PortraitSelectionUi container, GUID art, bool unlocked)
        {
            // Clear Everything
            this.IsLocked = !unlocked;
            this.State = unlocked ? SlugState.Normal : SlugState.Disabled;

            this.portraitArt = art;

            // Load Background art
            if (BrisaTec.XDebug.Verify(ArtImage != null))
            {
                Texture2D backgroundTex = CardUtil.LoadTexture(portraitArt, ArtTextureQuality.Default);
                
                // Clone the material so we can uniquely assign to each card.
                MonoBehaviourUtil.SafeDestroyObject(ref this.ArtMaterialInstance);
                this.ArtMaterialInstance = Material.Instantiate(this.IsLocked == true ? this.InvalidArtMaterial : ArtMaterial);

                // Set Back texture
                if (portraitArt != GUID.Invalid)
                {
                    ArtDatabase.Instance.SetMaterialTextureOffsetScale(
                        sliceMaskedImage_BackTexID,
                        this.ArtMaterialInstance,
                        backgroundTex,
                        portraitArt,
                        1);
                }
                else
                {
                    this.ArtMaterialInstance.SetTexture(sliceMaskedImage_BackTexID, backgroundTex );
                }

                ArtImage.material = this.ArtMaterialInstance;

#if UNITY_EDITOR
                // Make sure nothing else is dirty
                EditorUtility.ClearDirty(ArtMaterialInstance);
                EditorUtility.ClearDirty(this);
                EditorUtility.ClearDirty(ArtImage);
#endif
            }


            if ( XDebug.Verify(Lock != null) )
            {
                Lock.SetActive(IsLocked);
            }
        }

        /// <summary>
        /// Is the card highlighted?
        /// </summary>
        bool Highlighted { get { return this._State == SlugState.Highlighted; } }

        /// <summary>
        /// The state of the card.
        /// </summary>
        public SlugState State { get { return this._State; } set { this._State = value; this.onUpdateState(); } }

        /// <summary>
        /// Is the card selected?
        /// </summary>
        public bool Selected { get { return this._Selected; } set { this._Selected = value; this.onUpdateState(); } }

        /// <summary>
        /// Is the card invalid?
        /// </summary>
        public bool Invalid { get { return this._Invalid; } set { this._Invalid = value; this.onUpdateState(); } }

        private SlugState _State = SlugState.Normal;
        private bool _Selected = false;
        private bool _Invalid = false;

        /// <summary>
        /// Update the animation states for the card.
        /// </summary>
        private void updateAnimationState()
        {
            if (this.animator != null && this.animator.isActiveAndEnabled) {
                this.animator.ResetTrigger(AnimatorTriggerSelected);
                this.animator.ResetTrigger(AnimatorTriggerInvalid);
                this.animator.ResetTrigger(AnimatorTriggerDisabled);
                this.animator.ResetTrigger(AnimatorTriggerNormal);
                this.animator.ResetTrigger(AnimatorTriggerHighlighted);

                if (this.Selected) {
                    this.animator.SetTrigger(AnimatorTriggerSelected);
                } else if (this.Highlighted) {
                    this.animator.SetTrigger(AnimatorTriggerHighlighted);
                } else if (this.Invalid) {
                    this.animator.SetTrigger(AnimatorTriggerInvalid);
                } else {
                    switch (this._State) {
                        case SlugState.Disabled:
                            this.animator.SetTrigger(AnimatorTriggerDisabled);
                            break;
                        case SlugState.Normal:
                            this.animator.SetTrigger(AnimatorTriggerNormal);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Called when the state for this card update.
        /// </summary>
        protected virtual void onUpdateState()
        {
            // Change the button animation state as needed
            updateAnimationState();
            Color color;

            // Update the colors for the border as appropriate
            if (this.Invalid)
            {
                color = this.BorderColorInvalid;
            }
            else if (this.IsLocked)
            {
                color = this.BorderColorLocked;
            }

            else if (this.Selected)
            {
                color = this.BorderColorSelected;
            }
            else if (this.Highlighted)
            {
                color = this.BorderColorHighlight;
            }
            else
            {
                color = this.BorderColorNormal;
            }

            // Preserve alpha
            if ( XDebug.Verify( this.Border != null) )
            {
                this.Border.color = new Color(color.r, color.g, color.b, this.Border.color.a);
            }

            if (XDebug.Verify(this.BorderGlow != null))
            {
                this.BorderGlow.color = new Color(color.r, color.g, color.b, this.BorderGlow.color.a);
            }

            if (XDebug.Verify(this.BorderGlowInner != null))
            {
                this.BorderGlowInner.color = new Color(color.r, color.g, color.b, this.BorderGlowInner.color.a);
            }
        }

        private void OnEnable()
        {
            this.onUpdateState();
        }
        #region IPointerClickHandler Members
        /// <summary>
        /// Handle click interactions.
        /// </summary>
        /// <param name="eventData">Event data.</param>
        public void OnPointerClick(PointerEventData eventData)
        {
        }
        #endregion

        private static int sliceMaskedImage_BackTexID = Shader.PropertyToID("_BackTex");

        // Internal "instantiated" material instance.
        private Material ArtMaterialInstance;

    }
}
