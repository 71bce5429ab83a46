using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Path and power cards are built in units of one card height (their holders scale them by
    /// the holder height), so the size is 1 high and PathCardAspectRatio wide.
    /// </summary>
    public class EditorPathCard : BaseEditorCard
    {
        public override Vector3 CardSize
        {
            get
            {
                float aspect = GameDatabase.UiData.PathCardAspectRatio;
                return new Vector3(aspect, 1f, GameDatabase.UiData.CardSize.z);
            }
        }

        /// <summary>
        /// Power art is square; path art takes the path-card ratio.
        /// </summary>
        public override float ArtInverseAspectRatio
        {
            get
            {
                CardData cardData = CardData;
                if (cardData != null && cardData.type == CardType.Power)
                    return 1f;
                float aspect = GameDatabase.UiData.PathCardAspectRatio;
                return aspect > 0f ? 1f / aspect : 1f;
            }
        }

        public void Awake()
        {
            awake();
        }

        protected override IBuildCardTextData getBuildCardTextData()
        {
            return new BuildCardTextDataBaseEditorCard();
        }

        public override string ToString()
        {
            return string.Format("EditorPathCard({0})", Name);
        }
    }
}
