// UI data for how a burned card's face looks for one burn kind (gem sprite and tint).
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
