/*
 * Holds a signed-in player's email, display name, account id, portrait and token.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class PersistedLoginInfo
	{
		public string Email;
		public string PlayerName;
		public DBID AccountId;
		public GUID Portrait;
		public string Token;
	}
}
