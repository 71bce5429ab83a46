// The start's stand-in for Unity's layout pass over a vertical layout group, which the engine stand-in's group leaves undone.
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    /// <summary>Places the shown children of the vertical layout group beside it one below the other, its spacing apart, the first at its middle.</summary>
    public class VerticalLayoutPass : MonoBehaviour
    {
        private void LateUpdate()
        {
            float y = 0f;
            foreach (RectTransform child in transform)
                if (child.gameObject.activeSelf)
                {
                    child.anchoredPosition = new Vector2(0f, y);
                    y -= child.rect.height + GetComponent<VerticalLayoutGroup>().spacing;
                }
        }
    }
}
