/*
 * A component that holds a RawImage reference assigned in the inspector.
 */
using BrisaTec;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class VideoStreamer : MonoBehaviour
    {
        public RawImage Image;
    }
}
