/*
 * Names the resolution modes None, PerSegment and PerLine for UI extensions.
 */
using UnityEngine.UI;
using UnityEngine;

namespace UnityEngine.UI.Extensions
{
  public enum ResolutionMode
  {
    None,
    PerSegment,
    PerLine
  }
}
