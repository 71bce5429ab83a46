/*
 * Builds the Play menu's row of mode buttons and keeps their order, locks, cues and info text
 * current. Awake registers each mode once through addButton, which creates a menu item and records
 * its panel in defaultOrdering; the tournament buttons are added only when the client allows them.
 * Each Show calls Refresh. Refresh rebuilds an ordering from the default, moves highlighted modes
 * toward the middle, and updates every button's lock, art and cue from MainMenu2 and any active
 * special event. It then reorders both the buttons list and the scene hierarchy to match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using BrisaTec.Util;
using BrisaTec.Ccg;

using ClientController = BrisaTec.Util.GlobalSingleton<BrisaTec.Ccg.ClientController>;
using MainMenu2 = BrisaTec.Util.SceneSingleton<BrisaTec.Ccg.MainMenu2>;
using TextureManager = BrisaTec.Util.GlobalSingleton<BrisaTec.Ccg.TextureManager>;
using WorldDatabase = BrisaTec.Util.MTSingleton<BrisaTec.Ccg.WorldDatabase>;

namespace BrisaTec.Ccg
{
    public class PlayBuffetPanel : MainMenuBuffetPanel<PlayBuffetPanel>
    {
        public ScrollRect ScrollRect;

        public Texture2D StoryArt;
        public Texture2D StoryHighlightArt;
        public Texture2D GauntletArt;
        public Texture2D GauntletHighlightArt;
        public Texture2D ArenaArt;
        public Texture2D ArenaHighlightArt;
        public Texture2D BrawlArt;
        public Texture2D BrawlHighlightArt;
        public Texture2D PuzzleArt;
        public Texture2D PuzzleHighlightArt;
        public Texture2D Casual1v1Art;
        public Texture2D Casual1v1HighlightArt;
        public Texture2D Casual2v2Art;
        public Texture2D Casual2v2HighlightArt;
        public Texture2D RankedArt;
        public Texture2D RankedHighlightArt;
        public Texture2D TourneyArt;
        public Texture2D TourneyHighlightArt;

        public TMPro.TextMeshProUGUI InfoTitle;
        public TMPro.TextMeshProUGUI InfoText;

        public Color DisabledTitleColor = Color.gray;

        /// <summary>
        /// buttons and defaultOrdering are filled together in addButton, so they hold the same
        /// panels, and reorderButtons relies on that. buttons itself is re-sorted in place by every
        /// Refresh.
        /// </summary>
        private List<BuffetButton> buttons = new List<BuffetButton>();
        private List<EPanel> defaultOrdering = new List<EPanel>();

        protected override void Awake()
        {
            base.Awake();

            var mainMenu = MainMenu2.Instance;

            addButton(EPanel.Story, MatchType.Story, "Menu_Story", StoryArt, StoryHighlightArt, mainMenu.StoryHasCue);
            addButton(EPanel.Casual2v2, MatchType.TwoHG, "Menu_Casual2v2", Casual2v2Art, Casual2v2HighlightArt, mainMenu.Casual2v2HasCue);
            addButton(EPanel.Ranked, MatchType.Ranked, "Menu_Ranked", RankedArt, RankedHighlightArt, mainMenu.RankedHasCue);
            addButton(EPanel.Casual1v1, MatchType.Versus, "Menu_Casual1v1", Casual1v1Art, Casual1v1HighlightArt, mainMenu.Casual1v1HasCue);
            addButton(EPanel.Brawl, MatchType.Brawl, "Menu_Brawl", BrawlArt, BrawlHighlightArt, mainMenu.BrawlHasCue);
            addButton(EPanel.Gauntlet, MatchType.Gauntlet, "Menu_Gauntlet", GauntletArt, GauntletHighlightArt, mainMenu.GauntletHasCue);
            addButton(EPanel.Arena, MatchType.Arena, "Menu_Arena", ArenaArt, ArenaHighlightArt, mainMenu.ArenaHasCue);
            addButton(EPanel.Puzzle, MatchType.Puzzle, "Menu_Puzzle", PuzzleArt, PuzzleHighlightArt, mainMenu.PuzzleHasCue);

            if (ClientController.Instance.TournamentsEnabled)
            {
                addButton(EPanel.TourneySchedule, MatchType.Tourney, "Menu_Tourney", TourneyArt, TourneyHighlightArt, mainMenu.TourneyHasCue);
            }

            if (ClientController.Instance.IsTourneyOrganizer)
            {
                addButton(EPanel.TourneyOrganizer, MatchType.Tourney, "Menu_TourneyOrganizer", TourneyArt, TourneyHighlightArt);
            }
        }

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);
            Refresh();
        }

        public void Refresh()
        {
            if (XDebug.Verify(InfoTitle != null))
            {
                InfoTitle.text = Localization.Get("Menu_PlayTitle");
            }

            if (XDebug.Verify(InfoText != null))
            {
                InfoText.text = Localization.Get("Menu_PlayDescription");
            }

            // Works on a copy, so each Refresh starts from the Awake order rather than from the
            // previous refresh's result.
            List<EPanel> ordering = new List<EPanel>(defaultOrdering);

            // Later moves push an earlier centered entry aside. Puzzle, and any special-event mode
            // moved in updateItem, are inserted after Story, so the last move takes the middle
            // slot.
            if (ClientController.Instance.HasMissionState && ClientController.Instance.MissionState.HasCombatMission)
            {
                moveToCenter(ordering, EPanel.Story);
            }

            if (Puzzle.PuzzleHasCue(ClientController.Instance.PuzzleProgress, ClientController.Instance.PlayerLevel))
            {
                moveToCenter(ordering, EPanel.Puzzle);
            }

            // Each updateItem call may also move its panel in ordering, so the final reorder has
            // to run after this loop.
            if (XDebug.Verify(buttons != null))
            {
                foreach (var item in buttons)
                {
                    updateItem(item, ordering);
                }
            }

            reorderButtons(ordering);
        }

        private void setInfoText(bool enabled, string titleKey, string tooltip, string tooltip2, Color tooltip2Color)
        {
            if (XDebug.Verify(InfoTitle != null))
            {
                string titleText = Localization.Get(titleKey);

                //  Ensure the title is always a single line
                var titleLines = titleText.Split('\n');
                titleText = titleLines[0];

                InfoTitle.text = titleText;
            }

            if (XDebug.Verify(InfoText != null))
            {
                if (string.IsNullOrEmpty(tooltip2))
                {
                    InfoText.text = tooltip;
                }
                else
                {
                    // A second tooltip line is appended in its own color as a rich-text tag built
                    // from the RGB hex of tooltip2Color, for example FF0000 for red. Without
                    // tooltip2, only the first tooltip is shown.
                    InfoText.text = string.Format("{0}\n<color=#{1}>{2}</color>", tooltip, ColorUtility.ToHtmlStringRGB(tooltip2Color), tooltip2);
                }
            }
        }

        /// <summary>
        /// Called from Awake in display order. hasCue defaults to null, which updateItem treats as
        /// no cue, as happens for the organizer button.
        /// </summary>
        public void addButton(EPanel panel, MatchType matchType, string titleKey, Texture2D artTexture, Texture2D highlightTexture, Func<bool> hasCue = null)
        {
            var bd = new BuffetButton();
            bd.button = createButton(panel);
            bd.panel = panel;
            bd.matchType = matchType;
            bd.titleKey = titleKey;
            bd.artTexture = artTexture;
            bd.highlightTexture = highlightTexture;
            bd.hasCue = hasCue;

            buttons.Add(bd);
            defaultOrdering.Add(panel);
        }

        private MainMenuProxyButton createButton(EPanel panel, object param = null)
        {
            // Clicking opens the panel through MainMenu2.MenuClick. The lambda captures panel and
            // param separately for each button.
            var button = AddItem(() =>
            {
                MainMenu2.Instance.MenuClick(panel, false, param);
            });

            // Hovering makes the enclosing XButton the EventSystem's selected object, so mouse
            // hover and selection-based navigation share one highlighted button.
            button.Instance.SetPointerEnterAction((args) =>
            {
                var buttonComponent = args.pointerEnter.GetComponentInParent<XButton>();

                if (buttonComponent != null)
                {
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(buttonComponent.gameObject);
                }
            });

            return button;
        }

        private void updateItem(BuffetButton buttondata, List<EPanel> ordering)
        {
            if (buttondata != null && buttondata.button != null)
            {
                // MenuValidate decides whether the mode is available and returns the tooltip text
                // and color used below.
                bool itemEnabled = MainMenu2.Instance.MenuValidate(buttondata.panel, out var tooltip, out var tooltip2, out var tooltip2Color);

                string titleKey = buttondata.titleKey;
                Texture2D artTexture = buttondata.artTexture;
                Texture2D highlightTexture = buttondata.highlightTexture;

                // A special event may replace the title and art in these locals for this refresh
                // only, leaving the stored defaults on buttondata untouched. An event with art
                // also moves the mode toward the center.
                if (getSpecialEventOverride(buttondata.matchType, ref titleKey, ref artTexture, ref highlightTexture))
                {
                    moveToCenter(ordering, buttondata.panel);
                }

                buttondata.button.UpdateItem(titleKey, artTexture, highlightTexture, tooltip2, tooltip2Color, Tooltip2Size);
                buttondata.button.SetLocked(!itemEnabled);
                // The select action uses the values from this refresh, together with the stored
                // title key, and writes them to the info area.
                buttondata.button.Instance.SetSelectAction((args) =>
                {
                    setInfoText(itemEnabled, buttondata.titleKey, tooltip, tooltip2, tooltip2Color);
                });
                updateCue(buttondata.button, (buttondata.hasCue != null) ? buttondata.hasCue() : false);
            }
        }

        private bool getSpecialEventOverride(MatchType matchType, ref string titleKey, ref Texture2D artTexture, ref Texture2D highlightTexture)
        {
            // Looks up an event for this match type at the current UTC time, so the result can
            // change from one refresh to the next.
            var specialEvent = WorldDatabase.Instance.GetSpecialEvent(matchType, DateTime.UtcNow, ClientController.Instance.GameSettings);

            if (specialEvent != null && !string.IsNullOrEmpty(specialEvent.PlayBuffetTitle))
            {
                titleKey = specialEvent.PlayBuffetTitle;
            }
            // Only an event with buffet art makes this return true. A title-only event changes the
            // title but does not recenter the button.
            if (specialEvent != null && !string.IsNullOrEmpty(specialEvent.PlayBuffet))
            {
                // Textures are loaded from SpecialEvents/ plus the event's name, and the highlight
                // variant adds an HL suffix. If a load fails, the default texture is kept.
                var artTextureOverrideName = "SpecialEvents/" + specialEvent.PlayBuffet;
                var artTextureOverride = TextureManager.GetOrCreateInstance().LoadTexture(artTextureOverrideName, ArtTextureQuality.Default);
                if (XDebug.Verify(artTextureOverride != null))
                {
                    artTexture = artTextureOverride;
                }

                var highlightTextureOverride = TextureManager.GetOrCreateInstance().LoadTexture(artTextureOverrideName + "HL", ArtTextureQuality.Default);
                if (XDebug.Verify(highlightTextureOverride != null))
                {
                    highlightTexture = highlightTextureOverride;
                }

                return true;
            }

            return false;
        }

        private void updateCue(MainMenuProxyButton button, bool enableCue)
        {
            if (button != null)
            {
                button.SetCueEnabled(enableCue);
            }
        }

        private void moveToCenter(List<EPanel> ordering, EPanel panel)
        {
            // A panel not found in ordering is left where it is.
            int index = ordering.FindIndex(ii => ii == panel);

            if (index >= 0)
            {
                ordering.RemoveAt(index);
                // Inserts at half of the shortened list. With eight entries, removing Puzzle from
                // the end leaves seven, so it is inserted at index 3 and becomes the fourth of
                // eight.
                ordering.Insert(ordering.Count / 2, panel);
            }
        }

        private void reorderButtons(List<EPanel> ordering)
        {
            // Requires the same count as buttons. This holds because ordering comes from
            // defaultOrdering plus moves that keep its size.
            if (!XDebug.Verify((ordering != null && ordering.Count == buttons.Count)))
            {
                return;
            }

            for (int ii = 0; ii < ordering.Count; ++ii)
            {
                // Works like a selection sort. Positions before ii already match ordering, so the
                // wanted button must lie after ii, and it is moved forward in both the list and
                // the transform hierarchy.
                if (buttons[ii].panel != ordering[ii])
                {
                    int moveIndex = buttons.FindIndex(bb => bb.panel == ordering[ii]);

                    if (XDebug.Verify(moveIndex > ii))
                    {
                        var moved = buttons[moveIndex];
                        buttons.RemoveAt(moveIndex);
                        buttons.Insert(ii, moved);

                        if (XDebug.Verify(moved.button != null))
                        {
                            moved.button.transform.SetSiblingIndex(ii);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-mode data kept from Awake. titleKey and the textures are the defaults that special
        /// events override for a single refresh.
        /// </summary>
        public class BuffetButton
        {
            public EPanel panel;
            public MainMenuProxyButton button;
            public MatchType matchType;
            public string titleKey;
            public Func<bool> hasCue;
            public Texture2D artTexture;
            public Texture2D highlightTexture;
        }
    }
}
