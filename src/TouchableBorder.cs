/*
 * Draws an outline around this object's RectTransform through an assigned line renderer, redrawing
 * it on enable and on resize, and starts or stops optional particles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
	[RequireComponent(typeof(RectTransform))]
	public class TouchableBorder : MonoBehaviour
	{
		public TouchableBorderLineRenderer Line;
		public ParticleSystem Particles;

		private bool emitParticles;

		public bool EmitParticles
		{
			get { return emitParticles; }
			set
			{
				emitParticles = value;
				if (Particles == null)
					return;
				if (value)
					Particles.Play();
				else
					Particles.Stop();
			}
		}

		protected void OnEnable()
		{
			updateOutline();
		}

		protected void OnRectTransformDimensionsChange()
		{
			updateOutline();
		}

		private void updateOutline()
		{
			if (Line == null)
				return;
			Rect r = GetComponent<RectTransform>().rect;
			// Five points walk the rect clockwise from bottom-left and repeat the start to close
			// the loop, in the rect's local coordinates.
			Line.Points = new List<Vector2>
			{
				new Vector2(r.xMin, r.yMin),
				new Vector2(r.xMin, r.yMax),
				new Vector2(r.xMax, r.yMax),
				new Vector2(r.xMax, r.yMin),
				new Vector2(r.xMin, r.yMin),
			};
		}
	}
}
