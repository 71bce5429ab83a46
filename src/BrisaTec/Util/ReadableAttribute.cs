using System;

namespace BrisaTec.Ccg
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    public sealed class ReadableAttribute : Attribute
    {
        /// <summary>Largest accepted serialized length in characters; 0 means no limit.</summary>
        public int MaxLen { get; set; }
    }
}
