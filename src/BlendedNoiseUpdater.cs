/*
 * Animates a two-texture blend by raising _T from 0 to 1 at BlendSpeed per second. At 1 it resets,
 * gives the first texture the second's offset and picks a new random offset for the second. All
 * values go through a material property block, so the shared material is not changed. Runs in edit
 * mode as well.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	[ExecuteInEditMode]
	public class BlendedNoiseUpdater : MonoBehaviour
	{
		public float BlendSpeed = 0.75f;
		public float MinDistance = 0.1f;
		public Renderer Renderer;

		static readonly int shaderProp_Tex1 = Shader.PropertyToID("_Tex1");
		static readonly int shaderProp_Tex2 = Shader.PropertyToID("_Tex2");
		static readonly int shaderProp_Tex1ST = Shader.PropertyToID("_Tex1_ST");
		static readonly int shaderProp_Tex2ST = Shader.PropertyToID("_Tex2_ST");
		static readonly int shaderProp_T = Shader.PropertyToID("_T");
		Vector2[] textureOffets = new Vector2[2];

		float t;
		void Start()
		{
			generateNewOffset(shaderProp_Tex1, shaderProp_Tex1ST, ref textureOffets[0]);
			generateNewOffset(shaderProp_Tex2, shaderProp_Tex2ST, ref textureOffets[1]);

			t = 0f;
			if (Renderer != null)
			{
				MaterialPropertyBlock propBlock = Util.TempObject.MaterialPropertyBlock;
				Renderer.GetPropertyBlock(propBlock);
				propBlock.SetFloat(shaderProp_T, t);
				Renderer.SetPropertyBlock(propBlock);
			}
		}

		void Update()
		{
			// Example: BlendSpeed 0.75 gives one cycle about every 1.33 s.
			t += BlendSpeed * Time.deltaTime;
			if (t >= 1f)
			{
				t = 0f;
				// Tex1 takes over Tex2's offset before Tex2 receives a new one.
				textureOffets[0] = textureOffets[1];

				setTextureOffset(shaderProp_Tex1, shaderProp_Tex1ST, textureOffets[0]);

				generateNewOffset(shaderProp_Tex2, shaderProp_Tex2ST, ref textureOffets[1]);
			}

			if (Renderer != null)
			{
				MaterialPropertyBlock propBlock = Util.TempObject.MaterialPropertyBlock;
				Renderer.GetPropertyBlock(propBlock);
				propBlock.SetFloat(shaderProp_T, t);
				Renderer.SetPropertyBlock(propBlock);
			}
		}

		/// <summary>
		/// Makes up to three random tries for an offset whose distance from the previous one lies
		/// strictly between MinDistance and 1 − MinDistance. If none passes, the third try is kept
		/// anyway. MinDistance is first clamped to 0–0.5, since above 0.5 that range is empty.
		/// Example: MinDistance 0.1 accepts distances between 0.1 and 0.9.
		/// </summary>
		void generateNewOffset(int texProperty, int texSTProperty, ref Vector2 textureOffset)
		{
			MinDistance = Mathf.Clamp(MinDistance, 0f, 0.5f);
			Vector2 prev = textureOffset;
			Vector2 cur = Vector2.zero;
			for (int i = 0; i < 3; ++i)
			{
				cur = new Vector2(Random.Range(0f, 1f), Random.Range(0f, 1f));
				float dist = Vector2.Distance(prev, cur);
				if (dist > MinDistance && dist < (1 - MinDistance))
				{
					break;
				}
			}
			textureOffset = cur;

			setTextureOffset(texProperty, texSTProperty, textureOffset);
		}

		void setTextureOffset(int texProperty, int texSTProperty, Vector2 textureOffset)
		{
			if (Renderer != null)
			{
				// Keeps the material's tiling scale and replaces only the offset, packed as
				// (scale.x, scale.y, offset.x, offset.y) in the _ST vector.
				Vector2 scale = Renderer.sharedMaterial.GetTextureScale(texProperty);
				MaterialPropertyBlock propBlock = Util.TempObject.MaterialPropertyBlock;
				Renderer.GetPropertyBlock(propBlock);
				propBlock.SetVector(texSTProperty, new Vector4(scale.x, scale.y, textureOffset.x, textureOffset.y));
				Renderer.SetPropertyBlock(propBlock);
			}
		}
	}
}
