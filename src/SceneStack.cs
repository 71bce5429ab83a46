using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// One navigation entry: a scene name with an optional subscene and a value.
  /// </summary>
  public class SceneNode
  {
    public SceneNode(string scene, string subscene = null, object value = null)
    {
      Scene = scene;
      SubScene = subscene;
      Value = value;
    }

    public string Scene;
    public string SubScene;
    public object Value;

    public int IntValue
    {
      // Any value that is not a boxed int, including null, reads as 0.
      get { return ( Value == null || !( Value is int ) ) ? 0 : (int)Value; }
    }
  }

  /// <summary>
  /// Scene history, with the newest entry last. Duplicate scenes are allowed.
  /// </summary>
  public class SceneStack
  {
    public void Push( string scene, string subscene = null, object value = null )
    {
      stack.Add( new SceneNode( scene, subscene, value ) );
    }

    // sets the data (subscene) on the most recent instance of scene.
    public void SetSubscene( string scene, string subscene, object value = null )
    {
      for( int ii = stack.Count - 1; ii >= 0; --ii )
      {
        // The comparison is ordinal and case-sensitive; two null names compare equal.
        if( string.Compare( stack[ ii ].Scene, scene ) == 0 )
        {
          stack[ ii ].SubScene = subscene;
          stack[ ii ].Value = value;
          // Only the newest match is updated. If the scene is not present, nothing changes.
          break;
        }
      }
    }

    // removes the specified scene from the stack. 
    public void Remove( string scene )
    {
      // Every occurrence is removed, not just the first. Each pass searches again from the start.
      for( ; ; )
      {
        int index = stack.FindIndex( ii => string.Compare( ii.Scene, scene ) == 0 );
        if( index < 0 )
          break;

        stack.RemoveAt( index );
      }
    }

    public bool IsEmpty()
    {
      return stack.Count == 0;
    }

    /// <summary>
    /// Removes the top of the scene stack and returns its Scene, Subscene, and Data. If
    /// stack is empty then null is returned.
    /// </summary>
    public SceneNode Pop()
    {
      if( stack.Count <= 0 )
        return null;

      SceneNode node = stack[stack.Count-1];
      stack.RemoveAt( stack.Count - 1 );
      return node;
    }

    public void Log()
    {
    }

    private List< SceneNode > stack = new List<SceneNode>();
  }
}
