/*
 * Helpers that assign a value or compare two values and raise an EventHandler with the property
 * name only when the comparison reports a difference. Each helper returns true when it raised the
 * event.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class PropertyChangedArgs : EventArgs
    {
        public readonly string PropertyName;

        public PropertyChangedArgs(string propertyName)
        {
            this.PropertyName = propertyName;
        }
    }

    public static class PropertyChangedUtil
    {
        /// <summary>
        /// The comparer must return true for equal values. The field is assigned before the handler
        /// runs, so handlers read the new value. The method returns true even when no handler is
        /// attached.
        /// </summary>
        public static bool RaiseIf<T>(object sender, EventHandler<PropertyChangedArgs> handler, ref T field, T value, Func<T, T, bool> comparer, string propertyName)
        {
            if (!comparer(field, value))
            {
                field = value;
                if (handler != null)
                {
                    handler(sender, new PropertyChangedArgs(propertyName));
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Nullable values count as equal when both are null or both hold values equal under the
        /// default comparer. For example, null to 5 raises the event, and 5 to 5 does not.
        /// </summary>
        public static bool RaiseIf<T>(object sender, EventHandler<PropertyChangedArgs> handler, ref T? field, T? value, string propertyName) where T : struct
        {
            bool EqualsOrBothAreNull = 
                (field.HasValue && value.HasValue && EqualityComparer<T>.Default.Equals(field.Value, value.Value)) ||
                (!field.HasValue && !value.HasValue);

            if (!EqualsOrBothAreNull)
            {
                field = value;
                if (handler != null)
                {
                    handler(sender, new PropertyChangedArgs(propertyName));
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Stores nothing: the caller supplies the old and new computed values, and only the
        /// notification is raised.
        /// </summary>
        public static bool RaiseIfComputedChanged<T>(object sender, EventHandler<PropertyChangedArgs> handler, T oldValue, T newValue, Func<T, T, bool> comparer, string propertyName)
        {
            if (!comparer(oldValue, newValue))
            {
                if (handler != null)
                {
                    handler(sender, new PropertyChangedArgs(propertyName));
                }
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
