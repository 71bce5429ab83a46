/*
 * Loads a login notification prefab by GUID, instantiates it under the main menu's load-in parent,
 * tags it with that GUID and shows it as the LoginNotification panel. PanelStackShow stores the
 * shown panel in a static field and sets the modal state. PanelStackHide reads and clears that
 * field, clears or suppresses the modal state, and acknowledges the GUID stored on the panel's
 * data component.
 */
namespace BrisaTec.Ccg
{
	using BrisaTec.Util;

	using UnityEngine;

	using Object = UnityEngine.Object;

	public class LoginNotificationPanelData : MonoBehaviour
	{
		public GUID Guid;
	}

	public class LoginNotificationPanel
	{
		private static XPanel loginNotificationPanel;

		public static void TryShow()
		{
			// The pending GUID is cleared only on success, so a failed attempt leaves it in place
			// for a later call.
			if (TryShow(GlobalSingleton<ClientController>.Instance.LoginNotificationGuid))
			{
				GlobalSingleton<ClientController>.Instance.LoginNotificationGuid = GUID.Invalid;
			}
		}

		public static bool TryShow(GUID notificationGuid)
		{
			bool isSuccess = false;
			// Returns false without side effects for an invalid GUID, when no main menu exists, or
			// when the database has no entry for the GUID.
			if (notificationGuid.IsValid && MainMenu2.IsInstantiated)
			{
				var notification = MTSingleton<LoginNotificationDatabase>.Instance.Get(notificationGuid);
				if (notification != null)
				{
					string assetPath = "LoginNotifications/" + notification.Prefab;
					GameObject prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(assetPath);
					if (prefab != null)
					{
						GameObject instantiatedPanel = Object.Instantiate(prefab, MainMenu2.Instance.LoadInPanelParent);
						// The GUID is attached here so that PanelStackHide can acknowledge the
						// right notification.
						LoginNotificationPanelData panelData = instantiatedPanel.AddComponent<LoginNotificationPanelData>();
						panelData.Guid = notificationGuid;
						MainMenu2.Instance.ShowPanel(EPanel.LoginNotification, false, instantiatedPanel);
						isSuccess = true;
					}
					else
					{
						XDebug.LogWarning("Could not load login notification resource {0}", assetPath);
					}
				}
			}
			return isSuccess;
		}

		public static void PanelStackShow(bool pushed, bool immediate, object untypedPanel)
		{
			// Accepts either an XPanel or a GameObject that carries one, because TryShow passes
			// the instantiated GameObject.
			XPanel panel = untypedPanel as XPanel;
			if (panel == null)
			{
				GameObject panelGameObject = untypedPanel as GameObject;
				if (panelGameObject != null)
				{
					panel = panelGameObject.GetComponent<XPanel>();
				}
			}

			if (XDebug.Verify(panel != null))
			{
				loginNotificationPanel = panel;
				ClientController.SetModalStateForPanel(
					EPanel.LoginNotification, ModalState.LoginNotification, panel, pushed);
				panel.Show(immediate);
			}
		}

		public static void PanelStackHide(bool popped, bool immediate)
		{
			// The static reference is cleared before use, so a second hide does nothing.
			XPanel panel = loginNotificationPanel;
			loginNotificationPanel = null;

			if (panel != null)
			{
				ClientController.ClearOrSuppressModalStateForPanel(ModalState.LoginNotification, panel, popped);

				LoginNotificationPanelData panelData = panel.GetComponent<LoginNotificationPanelData>();
				if (XDebug.Verify(panelData != null))
				{
					GlobalSingleton<ClientController>.Instance.AcknowledgeLoginNotification(panelData.Guid);
				}

				if (panel.IsActive())
				{
					// The transition sound plays only when the panel was popped.
					if (popped)
					{
						GlobalSingleton<AudioData>.Instance.UiPanelTransition?.Play2D();
					}
					panel.Hide(immediate);
				}
			}
		}
	}
}
