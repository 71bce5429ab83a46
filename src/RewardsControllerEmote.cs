/*
 * Shows an emote's icon on a renderer. The emote record is looked up by id, its icon texture is
 * loaded, and the texture is set as _MainTex through a material property block, which overrides it
 * on this renderer only.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class RewardsControllerEmote : MonoBehaviour
  {
    public Renderer Art;

    public void SetEmote( GUID emoteguid )
    {
      EmoteData emoteData = MTSingleton<WorldDatabase>.Instance.GetEmote( emoteguid );
      if( BrisaTec.XDebug.Verify( emoteData != null && emoteData.Icon != GUID.Invalid ) == true )
      {
        var tex = CardUtil.LoadTexture( emoteData.Icon );
        if( BrisaTec.XDebug.Verify( tex != null ) == true )
          SetArtTexture( tex );
      }
    }

    public void SetArtTexture( Texture texture )
    {
      if( BrisaTec.XDebug.Verify( Art != null ) == true )
      {
        var block = TempObject.MaterialPropertyBlock;
        Art.GetPropertyBlock( block );
        block.SetTexture( "_MainTex", texture );
        Art.SetPropertyBlock( block );
      }
    }
  }
}
