/*
 * Removes entities from play in the card game simulation and resolves attacks. Lane enchantments,
 * player modifiers and cards go through a Simulate or validate step that changes the SGame and
 * returns an error string, or null on success. When the game is presenting, the wrapper then
 * queues timed Presentation sequences. Their closures only use values copied before the state
 * changed. When IsPopulateOnReload is set, final card zones are recorded through
 * GameController.TrackCard instead. Banish routes an entity to the matching destroy or banish path
 * by its runtime type. ResolveAttack checks the target and spends the attack action before
 * building a CombatContext, revealing stealth, queuing attack and defend animations and finally
 * resolving combat.
 */
using System;
using System.Collections.Generic;

using BrisaTec;
using BrisaTec.Util;

using XDebug = BrisaTec.XDebug;

using UnityEngine;

#pragma warning disable 0162

namespace BrisaTec.Ccg
{
	public partial class GameSimulator
	{
		/// <summary>
		/// Abilities fire while the enchantment is still on its lane; only after that is it taken
		/// off the lane and its card moved. A failing trigger returns before the enchantment is
		/// removed from the lane or the entity table. Returns null on success.
		/// </summary>
		private static string SimulateDestroyEnchantment(SGame sgame, SLaneEnchantment slaneEnchantment, bool banish = false)
		{
			// The controller comes from GetPlayerIdx and selects the team and lane, while the card
			// goes to the graveyard of OwnerIndex, which may be a different player.
			SPlayer splayer = sgame.players[slaneEnchantment.GetPlayerIdx(sgame)];

			if (splayer == null)
			{
				return "destroyEnchantment null controller";
			}

			STeam steam = sgame.GetTeam(splayer.TeamIndex);

			if (!steam.lanes.IsValidIdx(slaneEnchantment.lane))
			{
				return "destroyEnchantment lane invalid.";
			}

			// Activate abilities from any OnDeath, pre-slaneEnchantment RemoveChild()
			var trigger = new TriggerSet(Trigger.LeavePlay);
			// A banish fires only LeavePlay, so abilities keyed to Death do not run for banished
			// enchantments.
			if (!banish)
			{
				trigger |= Trigger.Death;
			}
			string reason = SAbilities.TriggerAbilities(new SActivationContext(sgame, slaneEnchantment, trigger, slaneEnchantment));
			if (reason != null)
			{
				return "invalid OnDeath action: " + reason;
			}

			steam.RemoveEnchantmentFromLane(slaneEnchantment);

			// Ephemeral enchantments leave the game like banished ones even when banish is false,
			// though their Death trigger above still fired.
			bool remove = banish || slaneEnchantment.IsEphemeral;
			SCard scard = slaneEnchantment.SCard;
			if (remove)
			{
				scard.Zone = TargetZone.Banished;
				sgame.RemoveEntity(scard.Iid);
			}
			else
			{
				sgame.GetPlayer(slaneEnchantment.OwnerIndex).SendCardToGraveyard(sgame, scard);
			}

			sgame.RemoveEntity(slaneEnchantment.Iid);

			// The tracked zone follows the same remove decision used for the card above, so reload
			// tracking and simulation agree.
			if (sgame.IsPopulateOnReload && scard != null)
			{
				GameController.TrackCard(
						scard.owner,
						scard.owner,
						scard.iid,
						scard.cardguid,
						scard.BurnState,
						scard.Flags,
						sgame.AllPlayersRevealedFlags,
						remove ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);
			}
			return null;
		}

