/*
 * Fills one row of recent ranked matches: both players' names, portraits and ranks, the result,
 * the match age and a Watch button. The local player's account, or player 1's when the local
 * player did not play, becomes the point of view passed to RankedPanel.WatchMatch. Context clicks
 * and pointer enter and exit are forwarded to the owning RankedPanel, which also supplies row
 * colors.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
  public class RankedMatchEntry : XPanel, IPointerEnterHandler, IPointerExitHandler {
    #region Editor parameters
    public Image Background;
    public Image SelfIndicator;
    public Button Watch;
    public RawImage Portrait1;
    public Text Player1;
    public Text Guild1;
    public Text Rank1;
    public Text Result;
    public Image P1Wins;
    public Image P2Wins;
    public RawImage Portrait2;
    public Text Player2;
    public Text Guild2;
    public Text Rank2;
    public Text Age;
    #endregion

    #region Public interface
    /// <summary>
    /// Set on each SetData and read when Watch is clicked.
    /// </summary>
    public DBID GameId { get; private set; }

    public void SetData(RankedPanel panel, int index, RankTier tier, RnkMatchEntry data) {
      this.panel = panel;
      GameId = data.GameId;

      // The "POV" for the match is either (a) the local player, (b) player 1.
      DBID pov = data.Players is { Length: > 0 }
        ? data.Players[0].CachedPlayerName.AccountId
        : DBID.Invalid;

      // Yes, we don't stop after finding someone who's not it.  If someone clever set it up so that
      // there are more than one of these that think they're me, then I'd rather that we pick _that_
      // one...
      var isMe = false;
      if (data.Players != null) {
        // The first player matching the local account marks the row as the local player's and
        // becomes the point of view.
        foreach (var playerData in data.Players) {
          if (playerData.CachedPlayerName.AccountId == ClientController.Instance.AccountId) {
            isMe = true;
            pov = playerData.CachedPlayerName.AccountId;
            break;
          }
        }
      }

      if (XDebug.Verify(Background != null)) {
        Background.color = isMe
          ? (index % 2 == 0
            ? panel.BackgroundIsMe0
            : panel.BackgroundIsMe1)
          : (index % 2 == 0
            ? panel.Background0
            : panel.Background1);
      }

      if (XDebug.Verify(SelfIndicator != null)) {
        SelfIndicator.gameObject.SetActive(false);
      }

      // Only the first two players are shown; with fewer, both player columns keep their previous
      // contents.
      if (XDebug.Verify(data.Players is { Length: >= 2 })) {
        setPlayer(Player1, Portrait1, Guild1, Rank1, data, 0);
        setPlayer(Player2, Portrait2, Guild2, Rank2, data, 1);
      }

      if (XDebug.Verify(Result != null && Age != null && P1Wins != null && P2Wins != null)) {
        // int.MinValue marks a match without a result yet: pending text, in-progress age and no
        // winner marker.
        if (data.Result == int.MinValue) {
          Result.text = Localization.Get("resultPending");
          Result.color = Color.yellow;
          Age.text = Localization.Get("inprogress");
          Age.color = panel.GrayText;
          P1Wins.gameObject.SetActive(false);
          P2Wins.gameObject.SetActive(false);
        } else {
          // Magnitudes of 10000 or more show as 0, though the winner marker still follows the
          // sign.
          if (data.Result is <= -10000 or >= 10000) {
            Result.text = "0";
            Result.color = Color.yellow;
          } else if (data.Result == 0) {
            Result.text = Localization.Get("tieResult");
            Result.color = panel.GrayText;
          } else {
            // Result holds tenths: 25 shows as 2.5 and -37 as 3.7, with the sign shown only
            // through which winner marker is lit.
            Result.text = $"{XMath.Abs(data.Result / 10)}.{XMath.Abs(data.Result % 10)}";
            Result.color = Color.yellow;
          }
          // Positive results mark player 1 as winner, negative ones player 2; a tie lights
          // neither.
          P1Wins.gameObject.SetActive(data.Result > 0);
          P2Wins.gameObject.SetActive(data.Result < 0);
          Age.text = RankedPanel.getAgeString(data.Time);
          Age.color = panel.GrayText;
        }
      }

      if (XDebug.Verify(Watch != null)) {
        // Watching needs a login and a valid game id.
        var canWatch = ClientController.Instance.IsLoggedIn && GameId != DBID.Invalid;
        var colors = Watch.colors;
        colors.normalColor = Color.yellow;
        colors.disabledColor = panel.GrayText;
        Watch.colors = colors;
        Watch.interactable = canWatch;
        // Removing old listeners first keeps repeated SetData calls from stacking handlers on the
        // same button.
        Watch.onClick.RemoveAllListeners();
        Watch.onClick.AddListener(() => {
          // Disabled on click so the match is requested once; it stays disabled until SetData runs
          // again.
          Watch.interactable = false;
          if (XDebug.Verify(panel != null)) {
            panel.WatchMatch(
              new MatchEntryContext(MatchType.Versus, GameId, data.Result, data.Time), pov);
          }
        });
      }
    }
    #endregion

    #region Private
    /// <summary>
    /// Fills one player's column from data.Players[playerIndex]; bad arguments return without
    /// touching anything.
    /// </summary>
    void setPlayer(Text nameText, RawImage portrait, Text guildText, Text rankText, RnkMatchEntry data,
        int playerIndex) {
      if (!XDebug.Verify(nameText != null && data != null
          && data.Players != null && playerIndex >= 0 && playerIndex < data.Players.Length)) {
        return;
      }

      var rankColor = Color.gray;
      var rankText_ = "";
      // Negative RP leaves the rank blank and the color gray.
      if (data.Players[playerIndex].RP >= 0) {
        var tier = Ranking.GetRankTierFromRP(data.Players[playerIndex].RP);
        var levelCode = Ranking.GetRankLevelFromRP(data.Players[playerIndex].RP);
        rankColor = Ranking.GetRankColor(tier);
        // The rank code is left blank when data.Players[0].IsMob is set.
        rankText_ = data.Players[0].IsMob ? "" : Ranking.GetRankCode(tier, levelCode);
      }

      // Brightens each channel by 20 percent, capped at 1: 0.5 becomes 0.6 and 0.9 becomes 1.0.
      var highlightColor = new Color(
        XMath.Clamp(rankColor.r * 1.2f, 0f, 1f),
        XMath.Clamp(rankColor.g * 1.2f, 0f, 1f),
        XMath.Clamp(rankColor.b * 1.2f, 0f, 1f), 1f);
      var entry = new PlayerEntryContext(
        MatchType.Versus, data.GameId, data.Result, data.Time, data.Players[playerIndex]);
      MatchHistoryEntry.SetPlayerName(
        nameText, entry, onClickPlayer, rankColor, highlightColor);
      MatchHistoryEntry.SetPlayerPortrait(portrait, entry, onClickPlayer);
      // Reapplies the rank color to the name after SetPlayerName has run.
      nameText.color = rankColor;
      if (XDebug.Verify(guildText != null)) {
        guildText.text = "";
        guildText.color = panel.GrayText;
      }
      if (XDebug.Verify(rankText != null)) {
        rankText.text = rankText_;
        rankText.color = rankColor;
      }

    }

    private void onClickPlayer(
        PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data) {
      if (InputNormalizer.IsContextButtonClicked(data)) {
        // NOTE: For now MainMenu2 is the only class that implements IPlayerContextMenuReceiver.
        // If that changes this part will have to change accordingly.
        if (SceneSingleton<MainMenu2>.IsInstantiated) {
          // The click was originally on the ranked match entry rather than the player info.
          // We need to rectify that here.
          if (XDebug.Verify(panel != null)) {
            panel.OnClickPlayer(playerEntry, clickedTransform, data);
          }
        }
      }
    }

    /// <summary>
    /// Hover is reported to the panel along with this entry.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData) {
      if (XDebug.Verify(panel != null)) {
        panel.OnPointerEnter(this, eventData);
      }
    }

    public void OnPointerExit(PointerEventData eventData) {
      if (XDebug.Verify(panel != null)) {
        panel.OnPointerExit(this, eventData);
      }
    }

    private RankedPanel panel;
    #endregion
  }
}
