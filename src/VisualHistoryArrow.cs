using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class VisualHistoryArrow : MonoBehaviour
    {
        /// <summary>The arrow's shape (its style sprite).</summary>
        public Image Image;
        /// <summary>The action shown on the arrow (move, cast, attack ...).</summary>
        public Image Icon;
    }
}
