/*
 * Keeps two divider images tiling their texture horizontally rather than stretching it: whenever
 * this object's rect transform is resized, each assigned divider's UV width is set to its own
 * width-to-height ratio.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// This component manages settings that need to be dynamically adjusted in order to 
    /// properly display the deck editor scene
    /// </summary>
    public class DeckEditorLayout
        : MonoBehaviour
    {

        #region Unity Properties

        public RawImage LeftCenterDivider;

        public RawImage RightCenterDivider;

        #endregion

        #region Unity Methods

        private void tileDivider(RawImage tileableDiv)
        {
            // An unassigned divider is skipped, so either field may be left empty.
            if ( tileableDiv != null )
            {
                var tileableTranform = tileableDiv.GetComponent<RectTransform>();
                if ( XDebug.Verify(tileableTranform != null) )
                {
                    var width = tileableTranform.sizeDelta.x;
                    var height = tileableTranform.sizeDelta.y;

                    // For a 300 by 20 divider the UV width is 15, so the texture spans 15 squares.
                    // Heights below 1 use a UV width of 1, which avoids dividing by zero.
                    tileableDiv.uvRect = new Rect(0f, 0f, (height < 1f) ? 1f : width / height, 1f);
                }
            }
        }

        public void OnRectTransformDimensionsChange()
        {
            tileDivider(LeftCenterDivider);

            tileDivider(RightCenterDivider);
        }

        #endregion
    }
}
