/*
 * A serializable pair of a gem sprite and its tint, white by default.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class BurnedFace
    {
        public Sprite Gem;
        public Color Tint = Color.white;
    }
}
