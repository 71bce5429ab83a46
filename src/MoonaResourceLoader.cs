/*
 * Static helpers that load a Moona object by asset name through the global AssetBundleLoader,
 * logging a warning and returning null when it is not found. They can also play it in 2D or under
 * a parent transform.
 */
using Moona;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class MoonaResourceLoader
	{
		public static MObject LoadFromResource(string name)
		{
			var assetName = name;

			MObject sound = null;
			sound = GlobalSingleton<AssetBundleLoader>.Instance.Load<MObject>(assetName);

			if (sound == null)
			{
				XDebug.LogWarning("Could not load moona resource {0}", assetName);
				return null;
			}

			return sound;
		}
		
		public static MObject PlayFromResource(string name)
		{
			var sound = LoadFromResource(name);
			if (sound != null)
			{
				sound.Play2D();
			}
			return sound;
		}

		public static MObject PlayFromResource(string name, Transform parent)
		{
			var sound = LoadFromResource(name);
			sound?.Play(parent);
			return sound;
		}

	}
}
