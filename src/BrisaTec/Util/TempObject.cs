using UnityEngine;

namespace BrisaTec.Util
{
    /// <summary>
    /// One instance each, reused by every caller on the main thread. A property block must be
    /// filled (Renderer.GetPropertyBlock) before use and not kept after the call that took it.
    /// </summary>
    public static class TempObject
    {
        private static MaterialPropertyBlock materialPropertyBlock;
        private static WaitForFixedUpdate waitForFixedUpdate;

        public static MaterialPropertyBlock MaterialPropertyBlock
        {
            get
            {
                if (materialPropertyBlock == null)
                {
                    materialPropertyBlock = new MaterialPropertyBlock();
                }
                return materialPropertyBlock;
            }
        }

        public static WaitForFixedUpdate WaitForFixedUpdate
        {
            get
            {
                if (waitForFixedUpdate == null)
                {
                    waitForFixedUpdate = new WaitForFixedUpdate();
                }
                return waitForFixedUpdate;
            }
        }
    }
}
