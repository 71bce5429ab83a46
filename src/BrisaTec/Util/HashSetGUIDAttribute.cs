/*
 * Marker attribute with no members, allowed once on a field or property.
 */
using System;

namespace BrisaTec.Ccg
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class HashSetGUIDAttribute : Attribute
    {
    }
}
