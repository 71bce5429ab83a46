using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PuzzleSlug : XScrollListItem
	{
		/// <summary>
		/// The parent panel that is managing us.
		/// </summary>
		public PuzzlePanel Panel { get; private set; }

		/// <summary>
		/// Flags whether the puzzle has been completed.
		/// </summary>
		public bool IsComplete { get; set; }

		/// <summary>
		/// Flags whether the puzzle is locked.
		/// </summary>
		public bool IsLocked { get; set; }

		/// <summary>
		/// The Puzzle metadata being used.
		/// </summary>
		public PuzzleData Data { get; private set; }

		public Image Status;

		public BrisaTec.GUID Guid { get { return Data.guid; } }
		public BrisaTec.GUID Art { get { return Data.art; } }
		public float ArtAspectRatio = 1f;
		public string Title { get { return Localization.Get(Data.name); } }

		public Text TitleText;
		public SliceMaskedImage ArtImage;

		public Animator Animator;
		/// <summary>
		/// Hashed once and shared by every slug.
		/// </summary>
		private static int AnimatorParamState = Animator.StringToHash("State");


		public void Init(PuzzlePanel panel, PuzzleData data, bool unlocked, bool complete)
		{
			Panel = panel;
			Data = data;

			// Add the passed parameters
			IsLocked = !unlocked;
			IsComplete = complete;

			// Retrieve other assets.
			Material mat = IsLocked ? panel.InvalidArtMaterial : panel.ArtMaterial;

			// Takes the parent's layer so the slug renders with the list it was placed in.
			CcgUtil.SetLayerRecursively(gameObject, transform.parent.gameObject.layer);
			
			// Force unity to load texture asset.
			Texture2D texture = CardUtil.LoadTexture(Art, ArtTextureQuality.Default);

			// Refresh text and material-sensitive UI.
			if (XDebug.Verify(ArtImage != null))
			{
				// The aspect ratio is inverted, so the default of 1 gives 1 and 2 gives 0.5.
				ArtImage.SetTexture(texture, Art, mat, 1f / ArtAspectRatio);
			}

			if (XDebug.Verify(TitleText != null))
			{
				TitleText.text = Title;
			}

			if (XDebug.Verify(Status != null))
			{
				if (IsComplete)
				{
					Status.gameObject.SetActive(true);
					Status.sprite = Panel.CheckImage;
				}
				else
				{
					Status.gameObject.SetActive(false);
				}
			}

			// Set last so the animator reflects the finished setup.
			State = unlocked ? SlugState.Normal : SlugState.Disabled;
		}

		private SlugState _State = SlugState.Normal;
		public SlugState State
		{
			get { return _State; }
			set { _State = value; onUpdateState(); }
		}


		protected virtual void onUpdateState()
		{
			// An inactive slug skips the animator; OnEnable pushes the state again once it is
			// shown.
			if (Animator != null && gameObject.activeSelf)
			{
				Animator.SetInteger(AnimatorParamState, (int)State);
			}
		}

		protected override void OnEnable()
		{
			onUpdateState();
		}

		// Redirect the pointer commands to our tab bar panel.
		#region IPointerEvents
		public override void OnPointerEnter(PointerEventData eventData)
		{
			if (XDebug.Verify(Panel != null))
			{
				Panel.OnPointerEnter(this);
			}
		}

		public override void OnPointerExit(PointerEventData eventData)
		{
			if (XDebug.Verify(Panel != null))
			{
				Panel.OnPointerExit(this);
			}
		}
		#endregion // IPointerEvents
	}
}
