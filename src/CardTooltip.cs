/*
 * Builds text tooltips for cards and abilities, and provides static helpers that create, set up
 * and render a display-only card into a RawImage. Init fills in the title, converts the body
 * markup, shows or hides the icon, and records whether an icon gutter is kept. CalculateHeight
 * reads that flag, so Init must run first for the width to allow for the icon. A layout caller
 * then places the tooltip with SetPositionAndHeight. The static helpers run in order:
 * instantiateCard picks the card class, initCard prepares the card under a parent, and the
 * renderCard coroutine copies the card's face texture into an image.
 */
using System;
using System.Collections;
using std 		 = System;
using StdGeneric = System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using unity 	 = UnityEngine;
using Text 		 = TMPro.TMP_Text;

namespace BrisaTec.Ccg
{
	public class CardTooltip : unity.MonoBehaviour, ICardTooltip
	{
		public unity.UI.LayoutElement LayoutElement;
		public Text Title;
		public Text Text;
		public unity.RectTransform IconPanel;
		public unity.RectTransform TextPanel;
		public unity.UI.Image Icon;

		private bool hasGutter;		// false when no room is made for the icon gutter

		public static unity.Color orange = new unity.Color32(237, 147, 0, 255);

		public static unity.Color[] colors = new unity.Color[] {
			unity.Color.black,
			orange,
			unity.Color.white,
			BaseCard.textgray,
			BaseCard.linkgray,
			BaseCard.glyphsgray
		};


		// Public methods

		public void Init(std::String title, std::String text, unity.Sprite icon, bool iconGutter = true)
		{
			if(!std::String.IsNullOrEmpty(title))
			{
				if(XDebug.Verify(Title != null))
				{
					Title.text = title;
				}
			}

			if(XDebug.Verify(Text != null))
			{
				// The body is converted from the game's markup to TextMeshPro markup using the
				// shared colors array; a null Title is tolerated when title is empty, but Text is
				// checked on every call.
				Text.text = Localization.ConvertTypogenicMarkupToTextMeshProMarkup(text, colors);
			}

			hasGutter = iconGutter;

			if(IconPanel != null)
			{
				// Only show icon panel if gutter and icon is available
				if(hasGutter)
				{
					// With a gutter, only the Icon object is toggled and IconPanel stays active,
					// so CalculateHeight still subtracts the panel width even when no sprite is
					// given.
					if(Icon != null)
					{
						if(icon != null)
						{
							Icon.SetGameObjectActive(true);
							Icon.sprite = icon;
						}
						else
						{
							Icon.SetGameObjectActive(false);
						}
					}
				}
				else
				{
					// Without a gutter no icon is expected, and the whole panel is hidden.
					XDebug.Verify(icon == null);
					IconPanel.gameObject.SetActive(false);
				}
			}
		}

		public void Init(SCardAbility ability, bool iconGutter = true)
		{
			StringBuilder name = new StringBuilder();
			CardAbilities.BuildAbilityName(name, ability);

			string title = name.ToString();

			// Values are evaluated against a context built around a clone of the ability.
			SActivationContext activation = new SActivationContext();
			activation.Ability = ability.Clone();

			std::String abilityEffect = Localization.Get(ability.Data.tooltip);
			if(!std::String.IsNullOrEmpty(abilityEffect))
			{
				// There is one argument per ability value; a value that throws during evaluation
				// becomes an empty string, so String.Format still gets an argument for each index
				// and the failure shows as a blank.
				object[] values = new object[ability.Values.Length];
				for (int i=0; i<ability.Values.Length; ++i)
				{
					try
					{
						values[i] = ability.Values[i].EvaluateLong(ref activation);
					}
					catch
					{
						values[i] = string.Empty;
					}
				}

				// Only a non-empty localized string is formatted; otherwise the empty or null text
				// goes to Init as is.
				abilityEffect = std::String.Format(abilityEffect, values);
			}

			Init(title, abilityEffect, CardAbilities.GetAbilityIcon(ability.Data), iconGutter);
		}

		public float CalculateHeight(float width)
		{
			unity.RectOffset panelPadding = new unity.RectOffset(0, 0, 0, 0);
			float panelSpacing = 0.0f;

			unity.UI.HorizontalLayoutGroup hlg = transform.GetComponent<unity.UI.HorizontalLayoutGroup>();
			if (hlg != null)
			{
				panelPadding = hlg.padding;
				panelSpacing = hlg.spacing;
			}

			// reduce width but only if there is an icon panel
			if (hasGutter && IconPanel != null)
			{
				unity.UI.LayoutElement le = IconPanel.GetComponent<unity.UI.LayoutElement>();
				if (le != null)	// tooltip may not be instantiated
				{
					// Subtracts the icon panel's preferred width plus the layout spacing; for
					// example, 400 wide with a 50 icon and 10 spacing leaves 340.
					width -= le.preferredWidth + panelSpacing;
				}
			}

			// pad the width with the transform
			float resultHeight = 0.0f;
			if (Text != null)
			{
				unity.RectTransform rt = Text.GetComponent<unity.RectTransform>();
				// The text rect's y offsets are added to the height, while its x offsets plus the
				// group's left and right padding come off the width; with 20 of offsets and 10+10
				// padding, 340 becomes 300, and any result under 100 is raised to 100.
				float tMarginHoriz = XMath.Abs(rt.offsetMin.y) + XMath.Abs(rt.offsetMax.y);
				float tMarginVert = XMath.Abs(rt.offsetMin.x) + XMath.Abs(rt.offsetMax.x) + panelPadding.left + panelPadding.right;

				resultHeight += tMarginHoriz;

				width = XMath.Max<float>(width - tMarginVert, 100);

				// Now set the text panel width so that the preferred height is computed correctly
				if(TextPanel != null)
				{
					unity.UI.LayoutElement le = TextPanel.GetComponent<unity.UI.LayoutElement>();
					if (le != null)	// tooltip may not be instantiated
					{
						// Pins the panel's min and preferred width to the measured width, so the
						// laid-out text wraps at the same width used below.
						le.minWidth = le.preferredWidth = width;
					}
				}

				// Asking for the preferred size at that width with unlimited height gives the
				// wrapped text height, which is added to the offsets.
				resultHeight += Text.GetPreferredValues(width, float.MaxValue).y;
			}

			return resultHeight;
		}

