// The arrow between actor and target in the visual-history tooltip, with the action's icon on it.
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
