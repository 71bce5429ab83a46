// Stand-in for UnityEngine.UI layout (Unity UI API): ILayoutElement, LayoutElement, LayoutUtility, layout groups (sizes computed from children, children not moved), ContentSizeFitter, AspectRatioFitter, LayoutRebuilder.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unity's ILayoutElement also declares CalculateLayoutInputHorizontal and
    /// CalculateLayoutInputVertical. Its layout pass calls them before these getters are read; this
    /// stub has no such step.
    /// </summary>
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1;
        [SerializeField] private float m_MinHeight = -1;
        [SerializeField] private float m_PreferredWidth = -1;
        [SerializeField] private float m_PreferredHeight = -1;
        [SerializeField] private float m_FlexibleWidth = -1;
        [SerializeField] private float m_FlexibleHeight = -1;
        [SerializeField] private int m_LayoutPriority = 1;

        protected LayoutElement() { }

        /// <summary>
        /// These setters only store the value. Unity's LayoutElement setters also mark the layout
        /// for rebuild when the value changes.
        /// </summary>
        public virtual bool ignoreLayout { get { return m_IgnoreLayout; } set { m_IgnoreLayout = value; } }
        public virtual float minWidth { get { return m_MinWidth; } set { m_MinWidth = value; } }
        public virtual float minHeight { get { return m_MinHeight; } set { m_MinHeight = value; } }
        public virtual float preferredWidth { get { return m_PreferredWidth; } set { m_PreferredWidth = value; } }
        public virtual float preferredHeight { get { return m_PreferredHeight; } set { m_PreferredHeight = value; } }
        public virtual float flexibleWidth { get { return m_FlexibleWidth; } set { m_FlexibleWidth = value; } }
        public virtual float flexibleHeight { get { return m_FlexibleHeight; } set { m_FlexibleHeight = value; } }
        public virtual int layoutPriority { get { return m_LayoutPriority; } set { m_LayoutPriority = value; } }
    }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis)
        {
            return axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        }

        public static float GetPreferredSize(RectTransform rect, int axis)
        {
            return axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        }

        public static float GetFlexibleSize(RectTransform rect, int axis)
        {
            return axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
        }

        public static float GetMinWidth(RectTransform rect) { return GetLayoutProperty(rect, e => e.minWidth, 0); }
        public static float GetMinHeight(RectTransform rect) { return GetLayoutProperty(rect, e => e.minHeight, 0); }
        public static float GetFlexibleWidth(RectTransform rect) { return GetLayoutProperty(rect, e => e.flexibleWidth, 0); }
        public static float GetFlexibleHeight(RectTransform rect) { return GetLayoutProperty(rect, e => e.flexibleHeight, 0); }

        public static float GetPreferredWidth(RectTransform rect)
        {
            return Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0), GetLayoutProperty(rect, e => e.preferredWidth, 0));
        }

        public static float GetPreferredHeight(RectTransform rect)
        {
            return Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        }

        // The value of the highest-priority enabled layout element that sets the property (>= 0); among equal priorities the largest.
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null)
                return 0;
            float min = defaultValue;
            int maxPriority = int.MinValue;
            foreach (Component c in rect.GetComponents<Component>())
            {
                ILayoutElement layoutComp = c as ILayoutElement;
                if (layoutComp == null)
                    continue;
                Behaviour b = c as Behaviour;
                if (b != null && !b.isActiveAndEnabled)
                    continue;
                int priority = layoutComp.layoutPriority;
                if (priority < maxPriority)
                    continue;
                float prop = property(layoutComp);
                if (prop < 0)
                    continue;
                if (priority > maxPriority)
                {
                    min = prop;
                    maxPriority = priority;
                }
                else if (prop > min)
                {
                    min = prop;
                }
            }
            return min;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        protected LayoutGroup() { }

        public RectOffset padding { get { return m_Padding; } set { m_Padding = value; } }
        public TextAnchor childAlignment { get { return m_ChildAlignment; } set { m_ChildAlignment = value; } }

        protected RectTransform rectTransform { get { return transform as RectTransform; } }

        // Active children that take part in layout.
        protected List<RectTransform> rectChildren
        {
            get
            {
                List<RectTransform> list = new List<RectTransform>();
                RectTransform rt = rectTransform;
                if (rt == null)
                    return list;
                for (int i = 0; i < rt.childCount; i++)
                {
                    RectTransform child = rt.GetChild(i) as RectTransform;
                    if (child == null || !child.gameObject.activeInHierarchy)
                        continue;
                    bool ignore = false;
                    foreach (Component c in child.GetComponents<Component>())
                    {
                        ILayoutIgnorer ignorer = c as ILayoutIgnorer;
                        Behaviour b = c as Behaviour;
                        if (ignorer != null && (b == null || b.isActiveAndEnabled) && ignorer.ignoreLayout)
                        {
                            ignore = true;
                            break;
                        }
                    }
                    if (!ignore)
                        list.Add(child);
                }
                return list;
            }
        }

        protected abstract void CalcAlongAxis(int axis, out float totalMin, out float totalPreferred, out float totalFlexible);

        public virtual float minWidth { get { float a, b, c; CalcAlongAxis(0, out a, out b, out c); return a; } }
        public virtual float preferredWidth { get { float a, b, c; CalcAlongAxis(0, out a, out b, out c); return b; } }
        public virtual float flexibleWidth { get { float a, b, c; CalcAlongAxis(0, out a, out b, out c); return c; } }
        public virtual float minHeight { get { float a, b, c; CalcAlongAxis(1, out a, out b, out c); return a; } }
        public virtual float preferredHeight { get { float a, b, c; CalcAlongAxis(1, out a, out b, out c); return b; } }
        public virtual float flexibleHeight { get { float a, b, c; CalcAlongAxis(1, out a, out b, out c); return c; } }
        public virtual int layoutPriority { get { return 0; } }

        protected void GetChildSizes(RectTransform child, int axis, bool controlSize, bool childForceExpand, out float min, out float preferred, out float flexible)
        {
            if (!controlSize)
            {
                // Unity reads child.sizeDelta[axis] here, while this stub reads the rect size. The
                // two differ for a child with stretched anchors. For example, a child stretched
                // over a 200-wide parent with a sizeDelta of 0 gives Unity 0 and this stub 200.
                min = axis == 0 ? child.rect.width : child.rect.height;
                preferred = min;
                flexible = 0;
            }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (childForceExpand)
                flexible = Mathf.Max(flexible, 1);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        [SerializeField] protected bool m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;
        [SerializeField] protected bool m_ReverseArrangement;

        public float spacing { get { return m_Spacing; } set { m_Spacing = value; } }
        public bool childForceExpandWidth { get { return m_ChildForceExpandWidth; } set { m_ChildForceExpandWidth = value; } }
        public bool childForceExpandHeight { get { return m_ChildForceExpandHeight; } set { m_ChildForceExpandHeight = value; } }
        public bool childControlWidth { get { return m_ChildControlWidth; } set { m_ChildControlWidth = value; } }
        public bool childControlHeight { get { return m_ChildControlHeight; } set { m_ChildControlHeight = value; } }
        public bool reverseArrangement { get { return m_ReverseArrangement; } set { m_ReverseArrangement = value; } }

        protected abstract bool isVertical { get; }

        // Along the group's direction sizes add up with spacing; across it the largest child counts.
        protected override void CalcAlongAxis(int axis, out float totalMin, out float totalPreferred, out float totalFlexible)
        {
            float combinedPadding = axis == 0 ? m_Padding.horizontal : m_Padding.vertical;
            bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool childForceExpandSize = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;

            totalMin = combinedPadding;
            totalPreferred = combinedPadding;
            totalFlexible = 0;

            bool alongOtherAxis = isVertical ^ (axis == 1);
            List<RectTransform> children = rectChildren;
            foreach (RectTransform child in children)
            {
                float min, preferred, flexible;
                // Unity multiplies min, preferred and flexible by the child's localScale on an
                // axis whose childScaleWidth or childScaleHeight option is on. This stub has no
                // such options and never applies scale.
                GetChildSizes(child, axis, controlSize, childForceExpandSize, out min, out preferred, out flexible);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected HorizontalLayoutGroup() { }
        protected override bool isVertical { get { return false; } }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected VerticalLayoutGroup() { }
        protected override bool isVertical { get { return true; } }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        [SerializeField] protected FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] protected FitMode m_VerticalFit = FitMode.Unconstrained;

        protected ContentSizeFitter() { }

        /// <summary>
        /// Setting a fit mode here resizes nothing; the rect changes only when SetLayoutHorizontal
        /// or SetLayoutVertical is called. Unity marks the layout dirty on a change and refits in
        /// its next layout pass.
        /// </summary>
        public FitMode horizontalFit { get { return m_HorizontalFit; } set { m_HorizontalFit = value; } }
        public FitMode verticalFit { get { return m_VerticalFit; } set { m_VerticalFit = value; } }

        private void HandleSelfFittingAlongAxis(int axis)
        {
            FitMode fitting = axis == 0 ? horizontalFit : verticalFit;
            RectTransform rt = transform as RectTransform;
            if (fitting == FitMode.Unconstrained || rt == null)
                return;
            float size = fitting == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors(axis == 0 ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical, size);
        }

        public virtual void SetLayoutHorizontal()
        {
            HandleSelfFittingAlongAxis(0);
        }

        public virtual void SetLayoutVertical()
        {
            HandleSelfFittingAlongAxis(1);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] private AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] private float m_AspectRatio = 1;

        protected AspectRatioFitter() { }

        public AspectMode aspectMode { get { return m_AspectMode; } set { m_AspectMode = value; UpdateRect(); } }
        public float aspectRatio { get { return m_AspectRatio; } set { m_AspectRatio = value; UpdateRect(); } }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateRect();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            UpdateRect();
        }

        // Sets the controlled dimension from the other one (or from the parent) by the aspect ratio.
        private void UpdateRect()
        {
            RectTransform rt = transform as RectTransform;
            if (!IsActive() || rt == null || m_AspectRatio <= 0)
                return;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_AspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                {
                    RectTransform parent = rt.parent as RectTransform;
                    if (parent == null)
                        break;
                    Vector2 parentSize = parent.rect.size;
                    Vector2 size = parentSize;
                    bool byHeight = (parentSize.y * m_AspectRatio < parentSize.x) ^ (m_AspectMode == AspectMode.FitInParent);
                    if (byHeight)
                        size.y = parentSize.x / m_AspectRatio;
                    else
                        size.x = parentSize.y * m_AspectRatio;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = size - parentSize;
                    break;
                }
            }
        }
    }

    // Layout sizes are computed when read, so forcing a rebuild has nothing left to do.
    public static class LayoutRebuilder
    {
        /// <summary>
        /// Unity's ForceRebuildLayoutImmediate also runs the ContentSizeFitters and layout groups
        /// under the root, resizing and placing their rects. This empty body calls no
        /// SetLayoutHorizontal or SetLayoutVertical, so fitters stay unapplied.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
