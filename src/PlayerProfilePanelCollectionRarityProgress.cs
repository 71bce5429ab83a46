/*
 * Shows a completion proportion as a percentage label and an image fill. The ProportionComplete
 * setter redraws only when the value changes. Start draws once so the initial value appears even
 * if the property is never set.
 */
using UnityEngine;
using UnityEngine.UI;

using BrisaTec.Util;


namespace BrisaTec.Ccg {

//---------------------------------------------------------------------------------------------------------------------

public class PlayerProfilePanelCollectionRarityProgress : MonoBehaviour {
    public Text PercentText;
    public Image ProgressFill;

    //-----------------------------------------------------------------------------------------------------------------

    // One-shot getter/setter since multiple properties need to be called on a change in proportion
    public float ProportionComplete {
        get { return proportionComplete; }
        
        set {
            // This is an exact float comparison, so assigning the same value again skips the
            // redraw.
            if (proportionComplete != value) {
                proportionComplete = value;
                OnProportionChanged();
            }  
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void Start() {
        OnProportionChanged();
    }

    //-----------------------------------------------------------------------------------------------------------------
    
    void OnProportionChanged() {
        if (XDebug.Verify(PercentText != null, ParamGuard.Instance)) {
            // Rounds to a whole percent, then clamps: 1.2 becomes 120, then 100; -0.1 becomes -10,
            // then 0, and stays 0 because the proportion is not above zero.
            int percent = XMath.Clamp((int) Mathf.Round(proportionComplete * 100), 0, 100);
            // For example, 0.004 rounds to 0 and is raised to 1 here.
            if (percent == 0 && proportionComplete > 0) {
                // puts >0% but <1% collections in a way that 1% displays instead of 0% 
                percent = 1;

            }
            // For example, 0.996 rounds to 100 and is lowered to 99, so only a proportion of 1.0
            // or more reads 100%.
            if (percent == 100 && proportionComplete < 1.0f) {
                // puts <100% but >99% collections in way that 99% displays instead of 100%
                percent = 99;
            }

            PercentText.text = string.Format("{0}%", percent);
        }
        if (XDebug.Verify(ProgressFill != null, ParamGuard.Instance)) {
            // The fill takes the raw proportion, not the adjusted percent, so the bar and the
            // label can differ slightly near 0 and 1.
            ProgressFill.fillAmount = proportionComplete;    
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    float proportionComplete = 0.0f;

}

}
