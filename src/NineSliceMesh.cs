using UnityEngine;

namespace BrisaTec.Ccg
{
	public class NineSliceMesh : MonoBehaviour
	{
		public float Width = 1f;
		public float Height = 1f;

		/// <summary>
		/// Border size in mesh units, and the matching border in UV space.
		/// </summary>
		public float Border = 0.1f;
		public float BorderUV = 0.25f;

		public Vector3[] Vertices { get; private set; }
		public Vector2[] UVs { get; private set; }
		public int[] Triangles { get; private set; }

		/// <summary>
		/// Rebuilds the mesh for the current Width and Height, left-bottom corner at the origin.
		/// </summary>
		public void CreateMesh()
		{
			float border = Mathf.Min(Border, Mathf.Min(Width, Height) * 0.5f);
			float[] xs = { 0f, border, Width - border, Width };
			float[] ys = { 0f, border, Height - border, Height };
			float[] us = { 0f, BorderUV, 1f - BorderUV, 1f };

			Vector3[] vertices = new Vector3[16];
			Vector2[] uvs = new Vector2[16];
			for (int y = 0; y < 4; ++y)
			{
				for (int x = 0; x < 4; ++x)
				{
					vertices[y * 4 + x] = new Vector3(xs[x], ys[y], 0f);
					uvs[y * 4 + x] = new Vector2(us[x], us[y]);
				}
			}

			int[] triangles = new int[9 * 6];
			int t = 0;
			for (int y = 0; y < 3; ++y)
			{
				for (int x = 0; x < 3; ++x)
				{
					int i = y * 4 + x;
					triangles[t++] = i;
					triangles[t++] = i + 4;
					triangles[t++] = i + 5;
					triangles[t++] = i;
					triangles[t++] = i + 5;
					triangles[t++] = i + 1;
				}
			}

			Vertices = vertices;
			UVs = uvs;
			Triangles = triangles;
		}
	}
}
