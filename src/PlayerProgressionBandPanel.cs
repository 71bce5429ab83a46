/*
 * Band panel that owns a child PlayerProgressionPanel and hands it the parameter given to Show.
 * This works whether Show runs before or after Start has located that child.
 */
using UnityEngine;

using BrisaTec.Util;


namespace BrisaTec.Ccg {

//---------------------------------------------------------------------------------------------------------------------

public class PlayerProgressionBandPanel : XBandPanel<PlayerProgressionBandPanel> {
    public PlayerProgressionPanel PlayerProgressionPanel {
        get;
        private set;
    }
    
    public object Param {
        get;
        set;
    }

    //-----------------------------------------------------------------------------------------------------------------

    protected override void Start() {
        base.Start();
        
        // The child is found only here. Until Start runs it is null, so an earlier Show just
        // stores the parameter, and the next line copies it across.
        PlayerProgressionPanel = GameObjectUtil.GetComponentInChildrenCreateProxies<PlayerProgressionPanel>(gameObject);
        if (XDebug.Verify(PlayerProgressionPanel != null, ParamGuard.Instance)) {
            PlayerProgressionPanel.Param = Param;
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    public override void Show(bool immediate = false, object param = null) {
        // Stored before forwarding so that a later Start can still pass it on.
        Param = param;

        if (PlayerProgressionPanel != null) {
            PlayerProgressionPanel.Param = param;
        }

        base.Show(immediate: immediate, param: param);
    }
}

}
