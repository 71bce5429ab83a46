/*
 * Toggle variant without a color target: getting or setting Color only logs an error, and reads
 * fall back to white.
 */
using BrisaTec;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class LerpToggleTransform : LerpToggleTransformBase
    {

        protected override Color Color
        {
            get
            {
                XDebug.LogError("Not Supported!");
                return Color.white;
            }
            set
            {
                XDebug.LogError("Not Supported!");
            }
        }
    }
}
