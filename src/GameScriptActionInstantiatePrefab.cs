/*
 * Loads a prefab through the asset bundle loader when Execute runs, then instantiates it inside a
 * presentation sequence callback. It can place the copy under a parent found by name, rename it,
 * and record it in the context's key-value store under that name.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class GameScriptActionInstantiatePrefab : IGameScriptAction
	{
		public string PrefabPath;
		public string ParentTransformName;
		public bool WorldPositionStays;
		public string ObjectName;
		public string ObjectTag;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{}

		public void Execute(ref GameScriptContext context)
		{
			if (!context.Presentation.IsActive) return; 

			Object prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<Object>(PrefabPath);
			if (!XDebug.Verify(prefab != null)) return;

			// The callback captures this variable. It stays null, which puts the object at the
			// scene root, when no parent name is set or the search fails.
			Transform parent = null;

			Dictionary<string, object> keyValueStore = context.KeyValueStore;
			context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
			{
				if (!string.IsNullOrEmpty(ParentTransformName))
				{
					GameObject parentGO = GameObjectUtil.SlowFindByNameIncludeInactive(ParentTransformName);
					if (XDebug.Verify(parentGO != null))
					{
						parent = parentGO.transform;
					}
				}

				Object go = Object.Instantiate(prefab, parent, WorldPositionStays);
				if (!string.IsNullOrEmpty(ObjectName))
				{
					go.name = ObjectName;
					if (keyValueStore != null)
					{
						keyValueStore[ObjectName] = go;
					}
				}
			});
		}
	}
} // namespace BrisaTec.Ccg
