/*
 * Groups string constants for main menu states such as authenticating, connecting and logging out.
 * The values are key-like identifiers rather than display text.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	class MainMenuText
	{
		public const string Authenticating =
			"MainMenu_Authenticating";

		public const string Authenticated =
			"MainMenu_Authenticated";

		public const string AuthenticationFailed =
			"MainMenu_AuthFailed";

		public const string Connecting =
			"MainMenu_Connecting";

		public const string Connected =
			"MainMenu_Connected";

		public const string ConnectFailed =
			"MainMenu_ConnectFailed";

		public const string TryAgainLater =
			"MainMenu_TryAgainLater";

		public const string Cancel =
			"Cancel";

		public const string LoggingOut =
			"Menu_LoggingOut";
	}
}
