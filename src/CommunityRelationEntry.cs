/*
 * Shows one social relation as a clickable list entry. SetData copies the relation's account id
 * and name into the entry and its label, then binds a click action on the background. Each Unity
 * pointer interface method forwards its event to the matching optional Action property. Only the
 * click action is bound here, and it hands context-button clicks to the community panel's
 * OnClickPlayer.
 */
using BrisaTec;
using BrisaTec.Util;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

namespace BrisaTec.Ccg
{
public class CommunityRelationEntry : XPanel, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public Image Background;
    public Text Name;
    public Color NormalColor;
    public Color HighlightColor;
    public DBID AccountId { get; set; }
    public string PlayerName { get; set; }

    public Action<PointerEventData> onPointerEnter { get; set; }
    public Action<PointerEventData> onPointerExit { get; set; }
    public Action<PointerEventData> onPointerDown { get; set; }
    public Action<PointerEventData> onPointerUp { get; set; }
    public Action<PointerEventData> onPointerClick { get; set; }

    public void SetData(ClientSocialRelation data)
    {
        AccountId = data.AccountId;
        // A null name becomes an empty string, so both the label and OnClickPlayer always get a
        // non-null name.
        PlayerName = data.Name ?? "";
        if (XDebug.Verify(Name != null))
        {
            Name.text = PlayerName;
        }

        setContextMenu();
    }

    protected void setTextColor(Color color)
    {
        if (XDebug.Verify(Name != null))
        {
            Name.color = color;
        }
    }

    protected void setContextMenu()
    {
        // done explicitly instead of using SetDispatchPointer because we want to be able to set a function to distinguish 
        // right-click from left-click and we don't want to accidentally allow left-clicks to go through thinking they are right clicks
        if (XDebug.Verify(Background != null))
        {
            // The background Image must be a raycast target, or pointer events never reach
            // OnPointerClick.
            Background.raycastTarget = true;
            // Assigning the action replaces any earlier one, so calling SetData again rebinds the
            // click instead of stacking handlers.
            onPointerClick = (data) =>
            {
                onClick(Background.GetComponent<RectTransform>(), data);
            };
        }
    }

    private void onClick(RectTransform clickedTransform, PointerEventData data)
    {
        // Any click that InputNormalizer does not report as a context-button click is ignored.
        if (InputNormalizer.IsContextButtonClicked(data))
        {
            // Without a main menu the click is skipped silently. With the menu present, a missing
            // community panel is flagged by Verify.
            if (MainMenu2.IsInstantiated)
            {
                if (XDebug.Verify(CommunityPanel.IsInstantiated))
                {
                    CommunityPanel.Instance.OnClickPlayer(AccountId, PlayerName, clickedTransform, data);
                }
            }
        }
    }

    /// <summary>
    /// Each pointer handler forwards only when an action is assigned, so an unset action makes that
    /// event do nothing.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (onPointerEnter != null)
        {
            onPointerEnter(eventData);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (onPointerExit != null)
        {
            onPointerExit(eventData);
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (onPointerDown != null)
        {
            onPointerDown(eventData);
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (onPointerUp != null)
        {
            onPointerUp(eventData);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (onPointerClick != null)
        {
            onPointerClick(eventData);
        }
    }

}
}
