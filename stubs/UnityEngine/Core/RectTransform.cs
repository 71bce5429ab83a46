// Stand-in for UnityEngine.RectTransform (Unity engine API): anchors, pivot and size relative to the parent's rect.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Rect m_LastRect = new Rect(-50f, -50f, 100f, 100f);

        private RectTransform() { }

        internal override void TakeOver(Transform old)
        {
            base.TakeOver(old);
            SetLocalPositionCore(old.localPosition);
            m_LastRect = rect;
        }

        internal override void CopyLocalFrom(Transform src)
        {
            base.CopyLocalFrom(src);
            RectTransform r = src as RectTransform;
            if (r == null)
                return;
            m_AnchorMin = r.m_AnchorMin;
            m_AnchorMax = r.m_AnchorMax;
            m_AnchoredPosition = r.m_AnchoredPosition;
            m_SizeDelta = r.m_SizeDelta;
            m_Pivot = r.m_Pivot;
            m_LastRect = r.m_LastRect;
        }

        // The parent's rect in the parent's local space; a parent without RectTransform counts as a point at its origin.
        private Rect ParentRect
        {
            get
            {
                RectTransform p = parent as RectTransform;
                return p == null ? new Rect(0f, 0f, 0f, 0f) : p.rect;
            }
        }

        // The point in parent space that anchoredPosition is measured from.
        private Vector2 AnchorReference(Rect pr)
        {
            float minX = pr.x + m_AnchorMin.x * pr.width;
            float maxX = pr.x + m_AnchorMax.x * pr.width;
            float minY = pr.y + m_AnchorMin.y * pr.height;
            float maxY = pr.y + m_AnchorMax.y * pr.height;
            return new Vector2(minX + (maxX - minX) * m_Pivot.x, minY + (maxY - minY) * m_Pivot.y);
        }

        internal override Vector3 GetLocalPositionCore()
        {
            Vector2 a = AnchorReference(ParentRect) + m_AnchoredPosition;
            return new Vector3(a.x, a.y, m_LocalPosition.z);
        }

        internal override void SetLocalPositionCore(Vector3 value)
        {
            Vector2 a = AnchorReference(ParentRect);
            m_AnchoredPosition = new Vector2(value.x - a.x, value.y - a.y);
            m_LocalPosition = new Vector3(0f, 0f, value.z);
        }

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                float w = (m_AnchorMax.x - m_AnchorMin.x) * pr.width + m_SizeDelta.x;
                float h = (m_AnchorMax.y - m_AnchorMin.y) * pr.height + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { m_AnchorMin = value; Changed(); }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { m_AnchorMax = value; Changed(); }
        }

        public Vector2 anchoredPosition
        {
            get { return m_AnchoredPosition; }
            set { m_AnchoredPosition = value; MarkChanged(); }
        }

        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z); }
            set
            {
                m_AnchoredPosition = new Vector2(value.x, value.y);
                m_LocalPosition = new Vector3(0f, 0f, value.z);
                MarkChanged();
            }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { m_SizeDelta = value; Changed(); }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { m_Pivot = value; Changed(); }
        }

        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Changed();
            }
        }

        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Changed();
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentRect.size;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - parentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = (edge == Edge.Top || edge == Edge.Bottom) ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            Vector2 v = m_AnchorMin; v[axis] = anchor; m_AnchorMin = v;
            v = m_AnchorMax; v[axis] = anchor; m_AnchorMax = v;
            Vector2 sd = m_SizeDelta; sd[axis] = size; m_SizeDelta = sd;
            Vector2 ap = m_AnchoredPosition;
            ap[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            m_AnchoredPosition = ap;
            Changed();
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            float x0 = r.x, y0 = r.y, x1 = r.x + r.width, y1 = r.y + r.height;
            fourCornersArray[0] = new Vector3(x0, y0, 0f);
            fourCornersArray[1] = new Vector3(x0, y1, 0f);
            fourCornersArray[2] = new Vector3(x1, y1, 0f);
            fourCornersArray[3] = new Vector3(x1, y0, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void ForceUpdateRectTransforms()
        {
            NotifyDimensions();
        }

        private void Changed()
        {
            MarkChanged();
            NotifyDimensions();
        }

        internal override void OnHierarchyChangedInternal()
        {
            NotifyDimensions();
        }

        // Sends OnRectTransformDimensionsChange to this object and rect descendants whose rect changed.
        private void NotifyDimensions()
        {
            Rect r = rect;
            if (r.x != m_LastRect.x || r.y != m_LastRect.y || r.width != m_LastRect.width || r.height != m_LastRect.height)
            {
                m_LastRect = r;
                Lifecycle.SendToGameObject(gameObject, "OnRectTransformDimensionsChange");
            }
            foreach (Transform c in ChildrenSnapshot())
            {
                RectTransform rc = c as RectTransform;
                if (rc != null && !rc.m_Destroyed)
                    rc.NotifyDimensions();
            }
        }
    }
}
