/*
 * Holds the targets of an activation as one small struct that can be empty, hold one entity, or
 * hold a list of entities. A private kind tag decides what the single untyped field holds, and
 * every member switches on that tag. The constructors and ReplaceTargets pick the kind from how
 * many entities they get. CopyFromUsingSGame rebinds the stored targets to another SGame's
 * entities by Iid. Target, GetTargets and Count read the targets back.
 */
using System.Collections.Generic;
using BrisaTec;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public struct ACTargets
	{ 
		/// <summary>
		/// None is the first enum member, so a default-constructed ACTargets is also in the None
		/// state with a null obj.
		/// </summary>
		public static ACTargets None = new ACTargets(){type = Type.None};
		
		private enum Type
		{
			None,
			Single,
			List,
			Tree,
		}
		
		private Type type;
		/// <summary>
		/// Holds null for None, an ISEntity for Single, and a List&lt;ISEntity&gt; for List.
		/// </summary>
		private object obj;
		
		/// <summary>
		/// Only a List gets a fresh list here, so later changes to the source's list do not reach
		/// the copy; other kinds share the same reference.
		/// </summary>
		public ACTargets(ACTargets other)
		{
			type = other.type;
			switch (type)
			{
				case Type.List:
					obj = new List<ISEntity>((other.obj as List<ISEntity>));
					return;
				case Type.Tree:
					XDebug.LogError("NYI");
					obj = other.obj;
					return;
			}

			obj = other.obj;
		}

		public ACTargets(ISEntity target)
		{
			type = Type.Single;
			obj = target;
		}
		
		public ACTargets(IEnumerable<ISEntity> targets)
		{
			// Count() walks the sequence once and the List constructor or First() walks it again.
			// For example, one element gives Single and three give List.
			var count = targets.Count();

			if (count > 1)
			{
				type = Type.List;
				obj = new List<ISEntity>(targets);
			}
			else if (count == 1)
			{
				type = Type.Single;
				obj = count == 1 ? targets.First() : NullSEntity.Instance;
			}
			else
			{
				type = Type.None;
				obj = null;
			}
		}

		/// <summary>
		/// An entity not found by Iid becomes NullSEntity.Instance rather than being dropped, so
		/// positions are kept. For example, [A, B] with B missing gives [A', NullSEntity.Instance].
		/// </summary>
		public void CopyFromUsingSGame(SGame sgame, ACTargets copySource)
		{
			type = copySource.type;
			switch (type)
			{
				case Type.None:
					obj = copySource.obj;
					return;
				case Type.Single:
					var target = copySource.obj as ISEntity;
					if (XDebug.Verify(target != null) && target != NullSEntity.Instance)
					{
						var newTarget = sgame.GetEntity(target.Iid);
						if (XDebug.Verify(newTarget != null))
						{
							obj = newTarget;
						}
						else
						{
							obj = NullSEntity.Instance;
						}
					}
					else
					{
						obj = NullSEntity.Instance;
					}

					return;
				case Type.List:
				{
					// obj is set before filling, so a failed check still leaves an empty list
					// rather than the old one.
					var newTargets = new List<ISEntity>();
					obj = newTargets;
					var oldTargets = copySource.obj as List<ISEntity>;
					if (XDebug.Verify(oldTargets != null))
					{
						foreach (var oldTarget in oldTargets)
						{
							var newTarget = sgame.GetEntity(oldTarget.Iid);
							if (XDebug.Verify(newTarget != null))
							{
								newTargets.Add(newTarget);
							}
							else
							{
								newTargets.Add(NullSEntity.Instance);
							}
						}
					}
				}
					break;
				default:
					XDebug.LogError($"Not implemented: {type}");
					break;
			}
		}
		
		/**
		 * Primary getter used by Activations and EffectConditions - these only ever produces one primary target.
		 */
		public ISEntity Target
		{
			get
			{
				switch (type)
				{
					case Type.None:
						return null;
					case Type.Single:
						return obj as ISEntity;
					case Type.List:
						// A List yields its first entry as the primary target, or null if the list
						// is empty.
						var singleOrFirstTarget = obj as List<ISEntity>;
						if (XDebug.Verify(singleOrFirstTarget != null))
						{
							if (singleOrFirstTarget.Count > 0)
							{
								return singleOrFirstTarget[0];
							}

							return null;
						}
						return null;

					case Type.Tree:
					default:
						XDebug.LogError("NYI");
						return null;
				}
			}
		}

		/// <summary>
		/// None counts as singular, so this is false only for List and Tree.
		/// </summary>
		public bool IsSingularTarget => type == Type.None || type == Type.Single;

		/// <summary>
		/// Lazy iterator: nothing runs until enumerated, and None or Tree yields no items.
		/// </summary>
		public IEnumerable<ISEntity> GetTargets()
		{
			switch (type)
			{
				case Type.None:
					break;
				case Type.Single:
					yield return obj as ISEntity;
					break;
				case Type.List:
					var multipleTargets = obj as List<ISEntity>;
					if (XDebug.Verify(multipleTargets != null))
					{
						foreach (var multipleTarget in multipleTargets)
						{
							yield return multipleTarget;
						}
					}

					break;
				case Type.Tree:
					XDebug.LogError("NYI");
					break;
			}
		}
		
		public int Count
		{
			get
			{
				switch (type)
				{
					case Type.None:
						return 0;
					case Type.Single:
						return 1;
					case Type.List:
						var targets = obj as List<ISEntity>;
						if (XDebug.Verify(targets != null))
						{ 
							return targets.Count;
						}
						return 0;
					case Type.Tree:
						XDebug.LogError("NYI");
						return 0;
					default:
						XDebug.LogError("Unhandled actarget type");
						return 0;
				}
			}
		}

		public void ReplaceTarget(ISEntity value)
		{
			if (!XDebug.Verify(type == Type.Single))
			{
				return;
			}

			// A null value also switches the kind to None, so obj stays null only in the None
			// state.
			if (value == null)
			{
				type = Type.None;
			}
			obj = value;
		}


		public List<ISEntity> CopyTargets(int count)
		{
			if (!XDebug.Verify(type == Type.List))
			{
				return null;
			}
			
			var list = obj as List<ISEntity>;
			if (!XDebug.Verify(list != null))
			{
				return null;
			}

			var retVal = new List<ISEntity>();
			// Takes the first min(count, list.Count) entries; count 5 on a 3-item list gives 3,
			// and zero or a negative count gives an empty list.
			for (int i = 0; i < XMath.Min(count, list.Count); i++)
			{ 
				retVal.Add(list[i]);
			}

			return retVal;
		}

		public void ReplaceTargets(List<ISEntity> replacementTargets)
		{
			if (replacementTargets == null || replacementTargets.Count == 0)
			{
				type = Type.None;
				obj = null;
				return;
			}
			
			if (replacementTargets.Count == 1)
			{
				type = Type.Single;
				obj = replacementTargets[0];
				return;
			}

			type = Type.List;
			// The caller's list is stored itself, not copied, so later edits to it show here.
			obj = replacementTargets;
		}

		public override string ToString()
		{
			var strList = string.Join(",", GetTargets());
			return $"ACTarget({strList})";
		}
	}
}
