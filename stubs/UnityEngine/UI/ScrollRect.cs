// Stand-in for UnityEngine.UI.ScrollRect (Unity UI API): content moved by drag, wheel, inertia and normalized position, bounds from the content's corners in the viewport.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Moves the content's anchoredPosition in response to wheel scrolling, left-button drags and a
    /// per-frame LateUpdate, limited to the enabled axes. UpdateBounds recomputes the view and
    /// content bounds in view space, and CalculateOffset uses them to measure how far the content
    /// lies outside the view. While dragging, Elastic movement damps any overshoot with
    /// RubberDelta; after release, Step springs the content back with SmoothDamp or lets the
    /// inertia velocity decay, and Clamped movement simply cancels the overshoot. onValueChanged
    /// fires from LateUpdate when the bounds or position differ from those stored by
    /// UpdatePrevData.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_Elasticity = 0.1f;
        [SerializeField] private bool m_Inertia = true;
        [SerializeField] private float m_DecelerationRate = 0.135f;
        [SerializeField] private float m_ScrollSensitivity = 1.0f;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        [NonSerialized] private Vector2 m_PointerStartLocalCursor = Vector2.zero;
        [NonSerialized] protected Vector2 m_ContentStartPosition = Vector2.zero;
        [NonSerialized] private Vector2 m_Velocity;
        [NonSerialized] private bool m_Dragging;
        [NonSerialized] private Vector2 m_PrevPosition = Vector2.zero;
        [NonSerialized] private Vector2 m_ViewMin, m_ViewMax, m_ContentMin, m_ContentMax;
        [NonSerialized] private Vector2 m_PrevViewMin, m_PrevViewMax, m_PrevContentMin, m_PrevContentMax;
        [NonSerialized] private RectTransform m_ViewRect;

        protected ScrollRect() { }

        public RectTransform content { get { return m_Content; } set { m_Content = value; } }
        public bool horizontal { get { return m_Horizontal; } set { m_Horizontal = value; } }
        public bool vertical { get { return m_Vertical; } set { m_Vertical = value; } }
        public MovementType movementType { get { return m_MovementType; } set { m_MovementType = value; } }
        public float elasticity { get { return m_Elasticity; } set { m_Elasticity = value; } }
        public bool inertia { get { return m_Inertia; } set { m_Inertia = value; } }
        public float decelerationRate { get { return m_DecelerationRate; } set { m_DecelerationRate = value; } }
        public float scrollSensitivity { get { return m_ScrollSensitivity; } set { m_ScrollSensitivity = value; } }
        public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
        public ScrollRectEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public Vector2 velocity { get { return m_Velocity; } set { m_Velocity = value; } }

        protected RectTransform viewRect
        {
            get
            {
                if (m_ViewRect == null)
                    m_ViewRect = m_Viewport;
                if (m_ViewRect == null)
                    m_ViewRect = (RectTransform)transform;
                return m_ViewRect;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateBounds();
            UpdatePrevData();
        }

        protected override void OnDisable()
        {
            m_Dragging = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        public override bool IsActive()
        {
            return base.IsActive() && m_Content != null;
        }

        public virtual void StopMovement()
        {
            m_Velocity = Vector2.zero;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive())
                return;
            EnsureLayoutHasRebuilt();
            UpdateBounds();

            Vector2 delta = data.scrollDelta;
            delta.y *= -1;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                    delta.y = delta.x;
                delta.x = 0;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                    delta.x = delta.y;
                delta.y = 0;
            }

            Vector2 position = m_Content.anchoredPosition;
            position += delta * m_ScrollSensitivity;
            if (m_MovementType == MovementType.Clamped)
                position += CalculateOffset(position - m_Content.anchoredPosition);

            SetContentAnchoredPosition(position);
            UpdateBounds();
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive())
                return;
            UpdateBounds();
            m_PointerStartLocalCursor = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            m_Dragging = false;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive())
                return;

            Vector2 localCursor;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out localCursor))
                return;

            UpdateBounds();
            Vector2 pointerDelta = localCursor - m_PointerStartLocalCursor;
            Vector2 position = m_ContentStartPosition + pointerDelta;

            Vector2 offset = CalculateOffset(position - m_Content.anchoredPosition);
            position += offset;
            if (m_MovementType == MovementType.Elastic)
            {
                if (offset.x != 0)
                    position.x = position.x - RubberDelta(offset.x, m_ViewMax.x - m_ViewMin.x);
                if (offset.y != 0)
                    position.y = position.y - RubberDelta(offset.y, m_ViewMax.y - m_ViewMin.y);
            }
            SetContentAnchoredPosition(position);
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal)
                position.x = m_Content.anchoredPosition.x;
            if (!m_Vertical)
                position.y = m_Content.anchoredPosition.y;
            if (position != m_Content.anchoredPosition)
            {
                m_Content.anchoredPosition = position;
                UpdateBounds();
            }
        }

        // Per frame: elastic return or clamping, inertia, and onValueChanged when the content or view moved.
        protected virtual void LateUpdate()
        {
            if (!m_Content)
                return;

            EnsureLayoutHasRebuilt();
            UpdateBounds();
            float deltaTime = Time.unscaledDeltaTime;
            Vector2 offset = CalculateOffset(Vector2.zero);
            if (!m_Dragging && (offset != Vector2.zero || m_Velocity != Vector2.zero))
            {
                Vector2 position = m_Content.anchoredPosition;
                position.x = Step(position.x, offset.x, ref m_Velocity.x, deltaTime);
                position.y = Step(position.y, offset.y, ref m_Velocity.y, deltaTime);

                if (m_MovementType == MovementType.Clamped)
                {
                    offset = CalculateOffset(position - m_Content.anchoredPosition);
                    position += offset;
                }
                SetContentAnchoredPosition(position);
            }

            if (m_Dragging && m_Inertia && deltaTime > 0f)
            {
                Vector2 newVelocity = (m_Content.anchoredPosition - m_PrevPosition) / deltaTime;
                float t = Mathf.Clamp01(deltaTime * 10);
                m_Velocity = m_Velocity + (newVelocity - m_Velocity) * t;
            }

            if (m_ViewMin != m_PrevViewMin || m_ViewMax != m_PrevViewMax || m_ContentMin != m_PrevContentMin
                || m_ContentMax != m_PrevContentMax || m_Content.anchoredPosition != m_PrevPosition)
            {
                m_OnValueChanged.Invoke(normalizedPosition);
                UpdatePrevData();
            }
        }

        private float Step(float position, float offset, ref float speed, float deltaTime)
        {
            if (m_MovementType == MovementType.Elastic && offset != 0)
            {
                float target = position + offset;
                return SmoothDamp(position, target, ref speed, m_Elasticity, deltaTime);
            }
            if (m_Inertia)
            {
                speed *= Mathf.Pow(m_DecelerationRate, deltaTime);
                if (Mathf.Abs(speed) < 1)
                    speed = 0;
                return position + speed * deltaTime;
            }
            speed = 0;
            return position;
        }

        // Critically damped spring toward target, as Mathf.SmoothDamp.
        private static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float deltaTime)
        {
            smoothTime = Mathf.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target;
            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if ((target - current > 0f) == (output > target))
            {
                output = target;
                currentVelocity = deltaTime > 0f ? (output - target) / deltaTime : 0f;
            }
            return output;
        }

        private void UpdatePrevData()
        {
            m_PrevPosition = m_Content == null ? Vector2.zero : m_Content.anchoredPosition;
            m_PrevViewMin = m_ViewMin;
            m_PrevViewMax = m_ViewMax;
            m_PrevContentMin = m_ContentMin;
            m_PrevContentMax = m_ContentMax;
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition
        {
            get
            {
                UpdateBounds();
                float contentSize = m_ContentMax.x - m_ContentMin.x;
                float viewSize = m_ViewMax.x - m_ViewMin.x;
                if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize))
                    return (m_ViewMin.x > m_ContentMin.x) ? 1 : 0;
                return (m_ViewMin.x - m_ContentMin.x) / (contentSize - viewSize);
            }
            set { SetNormalizedPosition(value, 0); }
        }

        public float verticalNormalizedPosition
        {
            get
            {
                UpdateBounds();
                float contentSize = m_ContentMax.y - m_ContentMin.y;
                float viewSize = m_ViewMax.y - m_ViewMin.y;
                if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize))
                    return (m_ViewMin.y > m_ContentMin.y) ? 1 : 0;
                return (m_ViewMin.y - m_ContentMin.y) / (contentSize - viewSize);
            }
            set { SetNormalizedPosition(value, 1); }
        }

        // Moves the content so the hidden part left/below the view is the given fraction of all that is hidden.
        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null)
                return;
            EnsureLayoutHasRebuilt();
            UpdateBounds();
            float contentMin = axis == 0 ? m_ContentMin.x : m_ContentMin.y;
            float contentSize = axis == 0 ? m_ContentMax.x - m_ContentMin.x : m_ContentMax.y - m_ContentMin.y;
            float viewMin = axis == 0 ? m_ViewMin.x : m_ViewMin.y;
            float viewSize = axis == 0 ? m_ViewMax.x - m_ViewMin.x : m_ViewMax.y - m_ViewMin.y;
            float hiddenLength = contentSize - viewSize;
            float contentBoundsMinPosition = viewMin - value * hiddenLength;
            Vector2 anchoredPosition = m_Content.anchoredPosition;
            float current = axis == 0 ? anchoredPosition.x : anchoredPosition.y;
            float newAnchoredPosition = current + contentBoundsMinPosition - contentMin;
            if (Mathf.Abs(current - newAnchoredPosition) > 0.01f)
            {
                if (axis == 0)
                {
                    anchoredPosition.x = newAnchoredPosition;
                    m_Velocity.x = 0;
                }
                else
                {
                    anchoredPosition.y = newAnchoredPosition;
                    m_Velocity.y = 0;
                }
                m_Content.anchoredPosition = anchoredPosition;
                UpdateBounds();
            }
        }

        private static float RubberDelta(float overStretching, float viewSize)
        {
            return (1 - (1 / ((Mathf.Abs(overStretching) * 0.55f / viewSize) + 1))) * viewSize * Mathf.Sign(overStretching);
        }

        /// <summary>
        /// Does nothing in this stub, so neither OnScroll, LateUpdate nor SetNormalizedPosition
        /// forces a layout rebuild. Unity's ScrollRect forces a canvas update here when the layout
        /// has not yet been rebuilt.
        /// </summary>
        private void EnsureLayoutHasRebuilt() { }

        // View bounds are the view rect; content bounds are the content's corners in view space, grown to the view size around the content pivot.
        protected void UpdateBounds()
        {
            RectTransform view = viewRect;
            Rect vr = view.rect;
            m_ViewMin = new Vector2(vr.xMin, vr.yMin);
            m_ViewMax = new Vector2(vr.xMax, vr.yMax);
            if (m_Content == null)
            {
                m_ContentMin = m_ContentMax = Vector2.zero;
                return;
            }

            Vector3[] corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int j = 0; j < 4; j++)
            {
                Vector3 v = view.InverseTransformPoint(corners[j]);
                min = new Vector2(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y));
                max = new Vector2(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y));
            }

            Vector2 pivot = m_Content.pivot;
            float excessX = (m_ViewMax.x - m_ViewMin.x) - (max.x - min.x);
            if (excessX > 0)
            {
                float shift = excessX * (pivot.x - 0.5f);
                float centerX = (min.x + max.x) * 0.5f - shift;
                float half = (m_ViewMax.x - m_ViewMin.x) * 0.5f;
                min.x = centerX - half;
                max.x = centerX + half;
            }
            float excessY = (m_ViewMax.y - m_ViewMin.y) - (max.y - min.y);
            if (excessY > 0)
            {
                float shift = excessY * (pivot.y - 0.5f);
                float centerY = (min.y + max.y) * 0.5f - shift;
                float half = (m_ViewMax.y - m_ViewMin.y) * 0.5f;
                min.y = centerY - half;
                max.y = centerY + half;
            }
            m_ContentMin = min;
            m_ContentMax = max;
        }

        protected Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (m_MovementType == MovementType.Unrestricted)
                return offset;

            Vector2 min = m_ContentMin;
            Vector2 max = m_ContentMax;
            if (m_Horizontal)
            {
                min.x += delta.x;
                max.x += delta.x;
                float maxOffset = m_ViewMax.x - max.x;
                float minOffset = m_ViewMin.x - min.x;
                if (minOffset < -0.001f)
                    offset.x = minOffset;
                else if (maxOffset > 0.001f)
                    offset.x = maxOffset;
            }
            if (m_Vertical)
            {
                min.y += delta.y;
                max.y += delta.y;
                float maxOffset = m_ViewMax.y - max.y;
                float minOffset = m_ViewMin.y - min.y;
                if (maxOffset > 0.001f)
                    offset.y = maxOffset;
                else if (minOffset < -0.001f)
                    offset.y = minOffset;
            }
            return offset;
        }
    }
}
