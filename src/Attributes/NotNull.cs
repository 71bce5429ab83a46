// Declares that a member is meant never to yield null.
using System;

namespace Attributes
{
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
	public sealed class NotNull : Attribute
	{
	}
}
