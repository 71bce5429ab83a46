/*
 * Fills one row of a player's match history. SetData takes a match and the viewer's account id,
 * finds the viewer among the match's players, and from that position picks which opponent or
 * teammates to show. It then writes the match type code, names, portraits, rank, result and age,
 * and wires the watch button. Pointer enter/exit and context-button clicks on names go up to the
 * owning PlayerProfileDetailsPanel, which SetData stores and which also supplies colours and
 * widths. SetData must therefore run before those events. MatchEntryContext and PlayerEntryContext
 * carry the match and per-player values used by the static helpers and the panel callbacks.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    public class MatchHistoryEntry : XPanel, IPointerEnterHandler, IPointerExitHandler
    {
        public Color BackgroundColor0 = Color.gray;
        public Color BackgroundColor1 = Color.black;
        public Color MatchHistoryNameColor = Color.yellow;
        public Color MatchHistoryNameHighlightColor = Color.white;
        public Image Background;
        public Button Watch;
        public Text MatchType;
        public GameObject OnePanel;
        public RawImage Portrait;
        public Text Player;
        public Text Guild;
        public Text Rank;
        public GameObject TwoPanel;
        public RawImage PortraitP;
        public Text PlayerP;
        public RawImage PortraitE1;
        public Text PlayerE1;
        public RawImage PortraitE2;
        public Text PlayerE2;
        public Text Age;
        public Text Result;
        public Image ResultIcon;

        /// <summary>
        /// Row position and game id, kept so the panel can identify the row passed to its pointer
        /// callbacks.
        /// </summary>
        public int Index { get; private set; }
        public DBID GameId { get; private set; }
        PlayerProfileDetailsPanel panel;

        public void SetData(PlayerProfileDetailsPanel panel,  int index, DBID me, MatchEntry data, bool canReplay)
        {
            // An entry with no players is rejected before anything is stored, so the row keeps
            // whatever it showed before.
            if (!XDebug.Verify(data != null && data.Players != null && data.Players.Length > 0))
            {
                return;
            }

            this.panel = panel;

            Index = index;
            GameId = data.GameId;
            if (XDebug.Verify(Background != null))
            {
                // Even indexes use BackgroundColor0 and odd ones BackgroundColor1, so consecutive
                // rows alternate.
                Background.color = index % 2 == 0 ? BackgroundColor0 : BackgroundColor1;
            }

            bool isTwoHG = data.MatchType == BrisaTec.Ccg.MatchType.TwoHG;
            if (XDebug.Verify(OnePanel != null))
            {
                OnePanel.SetActive(!isTwoHG);
            }
            if (XDebug.Verify(TwoPanel != null))
            {
                TwoPanel.SetActive(isTwoHG);
            }

            // Despite its name, this is the index of the viewer's own entry, matched by account
            // id. If the viewer is not found, index 0 is used.
            int otherPlayerIndex = Array.FindIndex(data.Players, ii => ii.CachedPlayerName.AccountId == me);
            if (otherPlayerIndex < 0)
            {
                otherPlayerIndex = 0;
            }

            var matchType = data.MatchType;
            // A Versus match is shown as Ranked when the viewer's entry has positive RP.
            if (matchType == BrisaTec.Ccg.MatchType.Versus && data.Players[otherPlayerIndex].RP > 0)
            {
                matchType = BrisaTec.Ccg.MatchType.Ranked;
            }

            if (XDebug.Verify(this.MatchType != null))
            {
                MatchType.text = getMatchTypeText(matchType);
            }
            if (isTwoHG)
            {
                if (XDebug.Verify(data.Players.Length == 4))
                {
                    // Four-player matches are read as teams {0,1} and {2,3}. Viewer 0 gets partner
                    // 1, viewer 1 gets 0, viewer 2 gets 5-2=3, and viewer 3 gets 2.
                    int partnerIndex = otherPlayerIndex / 2 == 0 ? (1 - otherPlayerIndex) : (5 - otherPlayerIndex);
                    setPlayer(PlayerP, PortraitP, null, data, partnerIndex);

                    // Enemies are the other pair: 2 and 3 for a viewer on the first team, 0 and 1
                    // otherwise.
                    int enemy0Index = otherPlayerIndex / 2 == 0 ? 2 : 0;
                    setPlayer(PlayerE1, PortraitE1, null, data, enemy0Index);

                    int enemy1Index = enemy0Index + 1;
                    setPlayer(PlayerE2, PortraitE2, null, data, enemy1Index);
                }
            }
            else
            {
                if (XDebug.Verify(data.Players.Length == 2))
                {
                    if (XDebug.Verify(Player != null && Guild != null))
                    {
                        // The single-opponent layout hides the guild label and widens the name to
                        // the panel's LongNameWidth.
                        Guild.gameObject.SetActive(false);
                        var rect = Player.GetComponent<RectTransform>();
                        if (XDebug.Verify(rect != null))
                        {
                            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, panel.LongNameWidth);
                        }
                    }
                    // With two players the opponent is the other slot. Viewer 0 shows player 1,
                    // and viewer 1 shows player 0.
                    int playerIndex = 1 - otherPlayerIndex;

                    setPlayer(Player, Portrait, Rank, data, playerIndex);
                }
            }

            // This uses the possibly promoted match type, so the watch callback sees the same type
            // the row displays.
            var matchEntry = new MatchEntryContext(matchType, data.GameId, data.Result, data.Time);

            setResultAndAge(Result, Age, matchEntry);
            setWatch(Watch, matchEntry, me);
        }
        /// <summary>
        /// Builds a PlayerEntryContext for one player slot and fills name, portrait and rank from
        /// it. Name and portrait clicks route to onClickPlayer.
        /// </summary>
        void setPlayer(Text text, RawImage pic, Text rank, MatchEntry data, int playerIndex)
        {
            if(!XDebug.Verify(data != null && data.Players != null && playerIndex >= 0 && playerIndex <= data.Players.Length))
            {
                return;
            }
            var entry = new PlayerEntryContext(data.MatchType, data.GameId, data.Result, data.Time, data.Players[playerIndex]);

            if (XDebug.Verify(text!=null))
            {
                SetPlayerName(text, entry, onClickPlayer, MatchHistoryNameColor, MatchHistoryNameHighlightColor);
            }
            if (XDebug.Verify(pic != null))
            {
                SetPlayerPortrait(pic, entry, onClickPlayer);
            }

            // Rank may be null, as for the 2v2 slots; SetPlayerRank then does nothing.
            SetPlayerRank(rank, entry);
        }

        public static void SetPlayerName(Text text, PlayerEntryContext playerEntry, Action<PlayerEntryContext, RectTransform, PointerEventData> onClick, Color color, Color highlilightColor)
        {
            if (XDebug.Verify(text != null && playerEntry != null))
            {
                text.text = playerEntry.LocalizedName;
                text.color = color;

                SetContextMenu(text, playerEntry, onClick, color, highlilightColor);
            }
        }
        /// <summary>
        /// Hooks are only touched when a click handler is given, and the label must be a
        /// NestedScrollText. Names respond to the pointer only while a MainMenu2 scene singleton
        /// exists. Otherwise raycasts are off and the callbacks are cleared. Each call replaces the
        /// previous callbacks, so a reused row does not keep old handlers.
        /// </summary>
        public static void SetContextMenu(Text text, PlayerEntryContext playerEntry, Action<PlayerEntryContext, RectTransform, PointerEventData> onClick, Color color, Color highlilightColor)
        {
            if (onClick != null)
            {
                bool isMatchHistory = SceneSingleton<MainMenu2>.IsInstantiated;
                var name = text as NestedScrollText;
                if (XDebug.Verify(name != null))
                {
                    name.raycastTarget = isMatchHistory;
                    if (isMatchHistory)
                    {
                        // Hover swaps the label to the highlight colour and exit restores the base
                        // colour.
                        name.onPointerEnter = (data) =>
                        {
                            text.color = highlilightColor;
                        };
                        name.onPointerExit = (data) =>
                        {
                            text.color = color;
                        };
                        name.onPointerClick = (data) =>
                        {
                            // The label's RectTransform goes to the handler so the panel can place
                            // its menu at the clicked name.
                            onClick(playerEntry, text.GetComponent<RectTransform>(), data);
                        };
                    }
                    else
                    {
                        name.onPointerEnter = null;
                        name.onPointerExit = null;
                        name.onPointerClick = null;
                    }
                }
            }
        }

        void onClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data)
        {
            // Only context-button clicks reach the panel; other clicks on a name do nothing here.
            if (InputNormalizer.IsContextButtonClicked(data))
            {
                if (XDebug.Verify(panel != null))
                {
                    panel.OnClickMatchHistoryPlayer(playerEntry, clickedTransform, data);
                }
            }
        }

        public static void SetPlayerPortrait(RawImage rawImage, PlayerEntryContext playerEntry, Action<PlayerEntryContext, RectTransform, PointerEventData> onClick)
        {
            if (XDebug.Verify(rawImage != null && playerEntry != null))
            {
                if (playerEntry != null)
                {
                    // The portrait comes from PlayerEntryContext.Portrait, which resolves mob
                    // portraits. A null texture leaves the previous one in place.
                    var texture = CardUtil.LoadTexture(playerEntry.Portrait);
                    if (XDebug.Verify(texture != null))
                    {
                        rawImage.texture = texture;
                    }
                }
            }
        }

        public static void SetPlayerRank(Text rank, PlayerEntryContext playerEntry)
        {
            if (rank != null)
            {
                if (XDebug.Verify(playerEntry != null))
                {
                    Color rankColor;
                    string rankString;
                    // RP of zero or more maps to a tier and level, giving the rank code and tier
                    // colour. Negative RP shows an empty gray rank.
                    if (playerEntry.RP >= 0)
                    {
                        RankTier tier = Ranking.GetRankTierFromRP(playerEntry.RP);
                        int level = Ranking.GetRankLevelFromRP(playerEntry.RP);

                        rankColor = Ranking.GetRankColor(tier);
                        rankString = Ranking.GetRankCode(tier, level);
                    }
                    else
                    {
                        rankColor = Color.gray;
                        rankString = "";
                    }
                    rank.text = rankString;
                    rank.color = rankColor;
                }
            }
        }

        void setResultAndAge(Text result, Text age, MatchEntryContext matchEntry)
        {
            if (XDebug.Verify(Result != null && Age != null))
            {
                // Int32.MinValue marks a match still in progress, shown as a dash with the
                // localized in-progress age.
                if (matchEntry.Result == Int32.MinValue)
                {
                    result.text = "—";
                    result.color = Color.yellow;
                    age.text = Localization.Get("inprogress");
                    age.color = panel.GrayText;
                }
                else
                {
                    if (matchEntry.Result == 0)
                    {
                        result.text = "—";
                        result.color = panel.TieTextColor;
                    }
                    else if (matchEntry.Result <= -10000)
                    {
                        result.text = Localization.Get("loseResult");
                        result.color = panel.LoseTextColor;
                    }
                    else if (matchEntry.Result >= 10000)
                    {
                        result.text = Localization.Get("winResult");
                        result.color = panel.WinTextColor;
                    }
                    else
                    {
                        // Other results are tenths shown with one decimal. For example, 37 gives
                        // "+3.7" and -25 gives "-" + 2 + "." + 5 = "-2.5".
                        result.text = (matchEntry.Result > 0 ? "+" : "-") + "" + XMath.Abs(matchEntry.Result / 10) + "." + XMath.Abs(matchEntry.Result % 10);
                        Result.color = matchEntry.Result > 0 ? panel.WinTextColor : panel.LoseTextColor;
                    }
                    // The age text comes from the match time through RankedPanel's formatter.
                    age.text = RankedPanel.getAgeString(matchEntry.Time);
                    age.color = panel.GrayText;
                }
            }
        }

        void setWatch(Button watchButton, MatchEntryContext matchEntry, DBID me)
        {
            if (XDebug.Verify(watchButton != null))
            {
                // Watching needs a valid game id and a MainMenu2 scene singleton; otherwise the
                // button shows its gray disabled colour.
                bool valid = matchEntry.GameId != DBID.Invalid && SceneSingleton<MainMenu2>.IsInstantiated;

                var colors = Watch.colors;
                colors.normalColor = Color.yellow;
                colors.disabledColor = Color.gray;
                Watch.colors = colors;

                Watch.interactable = valid;
                // Old listeners are removed first, so reusing the row does not stack several watch
                // actions on one button.
                Watch.onClick.RemoveAllListeners();
                Watch.onClick.AddListener(() =>
                {
                    if (XDebug.Verify(isActiveAndEnabled && panel != null))
                    {
                        // The button is disabled before the panel is called, so repeated clicks
                        // cannot request the same replay twice.
                        Watch.interactable = false;
                        panel.OnClickContextWatch(matchEntry, me);
                    }
                });
            }
        }

        /// <summary>
        /// Short codes shown in the match type column; unlisted types show "?".
        /// </summary>
        string getMatchTypeText(MatchType matchType)
        {
            switch (matchType)
            {
                case BrisaTec.Ccg.MatchType.Demo: return "D";
                case BrisaTec.Ccg.MatchType.Story: return "S";
                case BrisaTec.Ccg.MatchType.Practice: return "PR";
                case BrisaTec.Ccg.MatchType.Brawl: return "BR";
                case BrisaTec.Ccg.MatchType.Gauntlet: return "G";
                case BrisaTec.Ccg.MatchType.Versus: return "Vs";
                case BrisaTec.Ccg.MatchType.Ranked: return "RK";
                case BrisaTec.Ccg.MatchType.Arena: return "A";
                case BrisaTec.Ccg.MatchType.TwoHG: return "2v2";
                case BrisaTec.Ccg.MatchType.Puzzle: return "PZ";
                case BrisaTec.Ccg.MatchType.Trials: return "TR";
                case BrisaTec.Ccg.MatchType.Tourney: return "T";
                default: return "?";
            }
        }

        /// <summary>
        /// Hover is reported to the panel with this row, which needs a prior SetData to set panel.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (XDebug.Verify(panel != null))
            {
                panel.OnPointerEnter(this, eventData);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (XDebug.Verify(panel != null))
            {
                panel.OnPointerExit(this, eventData);
            }
        }
    }

    public class MatchEntryContext
    {
        public MatchType MatchType;
        public DBID GameId;
        public int Result;
        public DateTime Time;

        public MatchEntryContext(MatchType matchType, DBID gameId, int result, DateTime time)
        {
            MatchType = matchType;
            GameId = gameId;
            Result = result;
            Time = time;
        }
    }

    /// <summary>
    /// Per-player view of a match, also built from ladder entries or bare account data. The panel's
    /// callbacks receive it.
    /// </summary>
    public class PlayerEntryContext : MatchEntryContext
    {
        public string Name;
        public DBID Id;
        public GUID Pic;
        public int RP;

        public PlayerEntryContext(MatchType matchType, DBID matchId, int matchResult, DateTime time, BaseMatchEntry.Player player) : base(matchType, matchId, matchResult, time)
        {
            // Versus is promoted to Ranked when this player's RP is zero or more, a looser test
            // than the one in SetData.
            if (matchType == MatchType.Versus && player.RP >= 0)
            {
                MatchType = MatchType.Ranked;
            }
            Name = player.CachedPlayerName.Name;
            Id = player.CachedPlayerName.AccountId;
            Pic = player.Pic;
            RP = player.RP;
        }
        /// <summary>
        /// A ladder entry has no match, so it gets Ranked, an invalid game id, result 0 and its
        /// Last time.
        /// </summary>
        public PlayerEntryContext(LeagueInfo.LadderEntry player) : base(MatchType.Ranked, DBID.Invalid, 0, player.Last)
        {
            Name = player.CachedPlayerName.Name;
            Id = player.CachedPlayerName.AccountId;
            Pic = player.Pic;
            RP = player.RP;
        }

        public PlayerEntryContext(MatchType matchType, DBID matchId, int matchResult, DateTime time, LeagueInfo.LadderEntry player) : base(matchType, matchId, matchResult, time)
        {
            if(matchType == MatchType.Versus && player.RP >= 0)
            {
                MatchType = MatchType.Ranked;
            }
            Name = player.CachedPlayerName.Name;
            Id = player.CachedPlayerName.AccountId;
            Pic = player.Pic;
            RP = player.RP;
        }

        /// <summary>
        /// A bare account has no match, so MatchType is None and the game id is invalid.
        /// </summary>
        public PlayerEntryContext(DBID accountId, string name, GUID pic, int rp, DateTime time) : base(MatchType.None, DBID.Invalid, 0, time)
        {
            Id = accountId;
            Name = name;
            Pic = pic;
            RP = rp;
        }

        public bool IsMob
        {
            get { return Id.IsMob; }
        }
        /// <summary>
        /// For mob accounts, Pic is looked up as a mob and its portrait is used. If the lookup
        /// fails, or the account is not a mob, Pic is returned as is.
        /// </summary>
        public GUID Portrait
        {
            get
            {
                if (IsMob)
                {
                    var mob = WorldDatabase.Instance.TryGetMob(Pic);
                    if (mob != null)
                    {
                        return mob.portrait;
                    }
                }
                return Pic;
            }
        }
        /// <summary>
        /// Pic is returned only when it names a known mob; otherwise GUID.Invalid, so callers can
        /// tell mob rows apart.
        /// </summary>
        public GUID MobGuid
        {
            get
            {
                if (IsMob && WorldDatabase.Instance.TryGetMob(Pic) != null)
                {
                    return Pic;
                }
                return GUID.Invalid;
            }
        }

        /// <summary>
        /// Mob accounts use the mob's localized name key when there is one. Others fall back to the
        /// stored Name, or an empty string when it is null.
        /// </summary>
        public string LocalizedName
        {
            get
            {
                if (IsMob)
                {
                    var mob = WorldDatabase.Instance.TryGetMob(Pic);
                    if (mob != null)
                    {
                        if (mob.NameKey != null)
                        {
                            return Localization.Get(mob.NameKey);
                        }
                    }
                }
                return Name != null ? Name : "";
            }
        }
    }
}
