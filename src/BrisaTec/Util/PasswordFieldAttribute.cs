using System;

namespace BrisaTec.Ccg
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class PasswordFieldAttribute : Attribute
    {
        /// <summary>Text written in place of a non-empty masked value.</summary>
        public const string Mask = "********";
    }
}
