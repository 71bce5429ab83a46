// The start's shapes for the online play panels (ranked, 2v2, tournaments, match queue): the children and sibling components their saved scenes and prefabs give.
using TMPro;
using UnityEngine;
using BrisaTec.Util;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    public static class PlayShapes
    {
        /// <summary>Where a mode panel's play button lies under the panel's middle, clear of its texts.</summary>
        internal static readonly Vector3 Below = new Vector3(0f, -300f, 0f);

        public static void Register()
        {
            // Unity's dropdown shows its choice in a caption label, and its list copies the dormant
            // template: an item toggle with its label.
            SceneKit.Shape<Dropdown>(dropdown =>
            {
                if (dropdown.captionText == null)
                    dropdown.captionText = SceneKit.Child(dropdown.gameObject, "Label").AddComponent<Text>();
                if (dropdown.template == null)
                {
                    GameObject template = SceneKit.Child(dropdown.gameObject, "Template");
                    GameObject item = SceneKit.Child(SceneKit.Child(template, "Content"), "Item");
                    item.AddComponent<Toggle>();
                    dropdown.itemText = SceneKit.Child(item, "Item Label").AddComponent<Text>();
                    dropdown.template = (RectTransform)template.transform;
                    template.SetActive(false);
                }
            });

            // The main menu's buttons lie in a column at the screen's left edge (the lessons button, Scenes.MainMenu, below them).
            SceneKit.Shape<PlayerProfilePanel>(profile => OnlineShapes.Column(new Vector3(150f, 900f), 110f,
                profile.PlayButton, profile.DeckButton, profile.CollectionButton, profile.StoreButton, profile.MissionsButton, profile.SocialButton, profile.PortraitButton));

            // The TopBar's Back or settings button (one shows at a time) lies at the screen's top left.
            SceneKit.Shape<TopBar>(bar => bar.BackButton.transform.localPosition = bar.SettingsButton.transform.localPosition = new Vector3(60f, 1030f, 0f));

            // The mode panels' play buttons lie below their texts, at the bottom of the panel (at the screen's middle), Back
            // beside Play, the story's chapter arrows at its sides.
            SceneKit.Shape<BrawlPanel>(panel => panel.OkButton.transform.localPosition = Below);
            SceneKit.Shape<Casual1v1Panel>(panel => panel.OkButton.transform.localPosition = Below);
            SceneKit.Shape<MatchPanel>(panel => MenuShapes.Row(-420f, 400f, panel.Button0, panel.Button1));
            SceneKit.Shape<StoryPanel>(panel =>
            {
                panel.Button.transform.localPosition = Below;
                // Its titles lie above its carousel of episodes.
                panel.ChapterTitle.transform.localPosition = new Vector3(0f, 400f, 0f);
                panel.EpisodeTitle.transform.localPosition = new Vector3(-500f, 300f, 0f);
                panel.EpisodeSynopsis.transform.localPosition = new Vector3(500f, 300f, 0f);
                panel.PrevChapterButton.transform.localPosition = new Vector3(-500f, 0f, 0f);
                panel.NextChapterButton.transform.localPosition = new Vector3(500f, 0f, 0f);
            });

            // The ranked panel's tabs: a toggle group around them, each tab a label; the match
            // history's context menu greys out the panel behind it.
            SceneKit.Shape<RankedPanel>(panel =>
            {
                panel.ContextMenu.ParentPanel = panel.gameObject;
                MenuShapes.Row(350f, panel.OverviewButton, panel.ActionButton, panel.LaddersButton);
                if (panel.TabContainer != null && panel.TabContainer.GetComponentInParent<ToggleGroup>() == null)
                    panel.TabContainer.gameObject.AddComponent<ToggleGroup>();
                foreach (Toggle tab in panel.GetComponentsInChildren<Toggle>(true))
                {
                    if (tab.GetComponentInChildren<TextMeshProUGUI>(true) == null)
                        SceneKit.Child(tab.gameObject, "Label").AddComponent<TextMeshProUGUI>();
                }
            });

            // The 2v2 panel's player slots, one in each of its four slot containers.
            SceneKit.Shape<Casual2v2Panel>(panel =>
            {
                panel.OkButton.transform.localPosition = Below;
                foreach (GameObject container in new[] { panel.PlayerSlotContainer0, panel.PlayerSlotContainer1, panel.PlayerSlotContainer2, panel.PlayerSlotContainer3 })
                {
                    if (container != null && container.GetComponentInChildren<MatchPlayerSlot>(true) == null)
                        SceneKit.Add(SceneKit.Child(container, "PlayerSlot"), typeof(MatchPlayerSlot));
                }
            });

            // The tournament calendar: its scroll buttons sit in their fading toggles, the gaps at
            // its ends keep a button's width, and each day's subtitle carries its label.
            SceneKit.Shape<TournamentSchedulePanel>(panel =>
            {
                foreach (LerpToggleBase toggle in new[] { panel.ScrollLeftButtonLerpToggle, panel.ScrollRightButtonLerpToggle })
                    if (toggle != null && toggle.GetComponentInChildren<Button>(true) == null)
                        SceneKit.Child(toggle.gameObject, "Button").AddComponent<Button>();
                foreach (RectTransform gap in new[] { panel.ButtonLeft, panel.ButtonRight })
                    if (gap != null && gap.GetComponent<LayoutElement>() == null)
                        gap.gameObject.AddComponent<LayoutElement>().preferredWidth = 100f;
                if (panel.DaySubTitlePrefab != null && panel.DaySubTitlePrefab.GetComponentInChildren<TMP_Text>(true) == null)
                    SceneKit.Child(panel.DaySubTitlePrefab, "Label").AddComponent<TextMeshProUGUI>();
            });

            // A context menu greys out the panel it belongs to while it shows (the panel's CanvasGroup).
            SceneKit.Shape<XScrollList>(list =>
            {
                if (list.ParentPanel != null && list.ParentPanel.GetComponent<CanvasGroup>() == null)
                    list.ParentPanel.AddComponent<CanvasGroup>();
            });

            // The match panels' loading tips proxy holds the tips controller.
            SceneKit.TemplateShape<ProxyGameObject>(template =>
            {
                if (template.GetComponent<LoadingTipsController>() == null)
                    SceneKit.Add(template, typeof(LoadingTipsController));
            });
        }
    }
}
