using UnityEngine;

namespace BrisaTec.Util
{
    public static class XColor
    {
        /// <summary>
        /// Unpacks 0xRRGGBBAA. For example 0xFF000080 gives red at half alpha.
        /// </summary>
        public static Color FromRgba(this uint rgba)
        {
            return new Color(
                ((rgba >> 24) & 0xFF) / 255f,
                ((rgba >> 16) & 0xFF) / 255f,
                ((rgba >> 8) & 0xFF) / 255f,
                (rgba & 0xFF) / 255f);
        }
    }
}
