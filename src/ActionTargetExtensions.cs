using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public static class ActionTargetExtensions
	{
		/// <summary>
		/// The action target of each entity, in order; null gives null.
		/// </summary>
		public static ActionTarget[] BuildActionTargets(this ISEntity[] entities)
		{
			if (entities == null)
				return null;
			var targets = new ActionTarget[entities.Length];
			for (int i = 0; i < entities.Length; ++i)
				targets[i] = entities[i] != null ? entities[i].BuildActionTarget() : ActionTarget.None;
			return targets;
		}

		/// <summary>
		/// Client-side counterpart of ISEntityExtensions.ToActionTargetArray: the action target of
		/// each shown entity, in order; an empty sequence gives one None target, null gives null.
		/// </summary>
		public static ActionTarget[] ToActionTargetArray(this IEnumerable<IEntity> entities)
		{
			if (entities == null)
				return null;
			var targets = new List<ActionTarget>();
			foreach (var entity in entities)
				targets.Add(entity != null ? entity.BuildActionTarget() : ActionTarget.None);
			if (targets.Count == 0)
				targets.Add(ActionTarget.None);
			return targets.ToArray();
		}
	}
}
