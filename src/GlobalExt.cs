/*
 * Classifies a Relation: Opponent and OpponentAlly are hostile, Owner and Ally are friendly, and
 * any other value is neither.
 */
namespace BrisaTec.Ccg
{
	public static class GlobalExt
	{
		public static bool IsRelationHostile(this Relation relation)
		{
			if (relation != Relation.Opponent)
			{
				return relation == Relation.OpponentAlly;
			}
			return true;
		}

		public static bool IsRelationFriendly(this Relation relation)
		{
			if (relation != Relation.Owner)
			{
				return relation == Relation.Ally;
			}
			return true;
		}
	}
}
