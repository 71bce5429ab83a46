/*
 * Holds a dialogue panel's portrait, prompt and response buttons with their labels, three of each
 * by default, and can hide the panel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class DialogueUi : MonoBehaviour
    {
        public Image portrait;
        public Text prompt;
        public Button[] responseButtons = new Button[3];
        public Text[] responseText = new Text[3];

        public void Hide()
        {
            // Deactivating the GameObject also hides all of its children.
            gameObject.SetActive(false);
        }
    }
}
