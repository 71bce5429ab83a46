using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Handlers registered per message id; Activate calls every handler of the message's id in
    /// registration order. A handler may register or unregister handlers while being called.
    /// </summary>
    public class MessageResponseTable
    {
        public delegate void MessageHandler(NetMessage message);

        private readonly Dictionary<EMessage, List<MessageHandler>> handlers = new Dictionary<EMessage, List<MessageHandler>>();

        public void Register(EMessage emessage, MessageHandler handler)
        {
            if (!XDebug.Verify(handler != null, XDebug.PG))
            {
                return;
            }
            List<MessageHandler> list;
            if (!handlers.TryGetValue(emessage, out list))
            {
                list = new List<MessageHandler>();
                handlers.Add(emessage, list);
            }
            list.Add(handler);
        }

        /// <summary>Removes one registration equal to handler (same method and target).</summary>
        public void Unregister(EMessage emessage, MessageHandler handler)
        {
            List<MessageHandler> list;
            if (handler != null && handlers.TryGetValue(emessage, out list))
            {
                list.Remove(handler);
            }
        }

        /// <summary>Calls the handlers of message.EMessage; returns whether there was any.</summary>
        public bool Activate(NetMessage message)
        {
            List<MessageHandler> list;
            if (message == null || !handlers.TryGetValue(message.EMessage, out list) || list.Count == 0)
            {
                return false;
            }
            bool any = false;
            foreach (MessageHandler handler in list.ToArray())
            {
                // Handlers of destroyed Unity objects are dropped instead of called.
                var owner = handler.Target as UnityEngine.Object;
                if (!ReferenceEquals(owner, null) && owner == null)
                {
                    list.Remove(handler);
                    continue;
                }
                handler(message);
                any = true;
            }
            return any;
        }

        public void Clear()
        {
            handlers.Clear();
        }
    }
}
