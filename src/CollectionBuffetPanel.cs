/*
 * Builds a collection menu of five buttons, each opening a main-menu section, and fills the info
 * title and text for whichever entry is hovered or selected. The buttons are created once in Awake
 * through AddItem with normal and highlight art. Show calls Refresh, which resets the info area to
 * the general collection description and sets each button's cue from MainMenu2. The packs button's
 * interactable state comes from MainMenu2.PacksMenuValidateEnabled, checked only in Awake.
 */
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CollectionBuffetPanel : MainMenuBuffetPanel<CollectionBuffetPanel>
	{
		public Texture2D CardsArt;
		public Texture2D CardsHighlightArt;
		public Texture2D PacksArt;
		public Texture2D PacksHighlightArt;
		public Texture2D PortraitsArt;
		public Texture2D PortraitsHighlightArt;
		public Texture2D PathsPowersArt;
		public Texture2D PathsPowersHighlightArt;
		public Texture2D GalleryArt;
		public Texture2D GalleryHighlightArt;

		public TextMeshProUGUI InfoTitle;
		public TextMeshProUGUI InfoText;

		private MainMenuProxyButton CardsButton;
		private MainMenuProxyButton PacksButton;
		private MainMenuProxyButton PortraitsButton;
		private MainMenuProxyButton PathsPowersButton;
		private MainMenuProxyButton GalleryButton;

		protected override void Awake()
		{
			base.Awake();

			CardsButton = addButton(() => MainMenu2.Instance.CardsMenuClick(), "Menu_Cards", CardsArt, CardsHighlightArt, "MenuTooltip_Collection");
			PacksButton = addButton(() => MainMenu2.Instance.PacksMenuClick(), "Menu_Packs", PacksArt, PacksHighlightArt, "MenuTooltip_Packs");
			ProxyButton.VerifySetButtonInteractable(PacksButton, MainMenu2.PacksMenuValidateEnabled());
			PortraitsButton = addButton(() => MainMenu2.Instance.ShowPanel(EPanel.PortraitSelect), "Menu_Portraits", PortraitsArt, PortraitsHighlightArt, "MenuTooltip_Portraits");
			PathsPowersButton = addButton(() => MainMenu2.Instance.PathsPowersClick(), "Menu_PathsPowers", PathsPowersArt, PathsPowersHighlightArt, "MenuTooltip_PathsPowers");
			GalleryButton = addButton(() => MainMenu2.Instance.GalleryMenuClick(), "Menu_Gallery", GalleryArt, GalleryHighlightArt, "MenuTooltip_Gallery");
		}

		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);

			Refresh();
		}

		/// <summary>
		/// Pointer enter selects the enclosing XButton, so mouse hover goes through the same select
		/// path as other navigation; selection then writes the label key as the title and infoKey
		/// as the description.
		/// </summary>
		private MainMenuProxyButton addButton(UnityEngine.Events.UnityAction onClick, string label, Texture2D artTexture, Texture2D highlightTexture, string infoKey)
		{
			var button = AddItem(onClick, label, artTexture, highlightTexture);
			button.Instance.SetPointerEnterAction((args) =>
			{
				var xbutton = args.pointerEnter.GetComponentInParent<XButton>();
				if (xbutton != null)
				{
					EventSystem.current.SetSelectedGameObject(xbutton.gameObject);
				}
			});
			button.Instance.SetSelectAction((args) =>
			{
				setInfoText(label, infoKey);
			});
			return button;
		}

		private void setInfoText(string titleKey, string infoKey)
		{
			InfoTitle.VerifySetText(Localization.Get(titleKey));
			InfoText.VerifySetText(Localization.Get(infoKey));
		}

		private void updateCue(MainMenuProxyButton button, bool enableCue)
		{
			if (XDebug.Verify(button != null))
			{
				button.SetCueEnabled(enableCue);
			}
		}

		/// <summary>
		/// Reverts the info area to the collection-wide title and description, replacing any text
		/// set by an earlier selection, then refreshes every button's cue.
		/// </summary>
		public void Refresh()
		{
			if (XDebug.Verify(InfoTitle != null))
			{
				InfoTitle.text = Localization.Get("Menu_CollectionTitle");
			}
			if (XDebug.Verify(InfoText != null))
			{
				InfoText.text = Localization.Get("Menu_CollectionDescription");
			}

			updateCue(CardsButton, MainMenu2.Instance.CardsHasCue());
			updateCue(PacksButton, MainMenu2.Instance.PacksHasCue());
			updateCue(PortraitsButton, MainMenu2.Instance.PortraitsHasCue());
			updateCue(PathsPowersButton, MainMenu2.Instance.PathsPowersHasCue());
			updateCue(GalleryButton, MainMenu2.Instance.GalleryHasCue());
		}
	}
}
