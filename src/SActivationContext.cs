using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Everything an ability activation, trigger or expression evaluation needs to know: the game,
	/// the acting entity, the triggers that fired, the targets (and the targets of the action that
	/// caused the trigger), the relation between actor and target, the lanes involved and a
	/// key/value store shared by the effects of one activation. Passed by ref so effects can
	/// update it (targets, relation, lanes, value store).
	/// </summary>
	public struct SActivationContext
	{
		public SGame sgame;
		public ISEntity sactor;
		public TriggerSet triggers;
		public ACTargets targets;
		/// <summary>
		/// Targets of the action or event that caused this context; a fresh context has its own
		/// targets here.
		/// </summary>
		public ACTargets originalTargets;
		public Relation relation;
		public int srcLane;
		public int dstLane;
		public int originalSrcLane;
		public int originalLane;
		/// <summary>
		/// May be null until something is stored (see GetOrCreateValueStore).
		/// </summary>
		public IDictionary<string, object> ValueStore;
		/// <summary>
		/// The ability being activated or evaluated, when there is one.
		/// </summary>
		public SCardAbility Ability;

		#region Constructors

		/// <summary>
		/// Copies the context; target lists are copied so the copy may replace its targets without
		/// touching the original. The value store is shared.
		/// </summary>
		public SActivationContext(SActivationContext other) : this(other, other.ValueStore)
		{
		}

		public SActivationContext(SActivationContext other, IDictionary<string, object> valueStore)
		{
			sgame = other.sgame;
			sactor = other.sactor;
			triggers = other.triggers;
			targets = new ACTargets(other.targets);
			originalTargets = new ACTargets(other.originalTargets);
			relation = other.relation;
			srcLane = other.srcLane;
			dstLane = other.dstLane;
			originalSrcLane = other.originalSrcLane;
			originalLane = other.originalLane;
			ValueStore = valueStore;
			Ability = other.Ability;
		}

		public SActivationContext(SGame sgame, ISEntity sactor)
			: this(sgame, sactor, TriggerSet.None, NoTarget, (IDictionary<string, object>)null)
		{
		}

		public SActivationContext(SGame sgame, ISEntity sactor, IDictionary<string, object> valueStore)
			: this(sgame, sactor, TriggerSet.None, NoTarget, valueStore)
		{
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers)
			: this(sgame, sactor, triggers, NoTarget, (IDictionary<string, object>)null)
		{
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity target)
			: this(sgame, sactor, triggers, MakeTarget(target), (IDictionary<string, object>)null)
		{
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity[] targets)
			: this(sgame, sactor, triggers, MakeTargets(targets), (IDictionary<string, object>)null)
		{
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity target, IDictionary<string, object> valueStore)
			: this(sgame, sactor, triggers, MakeTarget(target), valueStore)
		{
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity[] targets, IDictionary<string, object> valueStore)
			: this(sgame, sactor, triggers, MakeTargets(targets), valueStore)
		{
		}

		/// <summary>
		/// For events that move from one lane to another (e.g. Move, PreEnterPlay, attacks).
		/// </summary>
		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity target, int srcLane, int dstLane)
			: this(sgame, sactor, triggers, MakeTarget(target), (IDictionary<string, object>)null)
		{
			SetLanes(srcLane, dstLane);
		}

		/// <summary>
		/// For events tied to one lane (e.g. Occupied).
		/// </summary>
		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity target, int dstLane, IDictionary<string, object> valueStore)
			: this(sgame, sactor, triggers, MakeTarget(target), valueStore)
		{
			this.dstLane = dstLane;
			originalLane = dstLane;
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity target, Relation relation, IDictionary<string, object> valueStore)
			: this(sgame, sactor, triggers, MakeTarget(target), valueStore)
		{
			this.relation = relation;
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity target, ACTargets originalTargets, int srcLane, int dstLane)
			: this(sgame, sactor, triggers, target, originalTargets, srcLane, dstLane, (IDictionary<string, object>)null)
		{
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity[] targets, int srcLane, int dstLane, IDictionary<string, object> valueStore)
			: this(sgame, sactor, triggers, MakeTargets(targets), valueStore)
		{
			SetLanes(srcLane, dstLane);
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity target, ACTargets originalTargets, int srcLane, int dstLane, IDictionary<string, object> valueStore)
			: this(sgame, sactor, triggers, MakeTarget(target), valueStore)
		{
			this.originalTargets = new ACTargets(originalTargets);
			SetLanes(srcLane, dstLane);
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ACTargets targets, ACTargets originalTargets, int srcLane, int dstLane, int originalSrcLane, int originalLane)
			: this(sgame, sactor, triggers, targets, (IDictionary<string, object>)null)
		{
			this.originalTargets = new ACTargets(originalTargets);
			this.srcLane = srcLane;
			this.dstLane = dstLane;
			this.originalSrcLane = originalSrcLane;
			this.originalLane = originalLane;
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity target, ACTargets originalTargets, int srcLane, int dstLane, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore)
			: this(sgame, sactor, triggers, MakeTarget(target), valueStore)
		{
			this.originalTargets = new ACTargets(originalTargets);
			this.srcLane = srcLane;
			this.dstLane = dstLane;
			this.originalSrcLane = originalSrcLane;
			this.originalLane = originalLane;
		}

		public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity target, ACTargets originalTargets, Relation relation, int srcLane, int dstLane, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore)
			: this(sgame, sactor, triggers, target, originalTargets, srcLane, dstLane, originalSrcLane, originalLane, valueStore)
		{
			this.relation = relation;
		}

		/// <summary>
		/// Common initialisation: the lanes default to the actor's lane and the lane of a single
		/// target; the relation is the one between actor and a single target (Invalid otherwise);
		/// the original targets and lanes start equal to the context's own.
		/// </summary>
		private SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ACTargets targets, IDictionary<string, object> valueStore)
		{
			this.sgame = sgame;
			this.sactor = sactor;
			this.triggers = triggers;
			this.targets = targets;
			originalTargets = new ACTargets(targets);
			ValueStore = valueStore;
			Ability = null;

			var target = targets.IsSingularTarget ? targets.Target : null;
			srcLane = sactor != null ? sactor.Lane : -1;
			dstLane = target != null ? target.Lane : -1;
			originalSrcLane = srcLane;
			originalLane = dstLane;
			relation = (sgame != null && target != null) ? sgame.GetRelation(sactor, target) : Relation.Invalid;
		}

		/// <summary>
		/// "No target" is the null entity as the single target, so STarget is never null.
		/// </summary>
		private static ACTargets NoTarget => new ACTargets(NullSEntity.Instance);

		private static ACTargets MakeTarget(ISEntity target)
		{
			return new ACTargets(target ?? NullSEntity.Instance);
		}

		private static ACTargets MakeTargets(ISEntity[] targets)
		{
			if (targets == null || targets.Length == 0)
				return NoTarget;
			return new ACTargets(targets);
		}

		private void SetLanes(int srcLane, int dstLane)
		{
			this.srcLane = srcLane;
			this.dstLane = dstLane;
			originalSrcLane = srcLane;
			originalLane = dstLane;
		}

		#endregion

		#region Targets

		/// <summary>
		/// The main target (first of several), or null when there is none.
		/// </summary>
		public ISEntity STarget => targets.Target;

		public int TargetCount => targets.Count;

		public bool IsSingularTarget => targets.IsSingularTarget;

		public IEnumerable<ISEntity> GetTargets()
		{
			return targets.GetTargets();
		}

		public IEnumerable<ISEntity> GetOriginalTargets()
		{
			return originalTargets.GetTargets();
		}

		public List<ISEntity> CopyTargets(int count)
		{
			return targets.CopyTargets(count);
		}

		public void ReplaceTarget(ISEntity target)
		{
			targets.ReplaceTarget(target);
		}

		public void ReplaceTargets(List<ISEntity> replacementTargets)
		{
			targets.ReplaceTargets(replacementTargets);
		}

		#endregion

		#region Players

		/// <summary>
		/// The player controlling the actor (the actor itself when it is a player); when the actor
		/// has no player, the game's acting player. Null if neither exists.
		/// </summary>
		public SPlayer ActingPlayer
		{
			get
			{
				if (sgame == null)
					return null;
				var splayer = sactor as SPlayer;
				if (splayer != null)
					return splayer;
				int playerIdx = sactor != null ? sactor.GetPlayerIdx(sgame) : -1;
				if (playerIdx < 0)
					playerIdx = sgame.ActingPlayer;
				if (!sgame.IsValidPlayerIndex(playerIdx))
					return null;
				return sgame.GetPlayer(playerIdx);
			}
		}

		/// <summary>
		/// The team of the actor, or of the acting player when the actor has none.
		/// </summary>
		public STeam Team
		{
			get
			{
				if (sgame == null || sgame.teams == null)
					return null;
				int teamIdx = sactor != null ? sactor.GetTeamIndex(sgame) : -1;
				if (teamIdx < 0)
				{
					var splayer = ActingPlayer;
					if (splayer != null)
						teamIdx = sgame.GetTeamIndex(splayer.Index);
				}
				if (teamIdx < 0 || teamIdx >= sgame.teams.Length)
					return null;
				return sgame.GetTeam(teamIdx);
			}
		}

		#endregion

		#region ValueStore

		public IDictionary<string, object> GetOrCreateValueStore()
		{
			if (ValueStore == null)
				ValueStore = EvalValueStore.Create();
			return ValueStore;
		}

		/// <summary>
		/// Reads a stored value as T. Numbers are converted between numeric and enum types, since a
		/// value that went through Json comes back as long.
		/// </summary>
		public bool TryGetValue<T>(string key, out T value)
		{
			object obj;
			if (ValueStore != null && key != null && ValueStore.TryGetValue(key, out obj))
				return TryConvert(obj, out value);
			value = default(T);
			return false;
		}

		internal static bool TryConvert<T>(object obj, out T value)
		{
			if (obj is T)
			{
				value = (T)obj;
				return true;
			}

			value = default(T);
			if (obj == null)
				return false;

			var targetType = typeof(T);
			try
			{
				if (targetType.IsEnum && (obj is IConvertible))
				{
					value = (T)Enum.ToObject(targetType, Convert.ToInt64(obj, CultureInfo.InvariantCulture));
					return true;
				}
				if (targetType.IsPrimitive && (obj is IConvertible) && !(obj is string))
				{
					value = (T)Convert.ChangeType(obj, targetType, CultureInfo.InvariantCulture);
					return true;
				}
			}
			catch (Exception)
			{
				// OverflowException or InvalidCastException: the value does not fit T.
			}
			value = default(T);
			return false;
		}

		#endregion

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.AppendFormat("SActivationContext(actor={0}; triggers={1}; targets={2}; originalTargets={3}; relation={4}; lanes={5}->{6} (original {7}->{8})",
				sactor, triggers, targets, originalTargets, relation, srcLane, dstLane, originalSrcLane, originalLane);
			if (Ability != null)
				sb.AppendFormat("; ability={0}", Ability);
			sb.Append(')');
			return sb.ToString();
		}
	}
}
