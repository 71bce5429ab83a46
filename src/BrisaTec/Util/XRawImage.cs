/*
 * Extends RawImage so each vertex also carries uv1, its position normalised across the
 * pixel-adjusted rect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util
{
	public class XRawImage : RawImage
	{
		protected XRawImage()
		{
		}

		protected override void OnPopulateMesh(VertexHelper vh)
		{
			base.OnPopulateMesh(vh);
			if (vh.currentVertCount > 0)
			{
				Rect rect = GetPixelAdjustedRect();
				UIVertex vertex = new UIVertex();
				if (rect.width > 0 && rect.height > 0)
				{
					for (int i = 0; i < vh.currentVertCount; ++i)
					{
						vh.PopulateUIVertex(ref vertex, i);
						// With rect x of -50 and width 100, a vertex at x 0 gets uv1.x of 0.5.
						vertex.uv1.x = (vertex.position.x - rect.x) / rect.width;
						vertex.uv1.y = (vertex.position.y - rect.y) / rect.height;
						vh.SetUIVertex(vertex, i);
					}
				}
			}
		}
	}
}
