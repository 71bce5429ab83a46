/*
 * Exposes a mutable list of GameObjects that an implementing object keeps as links.
 */
namespace BrisaTec.Util
{
  using System.Collections.Generic;
  using UnityEngine;

  public interface ILinkedChildren
  {
    List<GameObject> Links { get; }
  }
}
