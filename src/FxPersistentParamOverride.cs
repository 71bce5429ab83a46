using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Placed beside an FxRoot to change the params a persistent fx is started with; the root asks
    /// it for the target while initializing.
    /// </summary>
    public class FxPersistentParamOverride : MonoBehaviour
    {
        protected virtual FxEntity GetTarget(FxRoot fxRoot)
        {
            return fxRoot.FxParams.Target;
        }

        internal FxEntity ResolveTarget(FxRoot fxRoot)
        {
            return GetTarget(fxRoot);
        }
    }
}
