/*
 * Context menu list item whose Interactable state is the raycastTarget flag of its
 * TouchableGraphic, with the label tinted to match.
 */
using UnityEngine;

using BrisaTec.Util;


namespace BrisaTec.Ccg {

//---------------------------------------------------------------------------------------------------------------------

public class PortraitContextMenuItem : XScrollListItem {
    public Color EnabledColor = Color.white;
    public Color DisabledColor = Color.gray;

    public override bool Interactable {
        get {
            TouchableGraphic touchable = GetComponent<TouchableGraphic>();
            // With no TouchableGraphic, the getter fails the check and reports false.
            return XDebug.Verify(touchable != null, ParamGuard.Instance) && touchable.raycastTarget;
        }
        
        set {
            TouchableGraphic touchable = GetComponent<TouchableGraphic>();
            // The setter tolerates a missing TouchableGraphic or label and updates whichever one
            // is present.
            if (touchable != null) {
                touchable.raycastTarget = value;
            }
            if (Label != null) {
                Label.Color = value ? EnabledColor : DisabledColor;
            }
        }
    }
}

}
