/*
 * Proxies a ProgressBar prefab instance; rebuilding just destroys and recreates it, carrying no
 * state over, and initialization adds nothing to the base class.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    [ExecuteInEditMode]
    public class ProxyProgressBar : ProxyPrefabBase<ProgressBar>
    {
        public override void RefreshProxyInstance()
        {
            DestroyInstance();
            CreateProxyInstance();
        }

        protected override void InitializeInstance(GameObject proxyInstance)
        {
            base.InitializeInstance(proxyInstance);
        }
    }
}
