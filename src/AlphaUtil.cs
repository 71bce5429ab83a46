/*
 * Sets alpha on TextMeshPro text, canvas groups, Typogenic text and renderers. Renderer changes go
 * through a shared MaterialPropertyBlock, so the material asset itself is left unchanged.
 */
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public static class AlphaUtil
	{
		public static readonly int ColorId = Shader.PropertyToID("_Color");
		public static readonly int GlobalMultiplierColorId = Shader.PropertyToID("_GlobalMultiplierColor");
		public static readonly int GlobalMultiplierAlphaId = Shader.PropertyToID("_GlobalMultiplierAlpha");

		public static void SetAlpha(TextMeshPro text, float alpha)
		{
			if (text != null)
			{
				text.alpha = alpha;
			}
		}

		public static void SetAlpha(CanvasGroup canvasGroup, float alpha)
		{
			canvasGroup.alpha = alpha;
		}

		public static void SetAlpha(Renderer renderer, float alpha)
		{
			setAlphaForColorProperty(renderer, ColorId, alpha);
		}

		/// <summary>
		/// Changes only the top-left color's alpha.
		/// </summary>
		public static void SetTypogenicAlphaNoOutlines(TypogenicText typogenicText, float alpha)
		{
			var color = typogenicText.ColorTopLeft;
			color.a = alpha;
			typogenicText.ColorTopLeft = color;
		}

		public static void SetTypogenicMultiplierColorAlpha(MeshRenderer meshRenderer, float alpha)
		{
			setAlphaForColorProperty(meshRenderer, GlobalMultiplierColorId, alpha);
		}		

		/// <summary>
		/// Writes a float alpha, keeping the other values already read back into the block.
		/// </summary>
		public static void SetTypogenicMultiplierAlpha(MeshRenderer meshRenderer, float alpha)
		{
			var block = TempObject.MaterialPropertyBlock;			
			meshRenderer.GetPropertyBlock(block);
			block.SetFloat(GlobalMultiplierAlphaId, alpha);
			meshRenderer.SetPropertyBlock(block);
		}

		/// <summary>
		/// Takes the color from the renderer's property block. When the block holds a zero vector,
		/// meaning no override or transparent black, it falls back to the shared material's color.
		/// It then writes back the color with only alpha changed.
		/// </summary>
		private static void setAlphaForColorProperty(Renderer renderer, int propertyId, float alpha)
		{
			if (renderer == null)
			{
				return;
			}

			var block = TempObject.MaterialPropertyBlock;
			renderer.GetPropertyBlock(block);

			Color color;
			var v4 = block.GetVector(propertyId);
			if (v4 != Vector4.zero)
			{
				color = (Color)v4;
			}
			else
			{
				color = renderer.sharedMaterial.GetColor(propertyId);
			}

			color.a = alpha;
			block.SetColor(propertyId, color);

			renderer.SetPropertyBlock(block);
		}
	}
}