		/// <summary>
		/// Runs the simulation first and only presents if it succeeded. The slot values and a clone
		/// of the abilities are taken before the closure, so the animation uses the abilities as
		/// they were at destruction.
		/// </summary>
		private static string destroyEnchantment(SGame sgame, SLaneEnchantment slaneEnchantment, bool banish = false)
		{
			string reason = SimulateDestroyEnchantment(sgame, slaneEnchantment, banish);
			if (reason != null)
			{
				return reason;
			}

			if (sgame.IsPresentation)
			{
				using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.destroyEnchantment"))
				{
					SPlayer splayer = sgame.players[slaneEnchantment.GetPlayerIdx(sgame)];

					bool removeFromPlay = banish || slaneEnchantment.IsEphemeral;
					int controllerIdx   = splayer.Index;
					IID echantmentIid   = slaneEnchantment.Iid;
					SAbilities abilities = slaneEnchantment.Abilities.Clone();

					// For example, a fade of 0.5 and a graveyard add time of 0.3 give 0.5 + 0.3 +
					// 0.1 = 0.9 seconds, or 0.6 seconds when the card leaves play, which skips the
					// graveyard step.
					float sequenceLength =
							GlobalSingleton<GameDatabase>.Instance.uiData.LaneEnchFadePeriod +
							(removeFromPlay ? 0f : GlobalSingleton<GameDatabase>.Instance.uiData.GraveyardAddTimeSec) +
							0.1f;

					presentation.Sequence(echantmentIid, PresentationChannel.Position, 0f, sequenceLength,
						() =>
						{
							var player         = GameController.GetPlayer(controllerIdx);
							var laneEnchanment = SceneSingleton<GameController>.Instance.GetObject<LaneEnchantment>(echantmentIid);

							// If either view object is already gone when the sequence runs,
							// nothing animates, but the sequence still occupies its time on the
							// Position channel.
							if (laneEnchanment != null && player != null)
							{
								if (removeFromPlay)
								{
									laneEnchanment.BanishFromGame();
								}
								else
								{
									player.RemoveEnchantmentFromLane(laneEnchanment);
									laneEnchanment.OverwriteAbilities(abilities);
									laneEnchanment.SendToGraveyard();
								}
							}
						});
				}
			}

			return null;
		}

		/// <summary>
		/// Player modifiers stack in a slot, with SubEntity pointing to the one underneath. A null
		/// modifier does nothing and returns null. Each destroyed modifier appends its Iid and
		/// cloned abilities to toDestroy, created on first use, for later presentation. With
		/// destroyStack set, the whole stack under it is destroyed as well.
		/// </summary>
		public static string SimulateDestroyPlayerModifier(SGame sgame, SPlayerModifier splayerModifier, bool banish, bool destroyStack, ref List<SPlayerModifier.PlayerModifierToDestroy> toDestroy)
		{
			if (splayerModifier != null)
			{
				var lowerSplayerModifier = splayerModifier.SubEntity as SPlayerModifier;

				int playerModIndex = splayerModifier.SlotIndex;

				SPlayer splayer = sgame.players[splayerModifier.GetPlayerIdx(sgame)];
				if (splayer == null)
				{
					return "SimulateDestroyPlayerModifier() null controller";
				}

				// The modifier must be at the top of its slot's stack; a lower entry cannot be
				// destroyed directly through this path.
				if (!XDebug.Verify(splayer.PlayerModifierSlots.IsValidIdx(playerModIndex) && splayer.PlayerModifiers.IsValidIdx(playerModIndex)))
				{
					return "SimulateDestroyPlayerModifier() slot index invalid.";
				}
				if (!XDebug.Verify(splayer.PlayerModifiers[playerModIndex] == splayerModifier))
				{
					return "SimulateDestroyPlayerModifier() player modifier was not top of stack";
				}

				// If we're NOT destroying a player modifier, force a Banish().
				// The reason is the Banish() shuffles any cards back into the owner's deck, instead of the graveyard.
				if (splayerModifier.ActionTargetType != ActionTarget.Type.PlayerModifier)
				{
					banish = true;
				}

				// Activate abilities from any OnDeath, pre-splayerModifier MakePlayerModifier()
				var trigger = new TriggerSet(Trigger.LeavePlay);
				if (!banish)
				{
					trigger |= Trigger.Death;
				}
				string reason = SAbilities.TriggerAbilities(new SActivationContext(sgame, splayerModifier, trigger, splayerModifier));
				if (reason != null)
				{
					return "invalid OnDeath action: " + reason;
				}

				// Entries are appended top first; when destroyStack recurses, the lower modifiers
				// follow in stack order.
				toDestroy = XList.GetAndCreateIfNull(ref toDestroy);
				toDestroy.Add(new SPlayerModifier.PlayerModifierToDestroy(splayerModifier.Iid, splayerModifier.Abilities.Clone()));

				// Remove the player modifier from the player's stack
				splayer.SetPlayerModifier(sgame, null, playerModIndex);

				// The card is read after the slot was cleared, since clearing the slot does not
				// touch the modifier's own card reference.
				SCard scard = splayerModifier.SCard;

				bool remove = banish || splayerModifier.IsEphemeral;

				// Unlike the enchantment path, tracking is recorded before the card is moved,
				// using the same remove decision.
				if (sgame.IsPopulateOnReload && scard != null)
				{
					GameController.TrackCard(
							scard.owner,
							scard.owner,
							scard.iid,
							scard.cardguid,
							scard.BurnState,
							scard.Flags,
							sgame.AllPlayersRevealedFlags,
							remove ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);
				}

				if (remove)
				{
					scard.Zone = TargetZone.Banished;
					sgame.RemoveEntity(scard.Iid);
				}
				else
				{
					sgame.GetPlayer(splayerModifier.OwnerIndex).SendCardToGraveyard(sgame, scard);
				}

				sgame.RemoveEntity(splayerModifier.Iid);

				// If there are lower stacked artifacts, add back the lower artifact before shifting them down to fill-in the gap
				if (lowerSplayerModifier != null)
				{
					// The lower modifier is placed back into the slot index that was just cleared,
					// so the slot keeps its remaining stack.
					splayer.SetPlayerModifier(sgame, lowerSplayerModifier, playerModIndex, false);
				}

				// Recursively destroy any PlayerModifier stacked underneath.
				// We should never want to destroy them separately like we can with artifacts.
				if (lowerSplayerModifier != null && destroyStack)
				{
					// The recursion passes the current banish value, so a banish forced above for
					// a non-PlayerModifier target carries down the whole stack.
					reason = SimulateDestroyPlayerModifier(sgame, lowerSplayerModifier, banish, destroyStack, ref toDestroy);
					if (reason != null)
					{
						return reason;
					}
				}
				else
				{
					// Shift down any PlayerModifiers that were above the destroyed PlayerModifier
					splayer.ShiftPlayerModifiers();
				}
			}

			return null;
		}


