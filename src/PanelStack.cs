/*
 * Keeps an ordered list of panel entries, each a panel id with an optional attached value, and
 * treats the end of the list as the top. Lookups scan from the bottom (first match) or from the
 * top (last match). So when a panel appears more than once, GetValue and SetValue act on its
 * topmost entry, while InsertBefore and Contains look at the bottommost one. A failed search
 * returns EPanel.None, null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class PanelStack
  {
    private struct Node
    {
      public Node( EPanel panel, object Value )
      {
        Panel = panel;
        this.Value = Value;
      }

      public EPanel Panel;
      public object Value;
    }
    
    public bool Empty 
    { 
      get{ return stack.Count <= 0; }
    }

    public EPanel Top
    {
      // Throws when the list is empty, so callers must check Empty first.
      get { return stack[ stack.Count - 1 ].Panel; }
    }

    public EPanel GetBottommost( Predicate< EPanel > pred )
    {
      int index = stack.FindIndex( node => pred( node.Panel ) );
      if( index < 0 )
        return EPanel.None;
      
      return stack[ index ].Panel;
    }
    
    public EPanel GetTopmost( Predicate< EPanel > pred )
    {
      int index = stack.FindLastIndex( node => pred( node.Panel ) );
      if( index < 0 )
        return EPanel.None;
      
      return stack[ index ].Panel;
    }
    
    public bool Contains( EPanel panel )
    {
      return stack.FindIndex( ii => ii.Panel == panel ) >= 0;
    }
    
    public object GetValue( EPanel panel )
    {
      var index = stack.FindLastIndex( ii => ii.Panel == panel );
      if( index < 0 )
        return null;

      return stack[index].Value;
    }

    public bool SetValue( EPanel panel, object value )
    {
      var index = stack.FindLastIndex( ii => ii.Panel == panel );
      if( index < 0 )
        return false;

      // Node is a struct, so the list indexer returns a copy; the entry has to be replaced whole,
      // or the new value would be lost.
      stack[ index ] = new Node( stack[ index ].Panel, value );
      return true;
    }

    public void InsertBefore( EPanel beforePanel, EPanel panel, object value = null )
    {
      int index = stack.FindIndex( ii => ii.Panel == beforePanel );
      if( index >= 0 )
        stack.Insert( index, new Node( panel, value ) );
      else
        stack.Add( new Node( panel, value ) );
    }

    public void Add( EPanel panel, object value = null )
    {
      stack.Add( new Node( panel, value ) );
    }

    public bool Remove( EPanel panel )
    {
      // Removes every entry for the panel, not just the top one.
      return stack.RemoveAll( ii => ii.Panel == panel ) > 0;
    }

    public void Clear()
    {
      stack.Clear();
    }


    private List< Node > stack = new List<Node>();
  }
}
