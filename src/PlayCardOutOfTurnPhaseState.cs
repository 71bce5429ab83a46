using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A window in which the acting player may play one card outside their turn, or decline
	/// (NoActionOutOfTurn).
	/// </summary>
	[Serializable]
	public class PlayCardOutOfTurnPhaseState : BasePhaseState
	{
		/// <summary>
		/// The local player's Skip panel while the window is shown (presentation only).
		/// </summary>
		[NonSerialized]
		[DoNotPersist]
		[DoNotTransmit]
		[OmitFromChecksum]
		public DeclineActionPanel DeclineActionPanel;

		public PlayCardOutOfTurnPhaseState()
		{
		}

		public PlayCardOutOfTurnPhaseState(IID iid, SPlayer actingPlayer)
			: base(iid, GamePhaseT.PlayCardOutOfTurn, actingPlayer)
		{
		}

		public override string Activate(SGame sgame)
		{
			return PlayCardOutOfTurnEffect.ActivatePhaseState(sgame);
		}

		/// <summary>
		/// Running out of time declines the window.
		/// </summary>
		public override string HardClose(SGame sgame, bool isLocalUIAction)
		{
			if (sgame.IsPresentation)
			{
				using (var presentation = Presentation.Build(sgame, "PlayCardOutOfTurnPhaseState.HardClose"))
					PresentPreEndPhaseState(presentation);
			}
			Cancel(sgame);
			return null;
		}

		/// <summary>
		/// The Skip button: the local player declines to play a card.
		/// </summary>
		public void OnClickDeclineButton()
		{
			if (!GameController.IsGameValid)
				return;
			var sgame = GameController.Instance.SGame;
			var splayer = sgame?.GetPlayer(actingPlayerIndex);
			var player = GameController.GetPlayer(actingPlayerIndex);
			if (splayer == null || player == null)
				return;
			GamePerformer.Instance.Perform(player, GameAction.BuildNoActionOutOfTurn(splayer));
		}

		public override PhaseState Clone(SGame sgame)
		{
			var clone = new PlayCardOutOfTurnPhaseState();
			copyTo(clone);
			// The panel belongs to the presented state; copies share it so either can close it.
			clone.DeclineActionPanel = DeclineActionPanel;
			return clone;
		}

		public override void Present(SGame sgame, Presentation presentation, bool isReload = false)
		{
			PlayCardOutOfTurnEffect.Present(sgame, presentation, this, isReload);
		}

		public override void PresentEnd(Presentation presentation)
		{
			if (DeclineActionPanel != null)
			{
				var panel = DeclineActionPanel;
				panel.OnFadeEndAction = () => MonoBehaviourUtil.SafeDestroyGameObject(ref DeclineActionPanel);
				panel.Hide();
			}
		}
	}
}
