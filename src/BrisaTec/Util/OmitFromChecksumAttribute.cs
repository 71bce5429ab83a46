// Reflective checksums (CRC32.AddObject) skip the member.
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class OmitFromChecksumAttribute : Attribute
{
}
