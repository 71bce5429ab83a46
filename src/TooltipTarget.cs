/*
 * Scene singleton holding the transforms used as tooltip parent and target.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class TooltipTarget : SceneSingleton<TooltipTarget>
  {
    public Transform    tooltipParent;
    public Transform    tooltipTransform;
  }
}
