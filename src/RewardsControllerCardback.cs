/*
 * Fills a reward display with a cardback. It looks up the cardback record by id and puts the
 * record's id into either the background slot or the trim slot of a fresh DeckCardback, depending
 * on the record's type. It also sets the matching localized label, then passes the template and
 * the Art renderer to CardUtil.
 */
using System;
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;
using TMPro;

namespace BrisaTec.Ccg
{
  public class RewardsControllerCardback : MonoBehaviour
  {
    public Renderer Art;
    public TextMeshProUGUI TextMesh;

    public void SetCardback( GUID cardbackguid )
    {
      if( BrisaTec.XDebug.Verify( Art != null ) == false )
        return;
      var cardBackCardTemplate = new DeckCardback();
      var cardbackdata = MTSingleton< WorldDatabase >.Instance.GetCardbacks().Get( cardbackguid );
      if( BrisaTec.XDebug.Verify( cardbackdata != null ) == true )
      {
        if( cardbackdata.Type == CardbackType.Background )
        {
          cardBackCardTemplate.CardbackBackground = cardbackdata.Guid;
          if( BrisaTec.XDebug.Verify( TextMesh != null ) == true )
            TextMesh.text = Localization.Get( "RewardCardback" );
        }
        else if( cardbackdata.Type == CardbackType.Trim )
        {
          cardBackCardTemplate.CardbackTrim = cardbackdata.Guid;
          if( BrisaTec.XDebug.Verify( TextMesh != null ) == true )
            TextMesh.text = Localization.Get( "RewardCardTrim" );
        }

        // For any other type the template is shown with neither slot set and the label left as it
        // was.
        CardUtil.SetupCardbackRewardDisplay( cardBackCardTemplate, Art );
      }
    }
  }
}
