/*
 * Fills one row of the ranked ladder from a ladder entry: row color, RP movement icon, position,
 * player name and portrait, rank, peak rank, record, streak and last-seen age. The owning
 * RankedPanel supplies colors and sprites and is kept so context clicks on the name or portrait go
 * back to it.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
  public class RankedLadderEntry : XPanel {
    #region Editor parameters
    public Image Background;
    public Image SelfIndicator;
    public Image Movement;
    public Text Num;
    public RawImage Portrait;
    public Text Name;
    public Text Guild;
    public Text Rank;
    public Text RP;
    public Text Peak;
    public Text WinLoss;
    public Text Streak;
    public Text Last;
    #endregion

    #region Public interface
    public void SetData(RankedPanel panel, int index, RankTier tier, LeagueInfo.LadderEntry data) {
      this.panel = panel;
      var isMe = data.CachedPlayerName.AccountId == ClientController.Instance.AccountId;

      if (XDebug.Verify(Background != null)) {
        // Row color alternates by index parity and switches to the highlighted pair for the local
        // account; index 3 for the local player gives BackgroundIsMe1.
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
      var rankColor = Ranking.GetRankColor(tier);
      if (XDebug.Verify(panel != null && Movement != null)) {
        var movement = data.PrevRP;
        // Rounds the RP change toward zero to a multiple of ten; with integer RP, a gain of 25
        // gives 20 and a loss of 7 gives 0, which shows as even.
        var movementScore = (data.RP - movement) / 10 * 10;
        if (movementScore < 0) {
          if (XDebug.Verify(panel.MovementUp != null)) {
            // Falls use the up sprite flipped vertically through a negative y scale, colored
            // ColorDown.
            Movement.sprite = panel.MovementUp;
            Movement.color = panel.ColorDown;
            var tform = Movement.GetComponent<RectTransform>();
            if (XDebug.Verify(tform != null)) {
              tform.localScale = new Vector3(1, -1, 1);
            }
          }
        } else if (movementScore == 0) {
          if (XDebug.Verify(panel.MovementEven != null)) {
            Movement.sprite = panel.MovementEven;
            Movement.color = panel.ColorEven;
          }
        } else {
          if (XDebug.Verify(panel.MovementUp != null)) {
            Movement.sprite = panel.MovementUp;
            Movement.color = panel.ColorUp;
            var tform = Movement.GetComponent<RectTransform>();
            if (XDebug.Verify(tform != null)) {
              // Resets the scale so an icon flipped by an earlier fall points up again.
              tform.localScale = new Vector3(1, 1, 1);
            }
          }
        }
      }
      if (XDebug.Verify(Num != null)) {
        // Index is zero-based, so the first row shows 1.
        Num.text = (index + 1).ToString();
        Num.color = panel.GrayText;
      }
      var entry = new PlayerEntryContext(data);
      // Name color comes from the tier argument, while the rank code below is recomputed from the
      // entry's RP.
      MatchHistoryEntry.SetPlayerName(Name, entry, onClickPlayer, rankColor, rankColor);
      MatchHistoryEntry.SetPlayerPortrait(Portrait, entry, onClickPlayer);
      if (XDebug.Verify(Guild != null)) {
        Guild.text = "";
        Guild.color = panel.GrayText;
      }
      if (XDebug.Verify(Rank != null)) {
        Rank.text = Ranking.GetRankCode(
          Ranking.GetRankTierFromRP(data.RP), Ranking.GetRankLevelFromRP(data.RP));
        Rank.color = rankColor;
      }
      if (XDebug.Verify(RP != null)) {
        RP.text = Ranking.GetRankPointsShort(data.RP);
        RP.color = panel.GrayText;
      }
      if (XDebug.Verify(Peak != null)) {
        // Peak never shows below the current RP: a stored peak of 1200 with RP 1350 shows the rank
        // for 1350, colored by its own tier.
        var peak = XMath.Max(data.Peak, data.RP);
        var peakTier = Ranking.GetRankTierFromRP(peak);
        Peak.text = Ranking.GetRankCode(
          peakTier, Ranking.GetRankLevelFromRP(peak));
        Peak.color = Ranking.GetRankColor(peakTier);
      }
      if (XDebug.Verify(WinLoss != null)) {
        // Record as wins-losses-ties, for example 12-5-1.
        WinLoss.text = string.Format("{0}-{1}-{2}", data.W, data.L, data.T);
        WinLoss.color = panel.GrayText;
      }
      if (XDebug.Verify(Streak != null)) {
        if (data.S > 0) {
          // Winning streaks get an explicit plus, such as +3; losing ones already carry their
          // minus from ToString.
          Streak.text = string.Format("+{0}", data.S);
          Streak.color = Color.green;
        } else if (data.S < 0) {
          Streak.text = data.S.ToString();
          Streak.color = Color.red;
        } else {
          Streak.text = "-";
          Streak.color = panel.GrayText;
        }
      }
      if (XDebug.Verify(Last != null)) {
        Last.text = RankedPanel.getAgeString(data.Last, "online");
        Last.color = panel.GrayText;
      }
    }
    #endregion

    private void onClickPlayer(
      PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data) {
      // Only context-button clicks are forwarded; other clicks on the name or portrait do nothing
      // here.
      if (InputNormalizer.IsContextButtonClicked(data)) {
        // NOTE: For now MainMenu2 is the only class that implements IPlayerContextMenuReceiver.
        // If that changes this part will have to change accordingly.
        if (SceneSingleton<MainMenu2>.IsInstantiated) {
          // The click was originally on the ladder entry rather than the player info.
          // We need to rectify that here.
          if (XDebug.Verify(panel != null)) {
            panel.OnClickPlayer(playerEntry, clickedTransform, data);
          }
        }
      }
    }

    private RankedPanel panel;
  }
}
