/*
 * Scripts the opponent for the third tutorial battle around one card, Stone Mother, identified by
 * its GUID. Think derives the round from the turn counter. Rounds 1 and 2 burn cards other than
 * Stone Mother whose burn is Blue, and rounds 2 and 3 try to summon Stone Mother through
 * TrySummonBlocker. Each call returns one action. Round 1 ends the turn once no burn applies, and
 * round 2 ends it only when Stone Mother is already on the board. Other outcomes, rounds after 3,
 * or an inactive tutorial give GameAction.Invalid.
 */
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    using System.Linq;

    public class AIStoryTutorial03 : ScriptAI
    {
        bool tutorialActive;

        static private readonly GUID StoneMotherCardGuid = new GUID(807180978756029077);

        public AIStoryTutorial03(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) :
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

            // Example: with 2 players, Turn 5 gives 5 / 2 + 1 = round 3.
            int turn = (int)(sgame.Turn / sgame.players.Count) + 1;

            if (!XDebug.Verify(curPlayer != null) || !XDebug.Verify(opponent != null))
            {
                return GameAction.Invalid;
            }
            // tutorialActive is captured in the constructor, so a change in tutorial state during
            // the match does not affect this script.
            if (tutorialActive)
            {
                switch (turn)
                {
                    case 1:
                        if (curPlayer.IsBurnActionAvailable)
                        {
                            // Picks the first hand card that is not Stone Mother and whose burn
                            // field is ManaType.Blue. If there is none, the verify fails and the
                            // turn ends.
                            SCard cardToBurn = curPlayer.hand.Find(
                                delegate (SCard card)
                                {
                                    return card.CardGuid != StoneMotherCardGuid &&
                                           card.CardData.burn == ManaType.Blue;
                                });
                            if (XDebug.Verify(cardToBurn != null))
                            {
                                return GameAction.BuildBurn(cardToBurn);
                            }

                        }
                        return GameAction.BuildEndTurn(curPlayer, EndTurnStage.Ready);
                    case 2:
                        {
                            if (curPlayer.IsBurnActionAvailable)
                            {
                                SCard cardToBurn = curPlayer.hand.Find(
                                    delegate (SCard card)
                                    {
                                        return card.CardGuid != StoneMotherCardGuid &&
                                               card.CardData.burn == ManaType.Blue;
                                    });
                                if (XDebug.Verify(cardToBurn != null))
                                {
                                    return GameAction.BuildBurn(cardToBurn);
                                }
                            }
                            // A burn, when available and found, is returned before any summon is
                            // considered.
                            GameAction action = TrySummonBlocker(curPlayer, opponent);
                            if (action != GameAction.Invalid)
                            {
                                return action;
                            }

                            // Round 2 ends the turn only once Stone Mother is on the board.
                            // Otherwise it returns GameAction.Invalid.
                            bool hasStoneMother = curPlayer.Lanes.Creatures.Count(creature => creature.CardGuid == StoneMotherCardGuid) > 0;
                            if (hasStoneMother)
                            {
                                return GameAction.BuildEndTurn(curPlayer, EndTurnStage.Ready);
                            }

                            return GameAction.Invalid;
                        }
                    case 3:
                        {
                            if (curPlayer.IsBurnActionAvailable)
                            {
                                // Round 3 drops the Blue condition and burns any card other than
                                // Stone Mother.
                                SCard cardToBurn = curPlayer.hand.Find(
                                    delegate (SCard card)
                                    {
                                        return card.CardGuid != StoneMotherCardGuid;
                                    });
                                if (XDebug.Verify(cardToBurn != null))
                                {
                                    return GameAction.BuildBurn(cardToBurn);
                                }
                            }

                            // When no summon applies, round 3 returns GameAction.Invalid rather
                            // than ending the turn.
                            GameAction action = TrySummonBlocker(curPlayer, opponent);
                            if (action != GameAction.Invalid)
                            {
                                return action;
                            }

                            return GameAction.Invalid;
                        }
                }
            }
            return GameAction.Invalid;
        }

        /// <summary>
        /// Places Stone Mother once: first next to an own creature and within one lane of an
        /// opposing creature, then next to any own creature, then in an opposing creature's lane,
        /// then beside one, then (no creature on the board) in the middle lane; only when its cost can be paid.
        /// </summary>
        private GameAction TrySummonBlocker(SPlayer splayer, SPlayer opponent)
        {
            // Requires a Stone Mother in hand whose casting cost can be paid, which also
            // guarantees the Find below a match. No Clear mana is checked here. With a Stone
            // Mother already on the board, nothing is summoned and Invalid is returned.
            if (splayer.hand.Exists(card => card.CardGuid == StoneMotherCardGuid && splayer.CanPayCastingCost(card)))
            {
                SCard cardToSummon = null;
                //summon stone mother, if we don't have one already. 
                bool anyStoneMother = splayer.Lanes.Creatures.Count(creature => creature.CardGuid == StoneMotherCardGuid) > 0;
                if (cardToSummon == null && !anyStoneMother)
                {
                    cardToSummon = splayer.hand.Find(delegate (SCard card)
                    {
                        return card.CardGuid == StoneMotherCardGuid;
                    });
                }
                if (cardToSummon != null)
                {
                    // Example: for an own creature in lane 2, lane 1 is taken if any opposing
                    // creature stands in lanes 0 to 2. Otherwise lane 3 is taken if one stands in
                    // lanes 2 to 4. Failing both, the next own creature is tried.
                    SLanes creatureInfo = splayer.Lanes;
                    foreach (SCreature screature in creatureInfo.Creatures)
                    {
                        //first try left
                        int lane = screature.Lane - 1;
                        if (splayer.CanSummonInLane(cardToSummon, lane))
                        {
                            //adjacent lane to opponent?
                            foreach (SCreature opponentCreature in opponent.Lanes.Creatures)
                            {
                                // A distance of at most one lane means the opposing creature is in
                                // the candidate lane or next to it. The first qualifying opposing
                                // creature ends the search.
                                if (System.Math.Abs(opponentCreature.Lane - lane) <= 1)
                                {
                                    return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, lane);
                                }
                            }
                        }
                        //then right
                        lane = screature.Lane + 1;
                        if (splayer.CanSummonInLane(cardToSummon, lane))
                        {
                            //adjacent lane to opponent?
                            foreach (SCreature opponentCreature in opponent.Lanes.Creatures)
                            {
                                if (System.Math.Abs(opponentCreature.Lane - lane) <= 1)
                                {
                                    return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, lane);
                                }
                            }
                        }
                    }
                    //pick somewhere non optimal, but it is around a creature ( our creature first)
                    foreach (SCreature scard in splayer.Lanes.Creatures)
                    {
                        if (splayer.CanSummonInLane(cardToSummon, scard.Lane - 1))
                        {
                            return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, scard.Lane - 1);
                        }
                        if (splayer.CanSummonInLane(cardToSummon, scard.Lane + 1))
                        {
                            return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, scard.Lane + 1);
                        }
                    }
                    //opponent next
                    foreach (SCreature screature in opponent.Lanes.Creatures)
                    {
                        if (splayer.CanSummonInLane(cardToSummon, screature.Lane))
                        {
                            return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, screature.Lane);
                        }
                    }
                    //opponent again
                    foreach (SCreature screature in opponent.Lanes.Creatures)
                    {
                        if (splayer.CanSummonInLane(cardToSummon, screature.Lane - 1))
                        {
                            return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, screature.Lane - 1);
                        }
                        if (splayer.CanSummonInLane(cardToSummon, screature.Lane + 1))
                        {
                            return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, screature.Lane + 1);
                        }
                    }
                    //then the middle lane (no creature on the board)
                    if (splayer.CanSummonInLane(cardToSummon, splayer.Lanes.Count / 2))
                    {
                        return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, splayer.Lanes.Count / 2);
                    }
                }
            }
            // Invalid when Stone Mother is missing, unaffordable or already summoned, or when no
            // tried lane accepts it.
            return GameAction.Invalid;
        }
    }
}
