/*
 * Holds plain data records for card art, art framing and intro layout. FramingData resolves its
 * art entry through ArtDatabase and turns a framing window, given in the art's full-size
 * coordinates, into a normalized texture rectangle for the requested aspect ratio.
 */
using System;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ArtData {
        public GUID Guid;
        public string name;
        public string artist;
        public string file;
        public float fullw;
        public float fullh;
    }

    public class FramingData {
        public GUID Guid;
        public string name;
        public string art;
        public float x;
        public float y;
        public float w;
        //we can use the aspect ratio to generate the aspect ratio's complement, but it could be too wide,too.
        public Rect GetUVRect(Texture tex, float aspectRatio = 1) {
            float texWidth = 0;
            float texHeight = 0;
            var artData = ArtDatabase.Instance.GetArtData(art);
            if(artData != null) {
                texWidth = artData.fullw > 0 ? artData.fullw : artData.fullh > 0 ? XMath.GetPowerOfTwoCeiling(artData.fullh) : 0;
                texHeight = artData.fullh > 0 ? artData.fullh : artData.fullw > 0 ? XMath.GetPowerOfTwoCeiling(artData.fullw) : 0;
            }
            if(texWidth <=0 || texHeight <= 0)
            {
                XDebug.LogWarning("Art data error on {0}: missing full width or height (possible streching).", art);
                texWidth = texWidth > 0 ? texWidth : tex.width;
                texHeight = texHeight > 0 ? texHeight : tex.height;
            }

            var texx = x;
            var texy = y;
            var texw = w;
            float texh;
            // Ratios at or below 0.01 are treated as 1 here, which avoids dividing by zero.
            float aspectInverse = aspectRatio > 0.01f ? 1/aspectRatio : 1;
            if(texw == 0)
            {
                //compute width based on artwork's white padding
                var minw = texWidth - texx;
                var minh = Mathf.Ceil((texHeight - texy) / aspectInverse);
                texw = Mathf.Min(minw,minh);
                texh = XMath.Abs(texw) * aspectInverse;
            }
            else if(aspectRatio < 0.01f)
            {
                texh = texHeight;
            }
            else
            {
                texh = XMath.Abs(texw) * aspectInverse;
            }

            // The V coordinate is flipped, because y is measured from the top while texture
            // coordinates start at the bottom.
            return new Rect(texx / texWidth, (1f - ((texy + texh) / texHeight)),  texw / texWidth, texh / texHeight);
        }
    }

    public class IntroData {
        public GUID Portrait;
        public GUID IntroLeft;
        public GUID IntroRight;
        public bool FlipLeft;
        public bool FlipRight;
        public Vector2 Scale;
        public Vector2 LeftOffs;
        public Vector2 RightOffs;
    }

}
