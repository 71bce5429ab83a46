using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Shown for a player's path and power (PathObject, PowerObject, RelicObject) and as the
    /// tooltip or reward copy of a path card. It is never played from a hand, so it is never
    /// selectable.
    /// </summary>
    public class PathCard : BaseCard
    {
        /// <summary>
        /// Name of the prefab in the asset bundles (or Resources) that Instantiate clones.
        /// </summary>
        public const string PrefabName = "PathCard";

        public override bool IsOwned { get { return true; } }

        public override bool IsSelectable(SelectionController controller)
        {
            return false;
        }

        public override Vector3 CardSize
        {
            get
            {
                Vector3 cardSize = GameDatabase.UiData.CardSize;
                return new Vector3(cardSize.y * GameDatabase.UiData.PathCardAspectRatio, cardSize.y, cardSize.z);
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

        public override IBuildCardTextData GetBuildCardTextData()
        {
            return new BuildCardTextDataBaseCard(this);
        }

        /// <summary>
        /// The type line of a path card reads BRAND, PATH or POWER.
        /// </summary>
        protected override void updateType()
        {
            CardData cardData = CardData;
            if (typeText == null || cardData == null)
                return;

            typeText.text = cardData.LocalizedPathCardTypeString ?? "";
        }

        /// <summary>
        /// Clones the path card prefab; null (after a verify) when the prefab is not available.
        /// </summary>
        public static PathCard Instantiate()
        {
            GameObject prefab = null;
            if (GlobalSingleton<AssetBundleLoader>.IsInstantiated)
                prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(PrefabName);
            if (prefab == null)
                prefab = Resources.Load<GameObject>(PrefabName);

            if (!XDebug.Verify(prefab != null, "PathCard prefab not found"))
                return null;

            GameObject go = UnityEngine.Object.Instantiate(prefab);
            PathCard card = go.GetComponent<PathCard>();
            if (!XDebug.Verify(card != null, "PathCard prefab has no PathCard component"))
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            return card;
        }
    }
}
