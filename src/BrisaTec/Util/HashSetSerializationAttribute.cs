using System;

namespace BrisaTec.Ccg
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class HashSetSerializationAttribute : Attribute
    {
        /// <summary>Enum type of the elements; they are written by name whatever the option flags.</summary>
        public Type Enum { get; set; }
    }
}
