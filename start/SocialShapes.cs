// The start's shapes for the social screens: where their prefabs place the community band's panels and their controls.
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    public static class SocialShapes
    {
        public static void Register()
        {
            // The community band: the community panel on the screen's left, the social log on its right.
            SceneKit.Shape<CommunityBandPanel>(band =>
            {
                band.Container.localPosition = new Vector3(-300f, 0f, 0f);
                band.SocialLogContainer.localPosition = new Vector3(500f, 0f, 0f);
            });
            // The community panel: its labelled tabs sit in a toggle group, in a row at its top; each tab's page holds its list at
            // its middle, its filter field and find-player button in a row above it; its context menu's items stack down from the
            // clicked row.
            SceneKit.Shape<CommunityPanel>(panel =>
            {
                panel.TabContainer.gameObject.AddComponent<ToggleGroup>();
                foreach (XToggle tab in new[] { panel.FollowingButton, panel.FollowersButton, panel.BlockingButton, panel.GuildButton })
                    SceneKit.Child(tab.gameObject, "Label").AddComponent<TMPro.TextMeshProUGUI>();
                MenuShapes.Row(350f, panel.FollowingButton, panel.FollowersButton, panel.BlockingButton, panel.GuildButton);
                MenuShapes.InPanel(panel.FollowingPanel.gameObject, panel.FollowingScroll, panel.FollowingFilterInputField, panel.FollowingFindPlayerButton);
                MenuShapes.InPanel(panel.FollowersPanel.gameObject, panel.FollowersScroll, panel.FollowersFilterInputField);
                MenuShapes.InPanel(panel.BlockingPanel.gameObject, panel.BlockingScroll, panel.BlockingFilterInputField, panel.BlockingFindPlayerButton);
                MenuShapes.InPanel(panel.GuildPanel.gameObject, panel.GuildScroll);
                MenuShapes.Row(200f, panel.FollowingFilterInputField, panel.FollowingFindPlayerButton);
                MenuShapes.Row(200f, panel.BlockingFilterInputField, panel.BlockingFindPlayerButton);
                panel.FollowersFilterInputField.transform.localPosition = new Vector3(-150f, 200f, 0f);
                Stacks(panel.ContextMenu);
            });
            // The social log: its entries stack down from its top, the chat field below them; its context menu as the community panel's.
            SceneKit.Shape<SocialLogPanel>(log =>
            {
                log.Content.localPosition = new Vector3(0f, 300f, 0f);
                Stacks(log.Content);
                log.InputField.transform.localPosition = new Vector3(0f, -400f, 0f);
                Stacks(log.ContextMenu);
            });
            // A log entry's button has its picture, over its text and icon, taking the pointer.
            SceneKit.Shape<SocialLogEntry>(entry => entry.Button.image = entry.Button.gameObject.AddComponent<Image>());
            // The find-player dialog: its title at the top, its tabs (its tab prefab labelled) in a toggle group in a row below
            // it, the search field, the players' list at its middle, the status and the select button (showing the text the code
            // gives) below it.
            SceneKit.Shape<FindPlayerDialog>(dialog =>
            {
                dialog.TabContainer.gameObject.AddComponent<ToggleGroup>();
                SceneKit.Child(dialog.TabPrefab.gameObject, "Label").AddComponent<TMPro.TextMeshProUGUI>();
                dialog.SelectButton.LocalizeText = false;
                dialog.TitleText.transform.localPosition = new Vector3(0f, 400f, 0f);
                dialog.TabContainer.localPosition = new Vector3(0f, 300f, 0f);
                dialog.TabContainer.gameObject.AddComponent<MenuShapes.Line>().Step = new Vector3(300f, 0f, 0f);
                dialog.SearchInputField.transform.localPosition = new Vector3(0f, 150f, 0f);
                dialog.StatusText.transform.localPosition = new Vector3(0f, -250f, 0f);
                dialog.SelectButton.transform.localPosition = new Vector3(0f, -380f, 0f);
            });
        }

        /// <summary>The shown children of the part (or of a context menu's content) one below the other, as its vertical layout group lays them.</summary>
        private static void Stacks(Component part)
        {
            if (part is SocialContextMenu menu)
                part = menu.Content;
            part.gameObject.AddComponent<VerticalLayoutGroup>();
            part.gameObject.AddComponent<VerticalLayoutPass>();
        }
    }
}
