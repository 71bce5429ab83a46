using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ArtCollectionUi : MonoBehaviour
    {
        public const string SceneName = "CardCollection";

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
