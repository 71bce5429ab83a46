// Proxy that instantiates any template object; Instance is the created object's transform.
using UnityEngine;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	public class ProxyGameObject : ProxyPrefabBase<Transform>
	{
	}
}
