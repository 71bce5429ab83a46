/*
 * Exposes one TextMeshPro text reference, set in the Inspector; it has no behaviour of its own.
 */
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class GuideEntry : MonoBehaviour
    {
        public TMP_Text Text;
    }
}
