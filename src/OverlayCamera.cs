/*
 * Scene singleton exposing the overlay camera and its canvas.
 */
namespace BrisaTec.Ccg
{
    public class OverlayCamera : BrisaTec.Util.SceneSingleton<OverlayCamera>
    {
        public UnityEngine.Camera Camera;
        public UnityEngine.Canvas Canvas;
    }
}
