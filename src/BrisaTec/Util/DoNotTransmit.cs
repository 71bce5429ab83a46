/*
 * Marker attribute with no members, declared outside any namespace, for fields and properties.
 */
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class DoNotTransmit : Attribute
{
}