		/// <summary>
		/// Destroys only the top modifier (destroyStack is false), so any lower one stays in the
		/// slot. The player index is read before simulation because the simulation removes the
		/// entity from the game.
		/// </summary>
		private static string destroyPlayerModifier(SGame sgame, SPlayerModifier splayerModifier, bool banish = false)
		{
			if (!XDebug.Verify(splayerModifier != null))
			{
				return "destroyPlayerModifier - null player modifier";
			}

			int playerIndex = splayerModifier.GetPlayerIdx(sgame);

			List<SPlayerModifier.PlayerModifierToDestroy> toDestroy = null;

			string reason = SimulateDestroyPlayerModifier(sgame, splayerModifier, banish, false, ref toDestroy);
			if (reason != null)
			{
				return reason;
			}

			if (sgame.IsPresentation)
			{
				using (Presentation presentation = Presentation.Build(sgame, "destroyPlayerModifier"))
				{
					PlayerModifier.SequenceDestroyPlayerModifier(sgame, playerIndex, toDestroy, banish, presentation, false);
				}
			}

			return null;
		}

		/// <summary>
		/// Checks the modifier, its card, that the card owner index lies within players, and that
		/// the slot index is valid for the controller's modifier list. Returns null when all pass.
		/// </summary>
		public static string ValidateDestroyPlayerModifier(SGame sgame, SPlayerModifier splayerModifier)
		{
			if (splayerModifier == null)
			{
				return "invalid player modifier";
			}
			if (splayerModifier.SCard == null)
			{
				return "player modifier null card";
			}
			if (splayerModifier.SCard.owner < 0 || splayerModifier.SCard.owner >= sgame.players.Count)
			{
				return "player modifier card invalid owner";
			}

			SPlayer splayer = sgame.GetPlayer(splayerModifier.GetPlayerIdx(sgame));
			if (splayer == null)
			{
				return "invalid splayer";
			}
			if (!(splayer.PlayerModifiers.IsValidIdx(splayerModifier.SlotIndex)))
			{
				return "invalid player modifier slot index";
			}
			return null;
		}


		/// <summary>
		/// Removes the modifier through RemovePlayerModifier rather than the slot-stack logic
		/// above. The card goes to the graveyard of scard.owner unless banished or ephemeral.
		/// </summary>
		private static string SimulateDestroyArtifact(SGame sgame, SPlayerModifier sartifact, bool banish = false)
		{
			string reason = ValidateDestroyPlayerModifier(sgame, sartifact);
			if (reason != null)
			{
				return reason;
			}
			SPlayer splayer = sgame.players[sartifact.GetPlayerIdx(sgame)];
			if (splayer == null)
			{
				return "SimulateDestroyArtifact null controller";
			}

			SCard scard = sartifact.SCard;

			// Activate abilities from any OnDeath, pre-artifact RemoveChild()
			var trigger = new TriggerSet(Trigger.LeavePlay);
			if (!banish)
			{
				trigger |= Trigger.Death;
			}
			// Tracking is recorded before the triggers run, so it is written even if a trigger
			// later fails.
			if (sgame.IsPopulateOnReload && scard != null)
			{
				GameController.TrackCard(
						scard.owner,
						scard.owner,
						scard.iid,
						scard.cardguid,
						scard.BurnState,
						scard.Flags,
						sgame.AllPlayersRevealedFlags,
						banish || sartifact.IsEphemeral ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);
			}
			reason = SAbilities.TriggerAbilities(new SActivationContext(sgame, sartifact, trigger, sartifact));
			if (reason != null)
			{
				return "invalid OnDeath action: " + reason;
			}

			splayer.RemovePlayerModifier(sgame, sartifact);

			if (banish || sartifact.IsEphemeral)
			{
				scard.Zone = TargetZone.Banished;
				sgame.RemoveEntity(scard.Iid);
			}
			else
			{
				sgame.players[scard.owner].SendCardToGraveyard(sgame, scard);
			}

			return null;
		}



