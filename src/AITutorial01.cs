/*
 * Scripted opponent for a tutorial match that picks one game action per call from a fixed plan
 * keyed to the round number. Think works out the round, then, for rounds 1 to 5, tries that
 * round's steps in a set order: burn a named card, attack with a named creature, or summon a named
 * card into a fixed lane. TrySummon and TryAttack look cards up by their GUID constants and return
 * false with an invalid action when a step cannot be taken, so Think falls through to the next
 * step or ends the turn.
 */
using BrisaTec;
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace BrisaTec.Ccg {
    public class AITutorial01 : ScriptAI {
        /// <summary>
        /// Read once in the constructor; when false, Think never follows the script and always
        /// returns GameAction.Invalid.
        /// </summary>
        private bool tutorialActive;

        public AITutorial01(AIData aiData, SGame sgame, int playerIndex, ulong rngseed)
            : base(aiData, sgame, playerIndex, rngseed) {
            tutorialActive = TutorialController.IsActive();
        }
        /// <summary>
        /// Each call returns a single action, and the branch taken depends on the current state:
        /// once IsBurnActionAvailable turns false, a later call in the same round moves past the
        /// burn step.
        /// </summary>
        protected override GameAction Think(SGame sgame) {
            SPlayer splayer = sgame.GetPlayer(PlayerIndex);
            int team = splayer.TeamIndex;
            int oppIndex = sgame.GetOppositePlayerIndex(PlayerIndex);
            SPlayer opp = sgame.GetPlayer(oppIndex);
            int oppTeam = opp.TeamIndex;

            // Turn counts individual player turns, so integer division gives the shared round
            // number. With two players, Turn 0 and 1 both give round 1, and Turn 2 and 3 give
            // round 2.
            int turn = sgame.Turn / sgame.players.Count + 1;

            if (XDebug.Verify(splayer != null)) {
                if (XDebug.Verify(opp != null) && tutorialActive) {
                    // Rounds outside 1 to 5 match no case and fall through to GameAction.Invalid.
                    switch (turn) {
                        case 1: {
                                // Round 1 only burns its card or ends the turn. If the card is
                                // missing from hand, Verify fails and the turn ends.
                                if (splayer.IsBurnActionAvailable) {
                                    SCard simuzenCard = splayer.hand.Find(card => card.CardGuid == SimuzenCardGuid);
                                    if (XDebug.Verify(simuzenCard != null)) {
                                        return GameAction.BuildBurn(simuzenCard);
                                    }
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                        case 2: {
                                // While a burn is still available, the summon in the else branch
                                // is not tried, even when the burn card is missing. In that case
                                // the round ends without a summon.
                                if (splayer.IsBurnActionAvailable) {
                                    SCard honedEdgeCard = splayer.hand.Find(card => card.CardGuid == HonedEdgeCardGuid);
                                    if (XDebug.Verify(honedEdgeCard != null)) {
                                        return GameAction.BuildBurn(honedEdgeCard);
                                    }
                                }
                                else {
                                    // Summons into lane 2 only. If that lane is refused, the turn
                                    // ends.
                                    if (TrySummon(sgame, splayer, SnifferCardGuid, 2, out GameAction action)) {
                                        return action;
                                    }
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                        case 3: {
                                if (splayer.IsBurnActionAvailable) {
                                    SCard hardenSkinCard = splayer.hand.Find(card => card.CardGuid == JauntCardGuid);
                                    if (XDebug.Verify(hardenSkinCard != null)) {
                                        return GameAction.BuildBurn(hardenSkinCard);
                                    }
                                }
                                else {
                                    // Round 3 uses the same burn-then-summon shape as round 2,
                                    // with the summon going into lane 4.
                                    if (TrySummon(sgame, splayer, ValkyrieToughCardGuid, 4, out GameAction action)) {
                                        return action;
                                    }
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                        case 4: {
                                if (splayer.IsBurnActionAvailable) {
                                    SCard hardenSkinCard = splayer.hand.Find(card => card.CardGuid == NightMarketCardGuid);
                                    if (XDebug.Verify(hardenSkinCard != null)) {
                                        return GameAction.BuildBurn(hardenSkinCard);
                                    }
                                }
                                else if (TryAttack(sgame, splayer, opp, ValkyrieToughCardGuid, GUID.Invalid, true, out GameAction action)) {
                                    return action;
                                }
                                else if (TrySummon(sgame, splayer, EnsnaringSerpentCardGuid, 1, out action)) {
                                    return action;
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                        case 5: {
                                // In round 5 the attack is tried before the burn, so an available
                                // attacker acts even while a burn is pending.
                                if (TryAttack(sgame, splayer, opp, ValkyrieToughCardGuid, GUID.Invalid, true, out GameAction action)) {
                                    return action;
                                }

                                if (splayer.IsBurnActionAvailable) {
                                    SCard hardenSkinCard = splayer.hand.Find(card => card.CardGuid == SingingStoneCardGuid);
                                    if (XDebug.Verify(hardenSkinCard != null)) {
                                        return GameAction.BuildBurn(hardenSkinCard);
                                    }
                                }

                                // The two summons are tried in order, first lane 0 and then lane
                                // 6. Each falls through when its card is not in hand or its lane
                                // is refused.
                                if (TrySummon(sgame, splayer, EinherjarBerserkrCardGuid, 0, out action)) {
                                    return action;
                                }

                                if (TrySummon(sgame, splayer, InsatientCardGuid, 6, out action)) {
                                    return action;
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                    }
                }
            }

            return GameAction.Invalid;
        }
        /// <summary>
        /// Takes the first hand card with the matching GUID. The sgame parameter is not read here.
        /// </summary>
        private bool TrySummon(SGame sgame, SPlayer splayer, GUID summon, int lane, out GameAction action) {
            SCard summonCard = splayer.hand.Find(card => card.CardGuid == summon);
            // A missing card and a lane that CanSummonInLane rejects both give false with
            // GameAction.Invalid.
            if (summonCard != null && splayer.CanSummonInLane(summonCard, lane)) {
                action = GameAction.BuildSummon(summonCard, splayer.TeamIndex, lane);
                return true;
            }

            action = GameAction.Invalid;
            return false;
        }
        /// <summary>
        /// Creature targets are searched before the player. The first attacker and defender pair
        /// that passes the checks is returned, in lane-collection order. An invalid attacker GUID
        /// matches any attacker.
        /// </summary>
        private bool TryAttack(SGame sgame, SPlayer splayer, SPlayer opponent, GUID attacker, GUID defender, bool allowAttackPlayer, out GameAction action) {
            // The acting player is set to this player before every CanAttack check, including once
            // per outer pass. It stays set after the method returns.
            sgame.ActingPlayer = splayer.Index;
            SLanes lanes = splayer.Lanes;

            foreach (SCreature attackerCreature in lanes.Creatures) {
                sgame.ActingPlayer = splayer.Index;
                if (attackerCreature != null && attackerCreature.CanAttack(sgame)) {
                    if (!attacker.IsValid || attackerCreature.CardGuid == attacker) {
                        foreach (SCreature defenderCreature in opponent.Lanes.Creatures) {
                            // A defender qualifies when the attacker can reach that defender's
                            // team and lane.
                            if (attackerCreature.CanAttackLane(sgame, defenderCreature.GetTeamIndex(sgame), defenderCreature.lane)) {
                                if (!defender.IsValid || attackerCreature.CardGuid == defender) {
                                    action = GameAction.BuildAttack(attackerCreature, ActionTarget.BuildCreature(defenderCreature));
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            // The player is only tried when no creature target was found, and only through the
            // attacker's own lane.
            if (allowAttackPlayer) {
                foreach (SCreature attackerCreature in splayer.Lanes.Creatures) {
                    if (attackerCreature != null && attackerCreature.CanAttack(sgame) && attackerCreature.CanAttackPlayerThroughLane(sgame, opponent.TeamIndex, attackerCreature.lane)) {
                        action = GameAction.BuildAttack(attackerCreature, ActionTarget.BuildPlayer(opponent, attackerCreature.lane));
                        return true;
                    }
                }
            }

            action = GameAction.Invalid;
            return false;
        }


        /// <summary>
        /// Card identities that the script searches for in hand and on the board. Only the ones
        /// named in Think are used by the plan.
        /// </summary>
        public static readonly GUID ShadowTrapezeCardGuid = new GUID(522268443829171608ul);
        public static readonly GUID BarbedBoltsCardGuid = new GUID(1058855329322676466ul);
        public static readonly GUID HonedEdgeCardGuid = new GUID(1062441344725232331ul);
        public static readonly GUID SnifferCardGuid = new GUID(510633715162134433ul);
        public static readonly GUID JauntCardGuid = new GUID(764368658834192980ul);
        public static readonly GUID ValkyrieToughCardGuid = new GUID(729796096687527279ul);
        public static readonly GUID NightMarketCardGuid = new GUID(1090621992495542596ul);
        public static readonly GUID EnsnaringSerpentCardGuid = new GUID(1041925144822706718ul);
        public static readonly GUID SingingStoneCardGuid = new GUID(783658085539151441ul);
        public static readonly GUID EinherjarBerserkrCardGuid = new GUID(101610011608878426ul);
        public static readonly GUID InsatientCardGuid = new GUID(403705486289001686ul);
        public static readonly GUID SimuzenCardGuid = new GUID(54547358731454066ul);
    }
}
