/*
 * Marker attribute with no members, allowed once on any target and inherited.
 */
using System;

namespace Attributes
{
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
	public sealed class NotNull : Attribute
	{
	}
}
