/*
 * Shows a confirmation modal for rerolling one DailyMission on a DailyMissionsPanel. Initialize
 * must run first: it blocks panel input through the panel's CanvasGroup, registers the modal state
 * with OnCancel as its cancel callback, and lerps the dialog in. Confirming forwards the reroll to
 * the panel and clears the modal state.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{

public class DailyMissionRerollConfirmation : MonoBehaviour
{
	public LerpToggleBase LerpToggle;
	
	DailyMissionsPanel Panel;
	DailyMission DailyMission;

	CanvasGroup PanelCanvasGroup;
	
	public void Initialize(DailyMissionsPanel panel, DailyMission dailyMission)
	{
		Panel = panel;
		DailyMission = dailyMission;

		PanelCanvasGroup = Panel.GetComponent<CanvasGroup>();
		if (PanelCanvasGroup != null)
		{
			PanelCanvasGroup.interactable = false;
			PanelCanvasGroup.blocksRaycasts = false;
		}

		gameObject.SetActive(true);
		ModalStates.Instance.Set(ModalState.DailyMissionRerollConfirmation, null, OnCancel);
		LerpToggle.IsOn = true;
	}

	public void OnRerollClicked()
	{
		Panel.Reroll(DailyMission);
		ModalStates.Instance.Clear(ModalState.DailyMissionRerollConfirmation);
	}

	void OnCancel()
	{
		// Subscribes before starting the lerp out so the completion event is caught; the handler
		// unsubscribes itself before destroying the dialog.
		LerpToggle.OnLerpComplete += OnLerpComplete;
		LerpToggle.IsOn = false;

		if (PanelCanvasGroup != null)
		{
			PanelCanvasGroup.interactable = true;
			PanelCanvasGroup.blocksRaycasts = true;
		}
	}

	void OnLerpComplete(object sender, LerpCompleteArgs args)
	{
		LerpToggle.OnLerpComplete -= OnLerpComplete;
		Destroy(gameObject);
	}

}

}
