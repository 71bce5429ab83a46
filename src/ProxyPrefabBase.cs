using UnityEngine;

namespace BrisaTec.Ccg
{
	public abstract class ProxyPrefabBase<T> : MonoBehaviour, IProxyPrefab where T : Component
	{
		/// <summary>
		/// Template the instance is created from.
		/// </summary>
		public GameObject Prefab;

		private T instance;
		private GameObject instanceObject;

		/// <summary>
		/// The instance's T; created on first access when it does not exist yet.
		/// </summary>
		public T Instance
		{
			get
			{
				if (instance == null)
					CreateProxyInstance();
				return instance;
			}
		}

		public bool IsInstantiated
		{
			get { return instance != null; }
		}

		Component IProxyPrefab.ProxyInstance
		{
			get { return Instance; }
		}

		protected virtual void OnEnable()
		{
			if (!IsInstantiated)
				CreateProxyInstance();
		}

		/// <summary>
		/// Instantiates the template under this object unless an instance exists.
		/// </summary>
		public bool CreateProxyInstance()
		{
			if (instance != null)
				return true;
			if (Prefab == null)
			{
				// A template already placed below the proxy serves as the instance.
				T existing = GetComponentInChildren<T>(true);
				if (existing != null && existing.gameObject != gameObject)
				{
					InitializeInstance(existing.gameObject);
					return instance != null;
				}
				return false;
			}

			GameObject created = Instantiate(Prefab, transform, false);
			created.name = Prefab.name;
			InitializeInstance(created);
			return instance != null;
		}

		/// <summary>
		/// Takes proxyInstance as the instance; subclasses apply their settings after calling this.
		/// </summary>
		protected virtual void InitializeInstance(GameObject proxyInstance)
		{
			instanceObject = proxyInstance;
			instance = proxyInstance != null ? proxyInstance.GetComponent<T>() : null;
			if (instance == null && proxyInstance != null)
				instance = proxyInstance.GetComponentInChildren<T>(true);
			XDebug.Verify(instance != null, "{0}: template has no {1}", name, typeof(T).Name);
		}

		public void DestroyInstance()
		{
			if (instanceObject != null)
			{
				if (Application.isPlaying)
					Destroy(instanceObject);
				else
					DestroyImmediate(instanceObject);
			}
			instanceObject = null;
			instance = null;
		}

		/// <summary>
		/// Rebuilds the instance from the template.
		/// </summary>
		public virtual void RefreshProxyInstance()
		{
			DestroyInstance();
			CreateProxyInstance();
		}
	}
}
