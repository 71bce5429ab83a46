using System;

namespace BrisaTec.Util
{
	public static class Reflection
	{
		/// <summary>
		/// Walks type and its base classes and returns the first one constructed from the given
		/// open generic class (e.g. EvalBinOpBase&lt;long&gt; for typeof(EvalBinOpBase&lt;&gt;)), or null.
		/// </summary>
		public static Type FindAncestorGenericType(Type type, Type genericTypeDefinition)
		{
			if (type == null || genericTypeDefinition == null)
				return null;
			for (Type t = type; t != null; t = t.BaseType)
			{
				if (t.IsGenericType && t.GetGenericTypeDefinition() == genericTypeDefinition)
					return t;
			}
			return null;
		}
	}
}
