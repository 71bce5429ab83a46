/*
 * Replaces the flair shown in Container. Any earlier instance is destroyed first. The flair
 * record's prefab path is then loaded from asset bundles and instantiated under the container, but
 * only when it resolves to a GameObject.
 */
using System;
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class RewardsControllerPortraitFlair : MonoBehaviour
  {
    public RectTransform Container;

    GameObject prefabInstance;

    public void SetPortraitFlair( GUID rewardguid )
    {
      GameObjectUtil.SafeDestroy( ref prefabInstance );
      var portraitflair = MTSingleton< WorldDatabase >.Instance.GetPortraitFlair( rewardguid );
      if( portraitflair != null && !string.IsNullOrEmpty(portraitflair.Prefab))
      {
        UnityEngine.Object obj = GlobalSingleton< AssetBundleLoader >.Instance.Load<UnityEngine.Object>( portraitflair.Prefab );
        if( obj is GameObject )
        {
          GameObject prefab = obj as GameObject;
          prefabInstance = Instantiate( prefab, Container.transform );
        }
      }
    }
  }
}
