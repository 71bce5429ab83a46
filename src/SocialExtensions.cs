/*
 * Converts server-side social and challenge data into the client's friend and challenge-state
 * types.
 */
namespace BrisaTec.Ccg
{
	public static class SocialExtensions
	{
		public static ClientSocialFriend ToClientSocialFriend(this NameIdPair social)
		{
			return new ClientSocialFriend(social.AccountId, social.Name, 0);
		}

		public static ClientChallengeState ToClientChallengeState(this Challenge challenge)
		{
			ClientChallengeState state = new ClientChallengeState();
			// Index 0 is the issuer, always marked ally and accepted. Slot i goes to index i + 1,
			// so three slots give four player states.
			state.PlayerStates = new ClientChallengeState.PlayerState[challenge.ChallengeSlots.Length + 1];
			state.PlayerStates[0].Player = new ClientSocialFriend(challenge.ChallengerInfo.AccountId, challenge.ChallengerInfo.Name, 0);
			state.PlayerStates[0].IsAlly = true;
			state.PlayerStates[0].Accepted = true;
			for (int i = 0; i < challenge.ChallengeSlots.Length; ++i)
			{
				Challenge.ChallengeSlot slot = challenge.ChallengeSlots[i];
				ref ClientChallengeState.PlayerState playerState = ref state.PlayerStates[i + 1];
				// An empty slot yields a null Player rather than a friend with an invalid id.
				playerState.Player = slot.Other.AccountId != DBID.Invalid ? slot.Other.ToClientSocialFriend() : null;
				state.PlayerStates[i+1].IsAlly = slot.IsAlly;
				state.PlayerStates[i+1].Accepted = slot.Accepted;
			}
			return state;
		}
	}
}
