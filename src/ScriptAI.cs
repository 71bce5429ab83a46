/*
 * Lets a subclass script an AI player on top of the base AI. Each Think asks the subclass for an
 * action. An Invalid action hands control back to the base Think, while any other action is kept
 * and then picked in ChooseAction. Scripted thinking is throttled to once every three seconds.
 */
using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public abstract class ScriptAI : SAI2
	{
		SGame sgame;

		protected int PlayerIndex;

		GameAction ScriptedAction;
		readonly TimeSpan ScriptedThinkTimeInterval = TimeSpan.FromSeconds(3);
		DateTime NextScriptedThinkTime;

		public ScriptAI(AIData aiData, SGame sgame, int playerIndex, ulong rngseed)
			: base(aiData, sgame, playerIndex, rngseed, null)
		{
			this.sgame = sgame;
			this.PlayerIndex = playerIndex;
			
			this.NextScriptedThinkTime = DateTime.UtcNow + ScriptedThinkTimeInterval;
		}

		public override void Init(AIData _aiData, SGame _gs, int _me, SAILongTermMemory longtermMemory)
		{
			sgame = _gs;
			this.PlayerIndex = _me;
			base.Init(_aiData, _gs, _me, longtermMemory);
		}

		protected override bool Think()
		{
			this.ScriptedAction = Think(this.sgame);
			if (ScriptedAction.type == GameAction.Type.Invalid)
			{
				return base.Think();
			}
			// Until the interval has passed this returns true; after that the timer restarts and
			// false is returned.
			if (NextScriptedThinkTime > DateTime.UtcNow)
			{
				return true;
			}
			this.NextScriptedThinkTime = DateTime.UtcNow + ScriptedThinkTimeInterval;
			return false;
		}

		protected override bool ChooseAction()
		{
			if (this.ScriptedAction.type != GameAction.Type.Invalid)
			{
				this.bestAction = this.ScriptedAction;
				return true;
			}
			return base.ChooseAction();
		}

        protected abstract GameAction Think(SGame sgame);
    }
}
