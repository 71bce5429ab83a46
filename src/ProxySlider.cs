/*
 * Proxies a Unity Slider prefab instance and exposes next and previous navigation targets; each
 * setter stores its target in the serialized field and passes both targets to the shared
 * ProxySelectable.UpdateNavigation helper.
 */
using UnityEngine;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    [ExecuteInEditMode]
    public class ProxySlider : ProxyPrefabBase<UnityEngine.UI.Slider>
    {
        [SerializeField]
        public UnityEngine.UI.Selectable _NavigationPrevious;
        [SerializeField]
        public UnityEngine.UI.Selectable _NavigationNext;

        public UnityEngine.UI.Selectable NavigationPrevious
        {
            get { return _NavigationPrevious; }
            set
            {
                _NavigationPrevious = value;
                UpdateNavigation();
            }
        }

        public UnityEngine.UI.Selectable NavigationNext
        {
            get { return _NavigationNext; }
            set
            {
                _NavigationNext = value;
                UpdateNavigation();
            }
        }

        /// <summary>
        /// Arguments go next first, then previous, as in ProxyDropdown.
        /// </summary>
        void UpdateNavigation()
        {
            Util.ProxySelectable.UpdateNavigation(this, _NavigationNext, _NavigationPrevious);
        }
    }
}
