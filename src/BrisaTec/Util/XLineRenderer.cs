/*
 * Turns a list of points into a flat strip of vertex pairs, a fixed width apart and offset in the
 * XY plane. AddVertices collects the points, Build rewrites Strip from them, and ClearVertices
 * empties both.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Util
{
	public class XLineRenderer : MonoBehaviour
	{
		public bool Closed;
		public float Width = 1f;

		private readonly List<Vector3> vertices = new List<Vector3>();

		/// <summary>
		/// Strip vertices made by the last Build: two per point, offset half the width either side.
		/// </summary>
		public List<Vector3> Strip { get; } = new List<Vector3>();

		public void ClearVertices()
		{
			vertices.Clear();
			Strip.Clear();
		}

		public void AddVertices(IEnumerable<Vector3> points)
		{
			vertices.AddRange(points);
		}

		public void Build()
		{
			Strip.Clear();
			int count = vertices.Count;
			if (count < 2)
				return;
			float half = Width * 0.5f;
			// A closed line repeats the first point at the end, so four points yield five pairs.
			int points = Closed ? count + 1 : count;
			for (int i = 0; i < points; ++i)
			{
				Vector3 current = vertices[i % count];
				// At the ends of an open line the point stands in for the missing neighbour, so
				// the direction there comes from one segment only.
				Vector3 prev = (i > 0 || Closed) ? vertices[(i - 1 + count) % count] : current;
				Vector3 next = (i < count - 1 || Closed) ? vertices[(i + 1) % count] : current;
				Vector3 direction = (next - prev).normalized;
				// Rotating the direction 90 degrees about Z gives the side offset. A direction
				// along Z, or equal neighbours, gives a zero offset.
				Vector3 normal = new Vector3(-direction.y, direction.x, 0f) * half;
				Strip.Add(current + normal);
				Strip.Add(current - normal);
			}
		}
	}
}
