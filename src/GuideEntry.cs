// One paragraph row of the guide panel's rules list.
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class GuideEntry : MonoBehaviour
    {
        public TMP_Text Text;
    }
}
