/*
 * Upgrades card collection data to version 1 by renaming lowercase keys to pascal case. The
 * collection's cards key is renamed, then each value in that renamed dictionary is passed to
 * CardInfoVersioner, which renames its guid and count keys. The V1 nested classes hold the key
 * names as they were before and after that version.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
	public static class CardListVersioner
	{
#region Conversion

		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				// Renames everything to pascal case
				int tryVersion = 1;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					int origVersion = dataVersion;
					// The && stops at the first failure, so card entries are converted only after
					// the rename succeeds; either failing returns false.
					if (!(XDebug.Verify(data.Rename(V1.CardCollectionKey.LowercaseName, V1.CardCollectionKey.PascalCaseName)) &&
						  XDebug.Verify(VersionerUtil.ConvertSubobjectDictionaryValues(origVersion, tryVersion, data, V1.CardCollectionKey.PascalCaseName, CardInfoVersioner.Convert))))
					{
						return false;
					}

					dataVersion = tryVersion;
				}
			}

			return true;
		}

#endregion

#region Versioning Data

		public static class V1
		{
			public static class CardCollectionKey
			{
				public const string LowercaseName = "cards";
				public const string PascalCaseName = "Cards";
			}
		}

#endregion
	}

	public static class CardInfoVersioner
	{
#region Conversion

		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				// CardInfo pascal case renames
				int tryVersion = 1;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					// Both renames must succeed; the count rename is not attempted if the guid
					// rename fails.
					if (!(XDebug.Verify(data.Rename(V1.CardInfoKey.LowercaseGuid, V1.CardInfoKey.PascalCaseGuid)) &&
						  XDebug.Verify(data.Rename(V1.CardInfoKey.LowercaseCount, V1.CardInfoKey.PascalCaseCount))))
					{
						return false;
					}

					dataVersion = tryVersion;
				}
			}

			return true;
		}

#endregion

#region Versioning Data

		public static class V1
		{
			public static class CardInfoKey
			{
				public const string LowercaseGuid = "cardguid";
				public const string PascalCaseGuid = "CardGuid";

				public const string LowercaseCount = "count";
				public const string PascalCaseCount = "Count";
			}
		}

#endregion
	}
}
