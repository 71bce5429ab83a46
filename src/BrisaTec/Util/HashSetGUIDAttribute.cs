// Marks a HashSet<GUID> member, which Json writes as an array of GUID strings.
using System;

namespace BrisaTec.Ccg
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class HashSetGUIDAttribute : Attribute
    {
    }
}
