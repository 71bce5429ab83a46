/*
 * Plays the rank-change animation on a rewards screen. Show converts old and new rank points to
 * tiers, shows the old tier's medal, and sets the Animator's promotion, colour and rank parameters
 * before triggering BeginAnim. It also writes a gained or lost rank message.
 * DoTierPromotionSpriteSwap later switches the medal to newTier, so Show must run first.
 */
using BrisaTec.Util;
using BrisaTec;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg {
  public class RewardsControllerRankLevel : MonoBehaviour
  {
    public Animator Animator;
    public SpriteRenderer Medal;
    public TMP_Text Text;
    public float HideDelay = 1.0f;

    RankTier oldTier { get; set; }
    RankTier newTier { get; set; }

    public void Show( int oldrp, int newrp )
    {
      oldTier = Ranking.GetRankTierFromRP( oldrp );
      newTier = Ranking.GetRankTierFromRP( newrp );
      XDebug.Log( $"RewardsControllerRankLevel: oldrp={oldrp}; newrp={newrp}" );
      var rank = Ranking.GetRankLevelFromRP( newrp );

      setMedalSprite( oldTier );

      if( BrisaTec.XDebug.Verify( Animator != null ) == true )
      {
        // Treats a higher enum value as a higher tier.
        Animator.SetBool( "PromotedTier", newTier > oldTier );
        Animator.SetInteger( "Color", newTier == RankTier.Champion ? (int)RankTier.Mythril : (int)newTier ); // champion displays as mythril
        Animator.SetInteger( "Rank", rank );
        Animator.SetTrigger( "BeginAnim" );
      }
      if( BrisaTec.XDebug.Verify( Text != null ) == true )
      {
        // Equal points count as a gain.
        if( newrp >= oldrp )
        {
          Text.text = Localization.GetFormatted( "GainedRank", Ranking.GetRankCode( newTier, rank ) );
        }
        else
        {
          Text.text = Localization.GetFormatted( "LostRank", Ranking.GetRankCode( newTier, rank ) );
        }
      }
    }

    public void Hide()
    {
      Animator.SetTrigger( "Hide" );
    }


    public void DoTierPromotionSpriteSwap()
    {
      this.setMedalSprite( newTier );
    }


    void setMedalSprite( RankTier rankTier )
    {

      var seasondata = MTSingleton<WorldDatabase>.Instance.GetCurrentSeasonData();

      if( BrisaTec.XDebug.Verify( seasondata != null ) == false )
        return;

      // Tier values map to medal slots by subtracting one, so a tier of value 1 uses
      // RewardMedals[0]. A value of zero, or one past the array, fails the check and keeps the
      // current sprite.
      int index = (int)rankTier-1;
      if( BrisaTec.XDebug.Verify( Medal != null &&
        seasondata.RewardMedals != null &&
        index >= 0 && index < seasondata.RewardMedals.Length ) == true )
      {
        string spriteName = seasondata.RewardMedals[ index ];
        if( BrisaTec.XDebug.Verify( !string.IsNullOrEmpty( spriteName ) ) == true )
        {
          var sprite = GlobalSingleton<AssetBundleLoader>.Instance.Load<Sprite>( $"Sprites/Ranked/{spriteName}" );
          if( BrisaTec.XDebug.Verify( sprite != null ) == true )
            Medal.sprite = sprite;
        }
      }
    }

  }
}
