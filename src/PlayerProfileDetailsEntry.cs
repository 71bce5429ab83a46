/*
 * Holds inspector-assigned label and value texts plus a mouse-over hook for one profile row.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PlayerProfileDetailsEntry : MonoBehaviour
    {
        public Text         Label;
        public Text         Value;
        public MouseOver    MouseOver;
    }
}
