/*
 * Tooltip that fades in and out, reports fades through OnFade, can be offset with SetBias and can
 * be destroyed.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
public interface ITooltip
{
  System.Action<bool> OnFade { get; set; }

  void FadeIn();
  void FadeOut();
  void Destroy();
  void SetBias(Vector3 bias);
}
}
