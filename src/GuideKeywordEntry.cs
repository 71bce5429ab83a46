/*
 * Fills one glossary row with a keyword's name, description and icon, and shows a footer toggle
 * only when the ability has a tooltip and the player is level 10 or higher. The toggle reads and
 * writes the per-ability "show tooltip" setting on ClientController. refreshToggle runs both on
 * enable and at the end of Init, after abilityGuid is set.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrisaTec.Ccg
{
	public class GuideKeywordEntry : MonoBehaviour
	{
		public TMP_Text Name;
		public TMP_Text Description;
		public Image Icon;
		public RectTransform Footer;
		public ProxyToggle Toggle;
		public MouseOver MouseOver;

		private GUID abilityGuid;

		public void Init(string name, string description, Sprite icon, GUID abilityGuid)
		{
			this.abilityGuid = abilityGuid;
			// An empty name leaves the label's existing text unchanged.
			if (XDebug.Verify(Name != null && !string.IsNullOrEmpty(name)))
			{
				Name.text = name;
			}
			if (XDebug.Verify(Description != null && !string.IsNullOrEmpty(description)))
			{
				Description.text = description;
			}
			if (XDebug.Verify(Icon != null))
			{
				Icon.sprite = icon;
				// A null sprite hides the image rather than drawing an empty one.
				Icon.enabled = Icon.sprite != null;
			}
			refreshToggle();
		}

		private void refreshToggle()
		{
			if (XDebug.Verify(Footer != null))
			{
				bool active = false;
				// The footer stays hidden unless all four conditions hold; for example, at player
				// level 9 it is hidden even for an ability with a tooltip.
				if (abilityGuid != GUID.Invalid
					&& GlobalSingleton<ClientController>.IsInstantiated
					&& GlobalSingleton<ClientController>.Instance.HasPlayerData
					&& GlobalSingleton<ClientController>.Instance.PlayerLevel >= 10)
				{
					CardAbilityData data = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(abilityGuid);
					if (XDebug.Verify(data != null))
					{
						active = !string.IsNullOrEmpty(data.tooltip);
					}
				}
				Footer.SetGameObjectActive(active);
				if (active)
				{
					if (XDebug.Verify(Toggle != null))
					{
						// The toggle state is reloaded from the client settings on every refresh,
						// so it follows changes made elsewhere.
						Toggle.isOn = GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(abilityGuid);
						Toggle.SetValueChanged(onClickToggle);
					}
					if (XDebug.Verify(MouseOver != null))
					{
						// The hover tooltip is filled by setToggleMouseOver.
						MouseOver.PopulateValues = setToggleMouseOver;
					}
				}
			}
		}

		void OnEnable()
		{
			refreshToggle();
		}

		private void onClickToggle(bool value)
		{
			// This only records the choice; GuidePanel saves user settings when it finishes fading
			// out.
			GlobalSingleton<ClientController>.Instance.SetShowAbilityTooltip(abilityGuid, value);
		}

		private void setToggleMouseOver(UITooltip tooltip)
		{
			if (tooltip != null)
			{
				if (XDebug.Verify(!string.IsNullOrEmpty(MouseOver.MouseOverString)))
				{
					tooltip.SetValues(Localization.Get(MouseOver.MouseOverString), TextAnchor.MiddleCenter);
				}
			}
		}
	}
}
