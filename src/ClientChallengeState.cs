namespace BrisaTec.Ccg
{
    /// <summary>
    /// PlayerStates[0] is the challenger; the other entries follow the challenge slots in order.
    /// An empty slot has a null Player.
    /// </summary>
    public class ClientChallengeState
    {
        public struct PlayerState
        {
            public ClientSocialFriend Player;
            public bool IsAlly;
            public bool Accepted;
        }

        public PlayerState[] PlayerStates;
    }
}
