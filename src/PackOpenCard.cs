/*
 * One of the altar's six card slots while a pack is opened. A slot moves forward through
 * RevealStateT: a card is dealt in, waits face down, flips on reveal, and Hide returns it to
 * Hidden, with the animator parameters set to match at each step. Timed steps run through
 * stateCoroutine, and every transition stops it before scheduling its own, so a late finish
 * callback cannot overwrite a newer state. Pointer events are only forwarded, and the altar
 * decides when to threaten, reveal or hide. The altar is called back through OnRevealing,
 * OnRevealed and, once all slots are hidden, OnCardsHidden.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class PackOpenCard : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler
    {
        /// <summary>
        /// The order matters: the altar compares states with >= (a revealed card is also past
        /// waiting).
        /// </summary>
        public enum RevealStateT
        {
            Hidden,
            PullingFromPack,
            WaitingForReveal,
            Revealing,
            Revealed,
        }

        /// <summary>
        /// Parameter names are hashed once and shared by all slots, so no animator call needs a
        /// string lookup.
        /// </summary>
        private static readonly int animatorParamThreatenReveal = Animator.StringToHash("ThreatenReveal");
        private static readonly int animatorParamRevealLeft = Animator.StringToHash("RevealLeft");
        private static readonly int animatorParamRevealRight = Animator.StringToHash("RevealRight");
        private static readonly int animatorParamRevealed = Animator.StringToHash("Revealed");
        private static readonly int animatorParamHide = Animator.StringToHash("Hide");
        private static readonly int animatorParamRarity = Animator.StringToHash("Rarity");

        /// <summary>The dealt EditorCard is parented here.</summary>
        public Transform CardParent;
        /// <summary>Moved by the altar from the pack to this slot while dealing.</summary>
        public Transform CardRootMotion;
        public Animator Animator;
        /// <summary>Rarity glows around the face-down card; hidden while the card is zoomed.</summary>
        public GameObject HideableEffects;
        public float RevealTime = 0.5f;
        public float HideTime = 0.25f;

        public EditorCard EditorCard { get; private set; }
        public RevealStateT RevealState { get; private set; }

        private PackOpenAltar altar;
        /// <summary>
        /// The one pending timed step, either the reveal finish or the hide finish. It is null when
        /// none is pending.
        /// </summary>
        private Coroutine stateCoroutine;
        /// <summary>
        /// Handle of the looping sound played while a reveal is threatened. It is null when that
        /// sound is not playing.
        /// </summary>
        private Moona.MHandle threatenLoop;

        public void Initialize(PackOpenAltar altar, EditorCard editorCard)
        {
            this.altar = altar;
            EditorCard = editorCard;
            if (Animator != null && editorCard != null)
            {
                // Without a card, the animator keeps whatever Rarity value it had before.
                Animator.SetInteger(animatorParamRarity, (int)editorCard.Rarity);
            }
        }

        public void ResetCard()
        {
            // Stopping the pending step first keeps a finish callback from firing after the reset
            // and moving a cleared slot out of Hidden.
            this.SafeStopCoroutine(ref stateCoroutine);
            stopThreatenLoop();
            EditorCard = null;
            RevealState = RevealStateT.Hidden;
            if (Animator != null)
            {
                Animator.SetBool(animatorParamThreatenReveal, false);
                Animator.SetBool(animatorParamRevealed, false);
                Animator.SetBool(animatorParamHide, false);
            }
            SetHideEffects(false);
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        /// <summary>The card leaves the pack; it can't be revealed until it reaches this slot.</summary>
        public void StartAnimatingOutOfPack()
        {
            this.SafeStopCoroutine(ref stateCoroutine);
            RevealState = RevealStateT.PullingFromPack;
            if (Animator != null)
            {
                Animator.SetBool(animatorParamHide, false);
                Animator.SetBool(animatorParamRevealed, false);
            }
        }

        /// <summary>Finish callback of the deal path.</summary>
        public void OnAnimatedOutOfPack()
        {
            // The state advances only from PullingFromPack, so a reset or hide that lands before
            // the deal finishes is not undone by this late callback.
            if (RevealState == RevealStateT.PullingFromPack)
            {
                RevealState = RevealStateT.WaitingForReveal;
            }
        }

        public void ThreatenReveal(bool threaten)
        {
            if (Animator != null)
            {
                Animator.SetBool(animatorParamThreatenReveal, threaten);
            }
            if (threaten)
            {
                // A loop that is already playing is kept, so repeated threaten calls don't stack
                // copies. A missing sound leaves the handle null.
                if (threatenLoop == null || !threatenLoop.IsPlaying())
                {
                    var sound = GlobalSingleton<AudioData>.Instance.PackOpeningCardThreatenRevealLoop;
                    threatenLoop = sound != null ? sound.Play2D() : null;
                }
            }
            else
            {
                stopThreatenLoop();
            }
        }

        /// <summary>Flips the card face up, turning towards the side the pointer came from.</summary>
        public void Reveal(bool isRight)
        {
            // Only a card that has reached its slot can be revealed. A card still moving, already
            // flipping or already face up ignores the call.
            if (RevealState != RevealStateT.WaitingForReveal)
            {
                return;
            }
            stopThreatenLoop();
            RevealState = RevealStateT.Revealing;
            if (Animator != null)
            {
                Animator.SetBool(animatorParamThreatenReveal, false);
                Animator.SetTrigger(isRight ? animatorParamRevealRight : animatorParamRevealLeft);
            }
            playFlipSound();
            if (altar != null)
            {
                // The altar hears OnRevealing before the timer starts. It hears OnRevealed once
                // RevealState becomes Revealed after RevealTime, which is 0.5 seconds by default.
                altar.OnRevealing(this);
            }
            this.SafeStopCoroutine(ref stateCoroutine);
            stateCoroutine = this.DoAfterDelay(RevealTime, onRevealFinished);
        }

        private void onRevealFinished()
        {
            stateCoroutine = null;
            RevealState = RevealStateT.Revealed;
            if (Animator != null)
            {
                Animator.SetBool(animatorParamRevealed, true);
            }
            if (altar != null)
            {
                altar.OnRevealed(this);
            }
        }

        /// <summary>Puts the card away; when it is the last of the altar's slots, the altar is told.</summary>
        public void Hide()
        {
            if (RevealState == RevealStateT.Hidden)
            {
                return;
            }
            stopThreatenLoop();
            if (Animator != null)
            {
                Animator.SetBool(animatorParamHide, true);
            }
            this.SafeStopCoroutine(ref stateCoroutine);
            // An inactive object can't start a coroutine in Unity, so the hide completes at once
            // instead of waiting HideTime.
            if (!gameObject.activeInHierarchy)
            {
                onHideFinished();
                return;
            }
            stateCoroutine = this.DoAfterDelay(HideTime, onHideFinished);
        }

        private void onHideFinished()
        {
            stateCoroutine = null;
            RevealState = RevealStateT.Hidden;
            SetHideEffects(false);
            // Each slot checks after its own hide finishes. The slot whose hide finishes last is
            // the one that sees all six hidden and notifies the altar.
            if (altar != null && allSlotsHidden(altar))
            {
                altar.OnCardsHidden();
            }
        }

        private static bool allSlotsHidden(PackOpenAltar altar)
        {
            // Null slots are skipped, and a slot never dealt to stays Hidden, so neither blocks
            // the check. Example: five slots Hidden and one still Revealed returns false.
            PackOpenCard[] slots = { altar.PackOpenCard0, altar.PackOpenCard1, altar.PackOpenCard2, altar.PackOpenCard3, altar.PackOpenCard4, altar.PackOpenCard5 };
            foreach (var slot in slots)
            {
                if (slot != null && slot.RevealState != RevealStateT.Hidden)
                {
                    return false;
                }
            }
            return true;
        }

        public void SetHideEffects(bool hide)
        {
            if (HideableEffects != null)
            {
                HideableEffects.SetActive(!hide);
            }
        }

        private void playFlipSound()
        {
            if (EditorCard == null)
            {
                return;
            }
            AudioData audio = GlobalSingleton<AudioData>.Instance;
            Moona.MSound sound;
            switch (EditorCard.Rarity)
            {
                case CardRarity.Common: sound = audio.PackOpeningCardFlipCommon; break;
                case CardRarity.Uncommon: sound = audio.PackOpeningCardFlipUncommon; break;
                case CardRarity.Rare: sound = audio.PackOpeningCardFlipRare; break;
                // Any rarity other than common, uncommon and rare gets the mythic flip sound.
                default: sound = audio.PackOpeningCardFlipMythic; break;
            }
            if (sound != null)
            {
                sound.Play2D();
            }
        }

        private void stopThreatenLoop()
        {
            if (threatenLoop != null)
            {
                threatenLoop.Stop();
                threatenLoop = null;
            }
        }

        private void OnDisable()
        {
            // Stopping the loop on disable keeps it from playing on after its slot's object is
            // switched off.
            stopThreatenLoop();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (altar != null)
            {
                altar.OnPackOpenCardPointerEnter(eventData, this);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (altar != null)
            {
                altar.OnPackOpenCardPointerExit(eventData, this);
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (altar != null)
            {
                altar.OnPackOpenCardPointerDown(eventData, this);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (altar != null)
            {
                altar.OnPackOpenCardPointerClick(eventData, this);
            }
        }
    }
}
