/*
 * A click on the band panel first lets any open modal state handle it as an escape; only when
 * nothing does is the main menu asked to pop the band panel.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{	
public class MainMenuBandPanel : MonoBehaviour, IPointerClickHandler
{
    //
    // IPointerClickHandler interface implementation
    //

    public void OnPointerClick(PointerEventData eventData)
    {
        if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated))
        {
            if (ModalStates.TryEscape() == true)
            {
                return;
            }
            
            SceneSingleton<MainMenu2>.Instance.TryPopBandPanel();
        }
    }
}

} // namespace BrisaTec.Ccg
