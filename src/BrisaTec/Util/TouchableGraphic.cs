using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util
{
	public class TouchableGraphic : Graphic
	{
		private bool visible;

		/// <summary>
		/// Draws the touch area as a plain rectangle when visible; otherwise it only takes hits.
		/// </summary>
		public void SetVisible(bool value)
		{
			visible = value;
			SetVerticesDirty();
		}

		protected override void OnPopulateMesh(VertexHelper vh)
		{
			vh.Clear();
			if (!visible)
				return;
			Rect r = rectTransform.rect;
			Color32 c = color;
			vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector2.zero);
			vh.AddVert(new Vector3(r.xMin, r.yMax), c, Vector2.up);
			vh.AddVert(new Vector3(r.xMax, r.yMax), c, Vector2.one);
			vh.AddVert(new Vector3(r.xMax, r.yMin), c, Vector2.right);
			vh.AddTriangle(0, 1, 2);
			vh.AddTriangle(2, 3, 0);
		}
	}
}
