/*
 * Event data carrying whether a lerp toggle finished in its on state.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class LerpCompleteArgs : EventArgs
    {
        public readonly bool IsOn;

        public LerpCompleteArgs(bool isOn)
        {
            IsOn = isOn;
        }
    }
}
