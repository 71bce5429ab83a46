using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The experimental Monte Carlo opponent: like SAI2, but each candidate is followed by
	/// several random playouts of the rest of the AI's turn (up to halfDepths actions each), and
	/// the candidate is worth the mean of the best position each playout reached.
	/// </summary>
	public class SAI3 : SAI2
	{
		protected const int Playouts = 3;

		public SAI3(AIData aiData, SGame gs, int me, ulong rngseed, SAILongTermMemory longtermMemory)
			: base(aiData, gs, me, rngseed, longtermMemory)
		{
		}

		protected override float evaluateCandidate(Candidate candidate, out bool valid)
		{
			SGame after;
			float immediate = applyAndScore(rootGame, candidate, 0, out after, out valid);
			if (!valid)
				return float.MinValue;
			if (after == null || candidate.action.type == GameAction.Type.EndTurn || !after.IsGameOn || !isPlayersTurn(after, me))
				return immediate;

			float total = 0;
			int count = 0;
			for (int p = 0; p < Playouts; p++)
			{
				total += playout(after, immediate);
				count++;
			}
			float mean = total / count;
			return mean > immediate ? mean : immediate;
		}

		/// <summary>
		/// Random legal actions of the AI from gs until its turn ends or halfDepths actions were
		/// taken; returns the best (discounted) score met on the way.
		/// </summary>
		float playout(SGame gs, float startScore)
		{
			float best = startScore;
			float discount = 1f;
			SGame cur = gs;
			for (int depth = 1; depth <= aiData.halfDepths; depth++)
			{
				var next = new List<Candidate>();
				collectActions(cur, next);
				next.RemoveAll(c => c.action.type == GameAction.Type.EndTurn);
				if (next.Count == 0)
					break;
				if (depth < turnsConsidered.Length)
					turnsConsidered[depth]++;

				SGame after = null;
				bool valid = false;
				float score = 0;
				// A few draws, in case the first picks are rejected by the rules.
				for (int tries = 0; tries < 3 && !valid && next.Count > 0; tries++)
				{
					int pick = rng.GenerateInt(0, next.Count);
					score = applyAndScore(cur, next[pick], depth, out after, out valid);
					next.RemoveAt(pick);
				}
				if (!valid || after == null)
					break;

				discount *= aiData.quickKillScoreFactor;
				float discounted = score >= 0 ? score * discount : score / discount;
				if (discounted > best)
				{
					best = discounted;
					if (depth > bestDepth)
						bestDepth = depth;
				}
				if (!after.IsGameOn || !isPlayersTurn(after, me))
					break;
				cur = after;
			}
			return best;
		}
	}
}
