using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The art mesh's parent is remembered when the adapter is made, before the gallery takes
    /// the mesh out of the card.
    /// </summary>
    public class GalleryCard : IGalleryCard
    {
        private readonly BaseCard card;
        private readonly Transform artMeshParent;

        public GalleryCard(BaseCard card)
        {
            this.card = card;
            artMeshParent = (card != null && card.ArtMesh != null) ? card.ArtMesh.transform.parent : null;
        }

        public BaseCard Card { get { return card; } }
        public GameObject GameObject { get { return card != null ? card.gameObject : null; } }
        public Transform Transform { get { return card != null ? card.transform : null; } }
        public GUID Framing { get { return card != null ? card.CurrentFraming : GUID.Invalid; } }
        public MeshRenderer ArtMesh { get { return card != null ? card.ArtMesh : null; } }
        public float ArtInverseAspectRatio { get { return card != null ? card.ArtInverseAspectRatio : 1f; } }
        public Transform ArtMeshParent { get { return artMeshParent; } }

        /// <summary>
        /// The prefab this kind of card is made from (full-art card or card); path cards have
        /// no prefab reference and give null.
        /// </summary>
        public IGalleryCard Prefab
        {
            get
            {
                if (card == null || card is PathCard || !GlobalSingleton<GameDatabase>.IsInstantiated)
                    return null;

                GameDatabase.PrefabData prefabs = GlobalSingleton<GameDatabase>.Instance.prefabs;
                BaseCard prefab = card.IsFullArt ? (BaseCard)prefabs.CardEx : prefabs.card;
                return prefab != null ? new GalleryCard(prefab) : null;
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
                card.ShowCard(alpha, lerp);
        }

        /// <summary>
        /// While the gallery shows the art, the card's text is hidden.
        /// </summary>
        public void OnGalleryShow(bool show)
        {
            if (card != null)
                card.ShowCardText(!show, false);
        }
    }
}
