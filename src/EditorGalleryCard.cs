/*
 * Lets the gallery work with an editor card through IGalleryCard, by forwarding each member to the
 * wrapped card. Every member accepts a null card and then returns null, an empty name, false or a
 * ratio of 1. The art mesh's parent is read once, when the adapter is built, so it is still known
 * after the gallery has moved the mesh.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The art mesh's parent is remembered when the adapter is made, before the gallery takes
    /// the mesh out of the card.
    /// </summary>
    public class EditorGalleryCard : IGalleryCard
    {
        private readonly BaseEditorCard card;
        /// <summary>
        /// Read once in the constructor; later reparenting of the mesh does not change it.
        /// </summary>
        private readonly Transform artMeshParent;

        public EditorGalleryCard(BaseEditorCard card)
        {
            this.card = card;
            artMeshParent = (card != null && card.artMesh != null) ? card.artMesh.transform.parent : null;
        }

        public BaseEditorCard Card { get { return card; } }
        public GameObject GameObject { get { return card != null ? card.gameObject : null; } }
        public Transform Transform { get { return card != null ? card.transform : null; } }

        public GUID Framing
        {
            get
            {
                CardData cardData = card != null ? card.CardData : null;
                return cardData != null ? cardData.art : GUID.Invalid;
            }
        }

        public MeshRenderer ArtMesh { get { return card != null ? card.artMesh : null; } }
        /// <summary>
        /// 1 is the ratio used when there is no card.
        /// </summary>
        public float ArtInverseAspectRatio { get { return card != null ? card.ArtInverseAspectRatio : 1f; } }
        public Transform ArtMeshParent { get { return artMeshParent; } }

        /// <summary>
        /// The prefab this kind of card is made from (path card, full-art card or card).
        /// </summary>
        public IGalleryCard Prefab
        {
            get
            {
                // Without a loaded game database there are no prefabs to offer, so the result is
                // null.
                if (card == null || !GlobalSingleton<GameDatabase>.IsInstantiated)
                    return null;

                GameDatabase.PrefabData prefabs = GlobalSingleton<GameDatabase>.Instance.prefabs;
                BaseEditorCard prefab;
                // The path-card test comes first, so a path card that is also full art still gets
                // the path prefab.
                if (card is EditorPathCard)
                    prefab = prefabs.EditorPathCard;
                else if (card.IsFullArt)
                    prefab = prefabs.EditorCardEx;
                else
                    prefab = prefabs.EditorCard;
                // Each read of this property builds a new adapter around the prefab.
                return prefab != null ? new EditorGalleryCard(prefab) : null;
            }
        }

        public Collider Collider { get { return card != null ? card.Collider : null; } }

        public Collider GalleryButtonCollider
        {
            get { return (card != null && card.GalleryButton != null) ? card.GalleryButton.GetComponent<Collider>() : null; }
        }

        public bool Owned { get { return card != null && card.IsOwned; } }
        public string Name { get { return card != null ? card.Name : ""; } }

        public void ShowCard(float alpha, bool lerp)
        {
            if (card != null)
                card.Show(alpha, lerp);
        }

        /// <summary>
        /// While the gallery shows the art, the card's tooltips and text box are put away.
        /// </summary>
        public void OnGalleryShow(bool show)
        {
            if (card == null)
                return;

            // Tooltips are hidden whether the gallery opens or closes; the text box is hidden
            // while it is open and shown again when it closes.
            card.ShowTooltipCollection(false);
            card.ShowTextBox(!show);
            // The card's callback runs after these changes and receives the card and the show
            // flag.
            if (card.OnGalleryFn != null)
                card.OnGalleryFn(card, show);
        }
    }
}
