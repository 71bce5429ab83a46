/*
 * Scripts the opponent for the second tutorial battle across four rounds, identifying cards by
 * fixed GUIDs. Think works out the round from the game's turn counter. Each call returns one
 * action: a burn of a chosen card while burning is available, then a summon, attack or spell, and
 * finally an end of turn. Rounds 3 and 4 share two helpers. TrySummonBlocker picks a creature by a
 * fixed priority and places it facing an opposing creature. TryAttackNoLurkerBlocker attacks
 * opposing creatures that pass a Lurking check before it attacks the player. Outside rounds 1 to
 * 4, or when the tutorial was inactive at construction, Think returns GameAction.Invalid.
 */
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    using System.Linq;

    public class AIStoryTutorial02 : ScriptAI
    {
        bool tutorialActive;
        /// <summary>
        /// Every hand and board lookup in this class compares CardGuid against these constants. A
        /// card whose GUID differs is never picked by the scripted steps.
        /// </summary>
        static private readonly GUID HellionCardGuid = new GUID(822085162858791767);
        static private readonly GUID StrigoiPupCardGuid = new GUID(501535519090742263);
        static private readonly GUID IgnitionCardGuid = new GUID(343709281869802715);
        static private readonly GUID ScruffyVampireCardGuid = new GUID(602516263119843307);

        /// <summary>
        /// Round 1 summons the pup into lane 3, and round 2 looks for its attacker in that same
        /// lane on the own team.
        /// </summary>
        private const int summonLaneIndex = 3;
        private const int summonLaneIndex2 = 4;

        public AIStoryTutorial02(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) :
            base(aiData, sgame, playerIndex, rngseed)
        {
            tutorialActive = TutorialController.IsActive();
        }

        protected override GameAction Think(SGame sgame)
        {
            SPlayer curPlayer = sgame.GetPlayer(PlayerIndex);
            STeam curTeam = curPlayer.Team;
            int opponentIndex = sgame.GetOppositePlayerIndex(PlayerIndex);
            SPlayer opponent = sgame.GetPlayer(opponentIndex);
            STeam opponentTeam = opponent.Team;

            // Example: with 2 players, Turn 4 gives 4 / 2 + 1 = round 3.
            int turn = (int)(sgame.Turn / sgame.players.Count) + 1;

            if (!XDebug.Verify(curPlayer != null) || !XDebug.Verify(opponent != null))
            {
                return GameAction.Invalid;
            }
            if (tutorialActive)
            {
                switch (turn)
                {
                    case 1:
                        // If burning is available but no Hellion is in hand, the verify fails and
                        // the turn ends without trying the summon in the else branch.
                        if (curPlayer.IsBurnActionAvailable)
                        {
                            SCard cardToCastFirst = curPlayer.hand.Find(delegate (SCard card)
                            {
                                return card.CardGuid == HellionCardGuid;
                            });
                            if (XDebug.Verify(cardToCastFirst != null))
                            {
                                return GameAction.BuildBurn(cardToCastFirst);
                            }
                        }
                        else
                        {
                            if (curPlayer.mana[(int)ManaType.Clear] > 0)
                            {
                                SCard cardToSummon = curPlayer.hand.Find(delegate (SCard card)
                                {
                                    return card.CardGuid == StrigoiPupCardGuid;
                                });
                                if (XDebug.Verify(cardToSummon != null))
                                {
                                    int summonLane = summonLaneIndex;
                                    if (XDebug.Verify(curPlayer.CanSummonInLane(cardToSummon, summonLane)))
                                    {
                                        return GameAction.BuildSummon(cardToSummon, curPlayer.TeamIndex, summonLane);
                                    }
                                }
                            }
                        }
                        return GameAction.BuildEndTurn(curPlayer, EndTurnStage.Ready);
                    case 2:
                        {
                            // Unlike round 1, a missing Hellion here does not end the turn;
                            // control continues to the attack step.
                            if (curPlayer.IsBurnActionAvailable)
                            {
                                SCard cardToBurn = curPlayer.hand.Find(delegate (SCard card)
                                {
                                    return card.CardGuid == HellionCardGuid;
                                });
                                if (XDebug.Verify(cardToBurn != null))
                                {
                                    return GameAction.BuildBurn(cardToBurn);
                                }
                            }

                            // Only the creature in own lane 3 is considered as an attacker.
                            // ActingPlayer is written on the shared game before CanAttack is
                            // evaluated, and it stays set after Think returns.
                            SCreature creatureToAttackWith = curTeam.GetCreatureFromLane(summonLaneIndex);
                            sgame.ActingPlayer = PlayerIndex;
                            if (creatureToAttackWith != null && creatureToAttackWith.CanAttack(sgame))
                            {
                                // The target order is the opposing creature in the same lane, then
                                // one lane lower, then one higher. With none, the attack goes at
                                // the opponent player through the attacker's lane. Example: with
                                // the attacker in lane 3, opposing lane 3 empty and a creature in
                                // lane 2, lane 2 is attacked even if lane 4 also holds one.
                                SCreature blockingCreature = opponentTeam.GetCreatureFromLane(creatureToAttackWith.lane);
                                if (blockingCreature == null)
                                {
                                    blockingCreature = opponentTeam.GetCreatureFromLane(creatureToAttackWith.lane - 1);
                                }

                                if (blockingCreature == null)
                                {
                                    blockingCreature = opponentTeam.GetCreatureFromLane(creatureToAttackWith.lane + 1);
                                }

                                if (blockingCreature != null)
                                {
                                    return GameAction.BuildAttack(creatureToAttackWith,
                                        ActionTarget.BuildCreature(blockingCreature));
                                }

                                return GameAction.BuildAttack(creatureToAttackWith,
                                    ActionTarget.BuildPlayer(opponent, creatureToAttackWith.lane));
                            }
                            else if (curPlayer.mana[(int)ManaType.Clear] > 0)
                            {
                                // FirstOrDefault yields null for an empty creature sequence, so
                                // this is true only when the opponent has a creature on the board.
                                bool hasOpponentCreature = opponent.Lanes.Creatures.FirstOrDefault() != null;
                                if (hasOpponentCreature)
                                {
                                    // Without allowAnyCreature, only the three named creatures can
                                    // be summoned. If none fits, control falls through to ending
                                    // the turn.
                                    GameAction action = TrySummonBlocker(curPlayer, opponent, false);
                                    if (action != GameAction.Invalid)
                                    {
                                        return action;
                                    }
                                }
                                else
                                {
                                    SCard cardToCast = curPlayer.hand.Find(delegate (SCard card)
                                    {
                                        return card.CardGuid == IgnitionCardGuid;
                                    });

                                    if (cardToCast != null)
                                    {
                                        // Ignition is cast only when the opponent's board is
                                        // empty, and it targets whatever
                                        // opponent.BuildActionTarget returns.
                                        return GameAction.BuildCastSpell(cardToCast, opponent.BuildActionTarget());
                                    }
                                }
                            }
                            return GameAction.BuildEndTurn(curPlayer, EndTurnStage.Ready);
                        }
                    case 3:
                        {
                            if (curPlayer.IsBurnActionAvailable)
                            {
                                SCard cardToBurn = curPlayer.hand.Find(delegate (SCard card)
                                {
                                    return card.CardGuid == HellionCardGuid;
                                });
                                if (XDebug.Verify(cardToBurn != null))
                                {
                                    return GameAction.BuildBurn(cardToBurn);
                                }
                            }
                            // Summoning is tried before attacking, so an attack is chosen only
                            // when TrySummonBlocker returns Invalid.
                            GameAction action = TrySummonBlocker(curPlayer, opponent, true);
                            if (action != GameAction.Invalid)
                            {
                                return action;
                            }

                            action = TryAttackNoLurkerBlocker(sgame, curPlayer, opponent);
                            if (action != GameAction.Invalid)
                            {
                                return action;
                            }
                            return GameAction.BuildEndTurn(curPlayer, EndTurnStage.Ready);
                        }
                    case 4:
                        {
                            if (curPlayer.IsBurnActionAvailable)
                            {
                                // Round 4 burns the first hand card that is not a Scruffy Vampire,
                                // so that card stays available to TrySummonBlocker.
                                SCard cardToBurn = curPlayer.hand.Find(
                                    delegate (SCard card)
                                    {
                                        return card.CardGuid != ScruffyVampireCardGuid;
                                    });
                                if (XDebug.Verify(cardToBurn != null))
                                {
                                    return GameAction.BuildBurn(cardToBurn);
                                }
                            }
                            GameAction action = TrySummonBlocker(curPlayer, opponent, true);
                            if (action != GameAction.Invalid)
                            {
                                return action;
                            }

                            action = TryAttackNoLurkerBlocker(sgame, curPlayer, opponent);
                            if (action != GameAction.Invalid)
                            {
                                return action;
                            }

                            return GameAction.BuildEndTurn(curPlayer, EndTurnStage.Ready);
                        }
                }
            }
            // Also reached for round 5 and later, since the switch has no default.
            return GameAction.Invalid;
        }

        /// <summary>
        /// Looks at every creature owned by the opposite player of screature's owner. It reports
        /// whether ThreatensLane, asked from screature toward that creature's team and lane,
        /// returns Lurking. TryAttackNoLurkerBlocker passes an opposing creature, so the check runs
        /// against the AI's own creatures.
        /// </summary>
        private bool isCreatureThreateningLurker(SGame sgame, SCreature screature)
        {
            foreach (SCreature opponent in sgame.GetOppositePlayer(screature.GetPlayerIdx(sgame)).Lanes.Creatures)
            {
                if (screature.ThreatensLane(sgame, opponent.TeamIndex, opponent.Lane) == ThreatenResult.Lurking)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs two passes, each returning the first match. The first pass looks for any own
        /// creature that can attack the lane of an opposing creature which gives no Lurking result
        /// toward any own creature. The second looks for any own creature that can attack the
        /// opponent player through its own lane. Returns GameAction.Invalid when neither pass finds
        /// a pair.
        /// </summary>
        private GameAction TryAttackNoLurkerBlocker(SGame sgame, SPlayer splayer, SPlayer opponent)
        {
            sgame.ActingPlayer = splayer.Index;
            SLanes creatureInfo = splayer.Lanes;
            foreach (SCreature screature in creatureInfo.Creatures)
            {
                // Reassigned before every CanAttack check in the first loop. The second loop does
                // not write it and uses whatever value the first loop's calls leave.
                sgame.ActingPlayer = splayer.Index;
                if (screature != null && screature.CanAttack(sgame))
                {
                    foreach (SCreature opponentSCreature in opponent.Lanes.Creatures)
                    {
                        //safe kill, dont threaten lurker
                        if (screature.CanAttackLane(sgame, opponentSCreature.GetTeamIndex(sgame),
                            opponentSCreature.lane) && !isCreatureThreateningLurker(sgame, opponentSCreature))
                        {
                            return GameAction.BuildAttack(screature, ActionTarget.BuildCreature(opponentSCreature));
                        }
                    }
                }
            }
            foreach (SCreature screature in splayer.Lanes.Creatures)
            {
                if (screature != null && screature.CanAttack(sgame) && screature.CanAttackPlayerThroughLane(sgame,
                    opponent.TeamIndex, screature.lane))
                {
                    return GameAction.BuildAttack(screature, ActionTarget.BuildPlayer(opponent, screature.lane));
                }
            }
            return GameAction.Invalid;
        }

        /// <summary>
        /// Requires Clear mana above zero, then picks at most one card by priority and places it
        /// against opposing creatures in their board order. Only the last pick, allowed by
        /// allowAnyCreature, checks CanPayCastingCost; the three named picks rely on
        /// CanSummonInLane alone. With no opposing creature on the board, nothing is summoned and
        /// Invalid is returned.
        /// </summary>
        private GameAction TrySummonBlocker(SPlayer splayer, SPlayer opponent, bool allowAnyCreature)
        {
            if (splayer.mana[(int)ManaType.Clear] > 0)
            {
                SCard cardToSummon = null;
                //summon a strigoi pup, if we don't have one already. 
                bool anyStrigos = splayer.Lanes.Creatures.Count(creature => creature.CardGuid == StrigoiPupCardGuid) > 0;
                if (cardToSummon == null && !anyStrigos)
                {
                    cardToSummon = splayer.hand.Find(delegate (SCard card)
                    {
                        return card.CardGuid == StrigoiPupCardGuid;
                    });
                }

                //hellion second, if we don't have one already.
                bool anyHellion = splayer.Lanes.Creatures.Count(creature => creature.CardGuid == HellionCardGuid) > 0;
                if (cardToSummon == null && !anyHellion)
                {
                    cardToSummon = splayer.hand.Find(delegate (SCard card)
                    {
                        return card.CardGuid == HellionCardGuid;
                    });
                }

                //scuffy vamp third
                bool anyVamp = splayer.Lanes.Creatures.Count(creature => creature.CardGuid == ScruffyVampireCardGuid) > 0;
                if (cardToSummon == null && !anyVamp)
                {
                    cardToSummon = splayer.hand.Find(delegate (SCard card)
                    {
                        return card.CardGuid == ScruffyVampireCardGuid;
                    });
                }

                //last pick
                if (cardToSummon == null && allowAnyCreature)
                {
                    cardToSummon = splayer.hand.Find(delegate (SCard card)
                    {
                        return card.CardData.type == CardType.Creature && splayer.CanPayCastingCost(card);
                    });
                }

                // For each opposing creature, tries its lane, then one lower, then one higher, and
                // the final check accepts whichever lane is left. Example: with an opposing
                // creature in lane 2 and lanes 2 and 1 refused, lane 3 is tried. If that is
                // refused too, the next opposing creature is examined.
                if (cardToSummon != null)
                {
                    foreach (SCreature screature in opponent.Lanes.Creatures)
                    {
                        int lane = screature.Lane;
                        if (!splayer.CanSummonInLane(cardToSummon, lane))
                        {
                            lane = screature.Lane - 1;
                            if (!splayer.CanSummonInLane(cardToSummon, lane))
                            {
                                lane = screature.Lane + 1;
                            }
                        }

                        if (splayer.CanSummonInLane(cardToSummon, lane))
                        {
                            return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, lane);
                        }
                    }
                }
            }

            return GameAction.Invalid;
        }
    }

    
}
