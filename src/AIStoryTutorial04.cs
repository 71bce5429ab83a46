/*
 * Scripts the opponent for the fourth tutorial battle, acting only in round 1 and only if the
 * tutorial was active at construction. Each Think call returns one action in priority order: burn
 * a card other than Freki Scout, attack with the creature in own lane 3, or summon Freki Scout
 * into lane 3. Any other case returns GameAction.Invalid.
 */
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class AIStoryTutorial04 : ScriptAI
    {
        bool tutorialActive;
        static private readonly GUID FrekiScoutCardGuid = new GUID(551509847956179085);

        private const int FrekiScoutLaneIndex = 3;

        public AIStoryTutorial04(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) :
            base(aiData, sgame, playerIndex, rngseed)
        {
            tutorialActive = TutorialController.IsActive();
        }

        protected override GameAction Think(SGame sgame)
        {
            // A local alias of FrekiScoutLaneIndex, so the summon lane and the lane searched for
            // an attacker are the same lane 3.
            const int summonLaneIndex = FrekiScoutLaneIndex;

            SPlayer curPlayer = sgame.GetPlayer(PlayerIndex);
            STeam curTeam = curPlayer.Team;
            int opponentIndex = sgame.GetOppositePlayerIndex(PlayerIndex);
            SPlayer opponent = sgame.GetPlayer(opponentIndex);
            STeam opponentTeam = opponent.Team;

            int turn = (int)(sgame.Turn / sgame.players.Count) + 1;

            if (!XDebug.Verify(curPlayer != null) || !XDebug.Verify(opponent != null))
            {
                return GameAction.Invalid;
            }
            if (tutorialActive)
            {
                // Example: with 2 players, sgame.Turn 0 or 1 maps to round 1, and all later rounds
                // fall through to Invalid.
                if (turn == 1)
                {
                    if (curPlayer.IsBurnActionAvailable)
                    {
                        SCard cardToBurn = curPlayer.hand.Find(
                            delegate (SCard card)
                            {
                                return card.CardGuid != FrekiScoutCardGuid;
                            });
                        // If Freki Scout is the only card in hand, the verify fails and control
                        // continues to the attack and summon steps.
                        if (XDebug.Verify(cardToBurn != null))
                        {
                            return GameAction.BuildBurn(cardToBurn);
                        }

                    }

                    // ActingPlayer is written on the shared game before CanAttack runs and stays
                    // set afterwards. The attack target is the opposing creature in the same lane,
                    // then one lower, then one higher, and otherwise the opponent player through
                    // lane 3.
                    SCreature creatureToAttackWith = curTeam.GetCreatureFromLane(FrekiScoutLaneIndex);
                    sgame.ActingPlayer = PlayerIndex;
                    if (creatureToAttackWith != null && creatureToAttackWith.CanAttack(sgame))
                    {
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
                            return GameAction.BuildAttack(creatureToAttackWith, ActionTarget.BuildCreature(blockingCreature));
                        }
                        else
                        {
                            return GameAction.BuildAttack(creatureToAttackWith, ActionTarget.BuildPlayer(opponent, creatureToAttackWith.lane));
                        }
                    }
                    else if (curPlayer.mana[(int)ManaType.Clear] > 0)
                    {
                        SCard cardToSummon = curPlayer.hand.Find(delegate (SCard card)
                        {
                            return card.CardGuid == FrekiScoutCardGuid;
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

            }
            // Unlike the other tutorial scripts, this one never returns an end-turn action: once
            // nothing applies, the result is Invalid.
            return GameAction.Invalid;
        }
    }
}
