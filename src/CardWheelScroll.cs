/*
 * Lays cards out along a horizontal scroll view as a wheel. Cards sit at fixed intervals, and
 * those scrolled past the visible edges curve back into depth, with their faces hidden once they
 * go far enough. Init binds the CardWheel that holds the cards and layout settings and hooks
 * scrolling, so each scroll change moves every card to the spot GetCardPosition computes. SetSize
 * sizes the scroll content to fit the cards, and Rearrange forces the same repositioning without a
 * scroll.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CardWheelScroll : ScrollRect
    {
        /// <summary>
        /// These layout properties read the bound CardWheel and fall back to fixed defaults before
        /// Init has bound one.
        /// </summary>
        public float Interval
        {
            get
            {
                CardWheel cardWheel = CardWheel;
                return cardWheel != null ? cardWheel.Interval : 100;
            }
        }

        public Vector3 CardScale
        {
            get
            {
                CardWheel cardWheel = CardWheel;
                return cardWheel != null ? cardWheel.CardScale : Vector3.one;
            }
        }

        public float Side
        {
            get
            {
                CardWheel cardWheel = CardWheel;
                return cardWheel != null ? cardWheel.Side : 1;
            }
        }

        public float RMult
        {
            get
            {
                CardWheel cardWheel = CardWheel;
                return cardWheel != null ? cardWheel.RMult : 1;
            }
        }

        public float XSplay
        {
            get
            {
                CardWheel cardWheel = CardWheel;
                return cardWheel != null ? cardWheel.XSplay : 1;
            }
        }

        public float ZSplay
        {
            get
            {
                CardWheel cardWheel = CardWheel;
                return cardWheel != null ? cardWheel.ZSplay : 1;
            }
        }

        public CardWheel CardWheel;

        public List<Card> Cards
        {
            get
            {
                // Verify reports a missing wheel or list; callers then get null here and zero from
                // Count.
                return XDebug.Verify(CardWheel != null && CardWheel.cards != null) ? CardWheel.cards : null;
            }
        }

        public int Count
        {
            get
            {
                return XDebug.Verify(CardWheel != null && CardWheel.cards != null) ? CardWheel.cards.Count : 0;
            }
        }

        internal void Init(CardWheel cardWheel)
        {
            CardWheel = cardWheel;

            // Every scroll value change reruns the layout, so the cards follow the scroll.
            onValueChanged.AddListener(onScroll);
        }

        public void SetSize()
        {
            if (XDebug.Verify(content != null) && CardWheel != null)
            {
                float cvWidth = viewport != null ? viewport.rect.width : 0;
                // Example: 5 cards at interval 100 in a 400-wide viewport give 500, which
                // overflows, so half the viewport is added for 700. The extra width lets the outer
                // cards scroll further toward the middle.
                float cardsWidth = Count * Interval;
                if (cardsWidth > cvWidth)
                {
                    cardsWidth += cvWidth * 0.5f;
                }
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, cardsWidth);
            }
        }

        void onScroll(Vector2 scrollDelta)
        {
            onScroll(scrollDelta, false);
        }

        /// <summary>
        /// Activates the card and animates it to its computed position and rotation. Only when the
        /// animation finishes does it switch the face off or on according to visibility and run the
        /// optional action.
        /// </summary>
        internal void RepositionCard(Card card, int index, float animationTime, bool isInitialAnimation, Action action)
        {
            Vector3 pos, sca;
            Quaternion rot;
            var visible = GetCardPosition(index, out pos, out rot, out sca);
            card.SetActive(true, true);
            if (isInitialAnimation)
            {
                card.BeginAnimating();
            }
            AnimPath.Animate(card.gameObject, pos, rot, animationTime, () =>
            {
                card.IsFaceDisabled = !visible;
                card.UpdateFaceActive();
                action?.Invoke();
            });

        }

        public void Rearrange()
        {
            // Unlike onScroll, a missing wheel here is checked quietly, with no Verify report.
            if (CardWheel != null && CardWheel.cards != null)
            {
                onScroll(Vector2.zero, false);
            }
        }

        protected void onScroll(Vector2 scrollDelta, bool immediate)
        {
            if (!XDebug.Verify(CardWheel != null && CardWheel.cards != null))
            {
                return;
            }

            // Uses the rearrange duration once the wheel is active and the animate-in duration
            // before that.
            float anmTime = CardWheel.Active ? CardWheel.RearrangeTime : CardWheel.AnimateInTime;
            for (int i = 0; i < CardWheel.cards.Count; ++i)
            {
                Card card = CardWheel.cards[i];
                // Zoom-locked cards keep their place, so the layout does not pull a zoomed card
                // away.
                if (card != null && !card.ZoomLocked)
                {
                    RepositionCard(card, i, anmTime, false, null);
                }
            }
        }

        /// <summary>
        /// Returns false when a card has been pushed fully into the edge curve and should have its
        /// face hidden.
        /// </summary>
        public bool GetCardPosition(int index, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            int cardCount = Count;
            float contentMinWidth = Interval * cardCount;
            float viewPortWidth = viewport.rect.width;
            float halfViewPort = viewPortWidth * 0.5f;
            float contentWidth = XMath.Max(contentMinWidth, content.rect.width);
            float overflow = XMath.Max(contentWidth - viewPortWidth, 0);
            // A scroll position of 0.5 gives zero offset; positions toward 0 or 1 shift the
            // visible window by up to half the overflow.
            float xOffset = overflow * (horizontalNormalizedPosition - 0.5f);
            // The curved zone at each edge is Side intervals wide, capped at a quarter of the
            // viewport.
            float distToSplay = XMath.Min(Interval * Side, viewPortWidth / 4);
            if (contentWidth <= viewPortWidth)
            {
                distToSplay = 0;
            }

            float leftBound = xOffset - halfViewPort + distToSplay;
            float rightBound = xOffset + halfViewPort - distToSplay;
            // Cards are centred on the content origin: with 5 cards at interval 100, indexes 0 to
            // 4 map to -200, -100, 0, 100 and 200.
            float posX = Interval * (index - ((cardCount - 1) * 0.5f));
            float posZ = 0;

            bool visible = true;
            // The 2-unit margin keeps a card lying just on the bound from being curved.
            if (posX < leftBound - 2)
            {
                // The distance past the bound becomes an angle on a quarter circle of radius
                // distToSplay. Example: viewport 400, content 700 at position 0.5, interval 100
                // and all multipliers 1 give distToSplay 100 and leftBound -100. The card at -200
                // then gets angle 1, for x of about -184 and depth of about 84.
                float rad = (leftBound - posX) * RMult;
                float r = distToSplay;
                float a = rad / r;
                // Past a quarter turn the card stays at full depth and is reported invisible.
                if (a > Mathf.PI * 0.5f)
                {
                    a = Mathf.PI * 0.5f;
                    visible = false;
                }
                posX = leftBound - (r * Mathf.Sin(a)) * XSplay;
                posZ = r * Mathf.Sin(a) * ZSplay;
            }
            else if (posX > rightBound + 2)
            {
                float rad = (posX - rightBound) * RMult;
                float r = distToSplay;
                float a = rad / r;
                if (a > Mathf.PI * 0.5f)
                {
                    a = Mathf.PI * 0.5f;
                    visible = false;
                }
                posX = rightBound + (r * Mathf.Sin(a)) * XSplay;
                posZ = r * Mathf.Sin(a) * ZSplay;
            }

            // Positions are computed in content space and converted to world space; every card
            // takes the scroll rect's rotation.
            pos = content.TransformPoint(new Vector3(posX, 0, posZ));
            sca = CardScale;

            rot = transform.rotation;

            return visible;
        }
    }
}
