// The start's stand-in for the canvas scaler of the main menu's saved scene, which the engine stand-in's canvas lacks.
using UnityEngine;

namespace BrisaTec.Ccg.Start
{
    /// <summary>Scales the canvas, laid out for a 1080-pixel-high screen, to the screen's height, so its parts stay on a smaller screen.</summary>
    public class ScaledToTheScreen : MonoBehaviour
    {
        private void LateUpdate()
        {
            transform.localScale = Vector3.one * (Screen.height / 1080f);
        }
    }
}
