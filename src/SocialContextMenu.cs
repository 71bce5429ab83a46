/*
 * Specializes the generic context menu for DBID items, adding no members of its own.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
  public class SocialContextMenu : ContextMenu<DBID>
  {
  }
}
