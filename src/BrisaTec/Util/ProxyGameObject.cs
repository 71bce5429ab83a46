/*
 * Specializes ProxyPrefabBase for a Transform instance and adds nothing of its own.
 */
using UnityEngine;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	public class ProxyGameObject : ProxyPrefabBase<Transform>
	{
	}
}
