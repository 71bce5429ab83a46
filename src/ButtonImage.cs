/*
 * An Image that writes each vertex's position relative to the rect, scaled by the preferred size,
 * into uv1. Each frame it also packs Glow, GlowAdd and GlowOffset into the color's RGB, keeping
 * alpha.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ButtonImage : Image 
	{
		public float Glow = 0;
		public float GlowAdd = 0;
		public float GlowOffset = 0;
    
		protected override void Start()
		{
			
		}
		
		protected override void OnPopulateMesh(VertexHelper vh)
		{
			base.OnPopulateMesh(vh);
            
			if (vh.currentVertCount > 0)
			{
				Rect rect = GetPixelAdjustedRect();
				UIVertex vertex = new UIVertex();
				float w = preferredWidth;
				float h = preferredHeight;
            
				if (w > 0 && h > 0)
				{
					float scaleW = 1 / w;
					float scaleH = 1 / h;
					for(int i = 0; i < vh.currentVertCount; i++)
					{
						vh.PopulateUIVertex(ref vertex, i);
						// For example, a vertex 50 px right of rect.x with preferredWidth 100 gets
						// uv1.x 0.5.
						vertex.uv1.x = (vertex.position.x - rect.x) * scaleW;
						vertex.uv1.y = (vertex.position.y - rect.y) * scaleH;
                    
						vh.SetUIVertex(vertex, i);
					}
				}
			}
		}

		void Update()
		{
			if (Camera.main == null) return;
			
			Vector3 p = Camera.main.WorldToViewportPoint(transform.position);
			// This averages viewport x and y, so any GlowOffset set elsewhere is overwritten here
			// each frame.
			GlowOffset = (p.x + p.y) * 0.5f;

			if (color.r != Glow || color.g != GlowAdd || color.b != GlowOffset)
			{
				color = new Color(Glow, GlowAdd, GlowOffset, color.a);
			}
		}
		
		public void ForceUpdate()
		{
			Update();
		}
	}
}
