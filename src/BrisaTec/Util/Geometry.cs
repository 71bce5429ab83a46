using UnityEngine;

namespace BrisaTec.Util
{
    public static class Geometry
    {
        public static Margin Scale(Margin margin, float scale)
        {
            return new Margin(margin.Left * scale, margin.Right * scale, margin.Top * scale, margin.Bottom * scale);
        }

        /// <summary>
        /// Maps a point in from's local space to a local point of to, going through screen space with the
        /// given camera (null for an overlay canvas).
        /// </summary>
        public static Vector2 TransformPoint(RectTransform from, Camera camera, Vector2 localPoint, RectTransform to)
        {
            Vector3 world = from.TransformPoint(new Vector3(localPoint.x, localPoint.y, 0f));
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, world);
            Vector2 result;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(to, screen, camera, out result))
            {
                Vector3 local = to.InverseTransformPoint(world);
                result = new Vector2(local.x, local.y);
            }
            return result;
        }
    }
}
