/*
 * Scripts the opponent for the first tutorial battle as a fixed sequence of actions keyed on the
 * round number. It acts only if the tutorial controller reported active at construction. Each
 * Think call returns one action. On round 1 it burns its first hand card. On round 2 it burns
 * again, or summons its first hand card opposite the opponent's first creature. Otherwise it ends
 * the turn. Any later round, or an inactive tutorial, yields GameAction.Invalid.
 */
namespace BrisaTec.Ccg
{
    public class AIStoryTutorial01 : ScriptAI
    {
        bool tutorialActive;

        public AIStoryTutorial01(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) :
            base(aiData, sgame, playerIndex, rngseed)
        {
            // Read once, so a tutorial that starts or stops after construction does not change
            // this AI's behavior.
            tutorialActive = TutorialController.IsActive();
        }

        protected override GameAction Think(SGame sgame)
        {
            SPlayer curPlayer = sgame.GetPlayer(PlayerIndex);
            STeam curTeam = curPlayer.Team;
            int opponentIndex = sgame.GetOppositePlayerIndex(PlayerIndex);
            SPlayer opponent = sgame.GetPlayer(opponentIndex);
            STeam opponentTeam = opponent.Team;

            // A round count, not the raw turn: with 2 players, Turn values 0 and 1 give round 1,
            // and 2 and 3 give round 2.
            int turn =(int) (sgame.Turn / sgame.players.Count) + 1;

            if (!XDebug.Verify(curPlayer != null) || !XDebug.Verify(opponent != null))
            {
                return GameAction.Invalid;
            }
            if (tutorialActive)
            {
                switch (turn)
                {
                    case 1:
                        if (curPlayer.IsBurnActionAvailable)
                        {
                            int index = 0;
                            SCard cardToCastFirst = curPlayer.GetCardInHand(index);
                            if (XDebug.Verify(cardToCastFirst != null))
                            {
                                return GameAction.BuildBurn(cardToCastFirst);
                            }
                        }
                        return GameAction.BuildEndTurn(curPlayer, EndTurnStage.Ready);
                    case 2:
                        if (curPlayer.IsBurnActionAvailable)
                        {
                            int index = 0;
                            SCard cardToCastFirst = curPlayer.GetCardInHand(index);
                            if (XDebug.Verify(cardToCastFirst != null))
                            {
                                return GameAction.BuildBurn(cardToCastFirst);
                            }
                        }
                        else if (curPlayer.mana[(int)ManaType.Clear] > 0)
                        {
                            int index = 0;
                            SCard cardToCastFirst = curPlayer.GetCardInHand(index);
                            // Lane 3 is used when the opponent has no creature. Otherwise the loop
                            // takes the lane of the first creature and stops.
                            int summonIndex = 3;
                            foreach (SCreature creature in opponent.Lanes.Creatures)
                            {
                                summonIndex = creature.lane;
                                break;
                            }
                            // When the summon check fails, the code drops through to ending the
                            // turn.
                            if (XDebug.Verify(curPlayer.CanSummonInLane(cardToCastFirst, summonIndex)))
                            {
                                return GameAction.BuildSummon(cardToCastFirst, curPlayer.TeamIndex, summonIndex);
                            }
                        }
                        return GameAction.BuildEndTurn(curPlayer, EndTurnStage.Ready);
                        default:
                        break;
                }
            }
            return GameAction.Invalid;
        }
    }
}
