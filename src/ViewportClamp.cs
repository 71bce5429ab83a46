/*
 * Keeps objects inside the main camera's viewport and tests whether they fit. Each clamp or test
 * takes a point half an extent from the object's center toward one side, converts it with
 * WorldToViewportPoint, and compares that viewport coordinate with a bound of padding or 1 minus
 * padding using the comparer passed in. Clamps run the upper or right side first and then the
 * lower or left side, so when the object is larger than the padded viewport the second pass wins.
 * Horizontal work offsets along world x only and ignores rotation, while vertical work follows the
 * object's rotation.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public static class ViewportClamp
    {   
        /// <summary>
        /// Wraps the Transform in a TransformPosition so it can go through the shared IPosition
        /// path.
        /// </summary>
        public static void Vertical(Transform obj, float additionalScaleY, float viewportPadding = 0)
        {
            Camera camera = Camera.main;
            var iposition = new TransformPosition(obj);
            // The top pass uses +1 toward local up with bound 1 - padding, then the bottom pass
            // uses -1 with bound padding; for example, padding 0.1 keeps the edges between
            // viewport y 0.1 and 0.9.
            Vertical(camera, iposition, additionalScaleY, +1f, 1f - viewportPadding, XFunc.LessThan);
            Vertical(camera, iposition, additionalScaleY, -1f, 0f + viewportPadding, XFunc.GreaterThan);
        }

        public static void Vertical(IPosition iposition, float additionalScaleY, float viewportPadding = 0)
        {
            Camera camera = Camera.main;
            Vertical(camera, iposition, additionalScaleY, +1f, 1f - viewportPadding, XFunc.LessThan);
            Vertical(camera, iposition, additionalScaleY, -1f, 0f + viewportPadding, XFunc.GreaterThan);
        }

        private static void Vertical(
            Camera camera, IPosition iposition, float additionalScaleY, 
            float dyMultiplier, float viewportBound, Func<float, float, bool> isInBounds)
        {
            // additionalScaleY is in local units: delta is half of it along local y, and
            // TransformPoint applies the object's position, rotation and scale. For example,
            // additionalScaleY 2 gives local (0, 1, 0), one local unit above the pivot for the top
            // edge.
            var delta = new Vector3(0, additionalScaleY * 0.5f * dyMultiplier, 0);
            Vector3 point = iposition.Transform.TransformPoint(delta);
            Vector3 viewportPoint = camera.WorldToViewportPoint(point);
            // Viewport z holds the depth, so changing only y and converting back lands on the same
            // depth plane as the edge point.
            if (!isInBounds(viewportPoint.y, viewportBound))
            {
                viewportPoint.y = viewportBound;
                // The edge is written as the position first, and TransformPoint(-delta) is then
                // evaluated from there to step back half the extent to the center; this relies on
                // Position and Transform referring to the same object.
                iposition.Position = camera.ViewportToWorldPoint(viewportPoint);
                iposition.Position = iposition.Transform.TransformPoint(-delta);
            }
        }
        
        public static Vector3 Horizontal(Vector3 position, Vector3 lossyScale, float additionalScaleX, float viewportPadding = 0)
        {
            Camera camera = Camera.main;
            // The second pass takes the result of the first, so the left check sees the already
            // right-clamped position.
            position = Horizontal(camera, position, lossyScale, additionalScaleX, 1f, 1f - viewportPadding, XFunc.LessThan);
            position = Horizontal(camera, position, lossyScale, additionalScaleX, -1f, 0f + viewportPadding, XFunc.GreaterThan);
            return position;
        }

        public static void Horizontal(Transform obj, float additionalScaleX, float viewportPadding = 0)
        {
            Camera camera = Camera.main;
            // obj.position is read again for the second pass so it starts from the right-clamped
            // position.
            obj.position = Horizontal(camera, obj.position, obj.lossyScale, additionalScaleX, 1f, 1f - viewportPadding, XFunc.LessThan);
            obj.position = Horizontal(camera, obj.position, obj.lossyScale, additionalScaleX, -1f, 0f + viewportPadding, XFunc.GreaterThan);
        }

        private static Vector3 Horizontal(
            Camera camera, Vector3 position, Vector3 lossyScale, float additionalScaleX, 
            float dxMultiplier, float viewportBound, Func<float, float, bool> isInBounds)
        {
            Vector3 point = position;
            // The half-width in world units is lossyScale.x times additionalScaleX times 0.5. For
            // example, lossyScale.x 2 and additionalScaleX 1.5 put the edge 1.5 units right of the
            // center when dxMultiplier is +1.
            point.x += lossyScale.x * additionalScaleX * 0.5f * dxMultiplier;
            Vector3 viewportPoint = camera.WorldToViewportPoint(point);
            if (!isInBounds(viewportPoint.x, viewportBound))
            {
                viewportPoint.x = viewportBound;
                point = camera.ViewportToWorldPoint(viewportPoint);
                // After the edge is snapped to the bound, the same half-width is subtracted to get
                // back to the center; y and z come from the viewport round trip.
                point.x -= lossyScale.x * additionalScaleX * 0.5f * dxMultiplier;
                return point;
            }

            return position;
        }

        public static bool IsFullyInViewportX(Transform obj, float scale, float viewportPadding = 0f)
        {
            // The Transform overloads multiply the extent by lossyScale on that axis, while the
            // Vector3 overloads take the world extent directly.
            return IsFullyInViewportX(obj.position, obj.rotation, obj.lossyScale.x * scale, viewportPadding);
        }

        public static bool IsFullyInViewportX(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportLeft(position, rotation, scale, viewportPadding) && IsFullyInViewportRight(position, rotation, scale, viewportPadding);
        }

        public static bool IsFullyInViewportY(Transform obj, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportY(obj.position, obj.rotation, obj.lossyScale.y * scale, viewportPadding);
        }

        public static bool IsFullyInViewportY(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportTop(position, rotation, scale, viewportPadding) && IsFullyInViewportBottom(position, rotation, scale, viewportPadding);
        }

        public static bool IsFullyInViewportLeft(Transform obj, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportLeft(obj.position, obj.rotation, obj.lossyScale.x * scale, viewportPadding);
        }

        public static bool IsFullyInViewportLeft(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportX(position, rotation, scale, -1f, 0f + viewportPadding, XFunc.GreaterThan);
        }

        public static bool IsFullyInViewportRight(Transform obj, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportRight(obj.position, obj.rotation, obj.lossyScale.x * scale, viewportPadding);
        }

        public static bool IsFullyInViewportRight(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportX(position, rotation, scale, 1f, 1f - viewportPadding, XFunc.LessThan);
        }

        public static bool IsFullyInViewportTop(Transform obj, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportTop(obj.position, obj.rotation, obj.lossyScale.y * scale, viewportPadding);
        }

        public static bool IsFullyInViewportTop(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportY(position, rotation, scale, 1f, 1f - viewportPadding, XFunc.LessThan);
        }

        public static bool IsFullyInViewportBottom(Transform obj, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportBottom(obj.position, obj.rotation, obj.lossyScale.y * scale, viewportPadding);
        }

        public static bool IsFullyInViewportBottom(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
        {
            return IsFullyInViewportY(position, rotation, scale, -1f, 0f + viewportPadding, XFunc.GreaterThan);
        }

        private static bool IsFullyInViewportX(Vector3 position, Quaternion rotation, float scale, 
            float dxMultiplier, float viewportBounds, Func<float, float, bool> isInBounds)
        {
            // With no main camera, every test reports that the object is not in the viewport.
            if (Camera.main == null)
            {
                return false;
            }

            var point = position;
            // rotation is not used here: the edge is offset along world x by half of scale.
            point.x += scale * dxMultiplier * 0.5f;
            var viewportPoint = Camera.main.WorldToViewportPoint(point);
            return isInBounds(viewportPoint.x, viewportBounds);
        }
        
        private static bool IsFullyInViewportY(Vector3 position, Quaternion rotation, float scale, 
            float dyMultiplier, float viewportBounds, Func<float, float, bool> isInBounds)
        {
            if (Camera.main == null)
            {
                return false;
            }

            var point = position;
            // The vertical edge follows the object's rotated up direction, so a tilted object is
            // tested at its rotated top or bottom.
            point += rotation * Vector3.up * scale * dyMultiplier * 0.5f;
            var viewportPoint = Camera.main.WorldToViewportPoint(point);
            return isInBounds(viewportPoint.y, viewportBounds);
        }
    }
}
