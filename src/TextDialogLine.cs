/*
 * Draws the tail of a speech bubble: it stretches and turns the Tail rect so it runs from the
 * bubble's corner toward TargetPosition, and mirrors LineContainer so the tail leaves from the
 * side set by Anchor or by where the target lies. Start tints the listed graphics once and marks
 * the lines dirty, and Update then calls refreshLines while that flag is set. Text and
 * LocalizeText write the shown string into the first TextMeshProUGUI on this object or its
 * children. Points are moved between spaces through the canvas camera, so the tail is not updated
 * until a camera is found.
 */
using TMPro;
using BrisaTec.Util;
using static BrisaTec.Ccg.StoryData;
using UnityEngine;
using UnityEngine.UI.Extensions;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// ExecuteInEditMode makes Start and Update also run in the editor, so the tail follows edits
    /// outside play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class TextDialogLine:MonoBehaviour
    {
        #region data

        /// <summary>
        /// Target point in the local space of this object's parent RectTransform; refreshLines
        /// moves it to world space with that parent's TransformPoint.
        /// </summary>
        [SerializeField] Vector2 targetPosition;
        /// <summary>
        /// Scales the measured distance to get the tail width: distance 100, MulTailLength 1.5 and
        /// AddTailLength 10 give a width of 160.
        /// </summary>
        public float MulTailLength=1.5f;
        public GameObject LineContainer;
        public RectTransform Tail;
        /// <summary>
        /// Holds either the string to show or, when _LocalizeText is set, a key passed to
        /// Localization.Get.
        /// </summary>
        [SerializeField, TextArea(3, 10)] string _Text;
        [SerializeField] bool _LocalizeText;
        public float AddTailLength;
        public Graphic[] TintedObjects;
        /// <summary>
        /// objects for glow effect
        /// </summary>
        public Graphic[] GlowTintedObjects;
        public Color Color=Color.white;
        public Color ColorGlow=Color.white;
        /// <summary>
        /// Fixes which way the bubble is mirrored; None lets refreshLines choose from the target's
        /// side.
        /// </summary>
        public AnchorType Anchor;
        /// <summary>
        /// Reused buffer for GetLocalCorners, which writes the bottom-left corner first; only that
        /// entry is read.
        /// </summary>
        Vector3[] localCorners=new Vector3[4];
        #endregion

        #region interface

        public Vector2 TargetPosition
        {
            get { return targetPosition; }
            set
            {
                targetPosition = value;
                // Only marks the flag; the tail is recomputed in the next Update.
                dirtyLines = true;
            }
        }
        public string Text
        {
            get { return _Text; } 
            set
            {
                _Text = value;
                refreshText();
            }
        }
        public bool LocalizeText
        {
            get { return _LocalizeText; }
            set
            {
                _LocalizeText = value;
                refreshText();
            }
        }
        void refreshText()
        {
            // Null or empty text skips the lookup and is written unchanged.
            string txt = LocalizeText && !string.IsNullOrEmpty(_Text) ? Localization.Get(_Text) : _Text;
            // Set text to tmp field
            TextMeshProUGUI tmpUGUI = gameObject.GetComponentInChildren<TextMeshProUGUI>();
            // With no text component under this object, the string stays in _Text but is not
            // shown.
            if (tmpUGUI != null)
                tmpUGUI.text = txt;
        }
        #endregion

        #region messages

        void Start()
        {
            XDebug.Verify(LineContainer != null);
            XDebug.Verify(Tail != null);

            textTransform = GetComponent<RectTransform>();
            XDebug.Verify(textTransform != null);

            #region color
            #region tinted
            // Only particle systems and Images are tinted; other Graphic types in the array are
            // left alone.
            foreach (var obj in TintedObjects)
            {
                if (obj is UIParticleSystem)
                {
                    // The UIParticleSystem graphic shows the ParticleSystem on the same
                    // GameObject, so the color is written to that system.
                    var ps = obj.GetComponent<ParticleSystem>();
                    if (ps != null)
                    {
                        // Particle module properties are structs that write straight through to
                        // the system, so setting startColor on this copy takes effect.
                        var mainModule = ps.main;
                        mainModule.startColor=Color;

                        var colorBySpeedModule = ps.colorBySpeed;
                        if (colorBySpeedModule.enabled)
                        {
                            var speedModule = ps.colorBySpeed;
                            // The gradient is a plain struct copy, so it is written back to the
                            // module after editing. Each alpha is kept: the middle and low colors
                            // take Color's RGB and the high color takes ColorGlow's RGB.
                            var sgc = speedModule.color;
                            sgc.color = new Color(Color.r, Color.g, Color.b, sgc.color.a);
                            sgc.colorMin = new Color(Color.r, Color.g, Color.b, sgc.colorMin.a);
                            sgc.colorMax = new Color(ColorGlow.r, ColorGlow.g, ColorGlow.b, sgc.colorMax.a);
                            speedModule.color = sgc;
                        }
                    }
                }
                else if (obj is Image)
                {
                    (obj as Image).color = Color;
                }
            }
            #endregion
            #region glow
            // Glow objects take ColorGlow; only Images are handled here.
            foreach (var obj in GlowTintedObjects)
            {
                if (obj is Image)
                {
                    (obj as Image).color = ColorGlow;
                }
            }
            #endregion
            #endregion

            // lines
            dirtyLines = true;
            // Only the tail is refreshed here; the text component is written only by the Text and
            // LocalizeText setters.
            refreshLines();
        }

        /// <summary>
        /// Keeps LineContainer's active state in step with this component, so the tail shows and
        /// hides with the bubble.
        /// </summary>
        void OnEnable()
        {
            LineContainer.gameObject.SetActive(true);
        }
        void OnDisable()
        {
            LineContainer.gameObject.SetActive(false);
        }

        #endregion

        #region local

        /// <summary>
        /// Set by Start and by TargetPosition. Nothing in this class clears it, so once it is set,
        /// refreshLines runs on every Update.
        /// </summary>
        bool dirtyLines;

        void refreshLines()
        {
            if (!XDebug.Verify(Tail != null))
                return;

            // The camera is taken from the nearest parent Canvas and cached. If that canvas has no
            // worldCamera, the field stays null, the lookup repeats on the next call, and the tail
            // is left as it is.
            if (canvasCamera == null)
            {
                var canvas = GetComponentInParent<Canvas>();
                if (XDebug.Verify(canvas != null))
                {
                    canvasCamera = canvas.worldCamera;
                }
            }
            if (canvasCamera != null)
            {
                textTransform.GetLocalCorners(localCorners);
                // The target, the text position and the tail start are each converted to world,
                // then screen, then this parent's local space, so they can be compared directly.
                RectTransform tailParent = transform.parent.GetComponent<RectTransform>();

                var target = tailParent.TransformPoint(targetPosition);
                var targetLocalPos = (Vector2)canvasCamera.WorldToScreenPoint(target);
                Vector2 targetParentPos; // target local to parent
                RectTransformUtility.ScreenPointToLocalPointInRectangle(tailParent, targetLocalPos, canvasCamera, out targetParentPos);

                Vector2 posParentPos; // text position local to parent
                var pos = (Vector2)canvasCamera.WorldToScreenPoint(textTransform.position);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(tailParent, pos, canvasCamera, out posParentPos);


                bool isFlipScaleX;
                bool isFlipScaleY;
                switch (Anchor)
                {
                    case AnchorType.TopLeft:
                        isFlipScaleX = false;
                        isFlipScaleY = true;
                        break;
                    case AnchorType.TopRight:
                        isFlipScaleX = true;
                        isFlipScaleY = true;
                        break;

                    case AnchorType.BottomLeft:
                        isFlipScaleX = false;
                        isFlipScaleY = false;
                        break;
                    case AnchorType.BottomRight:
                        isFlipScaleX = true;
                        isFlipScaleY = false;
                        break;
                    default:
                    case AnchorType.None:
                        // X is mirrored when the target lies right of the text's pivot and Y when
                        // it lies above it. A target at (50, -20) against a pivot at (0, 0)
                        // mirrors only X.
                        isFlipScaleX = targetParentPos.x > posParentPos.x;
                        isFlipScaleY = targetParentPos.y > posParentPos.y;
                        break;
                }

                // Update scale
                LineContainer.transform.localScale = new Vector3(
                    isFlipScaleX ? -1.0f : 1.0f,
                    isFlipScaleY ? -1.0f : 1.0f,
                    LineContainer.transform.localScale.z);

                // Update local offset 
                Vector2 tailOffset = localCorners[0];
                // The start point is the text's bottom-left corner shifted by the tail's anchored
                // position, and mirroring moves it to the matching corner. For example, (-100,
                // -50) plus (20, 10) gives (-80, -40), which becomes (80, -40) when X is mirrored.
                tailOffset += Tail.anchoredPosition;
                if (isFlipScaleX)
                    tailOffset.x *= -1.0f;
                if (isFlipScaleY)
                    tailOffset.y *= -1.0f;

                // Get tail position
                Vector3 tailWorldPosition = textTransform.TransformPoint(tailOffset);
                var tailWorldPos = (Vector2)canvasCamera.WorldToScreenPoint(tailWorldPosition);
                Vector2 tailParentPos;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(tailParent, tailWorldPos, canvasCamera, out tailParentPos);

                // Vector from the target to the tail start in parent space; its length sets the
                // tail width.
                Vector3 tailDelta = (Vector3)tailParentPos - (Vector3)targetParentPos;
                Vector3 flippedTailDelta = (Vector3)tailDelta;

                // LineContainer is mirrored, so the angle comes from a delta mirrored the same
                // way; the tail then turns correctly inside the flipped container.
                if (isFlipScaleX)
                    flippedTailDelta.x *= -1.0f;
                if (isFlipScaleY)
                    flippedTailDelta.y *= -1.0f;

                // For example, a flipped delta of (30, -30) gives a rotation of -45 degrees about
                // Z.
                var rot = Mathf.Atan2(flippedTailDelta.y, flippedTailDelta.x) * Mathf.Rad2Deg;
                Tail.localRotation = Quaternion.Euler(0, 0, rot);
                // Only the width changes; the tail keeps its current height.
                Tail.sizeDelta = new Vector2(tailDelta.magnitude * MulTailLength + AddTailLength, Tail.sizeDelta.y);
            }
        }
        RectTransform textTransform; // Transform of text or image displaying the speech
        Camera canvasCamera;

        void Update()
        {
            if (dirtyLines)
            {
                // refreshLines also returns early without a Tail; checking here skips the call
                // altogether.
                if (Tail != null)
                {
                    refreshLines();
                }
            }
        }
        #endregion

    }
}
