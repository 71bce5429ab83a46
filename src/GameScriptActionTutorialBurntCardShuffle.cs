using System;
using System.Linq;
using BrisaTec;

namespace BrisaTec.Ccg
{
	// This is for the Shuffle your Library tutorial: moves a burnt card in the
	// current player's library to the end of the library.
	internal class GameScriptActionTutorialBurntCardShuffle : IGameScriptAction
	{
		public GUID CardGuid;

		public void Execute(ref GameScriptContext context)
		{
			SPlayer player = context.SGame.GetPlayer(context.SGame.CurrentPlayerIdx);
			// More than one card is needed, or moving to the end would be meaningless.
			bool foundCard = player != null && player.library.Count() > 1;
			if (XDebug.Verify(foundCard))
			{
				int index = player.library.FindIndex(
					libcard => libcard.BurnState == BurnState.Burned &&
					(!CardGuid.IsValid || libcard.Guid == CardGuid));
				if (XDebug.Verify(index >= 0))
				{
					player.library.MoveCardAt(index, player.library.Count() - 1);
				}
			}
		}

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{}
	} // GameScriptActionTutorialBurntCardShuffle
} // namespace BrisaTec.Ccg