		/// <summary>
		/// Ephemeral modifiers are forced to banish here, so neither the simulation nor the
		/// presentation fires or shows a Death path for them. toDestroy holds just this one
		/// modifier.
		/// </summary>
		public static string DestroyPlayerModifier(SGame sgame, SPlayerModifier sartifact, bool banish = false, bool playGenericDestroyFx = false)
		{
			if (sartifact != null && sartifact.IsEphemeral)
			{
				banish = true;
			}

			int playerIdx = sartifact.GetPlayerIdx(sgame);

			string reason = SimulateDestroyArtifact(sgame, sartifact, banish);
			if (reason != null)
			{
				return reason;
			}

			List<SPlayerModifier.PlayerModifierToDestroy> toDestroy = new List<SPlayerModifier.PlayerModifierToDestroy>();
			toDestroy.Add(new SPlayerModifier.PlayerModifierToDestroy(sartifact.Iid, sartifact.Abilities.Clone()));

			if (sgame.IsPresentation)
			{
				using (Presentation presentation = Presentation.Build(sgame, "DestroyPlayerModifier"))
				{
					// The sequence is queued only when the built presentation is active.
					if (presentation.IsActive)
					{
						PlayerModifier.SequenceDestroyPlayerModifier(sgame, playerIdx, toDestroy, banish, presentation, playGenericDestroyFx);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Takes the card out of its owner's hand, or else out of the graveyard. If it is in
		/// neither, it is still marked Banished and removed from the game. The scenario event fires
		/// only for the graveyard case.
		/// </summary>
		private static string banishCard(SGame sgame, ISEntity sactor, SCard scard)
		{
			if (!XDebug.Verify(scard.owner >= 0 && scard.owner < sgame.players.Count))
			{
				return "banishCard invalid owner.";
			}

			if (!XDebug.Verify(scard.CanBeBanished))
			{
				return "banishCard invalid card type";
			}

			SPlayer splayer = sgame.players[scard.owner];

			if (!splayer.TryRemoveCardFromHand(scard.Iid))
			{
				if (splayer.graveyard.Remove(sgame, scard))
				{
					ScenarioScript.FireEvent(GameScriptContext.RemoveCardFromGraveyard(sgame, sactor, scard, null));
				}
			}

			using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.banishCard"))
			{
				if (sgame.IsPresentation)
				{
					GameDatabase.UIData uiData  = GlobalSingleton<GameDatabase>.Instance.uiData;
					IID cardIid                 = scard.Iid;
					SAbilities abilities        = scard.Abilities.Clone();

					// For example, a show time of 1.0 and a banish time of 0.5 block the player's
					// FocusCard channel and animate the card for 1.0 + 0.5 + 0.1 = 1.6 seconds.
					float sequenceLength    = uiData.ShowPlayedCardTime + uiData.CardBanishTime + 0.1f;

					presentation.Block(splayer.Iid, PresentationChannel.FocusCard, 0f, sequenceLength);
					presentation.Sequence(cardIid, PresentationChannel.Position | PresentationChannel.Property, 0f, sequenceLength,
						() =>
						{
							Card card = SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);

							if (card != null)
							{
								card.AnimateBanishFromGame(false, abilities);
							}
						});
				}
				else if (sgame.IsPopulateOnReload)
				{
					// Reload tracking is an else branch, so it only happens when the game is not
					// presenting.
					GameController.TrackCard(scard.owner, scard.owner, scard.iid, scard.Guid, scard.BurnState, scard.Flags, sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);

				}

				// The zone change and entity removal sit inside the using block but outside both
				// branches, so they happen in every mode.
				scard.Zone = TargetZone.Banished;
				sgame.RemoveEntity(scard.Iid);
			}
			return null;
		}

		/// <summary>
		/// Finds the card in the player's library by Iid and removes it. The entity used for
		/// presentation or tracking is built only when one of those modes is on. A card not in the
		/// library returns an error with no change.
		/// </summary>
		private static string banishCard(SGame sgame, SLibCardEntity libcard)
		{
			int playerIndex = libcard.GetPlayerIdx(sgame);
			if (!XDebug.Verify(playerIndex >= 0 && playerIndex < sgame.players.Count))
			{
				return "banishLibCard invalid owner.";
			}

			SPlayer player = sgame.players[playerIndex];

			SLibCardEntity slibcardEntity = null;
			CardFlags cardFlags = CardFlags.None;

			bool found = false;
			// The search stops at the first entry with a matching Iid.
			for (int i = 0; i < player.library.Count; i++)
			{
				var slibcard = player.library[i];
				if (slibcard.iid == libcard.Iid)
				{
					player.library.Recall(slibcard.iid);

					player.library.RemoveAt(i);

					if (sgame.IsPresentation || sgame.IsPopulateOnReload)
					{
						cardFlags = slibcard.Flags;
						// Built for presentation or reload tracking, so slibcardEntity stays null
						// otherwise.
						slibcardEntity = new SLibCardEntity(sgame, playerIndex, slibcard.iid, slibcard.Guid, slibcard.BurnState, player.library.Recall(slibcard.iid));
					}
					found = true;
					break;
				}
			}

			if (!found)
			{
				return "banishLibCard not found.";
			}

			using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.banishLibCard"))
			{
				if (slibcardEntity != null && sgame.IsPresentation)
				{
					// The known-card list is presented before the banish animation so the library
					// display reflects the removal first.
					Library.PresentKnownList(presentation, player, 0.0f);

					GameDatabase.UIData uiData  = GlobalSingleton<GameDatabase>.Instance.uiData;
					IID cardIid                 = slibcardEntity.Iid;
					SAbilities abilities        = slibcardEntity.Abilities.Clone();
					uint revealedFlags          = sgame.AllPlayersRevealedFlags;

					// For example, a show time of 1.0 and a banish time of 0.5 give 1.5 seconds,
					// with no extra 0.1 pad as in the hand version.
					float sequenceLength    = uiData.ShowPlayedCardTime + uiData.CardBanishTime;
					presentation.Block(player.Iid, PresentationChannel.FocusCard, 0f, sequenceLength);
					presentation.Sequence(cardIid, PresentationChannel.Position | PresentationChannel.Property, 0f, sequenceLength,
						() =>
						{
							Player pplayer = GameController.GetPlayer(playerIndex);

							if (XDebug.Verify(pplayer != null))
							{
								// The card does not exist in the view yet, so it is drawn from the
								// view library with the copied guid, burn state and flags, then
								// animated out. The true argument differs from the hand path's
								// false.
								Card card = pplayer.Library.DrawCard(cardIid, slibcardEntity.CardGuid, slibcardEntity.BurnState, revealedFlags, revealedFlags, cardFlags, false);
								if (card != null)
								{
									card.AnimateBanishFromGame(true, abilities);
								}
							}
						});
				}
				else if (sgame.IsPopulateOnReload && slibcardEntity != null)
				{
					GameController.TrackCard(playerIndex, playerIndex, slibcardEntity.Iid, slibcardEntity.CardGuid, slibcardEntity.BurnState, cardFlags, sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
				}
			}

			return null;
		}

		/// <summary>
		/// The success result of killCreature is discarded in this overload.
		/// </summary>
		public static string KillCreature(SGame sgame, SCreature creature, bool banish = false)
		{
			bool success = false;
			return killCreature(sgame, creature, banish, out success);
		}

		public static string KillCreature(SGame sgame, SCreature creature, out bool success, bool banish = false)
		{
			return killCreature(sgame, creature, banish, out success);
		}

		public static string DestroyEnchantment(SGame sgame, SLaneEnchantment laneEnchantment, bool banish = false)
		{
			return destroyEnchantment(sgame, laneEnchantment, banish);
		}

		/// <summary>
		/// Used to either simulate or perform a banish that was not initiated by another action.
		/// Used for destroying Creatures, Lane Enchantments, Player Modifiers and Cards.
		/// </summary>
		public static string Banish(SGame sgame, ISEntity sactor, ISEntity entity, bool perform)
		{
			var            reason       = "";
			SCreature      screature;
			SLaneEnchantment laneEnchantment;
			SCard          scard;
			SLibCardEntity slibcard;
			SPlayerModifier sartifact;
			// Without perform, each handled type returns null with no change, so a dry run only
			// reports whether the entity type is supported; an unhandled type returns an error in
			// both modes.
			if ((screature = entity as SCreature) != null)
			{
				if (!perform)
				{
					return null;
				}
				bool success;
				// Creatures are killed with banish true.
				reason = killCreature(sgame, screature, true, out success);
				if (reason != null)
				{
					return reason;
				}
			}
			else if ((laneEnchantment = entity as SLaneEnchantment) != null)
			{
				if (!perform)
				{
					return null;
				}
				reason = destroyEnchantment(sgame, laneEnchantment, true);
				if (reason != null)
				{
					return reason;
				}
			}
			else if ((sartifact = entity as SPlayerModifier) != null)
			{
				if (!perform)
				{
					return null;
				}
				// Player modifiers go through destroyPlayerModifier with banish true, so only the
				// top of their stack is removed.
				reason = destroyPlayerModifier(sgame, sartifact, true);
				if (reason != null)
				{
					return reason;
				}
			}
			else if ((scard = entity as SCard) != null)
			{
				if (!perform)
				{
					return null;
				}
				reason = banishCard(sgame, sactor, scard);
				if (reason != null)
				{
					return reason;
				}
			}
			else if ((slibcard = entity as SLibCardEntity) != null)
			{
				if (!perform)
				{
					return null;
				}
				reason = banishCard(sgame, slibcard);
				if (reason != null)
				{
					return reason;
				}
			}
			else
			{
				return "Banish() - unhandled entity type";
			}

			return null;
		}

		/// <summary>
		/// Queues at most one Property sequence at sequenceTime, and only if the creature is still
		/// in play and its health changed or damage was reduced. Returns the added length, either 0
		/// or CreatureHealthModifySec; the local sequenceTime increment does not reach the caller.
		/// </summary>
		private static float dealCombatDamageToCreature(
				SGame sgame,
				Presentation presentation,
				SCreature screature,
				SCreature sattacker,
				int newHealth,
				int healthDelta,
				int damageTaken,
				int damageReduced,
				int lifeStolen,
				bool attackedByDeadly,
				float sequenceTime)
		{
			IID creatureIid          = screature.Iid;
			IID attackerIid         = sattacker != null ? sattacker.Iid : IID.Invalid;
			IID cardIid             = IID.Invalid;
			if (screature.HasCard)
			{
				cardIid = screature.SCard.Iid;
			}

			float healthUpdateLength    = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureHealthModifySec;

			float totalLength = 0.0f;
			if (screature.IsInPlay(sgame))
			{
				if (healthDelta != 0 || damageReduced > 0)
				{
					presentation.Sequence(creatureIid, PresentationChannel.Property, sequenceTime, healthUpdateLength,
						() =>
						{
							// The attacker is looked up with TryGetObject because it may be
							// absent; then the life steal effect is skipped and the other effects
							// get a null source.
							Creature attacker = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(attackerIid);
							Creature creature   = SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);

							if (XDebug.Verify(creature != null))
							{
								if (healthDelta != 0)
								{
									creature.ModifyHealth(newHealth, healthUpdateLength);
								}
								if(lifeStolen > 0 && attacker != null)
								{
									attacker.PlayFxFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureLifeStealFxDefault, creature, lifeStolen);
								}
								if (damageReduced > 0)
								{
									creature.PlayFxFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.ThickSkinnedFx, attacker, damageReduced);
								}
								if (attackedByDeadly)
								{
									creature.PlayFxFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.DeathByDeadlyFx, attacker, damageReduced);
								}
							}

							// The creature's card display is updated to the new health as well,
							// but only if it has a card and the health changed.
							if (cardIid.IsValid && healthDelta != 0)
							{
								var card = SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
								card.SetHealth(newHealth);
							}
						});

					totalLength += healthUpdateLength;
					sequenceTime += healthUpdateLength;
				}
			}

			return totalLength;
		}

