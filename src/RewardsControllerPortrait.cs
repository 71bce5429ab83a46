/*
 * Loads a portrait texture by id and sets it as the Art renderer's _MainTex through a material
 * property block. If the texture or the renderer is missing, the art is left unchanged.
 */
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class RewardsControllerPortrait : MonoBehaviour
  {
    public Renderer Art;

    public void SetPortrait( GUID portraitguid )
    {
      var texture = CardUtil.LoadTexture( portraitguid );
      if( BrisaTec.XDebug.Verify( texture != null ) == true )
        SetArtTexture( texture );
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
