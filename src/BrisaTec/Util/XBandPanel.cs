using System;
using System.Collections;
using UnityEngine;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	public class XBandPanel<T> : XPanel where T : XBandPanel<T>
	{
		protected static T instance;

		public static T Instance
		{
			get { return instance; }
		}

		public static bool IsInstantiated
		{
			get { return instance != null; }
		}

		/// <summary>
		/// Seconds the band takes to slide in or out.
		/// </summary>
		public float MoveTime = 0.3f;

		/// <summary>
		/// When set, Show and Hide slide the band horizontally by its width instead of popping it.
		/// </summary>
		public bool EnableOffscreenMove = true;

		public bool PanelHidden { get; private set; } = true;

		public bool PanelShown
		{
			get { return !PanelHidden && gameObject.activeSelf; }
		}

		/// <summary>A band sliding out reads as inactive while still enabled, as a panel fading out does.</summary>
		public override bool IsActive()
		{
			return !PanelHidden && base.IsActive();
		}

		private Vector2 homePosition;
		private Coroutine hideCoroutine;

		/// <summary>
		/// Creates the panel under parent from prefab the first time, then shows it and sets the
		/// MainMenuLoadInPanel modal state for it (pushed or replacing). False when there is no
		/// prefab to create it from.
		/// </summary>
		public static bool InstantiateAndShow(EPanel panel, T prefab, Transform parent, bool pushed, bool immediate = false, object param = null)
		{
			if (instance == null)
			{
				if (!XDebug.Verify(prefab != null))
					return false;
				T created = UnityEngine.Object.Instantiate(prefab, parent, false);
				if (instance == null)
					instance = created;
			}

			ClientController.SetModalStateForPanel(panel, ModalState.MainMenuLoadInPanel, instance, pushed, () => HideIfVisible(true));
			instance.Show(immediate, param);
			return true;
		}

		/// <summary>
		/// Releases the modal state (cleared when popped, else suppressed) and hides the panel if it
		/// is showing.
		/// </summary>
		public static void HideIfVisible(bool popped)
		{
			if (instance == null)
				return;
			ClientController.ClearOrSuppressModalStateForPanel(ModalState.MainMenuLoadInPanel, instance, popped);
			if (instance.IsActive() && !instance.PanelHidden)
				instance.Hide(false);
		}

		protected override void Awake()
		{
			base.Awake();
			if (instance == null)
				instance = (T)this;
			homePosition = AnchoredPosition;
		}

		protected override void Start()
		{
			base.Start();
		}

		protected override void OnDestroy()
		{
			if (instance == this)
				instance = null;
			base.OnDestroy();
		}

		public override void Show(bool immediate = false)
		{
			Show(immediate, null);
		}

		public virtual void Show(bool immediate = false, object param = null)
		{
			this.SafeStopCoroutine(ref hideCoroutine);
			bool wasHidden = PanelHidden || !gameObject.activeSelf;
			PanelHidden = false;
			base.Show(immediate);

			StopMovement();
			if (EnableOffscreenMove && !immediate && MoveTime > 0f)
			{
				Vector2 offscreen = homePosition + new Vector2(Width, 0f);
				if (wasHidden)
					AnchoredPosition = offscreen;
				MoveTo(homePosition, AnchoredPosition, MoveTime);
			}
			else
			{
				AnchoredPosition = homePosition;
			}
		}

		public override void Hide(bool immediate = false)
		{
			PanelHidden = true;
			this.SafeStopCoroutine(ref hideCoroutine);
			StopMovement();

			if (!immediate && EnableOffscreenMove && MoveTime > 0f && gameObject.activeInHierarchy)
			{
				MoveTo(homePosition + new Vector2(Width, 0f), AnchoredPosition, MoveTime);
				hideCoroutine = StartCoroutine(hideAfterMove());
			}
			else
			{
				base.Hide(immediate);
			}
		}

		IEnumerator hideAfterMove()
		{
			yield return new WaitForSeconds(MoveTime);
			hideCoroutine = null;
			if (PanelHidden)
			{
				StopMovement();
				AnchoredPosition = homePosition;
				base.Hide(false);
			}
		}
	}
}
