using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CommunityBandPanel : XBandPanel<CommunityBandPanel> {
        public Transform Container;
        public Transform SocialLogContainer;
        
        public CommunityPanel CommunityPanelPrefab;
        public SocialLogPanel SocialLogPrefab;

        CommunityPanelParams panelParams = null;

        /// <summary>
        /// Like the Panel.InstantiateAndShow() but it can be used statically and does not require an existing instance.
        /// </summary>
        /// <param name="prefab">The prefab to instantiate and show.</param>
        /// <param name="parent">The parent panel, if any.</param>
        /// <param name="panelParams">Parameters passed on to the community panel.</param>
        /// <param name="pushed">Whether the modal state is in push mode after this call.  Modal states will be cleared/popped as needed if the parent has the same state as this.  True to push the modal state.</param>
        /// <param name="immediate">True to show without transition.</param>
        /// <returns>True if a new instance was created, false if an existing one was shown instead.</returns>
        public static bool InstantiateAndShow(CommunityBandPanel prefab, Transform parent, object panelParams, bool pushed, bool immediate = false) {
            // With an instance already present, the params are set before showing so Show can pass
            // them on.
            if (instance != null) {
                // A params object of any other type becomes null.
                instance.panelParams = panelParams as CommunityPanelParams;
                return InstantiateAndShow(EPanel.Community, prefab, parent, pushed, immediate);
            }
            else if (InstantiateAndShow(EPanel.Community, prefab, parent, pushed, immediate)) {
                // The new instance was shown already, so the params go straight to the community panel.
                CommunityPanelParams communityParams = panelParams as CommunityPanelParams;
                if (communityParams != null && instance.Container != null && instance.CommunityPanelPrefab != null) {
                    CommunityPanel.Show(instance.CommunityPanelPrefab, instance.Container, communityParams);
                }
                return true;
            }
            return false;
        }

        public override void Show(bool immediate = false, object param = null) {
            base.Show(immediate, param);

            if(XDebug.Verify(Container != null && CommunityPanelPrefab != null)) {
                CommunityPanel.Show(CommunityPanelPrefab, Container, panelParams);
                // The params are used by one Show only, so a later Show without new params opens
                // the community panel without them.
                panelParams = null;
            }

            if (XDebug.Verify(SocialLogContainer != null && SocialLogPrefab != null)) {
                SocialLogPanel.Show(SocialLogPrefab, SocialLogContainer);
            }
        }

        public override void Hide(bool immediate = false) {
            base.Hide(immediate);

            if (XDebug.Verify(Container != null)) {
                // The community panel may never have been created, for example when its prefab was
                // missing in Show.
                if (CommunityPanel.IsInstantiated){
                    CommunityPanel.Instance.Hide(immediate);
                }
            }
        }
    }
}
