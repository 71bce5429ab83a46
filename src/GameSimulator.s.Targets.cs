/*
 * Turns ActionTarget descriptors into live simulation entities and runs the pre-enter-play
 * triggers. Each resolver first checks the target's type tag, then checks the player or lane index
 * bounds, and most also require the found entity's iid to equal the target's iid. On any mismatch
 * the resolver returns null. GetEntityFromActionTarget picks a resolver based on the type, and
 * GetEntitiesFromActionTargets applies it to a whole sequence, dropping entries it cannot resolve.
 * TriggerPreEnterPlayTriggers runs a PrePreEnterPlay pass and then a PreEnterPlay pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public partial class GameSimulator
	{
		/// <summary>
		/// Searches the owner's hand, then the owner's graveyard. The required flag only controls
		/// logging: the method returns null on failure either way.
		/// </summary>
		public static SCard GetTargetCard(SPlayer owner, ActionTarget target, bool required = true)
		{
			if (target.type != ActionTarget.Type.Card || owner.Index != target.PlayerIdx)
			{
				if (required)
				{
					XDebug.Log("target type was not card or owner mismatch");
				}
				return null;
			}

			// Fast path that trusts target.index only if the iid at that slot still matches.
			// Example: the target recorded index 2, then the card at index 0 left the hand, so the
			// card now sits at index 1. Slot 2 fails the iid check, and the scan below finds the
			// card by iid.
			if (target.index >= 0 && target.index < owner.HandCount && owner.hand[target.index].iid == target.iid)
			{
				return owner.hand[target.index];
			}

			foreach (SCard card in owner.hand)
			{
				if (card.Iid == target.iid)
				{
					return card;
				}
			}

			// Cards that already moved to the graveyard can still be resolved by iid.
			foreach (var card in owner.Graveyard.Cards)
			{
				if (card.Iid == target.iid)
				{
					return card;
				}
			}

			if (required)
			{
				XDebug.Log("Failed to find scard with iid: {0} in player {1}'s hand", target.iid, target.PlayerIdx);
			}
			return null;
		}

		/// <summary>
		/// Matches library cards by iid alone; target.index appears only in the log message.
		/// </summary>
		public static SLibCardEntity GetTargetLibraryCard(SPlayer owner, ActionTarget target, bool required = true)
		{
			if (target.type != ActionTarget.Type.LibraryCard || owner.Index != target.PlayerIdx)
			{
				if (required)
				{
					XDebug.Log("target type was not card or owner mismatch");
				}
				return null;
			}

			// An invalid iid skips the search and goes straight to the failure path.
			if (target.iid != IID.Invalid)
			{
				int libCardIdx = owner.library.FindIndex((ii) => ii.iid == target.iid);
				if (libCardIdx >= 0)
				{
					return owner.library.GetLibCardEntity(libCardIdx);
				}
			}

			if (required)
			{
				XDebug.Log("Failed to find library card at index: {0} in player {1} with partial guid: {2}", target.index, target.PlayerIdx, target.iid.value);
			}
			return null;
		}

		/// <summary>
		/// Resolves through the owner's team lane at target.index and requires a matching iid. The
		/// owner must also be allowed to control the creature, so an opponent's creature yields
		/// null here. No logging is done.
		/// </summary>
		public static SCreature GetTargetCreature(SPlayer owner, ActionTarget target)
		{
			if (target.type != ActionTarget.Type.Creature)
			{
				return null;
			}

			STeam team = owner.Team;
			if (team == null)
			{
				return null;
			}

			SCreature scr = team.GetCreatureFromLane(target.index);
			if (!SCreature.IsValid(scr) || scr.Iid != target.iid)
			{
				return null;
			}

			if (!scr.CanBeControlledBy(owner.SGame, owner.Index))
			{
				return null;
			}

			return scr;
		}

		/// <summary>
		/// Unlike the SPlayer overload, this looks the creature up game-wide by iid and ignores the
		/// lane index and controller.
		/// </summary>
		public static SCreature GetTargetCreature(SGame sgame, ActionTarget target)
		{
			if (target.type != ActionTarget.Type.Creature)
			{
				return null;
			}
			SCreature scr = sgame.GetEntity<SCreature>(target.iid);
			if (scr == null || !SCreature.IsValid(scr))
			{
				return null;
			}
			return scr;
		}

		/// <summary>
		/// Finds the team through the controller at target.PlayerIdx, then takes the enchantment in
		/// lane target.index, which must carry the target's iid.
		/// </summary>
		public static SLaneEnchantment GetTargetLaneEnchantment(SGame sgame, ActionTarget target)
		{
			if (target.type != ActionTarget.Type.LaneEnchantment)
			{
				return null;
			}

			SPlayer sowner = GetTargetController(sgame, target);
			if (sowner == null)
			{
				return null;
			}

			STeam team = sowner.Team;
			if (team == null)
			{
				return null;
			}

			SLaneEnchantment enchant = team.GetEnchantmentFromLane(target.index);
			if (!SLaneEnchantment.IsValid(enchant) || enchant.Iid != target.iid)
			{
				return null;
			}

			return enchant;
		}

		/// <summary>
		/// Accepts any target type except Lane and only bounds-checks PlayerIdx. It does not
		/// compare iids, so it names whoever owns the referenced slot.
		/// </summary>
		public static SPlayer GetTargetController(SGame sgame, ActionTarget target)
		{
			// ensure that if this is a lane we aren't accessing the player
			if (!XDebug.Verify(target.type != ActionTarget.Type.Lane) || target.PlayerIdx < 0 || target.PlayerIdx >= sgame.players.Count)
			{
				return null;
			}

			SPlayer ret = sgame.players[target.PlayerIdx];
			if (ret == null) {
				return null;
			}

			return ret;
		}

		/// <summary>
		/// Besides the index, the player's own iid must match the target's iid.
		/// </summary>
		private static SPlayer GetTargetPlayer(SGame sgame, ActionTarget target)
		{
			if (target.type != ActionTarget.Type.Player)
			{
				return null;
			}
			if (!sgame.players.IsValidIdx(target.PlayerIdx))
			{
				return null;
			}

			SPlayer sp = sgame.players[target.PlayerIdx];
			if (sp == null || sp.Iid != target.iid)
			{
				return null;
			}
			return sp;
		}

		/// <summary>
		/// Returns the lane index itself, or null if the type is wrong or the index is outside the
		/// team's lanes.
		/// </summary>
		private static int? GetTargetLaneIdx(SPlayer splayer, ActionTarget target)
		{
			if (target.type != ActionTarget.Type.Lane)
			{
				return null;
			}
			if (!splayer.Team.lanes.IsValidIdx(target.index))
			{
				return null;
			}
			return target.index;
		}

		/// <summary>
		/// Artifacts and brands share the PlayerModifiers array; only CardData.type separates this
		/// method from GetTargetBrand.
		/// </summary>
		private static SPlayerModifier GetTargetPlayerModifier(SPlayer splayer, ActionTarget actionTarget)
		{
			if (actionTarget.type != ActionTarget.Type.PlayerModifier)
			{
				return null;
			}
			if (!splayer.PlayerModifiers.IsValidIdx(actionTarget.index))
			{
				return null;
			}
			SPlayerModifier s = splayer.PlayerModifiers[actionTarget.index];
			if (s == null || s.Iid != actionTarget.iid || s.CardData.type != CardType.Artifact)
			{
				return null;
			}
			return s;
		}

		private static SPlayerModifier GetTargetBrand(SPlayer splayer, ActionTarget actionTarget)
		{
			if (actionTarget.type != ActionTarget.Type.Brand)
			{
				return null;
			}
			if (!splayer.PlayerModifiers.IsValidIdx(actionTarget.index))
			{
				return null;
			}
			SPlayerModifier s = splayer.PlayerModifiers[actionTarget.index];
			if (s == null || s.Iid != actionTarget.iid || s.CardData.type != CardType.Brand)
			{
				return null;
			}
			return s;
		}


		/// <summary>
		/// Unhandled types and failed lookups fall through to the final null. None and
		/// UntypedSource return NullSEntity.Instance, so those callers get a non-null placeholder.
		/// </summary>
		private static ISEntity GetEntityFromActionTarget(SGame sgame, ActionTarget actionTarget)
		{
			switch (actionTarget.type)
			{
				case ActionTarget.Type.None:
				case ActionTarget.Type.UntypedSource:
				{
					return NullSEntity.Instance;
				}
				case ActionTarget.Type.Card:
				{
					SPlayer owner = GetTargetController(sgame, actionTarget);
					if (owner != null)
					{
						return GetTargetCard(owner, actionTarget);
					}

					break;
				}
				case ActionTarget.Type.LibraryCard:
				{
					SPlayer owner = GetTargetController(sgame, actionTarget);
					if (owner != null)
					{
						return GetTargetLibraryCard(owner, actionTarget);
					}

					break;

				}
				case ActionTarget.Type.Creature:
				{
					return GetTargetCreature(sgame, actionTarget);
				}
				case ActionTarget.Type.LaneEnchantment:
				{
					return GetTargetLaneEnchantment(sgame, actionTarget);
				}
				// Lane targets are located by TeamIdx rather than PlayerIdx.
				case ActionTarget.Type.Lane:
				{
					// We can only get the lane entity. We can't get a specific card from the lane given the action target.
					if (!XDebug.Verify(sgame.teams.IsValidIdx(actionTarget.TeamIdx)))
					{
						break;
					}
					STeam team = sgame.teams[actionTarget.TeamIdx];
					if (!XDebug.Verify(team != null))
					{
						break;
					}
					return team.GetLaneEntity(actionTarget.index);
				}
				case ActionTarget.Type.Player:
				{
					return GetTargetPlayer(sgame, actionTarget);
				}
				// Unlike GetTargetPlayerModifier, this branch checks bounds and card type but does
				// not compare iids.
				case ActionTarget.Type.PlayerModifier:
				{
					SPlayer owner = GetTargetController(sgame, actionTarget);
					if (owner != null && actionTarget.index >= 0 && actionTarget.index < owner.PlayerModifiers.Length)
					{
						SPlayerModifier playerModifier = owner.GetPlayerModifier(actionTarget.index);
						if (playerModifier != null && playerModifier.CardData.type == CardType.Artifact)
						{
							return playerModifier;
						}
					}

					break;

				}
				// Returns the slot at the index whether or not it holds a modifier.
				case ActionTarget.Type.PlayerModifierSlot:
				{
					SPlayer owner = GetTargetController(sgame, actionTarget);
					if (owner != null && actionTarget.index >= 0 && actionTarget.index < owner.PlayerModifierSlots.Length)
					{
						// Player modifier slots don't have iids we can check but should be fine
						return owner.GetPlayerModifierSlot(actionTarget.index);
					}

					break;

				}
				case ActionTarget.Type.Brand:
				{
					SPlayer owner = GetTargetController(sgame, actionTarget);
					if (owner != null && actionTarget.index >= 0 && actionTarget.index < owner.PlayerModifiers.Length)
					{
						SPlayerModifier playerModifier = owner.GetPlayerModifier(actionTarget.index);
						if (playerModifier != null && playerModifier.CardData.type == CardType.Brand)
						{
							return playerModifier;
						}
					}

					break;

				}
				case ActionTarget.Type.Path:
				{
					SPlayer owner = GetTargetController(sgame, actionTarget);
					if (owner != null)
					{
						return owner.Path;
					}

					break;
				}
				case ActionTarget.Type.Power:
				{
					SPlayer owner = GetTargetController(sgame, actionTarget);
					if (owner != null)
					{
						return owner.Power;
					}

					break;
				}
				case ActionTarget.Type.Library:
				{
					SPlayer owner = GetTargetController(sgame, actionTarget);
					if (owner != null)
					{
						return owner.Library;
					}
					break;
				}
				case ActionTarget.Type.Graveyard:
				{
					SPlayer owner = GetTargetController(sgame, actionTarget);
					if (owner != null)
					{
						return owner.Graveyard;
					}

					break;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns null for a null sequence. Otherwise it returns an array that may be shorter than
		/// the input. Example: three targets where the second no longer resolves produce a
		/// two-element array, so positions no longer line up with the input.
		/// </summary>
		private static ISEntity[] GetEntitiesFromActionTargets(SGame sgame, IEnumerable<ActionTarget> actionTargets)
		{
			ISEntity[] ret = null;

			if (actionTargets != null)
			{
				List<ISEntity> entities = new List<ISEntity>();
				foreach (var actionTarget in actionTargets)
				{
					ISEntity entity;

					entity =GetEntityFromActionTarget(sgame, actionTarget);
					if (XDebug.Verify(entity != null, "Failed to get entity from actionTarget: {0}", actionTarget))
					{
						entities.Add(entity);
					}
				}

				ret = entities.ToArray();
			}

			return ret;
		}




		/// <summary>
		/// If the PrePreEnterPlay pass returns a non-null string, that string is returned and the
		/// PreEnterPlay pass never runs. Otherwise the PreEnterPlay result is returned. Both passes
		/// share the same actor, target and lanes.
		/// </summary>
		public static string TriggerPreEnterPlayTriggers(SGame sgame, ISEntity actor, ISEntity target, int srcLane, int dstLane)
		{
			var fact_ability_return_value =
				SAbilities.TriggerAbilities(new SActivationContext(sgame, actor, Trigger.PrePreEnterPlay, target, srcLane, dstLane));

			if (fact_ability_return_value != null)
			{
				return fact_ability_return_value;
			}

			return SAbilities.TriggerAbilities(new SActivationContext(sgame, actor, Trigger.PreEnterPlay, target, srcLane, dstLane));
		}
	}
}
