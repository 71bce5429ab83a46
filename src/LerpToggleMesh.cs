/*
 * Drives colour through a single MeshRenderer's material, with the transform lerps from the base
 * class. The renderer is found on the object at enable time when it is not assigned.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class LerpToggleMesh : LerpToggleTransformBase
	{
		public MeshRenderer MeshRenderer;

		protected override void OnEnable()
		{
			if (MeshRenderer == null)
				MeshRenderer = GetComponent<MeshRenderer>();
			base.OnEnable();
		}

		protected override Color Color
		{
			get
			{
				// Reads white, and ignores writes, when there is no renderer or material, which
				// also avoids creating a material copy.
				if (MeshRenderer == null || MeshRenderer.sharedMaterial == null)
					return Color.white;
				return MeshRenderer.material.color;
			}
			set
			{
				if (MeshRenderer != null && MeshRenderer.sharedMaterial != null)
					MeshRenderer.material.color = value;
			}
		}
	}
}
