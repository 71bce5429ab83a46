// Json leaves the member out when it holds its default value.
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class OmitIfDefault : Attribute
{
}
