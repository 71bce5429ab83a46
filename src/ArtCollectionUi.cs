using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ArtCollectionUi : MonoBehaviour
    {
        public const string SceneName = "CardCollection";

        /// <summary>Where the art of each card the gallery may show is laid out.</summary>
        public Transform CardParent;

        private readonly List<BaseEditorCard> cards = new List<BaseEditorCard>();

        /// <summary>The cards shown, each with its gallery button that opens the full-size art.</summary>
        public IList<BaseEditorCard> Cards { get { return cards; } }

        public static void ShowArtCollection()
        {
            GlobalSingleton<CollectionSceneParameters>.Instance.Mode = CollectionSceneParameters.CollectionMode.ArtCollection;
            GlobalSingleton<ClientController>.Instance.LoadScene(SceneName);
        }

        private void Awake()
        {
            // The scene also hosts the card collection; this screen stays off unless asked for.
            if (GlobalSingleton<CollectionSceneParameters>.Instance.Mode != CollectionSceneParameters.CollectionMode.ArtCollection)
            {
                gameObject.SetActive(false);
            }
        }

        private void Start()
        {
            ClientController.ApplicationInitialize();
            if (TopBar.IsInstantiated)
            {
                TopBar.Init("Title_ArtCollection", true, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);
            }
            showCards();
        }

        /// <summary>
        /// One card per collected card the gallery allows (ClientController.AllowGallery), its
        /// gallery button shown, as on a zoomed card of the collection.
        /// </summary>
        private void showCards()
        {
            ClientController client = GlobalSingleton<ClientController>.Instance;
            if (!XDebug.Verify(client.HasCollection && CardParent != null))
            {
                return;
            }
            foreach (GUID guid in client.Collection.Cards.Keys)
            {
                if (!client.AllowGallery(guid))
                {
                    continue;
                }
                EditorCard card = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCard, CardParent, false);
                card.info = new EditorCardInfo(guid, client.Collection.GetCardCount(guid), true, false) { allowGallery = true, isOwned = true };
                card.Setup(true);
                MonoBehaviourUtil.SetGameObjectActive(card.GalleryButton, true);
                cards.Add(card);
            }
        }

        public void OnBackButtonPressed()
        {
            GlobalSingleton<CollectionSceneParameters>.Instance.Mode = CollectionSceneParameters.CollectionMode.CardCollection;
            GlobalSingleton<ClientController>.Instance.LoadLastScene();
        }

        public void EscapeKeyHandler()
        {
            if (ModalStates.TryEscape())
            {
                return;
            }
            OnBackButtonPressed();
        }
    }
}
