namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {
        public partial struct CombatContext
        {
            /// <summary>
            /// One lane struck by an attack: the defending player of that lane and the creature
            /// standing in it (null for an empty lane), plus the attack shown for its counter.
            /// </summary>
            public struct DefenderContext
            {
                public SPlayer DefendingPlayer;
                public SCreature Defender;
                public int LaneIndex;
                public int PresentationAttack;
                public int PresentationAttackModifier;

                public DefenderContext(SPlayer defendingPlayer, SCreature defender, int laneIndex)
                {
                    DefendingPlayer = defendingPlayer;
                    Defender = defender;
                    LaneIndex = laneIndex;
                    PresentationAttack = 0;
                    PresentationAttackModifier = 0;
                }
            }
        }
    }
}
