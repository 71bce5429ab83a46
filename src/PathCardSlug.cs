/*
 * Draws one path or power card as a compact slug in the deck editor, with phantom cards shown
 * greyed out. Init copies the Symbol and Background materials before setting their "_Grayscale"
 * value, and OnDestroy destroys those copies. Colours and the art aspect ratio come from
 * GameDatabase UI data.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class PathCardSlug : BaseCardSlug
    {
        public Image Symbol;
        public Image Border;

        public EditorPathCard PathCard => Card as EditorPathCard;

        public override float ArtInverseAspectRatio
        {
            get
            {
                // Power cards use square art, so the inverse aspect ratio is 1; path cards use the
                // ratio from UI data.
                if (CardData.type == CardType.Power)
                {
                    return 1f;
                }

                return GameDatabase.Instance.uiData.PathSlugArtInverseAspectRatio;
            }
        }

        public override void Init(BaseEditorCard baseCard)
        {
            base.Init(baseCard);

            EditorPathCard card = baseCard as EditorPathCard;
            // XDebug.Verify passes its condition through, so Init stops here when the base card is
            // not an EditorPathCard.
            if (!XDebug.Verify(card != null))
            {
                return;
            }

            // The shader value is 1 for phantom cards and 0 for normal ones, so it works as an
            // on/off switch for greyscale.
            float grayscale = card.Phantom ? 1f : 0f;

            if (XDebug.Verify(Art != null))
            {
                Art.material.SetFloat("_Grayscale", grayscale);
            }

            if (XDebug.Verify(Symbol != null))
            {
                // Copying the material keeps the grayscale value on this slug's Symbol from
                // affecting other images that share the same material asset.
                Symbol.material = new Material(Symbol.material);
                Symbol.material.SetFloat("_Grayscale", grayscale);
            }

            if (XDebug.Verify(Background != null))
            {
                Background.material = new Material(Background.material);
                Background.material.SetFloat("_Grayscale", grayscale);
            }

            if (XDebug.Verify(Name != null))
            {
                Name.color = card.Phantom ? GameDatabase.UiData.SlugNameColorPhantom : GameDatabase.UiData.SlugNameColor;
            }

            if (XDebug.Verify(Border != null))
            {
                Border.color = card.Phantom ? GameDatabase.UiData.SlugBorderColorPhantom : GameDatabase.UiData.SlugBorderColor;
            }
        }

        public override BaseEditorCard InstantiateCard(CardData cardData)
        {
            if (!XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCard != null))
            {
                return null;
            }

            // worldPositionStays is false, so the new card takes its local position and scale
            // relative to this slug.
            return Instantiate(GameDatabase.Instance.prefabs.EditorPathCard, transform, false);
        }

        private void OnDestroy()
        {
            // These are the material copies made in Init. Destroying them here stops them from
            // outliving the slug, and the references are cleared afterwards.
            if (Background != null)
            {
                DestroyImmediate(Background.material);
                Background.material = null;
            }

            if (Symbol != null)
            {
                DestroyImmediate(Symbol.material);
                Symbol.material = null;
            }

            onDestroy();
        }
    }
}
