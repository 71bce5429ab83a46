/*
 * Bundles a PointerEventType value with Unity's PointerEventData, as read-only fields, for events
 * built on EventArgs.
 */
using System;
using UnityEngine.EventSystems;


namespace BrisaTec.Ccg {

//---------------------------------------------------------------------------------------------------------------------

public class PointerEventArgs : EventArgs {
    public readonly PointerEventType Type;
    public readonly PointerEventData Data;

    public PointerEventArgs(PointerEventType type, PointerEventData data) {
        Type = type;
        Data = data;
    }
}

}
