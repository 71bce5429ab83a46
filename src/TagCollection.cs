/*
 * A string-set extension reports whether the set contains every tag in a sequence, with null
 * allowed on either side.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public static class TagCollection
	{
		public static bool HasTags( this HashSet<string> collection, IEnumerable<string> tagsToHave )
		{
			// Support null collection and null tagsToHave. Simplifies callers.
			if( collection == null && tagsToHave == null )
				return true;

			// A null collection fails whenever tagsToHave is non-null, even if that sequence is
			// empty. A null or empty tagsToHave passes for any non-null collection.
			if( collection == null )
				return false;

			if( tagsToHave != null )
			{
				foreach( var tag in tagsToHave )
				{
					if( !collection.Contains( tag ) )
						return false;
				}
			}

			return true;
		}
	}
}
