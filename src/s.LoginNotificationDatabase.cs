/*
 * Loads the login notification table from a JSON resource with versioning, then computes a CRC32
 * over the loaded object, logs the count and checksum, and passes both to GameDatabase.Backup. Get
 * logs an error and returns null for an unknown GUID.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class LoginNotificationDatabase : MTSingleton<LoginNotificationDatabase>, ISingleton
	{
		[global::OmitFromChecksum]
		private const string filename = "LoginNotificationDb";
		[System.NonSerialized]
		[global::OmitFromChecksum]
		public uint checksum;

		public System.Collections.Generic.Dictionary<GUID, LoginNotificationData>	byguid = new System.Collections.Generic.Dictionary<GUID, LoginNotificationData>();

		public ISingleton Init()
		{
			return LoadFromResource();
		}

		static public LoginNotificationDatabase LoadFromResource()
		{
			LoginNotificationDatabase result = Json.FromJsonResouceFile<LoginNotificationDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
			result.PostSerialize();
			return result;
		}

		public LoginNotificationData Get(BrisaTec.GUID guid)
		{
			if (byguid.TryGetValue(guid, out LoginNotificationData data))
			{
				return data;
			}
			XDebug.LogError("LoginNotificationDatabase: GUID[{0:X}] not found.", guid.value);
			return null;
		}

		private void PostSerialize()
		{
			// Runs right after loading, so the checksum covers byguid exactly as loaded.
			checksum = BrisaTec.Util.CRC32.AddObject(this, 0, null, null);
			XDebug.Log("LoginNotificationDatabase count: {0}   crc: {1:x}", byguid.Count, checksum);
			GameDatabase.Backup(this, filename, checksum);
		}
	}
}
