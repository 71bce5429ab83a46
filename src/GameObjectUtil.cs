using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg
{
	public static class GameObjectUtil
	{
		/// <summary>
		/// Creates the instances of the proxies below gameObject that have none yet, then finds the
		/// first T below it, inactive objects included.
		/// </summary>
		public static T GetComponentInChildrenCreateProxies<T>(this GameObject gameObject) where T : Component
		{
			if (gameObject == null)
				return null;
			T found = gameObject.GetComponentInChildren<T>(true);
			if (found != null)
				return found;

			// Creating an instance adds objects, which may hold further proxies.
			bool created = true;
			while (created)
			{
				created = false;
				foreach (IProxyPrefab proxy in gameObject.GetComponentsInChildren<IProxyPrefab>(true))
				{
					if (!proxy.IsInstantiated && proxy.CreateProxyInstance())
						created = true;
				}
				found = gameObject.GetComponentInChildren<T>(true);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Destroys the object (for a component, its game object) and clears the reference.
		/// </summary>
		public static void SafeDestroy<T>(ref T obj) where T : Object
		{
			if (obj != null)
			{
				Component component = obj as Component;
				if (component != null)
					Object.Destroy(component.gameObject);
				else
					Object.Destroy(obj);
			}
			obj = null;
		}

		public static void SafeDestroyMaterial(ref Material material)
		{
			if (material != null)
				Object.Destroy(material);
			material = null;
		}

		/// <summary>
		/// "Root/Child/Leaf" path of the object in its hierarchy.
		/// </summary>
		public static string HierarchyPath(GameObject gameObject)
		{
			if (gameObject == null)
				return "<null>";
			StringBuilder path = new StringBuilder(gameObject.name);
			for (Transform parent = gameObject.transform.parent; parent != null; parent = parent.parent)
				path.Insert(0, parent.name + "/");
			return path.ToString();
		}

		/// <summary>
		/// Depth-first search below root (root included) for a transform with the name.
		/// </summary>
		public static Transform FindTransform(Transform root, string name)
		{
			if (root == null)
				return null;
			if (root.name == name)
				return root;
			for (int i = 0; i < root.childCount; ++i)
			{
				Transform found = FindTransform(root.GetChild(i), name);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Walks every loaded scene, inactive objects included, for a game object with the name.
		/// </summary>
		public static GameObject SlowFindByNameIncludeInactive(string name)
		{
			List<GameObject> roots = new List<GameObject>();
			for (int i = 0; i < SceneManager.sceneCount; ++i)
			{
				Scene scene = SceneManager.GetSceneAt(i);
				if (!scene.isLoaded)
					continue;
				roots.Clear();
				scene.GetRootGameObjects(roots);
				foreach (GameObject root in roots)
				{
					Transform found = FindTransform(root.transform, name);
					if (found != null)
						return found.gameObject;
				}
			}
			return null;
		}
	}
}
