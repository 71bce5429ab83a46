using System;
using System.Collections.Generic;
using System.Reflection;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Handlers registered per Property and value type; Activate passes the new value to the
    /// handlers registered for that property with the same value type. The table keeps each
    /// property's last value and gives it at once to a handler registered later, so a display
    /// (the TopBar's counters) starts from the current amount.
    /// </summary>
    public class PropertyChangeResponseTable
    {
        public delegate void MessageHandler<T>(Property property, T value);

        private readonly Dictionary<Property, List<Delegate>> handlers = new Dictionary<Property, List<Delegate>>();
        private readonly Dictionary<Property, object> lastValues = new Dictionary<Property, object>();

        public void Register<T>(Property property, MessageHandler<T> handler)
        {
            if (!XDebug.Verify(handler != null, XDebug.PG))
            {
                return;
            }
            List<Delegate> list;
            if (!handlers.TryGetValue(property, out list))
            {
                list = new List<Delegate>();
                handlers.Add(property, list);
            }
            list.Add(handler);
            object last;
            if (lastValues.TryGetValue(property, out last) && last is T)
            {
                handler(property, (T)last);
            }
        }

        public void Unregister<T>(Property property, MessageHandler<T> handler)
        {
            List<Delegate> list;
            if (handler != null && handlers.TryGetValue(property, out list))
            {
                list.Remove(handler);
            }
        }

        public void Activate<T>(Property property, T value)
        {
            lastValues[property] = value;
            List<Delegate> list;
            if (!handlers.TryGetValue(property, out list) || list.Count == 0)
            {
                return;
            }
            foreach (Delegate d in list.ToArray())
            {
                var handler = d as MessageHandler<T>;
                if (handler == null)
                {
                    continue;
                }
                var owner = handler.Target as UnityEngine.Object;
                if (!ReferenceEquals(owner, null) && owner == null)
                {
                    list.Remove(d);
                    continue;
                }
                handler(property, value);
            }
        }

        /// <summary>
        /// Passes a property change from the server (PropertyChange_FeCl&lt;T&gt;: its Property and
        /// Value) to the handlers of that property registered for T.
        /// </summary>
        public void Activate(NetMessage message)
        {
            if (message == null)
            {
                return;
            }
            Type type = message.GetType();
            FieldInfo propertyField = type.GetField("Property");
            FieldInfo valueField = type.GetField("Value");
            if (!XDebug.Verify(propertyField != null && propertyField.FieldType == typeof(Property) && valueField != null, "Not a property change message: {0}", message))
            {
                return;
            }
            MethodInfo activate = activateGeneric.MakeGenericMethod(valueField.FieldType);
            activate.Invoke(this, new object[] { propertyField.GetValue(message), valueField.GetValue(message) });
        }

        private static readonly MethodInfo activateGeneric = findActivateGeneric();

        private static MethodInfo findActivateGeneric()
        {
            foreach (MethodInfo m in typeof(PropertyChangeResponseTable).GetMethods())
            {
                if (m.Name == "Activate" && m.IsGenericMethodDefinition)
                {
                    return m;
                }
            }
            return null;
        }
    }
}
