/*
 * Shows one deck entry in the deck manager list: its name, art, path icon, power icon and mana
 * gems. Init fills all of these and keeps the values for the read-only properties. The Selected,
 * Invalid, State and DeckFlags setters each call onUpdateState, which picks one visual state and
 * applies it to both the animator triggers and the border and glow colours. Clicks go to the
 * DeckManager passed to Init.
 */
using BrisaTec.Util;
using static BrisaTec.Util.MonoBehaviourUtil;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class DeckSlug : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, ISlug
	{
		/// <summary>
		/// Trigger hashes are computed once and shared by every instance, so no string lookup
		/// happens on each state change.
		/// </summary>
		private static readonly int AnimatorTriggerSelected = Animator.StringToHash("Selected");
		private static readonly int AnimatorTriggerInvalid = Animator.StringToHash("Invalid");
		private static readonly int AnimatorTriggerHighlighted = Animator.StringToHash("Highlighted");
		private static readonly int AnimatorTriggerNormal = Animator.StringToHash("Normal");
		private static readonly int AnimatorTriggerDisabled = Animator.StringToHash("Disabled");

		public Animator animator;

		public RawImage ArtImage;

		public Text Name;

		public Graphic Border;
		/// <summary>
		/// Only the RGB of these colours is used; onUpdateState keeps each graphic's current alpha.
		/// </summary>
		public Color BorderColorSelected = new Color(0, 0, 0, 0);
		public Color BorderColorHighlight = new Color(0, 0, 0, 0);
		public Color BorderColorNormal = new Color(0, 0, 0, 0);
		public Color BorderColorInvalid = new Color(0, 0, 0, 0);
		public Graphic BorderGlow;
		public Graphic BorderGlowInner;
		public Color GlowColorSelected = new Color(0, 0, 0, 0);
		public Color GlowColorHighlight = new Color(0, 0, 0, 0);
		public Color GlowColorNormal = new Color(0, 0, 0, 0);
		public Color GlowColorInvalid = new Color(0, 0, 0, 0);

		public Image TagIcon;
		public Image PathIcon;
		public RawImage PowerIcon;
		public Image ManaGem;
		public Sprite FeaturedTagSelected;
		public Sprite FeaturedTag;

		private DeckManager container;

		private DBID dbid;

		private string deckName;
		private GUID deckArt;
		private Color nameColor;
		private Material artMaterial;
		private List<Image> manaGems;

		public GameObject GameObject => gameObject;
		public Transform Transform => transform;

		private SlugState _State = SlugState.Normal;
		private bool _Selected;
		private bool _Invalid;
		private DeckFlags _DeckFlags;

		private bool Highlighted => _State == SlugState.Highlighted;

		public SlugState State
		{
			get => _State;
			set
			{
				_State = value;
				onUpdateState();
			}
		}

		public bool Selected
		{
			get => _Selected;
			set
			{
				_Selected = value;
				onUpdateState();
			}
		}

		public bool Invalid
		{
			get => _Invalid;
			set
			{
				_Invalid = value;
				onUpdateState();
			}
		}

		/// <summary>
		/// Clears all five triggers first so that only one is pending. The order of checks is
		/// Selected, then Highlighted, then Invalid, then the Disabled or Normal state. Any other
		/// state value sets no trigger. Nothing happens while the animator is missing or inactive,
		/// and OnEnable replays the update when the slug becomes active.
		/// </summary>
		private void updateAnimationState()
		{
			if (animator != null && animator.isActiveAndEnabled)
			{
				animator.ResetTrigger(AnimatorTriggerSelected);
				animator.ResetTrigger(AnimatorTriggerInvalid);
				animator.ResetTrigger(AnimatorTriggerDisabled);
				animator.ResetTrigger(AnimatorTriggerNormal);
				animator.ResetTrigger(AnimatorTriggerHighlighted);

				if (Selected)
				{
					animator.SetTrigger(AnimatorTriggerSelected);
				}
				else if (Highlighted)
				{
					animator.SetTrigger(AnimatorTriggerHighlighted);
				}
				else if (Invalid)
				{
					animator.SetTrigger(AnimatorTriggerInvalid);
				}
				else
				{
					switch (_State)
					{
						case SlugState.Disabled:
							animator.SetTrigger(AnimatorTriggerDisabled);
							return;
						case SlugState.Normal:
							animator.SetTrigger(AnimatorTriggerNormal);
							return;
					}
				}
			}
		}

		/// <summary>
		/// Uses the same order as updateAnimationState, so the colours and the animation always
		/// agree. A Disabled slug that is not selected, highlighted or invalid gets the normal
		/// colours.
		/// </summary>
		protected virtual void onUpdateState()
		{
			updateAnimationState();
			Color borderColor;
			Color glowColor;
			if (Selected)
			{
				borderColor = BorderColorSelected;
				glowColor = GlowColorSelected;
			}
			else if (Highlighted)
			{
				borderColor = BorderColorHighlight;
				glowColor = GlowColorHighlight;
			}
			else if (Invalid)
			{
				borderColor = BorderColorInvalid;
				glowColor = GlowColorInvalid;
			}
			else
			{
				borderColor = BorderColorNormal;
				glowColor = GlowColorNormal;
			}
			if (XDebug.Verify(Border != null))
			{
				// Builds a new colour from the chosen RGB and the graphic's existing alpha, so
				// fades set elsewhere are not overwritten.
				Border.color = new Color(borderColor.r, borderColor.g, borderColor.b, Border.color.a);
			}
			if (XDebug.Verify(BorderGlow != null))
			{
				BorderGlow.color = new Color(glowColor.r, glowColor.g, glowColor.b, BorderGlow.color.a);
			}
			if (XDebug.Verify(BorderGlowInner != null))
			{
				BorderGlowInner.color = new Color(glowColor.r, glowColor.g, glowColor.b, BorderGlowInner.color.a);
			}
			if (TagIcon != null)
			{
				// The tag shows only for featured decks, and its sprite changes with selection.
				TagIcon.SetGameObjectActive(IsFeatured);
				TagIcon.sprite = Selected ? FeaturedTagSelected : FeaturedTag;
			}
		}

		public string DeckName => deckName;

		public DBID Dbid => dbid;

		public GUID DeckArt => deckArt;

		public Color NameColor => nameColor;

		public Material ArtMaterial => artMaterial;

		public GUID PathCard { get; private set; }
		public GUID PowerCard { get; private set; }
		public uint CardColorFlags { get; private set; }

		public long LastUsed { get; set; }

		public long LastModified { get; set; }

		public DeckFlags DeckFlags
		{
			get => _DeckFlags;
			set
			{
				_DeckFlags = value;
				onUpdateState();
			}
		}

		public bool IsFeatured => (DeckFlags & DeckFlags.Featured) != 0;

		/// <summary>
		/// Needs transform.parent to be set, because the slug copies its parent's layer
		/// recursively.
		/// </summary>
		public void Init(DeckManager container, DBID dbid, string name, Color nameColor,
			GUID deckArt, Material artMaterial, GUID pathCard, GUID powerCard, uint cardColorFlags)
		{
			CcgUtil.SetLayerRecursively(gameObject, transform.parent.gameObject.layer);

			this.container = container;
			this.dbid = dbid;
			deckName = name;
			this.nameColor = nameColor;
			this.artMaterial = artMaterial;
			PathCard = pathCard;
			PowerCard = powerCard;
			CardColorFlags = cardColorFlags;

			if (Name != null)
			{
				Name.text = deckName;
				Name.color = nameColor;
			}
			if (PathIcon != null)
			{
				Sprite pathIconSprite = null;
				// The path icon is hidden when there is no path card or when no "_normal" sprite
				// loads for it.
				if (pathCard != GUID.Invalid)
				{
					pathIconSprite = Ccg.PathIcon.LoadIcon(pathCard, "_normal");
				}
				if (pathIconSprite != null)
				{
					PathIcon.gameObject.SetActive(true);
					PathIcon.sprite = pathIconSprite;
				}
				else
				{
					PathIcon.gameObject.SetActive(false);
				}
			}
			if (PowerIcon != null)
			{
				// Hidden first. It is shown again only when the power card is valid, is not the
				// default relic, and both its card data and its texture load.
				PowerIcon.gameObject.SetActive(false);
				if (powerCard != GUID.Invalid && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(powerCard))
				{
					CardData powerCardData = MTSingleton<CardDatabase>.Instance.GetCardData(powerCard, "");
					if (XDebug.Verify(powerCardData != null))
					{
						Texture2D tex = CardUtil.LoadTexture(powerCardData.slug);
						if (XDebug.Verify(tex != null))
						{
							PowerIcon.texture = tex;
							PowerIcon.uvRect = ArtDatabase.Instance.GetUVRect(powerCardData.slug, tex);
							PowerIcon.gameObject.SetActive(true);
						}
					}
				}
			}

			if (ManaGem != null)
			{
				// The pool starts with the ManaGem template itself. Clones are added only as
				// needed and are kept across Init calls.
				if (manaGems == null)
				{
					manaGems = new List<Image>();
					manaGems.Add(ManaGem);
				}
				if (cardColorFlags == 0)
				{
					foreach (Image i in manaGems)
					{
						i.gameObject.SetActive(false);
					}
				}
				else
				{
					int index = 0;
					// Bits 0 to 5 each choose one mana symbol, in order, and higher bits are
					// ignored. For example, flags 5 (binary 101) fill gem 0 with symbol 0 and gem
					// 1 with symbol 2. Index ends at 2, so any pooled gems from 2 upward are
					// hidden.
					for (int i = 0; i < 6; i++)
					{
						if ((cardColorFlags & (uint)(1 << i)) == 0)
						{
							continue;
						}
						if (manaGems.Count <= index)
						{
							manaGems.Add(Instantiate(ManaGem, ManaGem.transform.parent, false));
						}
						Image img = manaGems[index++];
						img.sprite = GameDatabase.UiData.manaSymbols[i];
						img.gameObject.SetActive(true);
					}
					for (int i = index; i < manaGems.Count; i++)
					{
						manaGems[i].gameObject.SetActive(false);
					}
				}
			}

			// An invalid art id falls back to Globals.NewDeckArt.
			if (deckArt == GUID.Invalid)
			{
				deckArt = Globals.NewDeckArt;
			}
			// The texture, the material and the UV rect are applied only when the art id differs
			// from the stored one, so repeating Init with the same art skips loading.
			if (this.deckArt != deckArt)
			{
				this.deckArt = deckArt;
				Texture2D tex = CardUtil.LoadTexture(deckArt);
				if (ArtImage != null)
				{
					if (artMaterial != null)
					{
						ArtImage.material = artMaterial;
					}
					ArtImage.texture = tex;
					ArtImage.uvRect = ArtDatabase.Instance.GetUVRect(deckArt, tex);
				}
			}
		}

		private void OnEnable()
		{
			onUpdateState();
		}

		public virtual void SetColor(Color color)
		{

		}

		public void OnPointerDown(PointerEventData eventData)
		{

		}

		public void OnPointerUp(PointerEventData eventData)
		{

		}

		public void OnPointerClick(PointerEventData eventData)
		{
			// Before Init has run, the container is null and clicks do nothing.
			if (container != null)
			{
				container.OnPointerClick(eventData, this);
			}
		}
	} // !DeckSlug
} // !BrisaTec.Ccg
