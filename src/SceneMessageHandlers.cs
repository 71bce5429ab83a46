/*
 * Registers message handlers with the client controller for a scene and records each pair. When
 * the scene singleton is destroyed, OnDestroy unregisters every pair still recorded, so handlers
 * do not outlive the scene.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg {
  public class SceneMessageHandlers : BrisaTec.Util.SceneSingleton<SceneMessageHandlers>
  {
    private class RegisteredMessageHandler
    {
      public RegisteredMessageHandler( EMessage emessage, MessageResponseTable.MessageHandler handler )
      {
        EMessage = emessage;
        Handler = handler;
      }
      public EMessage EMessage;
      public MessageResponseTable.MessageHandler Handler;
    }

    private readonly List<RegisteredMessageHandler> RegisteredHandlers = new List< RegisteredMessageHandler >();

    /// <summary>
    /// Registering the same pair twice records two entries, and one Unregister call drops both from
    /// the list.
    /// </summary>
    public void RegisterMessageHandler( EMessage emessage, MessageResponseTable.MessageHandler handler )
    {
      RegisteredHandlers.Add( new RegisteredMessageHandler( emessage, handler ) );
      GlobalSingleton<ClientController>.Instance.MessageHandler.Register( emessage, handler );
    }

    public void UnregisterMessageHandler( EMessage emessage, MessageResponseTable.MessageHandler handler )
    {
      // The index only advances when nothing was removed, because RemoveAt shifts the next entry
      // into the current slot.
      for( int ii = 0; ii < RegisteredHandlers.Count; )
      {
        var regd = RegisteredHandlers[ ii ];
        if( regd.EMessage == emessage && regd.Handler == handler )
          RegisteredHandlers.RemoveAt( ii );
        else
          ++ii;
      }
      GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister( emessage, handler );
    }

    public override void OnDestroy()
    {
      foreach( RegisteredMessageHandler regd in RegisteredHandlers )
      {
        GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister( regd.EMessage, regd.Handler );
      }
      // Cleared after the loop rather than inside it, since changing a list during foreach throws.
      RegisteredHandlers.Clear();
      base.OnDestroy();
    }
  }

}
