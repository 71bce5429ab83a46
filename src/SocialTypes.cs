/*
 * Social enums for actions, relationship flags and notification kinds. SocialAction lists actions
 * sent by the client first, then the LastFromClient marker, then actions that come from the
 * server, ending at Last.
 */
using System;

namespace BrisaTec.Ccg {
public enum SocialAction {
  Follow,
  Unfollow,
  Block,
  Unblock,
  Favorite,
  Unfavorite,
  Challenge1v1,
  Challenge2v2,
  Challenge2v2Ally,
  CancelChallenge,
  AcceptChallenge,
  DeclineChallenge,
  BeginChallenge,

  // This is put in such a way to allow second array "SocialActionsFromServer".
  LastFromClient,

  // actions only originating from server ...
  FollowedBy,
  UnfollowedBy,
  FollowedByLink,
  BlockedBy,
  UnblockedBy,
  FavoritedBy,
  UnfavoritedBy,
  EnterGame,
  ExitGame,
  Challenge1v1By,
  Challenge2v2By,
  Challenge2v2AllyBy,
  CancelChallengeBy,
  AcceptChallengeBy,
  DeclineChallengeBy,
  Blocked,
  /// <summary>
  /// Last is 30 and LastFromClient is 13, so server actions take the values 14 to 29, sixteen in
  /// all; value - LastFromClient - 1 gives a 0-based position among them.
  /// </summary>
  Last
}
/// <summary>
/// SocialFlags bits combine; for example, Favorite | Blocked = 3.
/// </summary>
[Flags]
public enum SocialFlags {
  None             = 0,
  Favorite         = 1,
  Blocked          = 2
}
public enum SocialNotify {
  Text,
  Login,
  Logout,
  EnterGame,
  ExitGame,
  SpectatorEnter,
  SpectatorLeave,
  Follow,
  Unfollow,
  FollowedBy,
  Block,
  Unblock,
  Favorite,
  Unfavorite,
  Challenge1v1,
  Challenge2v2,
  Challenge2v2Ally,
  Challenged1v1By,
  Challenged2v2By,
  Challenged2v2AllyBy,
  CancelChallenge,
  CancelChallengeBy,
  DeclineChallengeBy,
  AcceptChallengeBy,
  BeginChallenge,
  BeginChallengeBy,
  ChallengePending,
  MatchInQueue,
  MatchOnDeck,
  NotificationBroadcast,
  TourneyOrganizerMatchStart,
}
}