		public void SetPositionAndHeight(float ypos, float height)
		{
			if (XDebug.Verify(LayoutElement != null))
			{
				LayoutElement.preferredHeight = LayoutElement.minHeight = height;
			}

			unity.RectTransform rt = this.GetComponent<unity.RectTransform>();
			if (XDebug.Verify(rt != null))
			{
				// Set RectTransform height
				rt.SetSizeWithCurrentAnchors(unity.RectTransform.Axis.Vertical, height);

				// The y position is negated, so ypos counts downward from the parent's origin.
				rt.localPosition = new unity.Vector2(rt.localPosition.x, -ypos);
			}
		}

		public void Destroy()
		{
			unity.Object.Destroy(this.gameObject);
		}


		// Static tooltip method

		public static BaseCard instantiateCard(CardData cardData)
		{
			// Path cards are created without the card data; every card receives the data later in
			// initCard.
			if (cardData.UsePathCard)
			{
				return PathCard.Instantiate();
			}
			else
			{
				return Card.Instantiate(cardData);
			}
		}

		public static void initCard(unity.Transform parent, BaseCard baseCard, CardData carddata, int owner, bool isEditor)
		{
			Card card = baseCard as Card;

			baseCard.transform.SetParent(parent);

			// The card is initialized with an invalid id and no flags, and the flags are cleared
			// again after the reveal and burn state are set.
			baseCard.Init(IID.Invalid, carddata, 0, CardFlags.None, false);

			if (card != null)
			{
				uint fullReveal = 0xFFFF;
				// Both reveal arguments get the same mask, and the burn state follows whether the
				// data marks the card burnable.
				card.SetReveal(fullReveal, fullReveal, false, null, CardTracker.TrackedZone.NoChange);
				card.BurnState = carddata.IsBurnable ? BurnState.Available : BurnState.Unburnable;
			}

			baseCard.CardFlags = CardFlags.None;

			// In a running game outside the editor, scenario scripts may alter a temporary SCard
			// for this owner, and only an ability override is copied onto the display card.
			if (!isEditor && GameController.IsGameValid)
			{
				SGame game = GameController.Instance.SGame;

				SCard sCard = new SCard(game, carddata.guid, owner, TargetZone.InPlay, CardFlags.None);
				ScenarioScript.FireEvent(GameScriptContext.InitCard(game, sCard, null));
				if (sCard.Abilities.HasOverride)
				{
					baseCard.OverwriteAbilities(sCard);
				}
			}

			baseCard.Setup();
			baseCard.SetDisplayOnly();
			baseCard.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show, true);

			// show the card face like normal
			baseCard.IsFaceDisabled = true;
			// The face stays disabled here and is enabled again in renderCard just before the
			// imposter captures it.
			baseCard.UpdateFaceActive();

			if (card != null)
			{
				if (card.CardType == CardType.Creature)
				{
					// Variable stats show * instead of a number; attack and health apply only to
					// creatures, and the mana cost applies to any Card.
					card.SetAttackText(carddata.VariableAttack ? "*" : carddata.attack.ToString());
					card.SetHealthText(carddata.VariableHealth ? "*" : carddata.health.ToString());
				}
				card.SetManaCostText(carddata.VariableCost ? "*" : carddata.ClearCost.ToString());
			}
		}

		public static IEnumerator renderCard(unity.UI.RawImage image, BaseCard card, System.Action<unity.Texture> callback = null)
		{
			if (!XDebug.Verify(card != null && card.FaceImposter != null))
			{
				yield break;
			}

			// Waits a frame so the card's setup takes effect before capture; the image or card may
			// be destroyed during the wait, so they are checked again.
			yield return new unity.WaitForEndOfFrame();

			if (image == null || card == null || card.gameObject == null)
			{
				yield break;
			}

			// now while the card is active, render it offscreen as a texture
			card.IsFaceDisabled = false;
			card.EnableFaceImposter(true, ImposterRenderMode.ScreenSpace);

			unity.Texture texture = null;
			// On success the image takes the imposter's texture and the card is deactivated; on
			// failure the card stays active and the callback still runs with a null texture.
			if (XDebug.Verify(card.FaceImposter != null && card.FaceImposter.material != null && card.FaceImposter.material.mainTexture != null))
			{
				texture = card.FaceImposter.material.mainTexture;
				image.texture = texture;

				image.enabled = true;

				// now hide the card (during render the card cannot be hidden because it updates the visual)
				card.gameObject.SetActive(false);
			}

			if (callback != null)
			{
				callback(texture);
			}
		}
	}
}
