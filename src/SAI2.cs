using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The standard computer opponent. Each Think step takes one legal candidate action of the
	/// AI player, applies it to a validation copy of the game (GameSimulator.ValidateAction, so
	/// illegal candidates are rejected by the rules themselves) and scores the result with
	/// EvalScore, looking a few of its own follow-up actions ahead; ChooseAction takes the best.
	/// Ending the turn is always among the candidates, so a choice always exists.
	/// </summary>
	public class SAI2 : SAIBase
	{
		protected struct Candidate
		{
			public GameAction action;
			public int playerIndex;
			public uint weight;
			public float scoreModifier;
			public bool evaluated;
			public bool valid;
			public float score;
		}

		/// <summary>
		/// Follow-up actions sampled per candidate and per extra ply.
		/// </summary>
		protected const int FollowUpSamples = 6;

		protected SGame rootGame;
		protected IRng rng;
		protected readonly List<Candidate> candidates = new List<Candidate>();
		protected float rootScore;
		protected int bestIndex = -1;
		readonly HashSet<uint> seenStates = new HashSet<uint>();
		int nextCandidate;
		bool listed;
		Evaluator evaluator;

		public SAI2(AIData aiData, SGame gs, int me, ulong rngseed, SAILongTermMemory longtermMemory)
			: base(aiData, gs, me, longtermMemory)
		{
			rng = new Rng((uint)(rngseed ^ (rngseed >> 32)));
			reset(gs);
		}

		public override void Init(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory)
		{
			base.Init(aiData, gs, me, longtermMemory);
			reset(gs);
		}

		public override void Clear()
		{
			base.Clear();
			reset(rootGame);
		}

		void reset(SGame gs)
		{
			rootGame = gs;
			candidates.Clear();
			seenStates.Clear();
			nextCandidate = 0;
			listed = false;
			bestIndex = -1;
			bestScore = float.MinValue;
			evaluator = new Evaluator(this);
		}

		/// <summary>
		/// One unit of work: the first call lists the candidates, every later one evaluates the
		/// next candidate. Returns false once nothing is left to evaluate.
		/// </summary>
		protected override bool Think()
		{
			if (rootGame == null || !rootGame.IsGameOn)
				return false;

			if (!listed)
			{
				listed = true;
				rootScore = EvalScore(rootGame, me);
				collectActions(rootGame, candidates);
				// Evaluation order is shuffled so that, under a tight time budget, no action kind
				// is always left out.
				shuffle(candidates);
				turnsConsidered[0]++;
				return candidates.Count > 0;
			}

			if (nextCandidate >= candidates.Count)
				return false;

			int index = nextCandidate++;
			var candidate = candidates[index];
			candidate.score = evaluateCandidate(candidate, out candidate.valid);
			candidate.evaluated = true;
			candidates[index] = candidate;

			if (candidate.valid && (bestIndex < 0 || candidate.score > bestScore))
			{
				if (bestIndex >= 0)
					FirstMovesImproved++;
				bestIndex = index;
				bestScore = candidate.score;
				bestDepth = 1;
			}
			return nextCandidate < candidates.Count;
		}

		protected override bool ChooseAction()
		{
			// Candidates left unevaluated by a short budget are evaluated now; each is cheap
			// compared with a wrong choice.
			while (listed && nextCandidate < candidates.Count)
			{
				if (!Think())
					break;
			}
			if (bestIndex < 0)
				return false;

			bestAction = candidates[bestIndex].action;
			var strb = new System.Text.StringBuilder();
			foreach (var c in candidates)
			{
				if (c.evaluated)
					strb.AppendFormat(" {0} {1}: {2:F2}\n", c.valid ? " " : "x", c.action.type, c.score);
			}
			moveList = strb.ToString();
			return true;
		}

		/// <summary>
		/// Lists the actions the AI player can take in gs.
		/// </summary>
		protected void collectActions(SGame gs, List<Candidate> into)
		{
			var collector = new Evaluator(this);
			collector.Target = into;
			ListActions(gs, collector);
		}

		/// <summary>
		/// The value of taking candidate now, or invalid when the rules reject it.
		/// </summary>
		protected virtual float evaluateCandidate(Candidate candidate, out bool valid)
		{
			SGame after;
			float score = applyAndScore(rootGame, candidate, 0, out after, out valid);
			if (!valid)
				return float.MinValue;

			if (after != null && aiData.halfDepths > 1 && candidate.action.type != GameAction.Type.EndTurn && isPlayersTurn(after, me) && after.IsGameOn)
			{
				float followUp = bestFollowUp(after, 1, 1);
				if (followUp > score)
					score = followUp;
			}
			return score;
		}

		/// <summary>
		/// Applies candidate to a validation copy of gs; the score of the resulting position from
		/// the AI's point of view plus the candidate's modifier.
		/// </summary>
		protected float applyAndScore(SGame gs, Candidate candidate, int depth, out SGame after, out bool valid)
		{
			totalMovesConsidered++;
			if (depth < movesConsidered.Length)
				movesConsidered[depth]++;

			uint postchecksum;
			string error = GameSimulator.ValidateAction(gs, candidate.playerIndex, candidate.action, out after, out postchecksum);
			if (error != null || after == null)
			{
				movesRejected++;
				valid = false;
				after = null;
				return float.MinValue;
			}
			valid = true;
			if (postchecksum != 0 && !seenStates.Add(postchecksum))
				duplicateStates++;

			float score = EvalScore(after, me) + candidate.scoreModifier;
			score -= repeatedMovePenalty(gs, candidate.action);
			return score;
		}

		/// <summary>
		/// The best score reachable with up to plies more of the AI's own actions, discounted by
		/// quickKillScoreFactor per ply so that sooner gains are preferred.
		/// </summary>
		protected float bestFollowUp(SGame gs, int depth, int plies)
		{
			var next = new List<Candidate>();
			collectActions(gs, next);
			next.RemoveAll(c => c.action.type == GameAction.Type.EndTurn);
			if (next.Count == 0)
				return float.MinValue;
			shuffle(next);
			if (depth < turnsConsidered.Length)
				turnsConsidered[depth]++;

			float best = float.MinValue;
			int samples = XMath.Min(FollowUpSamples, next.Count);
			for (int i = 0; i < samples; i++)
			{
				SGame after;
				bool valid;
				float score = applyAndScore(gs, next[i], depth, out after, out valid);
				if (!valid)
					continue;
				if (plies > 1 && after != null && after.IsGameOn && isPlayersTurn(after, me))
				{
					float deeper = bestFollowUp(after, depth + 1, plies - 1);
					if (deeper > score)
						score = deeper;
				}
				score *= score >= 0 ? aiData.quickKillScoreFactor : 1f / aiData.quickKillScoreFactor;
				if (score > best)
					best = score;
			}
			return best;
		}

		/// <summary>
		/// Moving a creature that already moved this turn is discouraged.
		/// </summary>
		protected float repeatedMovePenalty(SGame gs, GameAction action)
		{
			if (longTermMemory == null)
				return 0f;
			if (action.type != GameAction.Type.Move && action.type != GameAction.Type.SwapMove)
				return 0f;
			return longTermMemory.GetMoveCount(gs.Turn, action.actor.iid);
		}

		protected void shuffle(List<Candidate> list)
		{
			for (int i = list.Count - 1; i > 0; i--)
			{
				int j = rng.GenerateInt(0, i + 1);
				var tmp = list[i];
				list[i] = list[j];
				list[j] = tmp;
			}
		}

		/// <summary>
		/// Lets every legal action through with its default weight; the scoring decides.
		/// </summary>
		protected class Evaluator : IActionEvaluator
		{
			readonly SAI2 owner;
			public List<Candidate> Target;
			int step;
			bool outOfTurn;

			public Evaluator(SAI2 owner)
			{
				this.owner = owner;
				Target = owner.candidates;
			}

			public IRng Rng => owner.rng;

			public void Init(SGame sg, SPlayer pl)
			{
				step = 0;
				outOfTurn = sg.GamePhase == GamePhaseT.PlayCardOutOfTurn;
			}

			public AIDecisionType GetNextDecisionType()
			{
				if (outOfTurn)
					return step++ == 0 ? AIDecisionType.Play : AIDecisionType.None;
				switch (step++)
				{
					case 0: return AIDecisionType.Burn;
					case 1: return AIDecisionType.Play;
					case 2: return AIDecisionType.Act;
					default: return AIDecisionType.None;
				}
			}

			public bool EvalBurn(SGame sg, SPlayer pl, SCard card) => true;
			public bool EvalSummon(SGame sg, SPlayer pl, SCard card, int lane) => true;
			public bool EvalCastSpell(SGame sg, SPlayer pl, SCard card) => true;

			public uint EvalCastSpell(SGame sg, SPlayer pl, SCard card, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return DefaultEvalWeight;
			}

			public bool EvalCastLane(SGame sg, SPlayer pl, SCard card, int lane) => true;

			public uint EvalMove(SGame sg, SPlayer pl, SCreature creature, out float scoremod)
			{
				scoremod = DefaultMoveModifier;
				if (!owner.aiData.considerMoving)
					return 0;
				if (owner.longTermMemory != null && owner.longTermMemory.GetMoveCount(sg.Turn, creature.Iid) > 1)
					return 0;
				return DefaultMoveWeight;
			}

			public bool EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability) => true;

			public uint EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return DefaultEvalWeight;
			}

			public bool EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability) => true;

			public uint EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return DefaultEvalWeight;
			}

			public bool EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability) => true;

			public uint EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return DefaultEvalWeight;
			}

			public bool EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability) => true;

			public uint EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability, ISEntity target, out float scoremod)
			{
				scoremod = 0;
				return DefaultEvalWeight;
			}

			public uint EvalEndTurn(SGame sg, SPlayer pl, out float scoremod)
			{
				scoremod = 0;
				return DefaultVeryLowWeight;
			}

			public void AddAction(SGame sg, SPlayer pl, GameAction action, uint weight, float scoreModifier)
			{
				// Only the AI's own decisions are taken; listings for other players (made while
				// they act) are of no use to it.
				if (weight == 0 || pl == null || pl.Index != owner.me)
					return;
				Target.Add(new Candidate
				{
					action = action,
					playerIndex = pl.Index,
					weight = weight,
					scoreModifier = scoreModifier,
				});
			}
		}
	}
}