		/// <summary>
		/// Queues a fixed 0.5 second PlayerHealth sequence when health changed or saving abilities
		/// exist. Returns 0 or 0.5 for the caller to add to its timeline.
		/// </summary>
		private static float dealCombatDamageToPlayer(
				Presentation presentation,
				SPlayer splayer,
				int newHealth,
				int healthDelta,
				List<SCardAbility> savingAbilities,
				float sequenceTime,
				bool overrun = false)
		{
			int playerIndex         = splayer.Index;

			float totalLength = 0.0f;

			if (healthDelta != 0 || (savingAbilities != null && savingAbilities.Count > 0))
			{
				presentation.Sequence(splayer.Iid, PresentationChannel.PlayerHealth, sequenceTime, 0.5f,
					() =>
					{
						Player player = GameController.GetPlayer(playerIndex);

						if (XDebug.Verify(player != null))
						{
							if (healthDelta != 0)
							{
								player.ModifyHealth(newHealth, healthDelta);
							}

							// Runs even when health did not change, so a save that kept the player
							// at one health is still shown.
							player.PresentSavedByCantTakeDamageBelowOne(savingAbilities);
						}
					});

				totalLength += 0.5f;
			}

			return totalLength;
		}

		/// <summary>
		/// A TridentAttack attacker gets its own lane and both neighbours, clipped to valid lanes.
		/// For example, an attacker in lane 0 of three lanes gets [0, 1], and one in lane 1 gets
		/// [0, 1, 2]. The lane argument is ignored in that case; otherwise it is the only entry.
		/// </summary>
		public static List<int> GetAttackLanes(SCreature attacker, STeam defendingTeam, int lane)
		{
			List<int> defenderLanes = new List<int>();
			if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack))
			{
				// Attackers with the TridentAttack modifier can attack 3 defenders
				// in the chosen lane, and the adjacent lanes:
				for (int i = attacker.Lane - 1; i < attacker.Lane + 2; ++i)
				{
					if (defendingTeam.lanes.IsValidIdx(i))
						defenderLanes.Add(i);
				}
			}
			else
			{
				defenderLanes.Add(lane);
			}
			return defenderLanes;
		}

		/// <summary>
		/// The defender must exist, sit in target.index and belong to a team the attacker may
		/// target; any failure returns before the attack action is consumed. The state changes
		/// happen in CombatContext, and the presentation only queues animations from values copied
		/// before ResolveCombat.
		/// </summary>
		private static string ResolveAttack(SGame sgame, SPlayer attPlayer, SCreature attacker, ActionTarget target, Presentation presentation, bool isLocalUIAction)
		{
			SCreature defender = GetTargetCreature(sgame, target);
			if (defender == null)
			{
				return "invalid Attack action: invalid creature defender";
			}

			if (defender.lane != target.index)
			{
				return "invalid Attack action: defender wasn't in expected lane";
			}

			STeam dteam = defender.Team;
			if (dteam == null)
			{
				return "invalid Attack action: invalid defender team";
			}

			if (!attacker.CanAttackLane(sgame, dteam.TeamIndex, defender.lane))
			{
				return "invalid Attack action: attacker cannot target defender";
			}

			attacker.ConsumeAttackAction();

			var combatContext = new CombatContext(sgame, attPlayer, attacker, dteam, defender.lane, GetAttackLanes(attacker, dteam, defender.lane));

			List<SCreature> stealthReveals = null;
			tryRevealCreatureStealth(sgame, attacker, ref stealthReveals);
			resolveCombatPrepareDefenders(sgame, ref combatContext, ref stealthReveals);

			// Play stealth reveal FX
			if (presentation.IsActive && stealthReveals != null)
			{
				float stealthRevealTime = 0f;
				foreach (var stealthReveal in stealthReveals)
				{
					// Reveals play in parallel, so the timeline advances once by the longest
					// reveal rather than by their sum.
					stealthRevealTime = XMath.Max(stealthRevealTime, Creature.PresentStealthCreatureReveal(sgame, stealthReveal, presentation));
				}
				presentation.IncrementCurrentTime(stealthRevealTime);
			}

			// Lanes are recorded before ResolvePreCombatAttack so the attack and defend animations
			// start from the pre-combat positions.
			int preCombatAttackerLane = attacker.Lane;
			int preCombatDefenderLane = defender.Lane;

			combatContext.ResolvePreCombatAttack();
			presentation.MergeChildren();

			combatContext.CalculatePresentationAtackBuffs();

			// Play the attack FX
			if (presentation.IsActive)
			{
				IID attackerIid                     = attacker.Iid;
				IID defenderIid                    = defender.Iid;
				SCreature.CreatureFlags creatureFlags             = attacker.flags;
				Creature.PresentationFlag presentationFlags       = attacker.GetPresentationFlags(sgame);
				ushort standardActions              = attacker.StandardActions;
				ushort moveActions                  = attacker.MoveActions;
				// For example, a presentation attack of 3 with a modifier of 2 animates a power of
				// 5 and marks the attack as buffed.
				int animationAttackPower            = combatContext.PresentationAttack + combatContext.PresentationAttackModifier;
				bool attackBonus                    = combatContext.PresentationAttackModifier > 0;
				
				float beginAttackLength = Combat.GetAttackCreatureTime(animationAttackPower);
				presentation.Sequence(attackerIid, PresentationChannel.All, 0f, beginAttackLength,
					() =>
					{
						var attackerCreature = SceneSingleton<GameController>.Instance.GetObject<Creature>(attackerIid);
						var defenderCreature = SceneSingleton<GameController>.Instance.GetObject<Creature>(defenderIid);

						if (XDebug.Verify(attackerCreature != null && defenderCreature != null, "ResolveAttack() either attacking or defending creature were null prior to BeginAttackCreature()"))
						{
							// Values captured above are read inside the closure, so the animation
							// shows the attacker state as it was before ResolveCombat changes it.
							// ensure that client and server predict the same stats (before the attack's
							// events, whose tutorial steps look for another creature able to attack)
							attackerCreature.Flags                  = creatureFlags;
							attackerCreature.PresentationFlags      = presentationFlags;
							attackerCreature.StandardActions        = standardActions;
							attackerCreature.MoveActions            = moveActions;
							float animLength = Combat.BeginAttackCreature(attackerCreature, defenderCreature, preCombatAttackerLane, preCombatDefenderLane, animationAttackPower, combatContext.overrunDamage > 0);
							XDebug.Verify(XMath.Approximately(animLength, beginAttackLength), "ResolveAttack() animLength != beginAttackLength");

							attackerCreature.Controller?.UpdateCreatureActionIndicators();
							attackerCreature.SetAttackBuff(animationAttackPower, attackBonus);

							FxUtil.Play(attackerCreature?.CardData?.AttackFx, attackerCreature);
						}
					});

				float beginDefendLength = Combat.GetDefendCreatureTime(animationAttackPower);
				// One defend sequence is queued per defender slot with a defender, all starting at
				// time 0 alongside the attack sequence.
				if (combatContext.defenders.Length > 0)
				{
					for (int i = 0; i < combatContext.defenders.Length; i++)
					{
						var defenders = combatContext.defenders[i].Defender;
						if (defenders != null)
						{
							var defid = defenders.Iid;
							var defatk = combatContext.defenders[i].PresentationAttack + combatContext.defenders[i].PresentationAttackModifier;
							var defatkmod = combatContext.defenders[i].PresentationAttackModifier > 0;
							var deflane = combatContext.defenders[i].LaneIndex;

							// For a local UI action the pending-defend count is raised right away
							// and lowered when the defend sequence runs, so the two must stay
							// paired.
							if (isLocalUIAction)
							{
								Creature pendingDefender = SceneSingleton<GameController>.Instance.GetObject<Creature>(defid);
								if (pendingDefender != null)
								{
									pendingDefender.PendingDefendCount = pendingDefender.PendingDefendCount + 1;
								}
							}

							presentation.Sequence(defid, PresentationChannel.All, 0f, beginDefendLength,
								() =>
								{
									var attackerCreature = SceneSingleton<GameController>.Instance.GetObject<Creature>(attackerIid);
									var def = SceneSingleton<GameController>.Instance.GetObject<Creature>(defid);

									if (XDebug.Verify(attackerCreature != null && def != null, "ResolveAttack() either attacking or defending creature were null prior to BeginDefend()"))
									{
										if (isLocalUIAction)
										{
											def.PendingDefendCount = def.PendingDefendCount - 1;
										}
										def.SetAttackBuff(defatk, defatkmod);
										float animLength = Combat.BeginDefend(def, attackerCreature, deflane, preCombatAttackerLane, animationAttackPower);
										XDebug.Verify(XMath.Approximately(animLength, beginDefendLength), "ResolveAttack() animLength != beginDefendLength");

										FxUtil.Play(def?.CardData?.DefendFx, def);
									}
								});
						}
					}
				}

				// Later presentation starts after the attack animation; the defend sequences
				// overlap it rather than extending the timeline.
				presentation.SetCurrentTime(beginAttackLength);
			}

			// Combat resolves only after every animation is queued, which is why the closures rely
			// on copied values rather than live state.
			combatContext.ResolveCombat();
			cancelSoftEndTurn(sgame, attPlayer, presentation);
			return null;
		}
	}
}
