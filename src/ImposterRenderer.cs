using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Captures a card face into a texture that stands in for the face while the card fades or
    /// moves. Nothing is drawn here: the capture is a texture of the requested size.
    /// </summary>
    public class ImposterRenderer : SceneSingleton<ImposterRenderer>
    {
        public int MaxTextureSize = 2048;

        public int RenderCount { get; private set; }

        /// <summary>
        /// Renders the object seen along forward with the given up vector and world size, into a
        /// width x height texture; renderScale is pixels per world unit for continuous captures
        /// (-1: fit to the texture).
        /// </summary>
        public Texture Render(GameObject face, Vector3 forward, Vector3 up, Vector3 size, int width, int height, int renderScale)
        {
            if (!XDebug.Verify(face != null)) {
                return null;
            }
            width = Mathf.Clamp(width, 1, MaxTextureSize);
            height = Mathf.Clamp(height, 1, MaxTextureSize);
            if (renderScale > 0 && size.x > 0 && size.y > 0) {
                width = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.CeilToInt(size.x * renderScale)), 1, width);
                height = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.CeilToInt(size.y * renderScale)), 1, height);
            }
            var texture = new Texture2D(width, height);
            texture.name = "Imposter(" + face.name + ")";
            ++RenderCount;
            return texture;
        }
    }
}
