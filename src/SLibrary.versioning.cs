using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
	public static class SLibraryVersioner
	{
		/// <summary>
		/// Moves a pre-version-7 top-level "cards" list under a new "library" object. Returns false
		/// only when that move fails; null data or a version outside the range is left untouched
		/// and counts as success.
		/// </summary>
		public static bool Convert(int dataVersion, int targetVersion, System.Collections.Generic.Dictionary<string, object> data)
		{
			if (data != null)
			{
				// Version 7 converts the 'cards' element to 'library' structure
				int version = 7;
				if (dataVersion < version && targetVersion >= version)
				{
					// Remove old data and place list into new location
					if (!XDebug.Verify(
						data.Remove("cards", out System.Collections.Generic.List<object> cardsData)))
					{
						return false;
					}
					// The old list is reused as is, so {"cards":[...]} becomes
					// {"library":{"cards":[...]}}.
					var cardsEntry = new System.Collections.Generic.Dictionary<string, object>();
					cardsEntry.Add("cards", cardsData);
					// Fails if "library" already exists, after "cards" has already been removed
					// from data.
					if (!XDebug.Verify(
						data.TryAdd("library", cardsEntry)))
					{
						return false;
					}
					dataVersion = version;
				}
			}
			return true;
		}
	}
}
