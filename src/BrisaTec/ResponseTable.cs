using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec
{
    /// <summary>
    /// A request is sent with a token from this table; the reply carries the same token and goes to
    /// the callback registered for it. A registration is used once: a callback that wants further
    /// replies under the same token registers again. Callbacks of a MonoBehaviour destroyed in the
    /// meantime are dropped.
    /// </summary>
    public class ResponseTable
    {
        /// <summary>
        /// Handed to the callback with the reply. A callback that has fully dealt with the message
        /// (e.g. shown its own error) marks it handled so the default handlers skip it.
        /// </summary>
        public class CallbackContext
        {
            public ulong Token { get; private set; }
            public bool IsMessageHandled { get; private set; }

            public CallbackContext(ulong token)
            {
                Token = token;
            }

            public void MarkMessageHandled()
            {
                IsMessageHandled = true;
            }
        }

        private class Entry
        {
            public MonoBehaviour Owner;
            public bool HasOwner;
            public Action<NetMessage, CallbackContext> Callback;
        }

        private readonly Dictionary<ulong, Entry> entries = new Dictionary<ulong, Entry>();
        private ulong lastToken;

        /// <summary>A new token, never 0 (0 marks unsolicited messages).</summary>
        public ulong GetToken()
        {
            ++lastToken;
            if (lastToken == 0)
            {
                ++lastToken;
            }
            return lastToken;
        }

        public ulong Register(MonoBehaviour behaviour, Action<NetMessage, CallbackContext> callback)
        {
            ulong token = GetToken();
            Register(behaviour, token, callback);
            return token;
        }

        /// <summary>Registers (or replaces) the callback for a token got from GetToken.</summary>
        public void Register(MonoBehaviour behaviour, ulong token, Action<NetMessage, CallbackContext> callback)
        {
            if (!XDebug.Verify(token != 0 && callback != null, XDebug.PG))
            {
                return;
            }
            entries[token] = new Entry
            {
                Owner = behaviour,
                HasOwner = !ReferenceEquals(behaviour, null),
                Callback = callback,
            };
        }

        public void Unregister(ulong token)
        {
            entries.Remove(token);
        }

        public bool IsRegistered(ulong token)
        {
            return entries.ContainsKey(token);
        }

        /// <summary>
        /// Calls the callback registered for message.Token and removes the registration.
        /// handled tells whether the callback marked the message handled. Returns an error text
        /// when no live callback was found, else null.
        /// </summary>
        public string Activate(NetMessage message, out bool handled)
        {
            handled = false;
            if (message == null)
            {
                return "ResponseTable.Activate: null message";
            }
            Entry entry;
            if (!entries.TryGetValue(message.Token, out entry))
            {
                return string.Format("ResponseTable: no handler for token {0} ({1})", message.Token, message.EMessage);
            }
            entries.Remove(message.Token);

            // Unity's == tells a destroyed MonoBehaviour from a live one.
            if (entry.HasOwner && entry.Owner == null)
            {
                return string.Format("ResponseTable: handler owner for token {0} ({1}) was destroyed", message.Token, message.EMessage);
            }

            var context = new CallbackContext(message.Token);
            entry.Callback(message, context);
            handled = context.IsMessageHandled;
            return null;
        }

        public void Clear()
        {
            entries.Clear();
        }
    }
}
