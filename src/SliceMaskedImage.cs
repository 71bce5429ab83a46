using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class SliceMaskedImage : Image
	{
		private static readonly int BackTexID = Shader.PropertyToID("_BackTex");

		private Material materialInstance;

		/// <summary>
		/// Shows texture through a copy of baseMaterial, framed for the art guid (when valid) at the
		/// inverse aspect ratio.
		/// </summary>
		public void SetTexture(Texture2D texture, GUID art, Material baseMaterial, float inverseAspectRatio = 1f)
		{
			if (materialInstance != null)
				Destroy(materialInstance);
			Material source = baseMaterial != null ? baseMaterial : material;
			materialInstance = source != null ? new Material(source) : null;
			if (materialInstance == null)
				return;
			if (art != GUID.Invalid && texture != null)
				ArtDatabase.Instance.SetMaterialTextureOffsetScale(BackTexID, materialInstance, texture, art, inverseAspectRatio);
			else
				materialInstance.SetTexture(BackTexID, texture);
			material = materialInstance;
		}

		protected override void OnDestroy()
		{
			if (materialInstance != null)
				Destroy(materialInstance);
			materialInstance = null;
			base.OnDestroy();
		}
	}
}
