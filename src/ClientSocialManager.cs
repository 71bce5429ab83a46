using BrisaTec;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BrisaTec.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public class ClientSocialManager : GlobalSingleton<ClientSocialManager>
	{
		private Dictionary<DBID, Node> lookup = new Dictionary<DBID, Node>();

		public List<Notification> Notifications
		{
			get
			{
				return this.notifications;
			}
		}

		public event Action<SocialAction, DBID, ClientSocialRelation, string> SocialActionResponse;

		private List<Notification> notifications = new List<Notification>();

		private float lastChallengeTime;

		public class ClientSocialNotifyInfo : SocialNotify_FeCl
		{
			public string FormatText;
			public DBID GameId;
			public List<string> PlayerNames;

			protected ClientSocialNotifyInfo()
			{
			}

			public ClientSocialNotifyInfo(
				SocialNotify type,
				ClientSocialRelation other,
				string formatText,
				IEnumerable<string> playerNames)
				: base(type, other)
			{
				this.FormatText = formatText;
				this.PlayerNames = new List<string>(playerNames);
			}
		}

		private class Node
		{
			public DBID Id;
			public string Name;
			public GUID Pic;
			public MatchType MatchType;
			public DBID GameId;
			public long Seq;
			public DateTime Time;

			public Node(DBID id, string name, GUID pic, MatchType matchType, DBID gameId, long seq, DateTime time)
			{
				this.Id = id;
				this.Name = name;
				this.Pic = pic;
				this.MatchType = matchType;
				this.GameId = gameId;
				this.Seq = seq;
				this.Time = time;
			}
		}

		/// <summary>
		/// Also resets the token counter, so tokens start again from 1 after a clear.
		/// </summary>
		public void Clear()
		{
			this.lookup.Clear();
			this.notifications.Clear();
			this.curNotification = 0;
		}

		public bool IsBlocking(DBID id)
		{
			return ClientController.Instance.Social != null && ClientController.Instance.Social.IsBlocking(id);
		}

		private Node lookupByAccountId(DBID id)
		{
			Node entry;
			this.lookup.TryGetValue(id, out entry);
			return entry;
		}

		public bool Lookup(DBID id, out string name)
		{
			var entry = this.lookupByAccountId(id);
			if (entry == null)
			{
				name = null;
				return false;
			}
			name = entry.Name;
			return true;
		}

		public bool Lookup(DBID id, out string name, out DateTime lastOnline)
		{
			var entry = this.lookupByAccountId(id);
			if (entry == null)
			{
				name = null;
				lastOnline = DateTime.MinValue;
				return false;
			}
			name = entry.Name;
			lastOnline = entry.Time;
			return true;
		}

		public bool Lookup(DBID id, out string name, out GUID pic, out long seq)
		{
			var entry = this.lookupByAccountId(id);
			if (entry == null)
			{
				name = null;
				pic = GUID.Invalid;
				seq = 0;
				return false;
			}
			name = entry.Name;
			pic = entry.Pic;
			seq = entry.Seq;
			return true;
		}

		public bool Lookup(DBID id, out string name, out GUID pic, out MatchType matchType, out DBID gameId)
		{
			var entry = this.lookupByAccountId(id);
			if (entry == null)
			{
				name = null;
				pic = GUID.Invalid;
				matchType = MatchType.None;
				gameId = DBID.Invalid;
				return false;
			}
			name = entry.Name;
			pic = entry.Pic;
			matchType = entry.MatchType;
			gameId = entry.GameId;
			return true;
		}

		public PlayerEntryContext GetPlayerEntryContext(DBID id)
		{
			var entry = this.lookupByAccountId(id);
			if (entry == null)
			{
				return null;
			}

			return new PlayerEntryContext(id, entry.Name, entry.Pic, 0, entry.Time);
		}

		/// <summary>
		/// Caches or refreshes one player's name, portrait, match state, sequence and time. A later
		/// call overwrites match state only when it is newer by sequence, or by time when sequences
		/// are equal. Name and portrait are also filled in whenever the cached ones are empty, even
		/// from older data.
		/// </summary>
		public void Register(DBID id, string name, GUID pic, MatchType matchType, DBID gameId, long seq, DateTime dateTime)
		{
			// A first registration always stores sequence 0, whatever was passed, so the next call
			// with any positive sequence counts as newer. For example, registering with seq 5
			// stores 0, and a later call with seq 1 still updates the entry.
			if (!this.lookup.ContainsKey(id))
			{
				this.lookup.Add(id, new Node(id, name, pic, matchType, gameId, 0, dateTime));
				return;
			}
			var entry = this.lookup[id];
			// The relation is updated when the sequence number is greater or the sequence numbers match
			// and the date is also greater.
			var updateRelation = entry.Seq < seq || (entry.Seq == seq && dateTime > entry.Time);
			// An empty name is never written over a known one by a newer update, but an empty
			// cached name takes whatever name arrives, newer or not.
			if (string.IsNullOrEmpty(entry.Name) || (updateRelation && !string.IsNullOrEmpty(name)))
			{
				entry.Name = name;
			}
			if (entry.Pic == GUID.Invalid || (updateRelation && pic != GUID.Invalid))
			{
				entry.Pic = pic;
			}
			if (updateRelation)
			{
				entry.MatchType = matchType;
				entry.GameId = gameId;
				// long.MaxValue is used by ProcessGameSetup and live league matches to force an
				// update. It is not stored, so real server sequences still compare correctly
				// afterwards. For example, with a cached seq of 7, a MaxValue call updates the
				// match but the entry keeps 7, and a server seq of 8 still wins later.
				if (seq != long.MaxValue)
				{
					entry.Seq = seq;
				}
				entry.Time = dateTime;
			}
		}

		public void Register(DBID id, string name, GUID pic, DateTime dateTime)
		{
			this.Register(id, name, pic, MatchType.None, DBID.Invalid, 0, dateTime);
		}

		/// <summary>
		/// Gets the full list of social accounts used for displaying on Social views.
		/// Also used for 2v2 challenges.
		/// </summary>
		public void ReceiveSocial()
		{
			this.updateSocial();
		}

		/// <summary>
		/// Rebuilds the cache from the Following, Blocking and Followers lists and fills those
		/// lists back from the cache. It does nothing in standalone mode.
		/// </summary>
		private void updateSocial()
		{
			if (ClientController.Instance.IsStandAlone)
			{
				return;
			}

			var social = ClientController.Instance.Social;
			if (!XDebug.Verify(social != null))
			{
				return;
			}

			if (XDebug.Verify(social.Following != null))
			{
				foreach (var kvp in social.Following)
				{
					this.updateClientSocialFriend(kvp.Value, false);
				}
			}

			if (XDebug.Verify(social.Blocking != null))
			{
				foreach (var kvp in social.Blocking)
				{
					this.updateClientSocialRelation(kvp.Value, false);
				}
			}

			if (XDebug.Verify(social.Followers != null))
			{
				foreach (var kvp in social.Followers)
				{
					this.updateClientSocialFriend(kvp.Value, false);
				}
			}
		}

		private void updateSocial(DBID accountId)
		{
			var social = ClientController.Instance.Social;
			if (!XDebug.Verify(social != null))
			{
				return;
			}

			ClientSocialFriend following;
			if (XDebug.Verify(social.Following != null) && social.Following.TryGetValue(accountId, out following))
			{
				this.forceUpdate(following);
			}

			ClientSocialRelation blocking;
			if (XDebug.Verify(social.Blocking != null) && social.Blocking.TryGetValue(accountId, out blocking))
			{
				this.forceUpdate(blocking);
			}

			ClientSocialFriend follower;
			if (XDebug.Verify(social.Followers != null) && social.Followers.TryGetValue(accountId, out follower))
			{
				this.forceUpdate(follower);
			}
		}

		public void ProcessGameSetup(GameSetup gameSetup)
		{
			if (gameSetup != null && gameSetup.players != null)
			{
				foreach (var player in gameSetup.players)
				{
					if (player != null && player.id != ClientController.Instance.AccountId)
					{
						// Opponents in a new game override the cached match state however old
						// their sequence is. The local player is skipped.
						this.Register(player.id, player.name, player.portrait, gameSetup.MatchType, gameSetup.id, long.MaxValue, DateTime.UtcNow);
					}
				}
			}
		}

		public void ProcessMatchHistory(MatchHistory matchHistory)
		{
			if (matchHistory != null && matchHistory.Matches != null)
			{
				foreach (var match in matchHistory.Matches)
				{
					if (match != null && match.Players != null)
					{
						foreach (var player in match.Players)
						{
							// The local account is never cached, so it never shows up as a social
							// entry.
							if (player.CachedPlayerName.AccountId != ClientController.Instance.AccountId)
							{
								// Live matches record the match type and game id so the player can
								// be watched. Finished ones only record the match time as last
								// activity.
								if (match.IsLive)
								{
									this.Register(player.CachedPlayerName.AccountId, player.CachedPlayerName.Name, player.Pic, match.MatchType, match.GameId, 0, DateTime.UtcNow);
								}
								else
								{
									this.Register(player.CachedPlayerName.AccountId, player.CachedPlayerName.Name, player.Pic, match.Time);
								}
							}
						}
					}
				}
				// Cached names and portraits are pushed into the social lists after every batch.
				this.updateSocial();
			}
		}

		public void ProcessLeagueInfo(LeagueInfo leagueInfo)
		{
			if (leagueInfo != null)
			{
				if (leagueInfo.Ladder != null)
				{
					foreach (var p in leagueInfo.Ladder)
					{
						if (p.CachedPlayerName.AccountId != ClientController.Instance.AccountId)
						{
							// Ladder entries record the player's last activity time and no match
							// state.
							this.Register(p.CachedPlayerName.AccountId, p.CachedPlayerName.Name, p.Pic, p.Last);
						}
					}
				}
				if (leagueInfo.Matches != null)
				{
					foreach (var match in leagueInfo.Matches)
					{
						if (match != null && match.Players != null)
						{
							foreach (var player in match.Players)
							{
								if (player.CachedPlayerName.AccountId != ClientController.Instance.AccountId)
								{
									if (match.IsLive)
									{
										this.Register(player.CachedPlayerName.AccountId, player.CachedPlayerName.Name, player.Pic, MatchType.Versus, match.GameId, long.MaxValue, DateTime.UtcNow);
									}
									else
									{
										this.Register(player.CachedPlayerName.AccountId, player.CachedPlayerName.Name, player.Pic, DateTime.UtcNow);
									}
								}
							}
						}
					}
				}
				this.updateSocial();
			}
		}

		public void PerformSocialAction(SocialAction action, string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			switch (action)
			{
			case SocialAction.Follow:
				this.Follow(name, id, pic, dateTime, matchType, gameId);
				break;
			case SocialAction.Unfollow:
				this.Unfollow(name, id, pic, dateTime, matchType, gameId);
				break;
			case SocialAction.Block:
				this.Block(name, id, pic, dateTime);
				break;
			case SocialAction.Unblock:
				this.Unblock(name, id, pic, dateTime);
				break;
			case SocialAction.Favorite:
				this.Favorite(name, id, pic, dateTime, matchType, gameId);
				break;
			case SocialAction.Unfavorite:
				this.Unfavorite(name, id, pic, dateTime, matchType, gameId);
				break;
			case SocialAction.Challenge1v1:
			case SocialAction.Challenge2v2:
			case SocialAction.Challenge2v2Ally:
				this.Challenge(action, name, id, pic);
				break;
			case SocialAction.CancelChallenge:
				this.CancelChallenge(name, id, pic, gameId);
				break;
			default:
				XDebug.LogError("Unexpected social action: {0}", action);
				break;
			}
		}

		public void PerformSocialAction(SocialAction action, string name, DBID id, GUID pic, DateTime dateTime)
		{
			PerformSocialAction(action, name, id, pic, dateTime, MatchType.None, DBID.Invalid);
		}

		private ulong registerResponseHandler()
		{
			var requestId = ClientController.Instance.RegisterMessageHandler(this, delegate (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
			{
				var typedResponse = untypedResponse as SocialAction_FeCl;
				if (typedResponse != null)
				{
					var events = this.SocialActionResponse;
					if (events != null)
					{
						events(typedResponse.Action, typedResponse.GameId, typedResponse.Other, typedResponse.Error);
					}

					// Do the error handling received from the gameserver.
					string socialError;
					// The error dialog appears only when the error string is a known localization
					// key. Other errors reach subscribers only.
					if (!string.IsNullOrEmpty(typedResponse.Error) && Localization.TryGet(typedResponse.Error, out socialError))
					{
						GameDialog.ShowOk(socialError);
					}
				}
			});
			return requestId;
		}

		// All callbacks are registered this way because a great deal of circumstances
		// require both snack notification updates and event handling on the UX side (see blocking).

		public void Follow(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			var requestId = this.registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, id, SocialAction.Follow));
		}

		public void Unfollow(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			var requestId = this.registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, id, SocialAction.Unfollow));
		}

		public void Block(string name, DBID id, GUID pic, DateTime dateTime)
		{
			var requestId = this.registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, id, SocialAction.Block));
		}

		public void Unblock(string name, DBID id, GUID pic, DateTime dateTime)
		{
			var requestId = this.registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, id, SocialAction.Unblock));
		}

		public void Favorite(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			var requestId = this.registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, id, SocialAction.Favorite));
		}

		public void Unfavorite(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			var requestId = this.registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, id, SocialAction.Unfavorite));
		}

		public void Challenge(SocialAction action, string name, DBID id, GUID pic)
		{
			var requestId = this.registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, id, action));
		}

		public void CancelChallenge(string name, DBID id, GUID pic, DBID gameId)
		{
			var requestId = this.registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, id, SocialAction.CancelChallenge, gameId));
		}

		public void CancelChallenge(DBID matchGroupId)
		{
			var requestId = this.registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, DBID.Invalid, SocialAction.CancelChallenge, matchGroupId));
		}

		public void NotifyChallengePending(MatchType matchType)
		{
			var text = Localization.Get(SocialNotification.GetMatchTypeFormatString("SocialNotify_ChallengePending", matchType));
			bool updated = this.updateNotification(
				ii => ii.Type == SocialNotify.ChallengePending,
				text,
				null
			);
			// Only one pending-challenge notification is kept. Its text is rewritten in place
			// rather than a second one being added.
			if (!updated)
			{
				this.addNotification(
					new SocialNotify_FeCl(
						SocialNotify.ChallengePending,
						null
					),
					null,
					NotificationFlag.Popup,
					text
				);
			}
		}

		public void NotifyMatchInQueue(MatchType matchType, long timeInQueue, int playerCount, Action clickAction)
		{
			// timeInQueue is in milliseconds. Minutes are counted as a whole, not capped at 59.
			// For example, 125000 ms shows as 2 minutes and 5 seconds, and 3725000 ms shows as 62
			// minutes and 5 seconds.
			var spanSoFar = TimeSpan.FromMilliseconds(timeInQueue);
			string text;
			// Only a count of exactly 1 uses the text without a player count. Zero or more than
			// one uses the text that includes the count.
			if (playerCount == 1)
			{
				text = Localization.GetFormatted(
					SocialNotification.GetMatchTypeFormatString("SocialNotify_MatchInQueue", matchType),
					(int)spanSoFar.TotalMinutes,
					spanSoFar.Seconds
				);
			}
			else
			{
				text = Localization.GetFormatted(
					SocialNotification.GetMatchTypeFormatString("SocialNotify_MatchInQueueWithCount", matchType),
					(int)spanSoFar.TotalMinutes,
					spanSoFar.Seconds,
					playerCount
				);
			}
			bool updated = this.updateNotification(
				ii => ii.Type == SocialNotify.MatchInQueue,
				text,
				clickAction
			);

			if (!updated)
			{
				this.addNotification(
					new SocialNotify_FeCl(
						SocialNotify.MatchInQueue,
						null
					),
					clickAction,
					NotificationFlag.Popup,
					text
				);
			}
		}

		public void NotifyMatchOnDeck(MatchType matchType, long timeOnDeckExpiry, Action clickAction)
		{
			var spanSoFar = TimeSpan.FromMilliseconds(timeOnDeckExpiry);
			var text = Localization.GetFormatted(
				SocialNotification.GetMatchTypeFormatString("SocialNotify_MatchOnDeck", matchType),
				(int)spanSoFar.TotalMinutes,
				spanSoFar.Seconds
			);
			bool updated = this.updateNotification(
				ii => ii.Type == SocialNotify.MatchOnDeck,
				text,
				clickAction
			);

			if (!updated)
			{
				this.addNotification(
					new SocialNotify_FeCl(
						SocialNotify.MatchOnDeck,
						null
					),
					clickAction,
					NotificationFlag.Popup,
					text
				);
			}
		}

		public void NotifyNotificationBroadcast(bool localize, string message)
		{
			if (localize)
			{
				message = Localization.Get(message);
			}
			this.addNotification(
				new SocialNotify_FeCl(
					SocialNotify.NotificationBroadcast,
					null
				),
				null,
				NotificationFlag.Popup,
				message
			);
		}

		public void NotifyTourneyOrganizerMatchBegin(string formatText, IEnumerable<string> playerNames, DBID gameId)
		{
			var notifyInfo = new ClientSocialNotifyInfo(
				SocialNotify.TourneyOrganizerMatchStart,
				null,
				formatText,
				playerNames
				);
			// The game id is set after construction because the constructor does not take it.
			notifyInfo.GameId = gameId;

			this.addNotification(
				notifyInfo,
				null,
				NotificationFlag.All,
				null
			);
		}

		/// <summary>
		/// A strongly typed version of the handler.
		/// Returns true if the message was handled, false if not.
		/// </summary>
		private bool handleTypedMessage<T>(NetMessage message, Func<T, bool> handler)
			where T : NetMessage
		{
			bool ret = false;
			var typedMessage = message as T;
			if (XDebug.Verify(typedMessage != null))
			{
				ret = handler(typedMessage);
			}
			return ret;
		}

		#region Receive Messages
		/// <summary>
		/// This is the entry point for all social action messages from the game server.
		/// This method will trigger all the critical behavior required for social (and
		/// aftermath of any social events). It returns true if the message was handled.
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public bool HandleSocialActionMessage(SocialAction_FeCl message)
		{
			if (!XDebug.Verify(ClientController.Instance.Social != null))
			{
				return false;
			}

			// Any non-null error, including an empty string, goes to handleError instead of the
			// action handlers, and the message is then reported as not handled.
			if (message.Error != null)
			{
				return this.handleError(message);
			}
			switch (message.Action)
			{
			case SocialAction.Follow:
				return this.handleFollowMessage(message);
			case SocialAction.Unfollow:
				return this.handleUnfollowMessage(message);
			case SocialAction.Block:
				return this.handleBlockMessage(message);
			case SocialAction.Unblock:
				return this.handleUnblockMessage(message);
			case SocialAction.Blocked:
				return this.handleBlockedMessage(message);
			case SocialAction.Favorite:
				return this.handleFavoriteMessage(message, true);
			case SocialAction.Unfavorite:
				return this.handleFavoriteMessage(message, false);
			case SocialAction.FollowedBy:
				return this.handleFollowedByMessage(message);
			case SocialAction.UnfollowedBy:
				return this.handleUnfollowedByMessage(message);
			case SocialAction.FollowedByLink:
				return this.handleFollowedByLinkMessage(message);
			case SocialAction.BlockedBy:
				return this.handleBlockedByMessage(message);
			case SocialAction.UnblockedBy:
				return this.handleUnblockedByMessage(message);
			case SocialAction.Challenge1v1:
				return this.handleTypedMessage<SocialActionChallenge_FeCl>(message, (msg) =>
					this.handleChallengeMessage(msg, msg.Action, MatchType.Versus, SocialNotify.Challenge1v1));
			case SocialAction.Challenge2v2:
				return this.handleTypedMessage<SocialActionChallenge_FeCl>(message, (msg) =>
					this.handleChallengeMessage(msg, msg.Action, MatchType.TwoHG, SocialNotify.Challenge2v2));
			case SocialAction.Challenge2v2Ally:
				return this.handleTypedMessage<SocialActionChallenge_FeCl>(message, (msg) =>
					this.handleChallengeMessage(msg, msg.Action, MatchType.TwoHG, SocialNotify.Challenge2v2Ally));
			case SocialAction.Challenge1v1By:
				return this.handleChallengedByMessage(message, message.Action, MatchType.Versus, SocialNotify.Challenged1v1By);
			case SocialAction.Challenge2v2By:
				return this.handleChallengedByMessage(message, message.Action, MatchType.TwoHG, SocialNotify.Challenged2v2By);
			case SocialAction.Challenge2v2AllyBy:
				return this.handleChallengedByMessage(message, message.Action, MatchType.TwoHG, SocialNotify.Challenged2v2AllyBy);
			case SocialAction.CancelChallenge:
				return this.handleCancelChallengeMessage(message);
			case SocialAction.CancelChallengeBy:
				return this.handleCancelChallengeByMessage(message);
			case SocialAction.DeclineChallenge:
				return this.handleDeclineChallengeMessage(message);
			case SocialAction.DeclineChallengeBy:
				return this.handleDeclineChallengeByMessage(message);
			case SocialAction.AcceptChallenge:
				return this.handleTypedMessage<SocialActionAcceptChallenge_FeCl>(message,
					(msg) => this.handleAcceptChallengeMessage(msg));
			case SocialAction.AcceptChallengeBy:
				return this.handleAcceptChallengeByMessage(message, message.Action);
			case SocialAction.BeginChallenge:
				return this.handleBeginChallengeMessage(message);
			default:
				XDebug.LogError("Unexpected social action: {0}", message.Action);
				return false;
			}
		}

		private bool handleError(SocialAction_FeCl message)
		{
			return false;
		}

		/// <summary>
		/// Updates following from server data.
		/// </summary>
		/// <param name="csf"></param>
		/// <param name="live">Is it a live update or a preemptive update for data refresh.</param>
		private void updateClientSocialFriend(ClientSocialFriend csf, bool live)
		{
			Node node;
			if (!this.lookup.TryGetValue(csf.AccountId, out node))
			{
				this.Register(csf.AccountId, csf.Name, csf.Pic, csf.MatchType, csf.GameId, csf.Seq, csf.LastOnline);
				return;
			}
			if (live)
			{
				// The cached sequence only moves forward, so an out-of-order message cannot make
				// older cache data look newer.
				if (csf.Seq > node.Seq)
				{
					node.Seq = csf.Seq;
				}
				if (!string.IsNullOrEmpty(csf.Name))
				{
					node.Name = csf.Name;
				}
				if (csf.Pic != GUID.Invalid)
				{
					node.Pic = csf.Pic;
				}
				node.Time = csf.LastOnline;
				node.MatchType = csf.MatchType;
				node.GameId = csf.GameId;
				// Pushes the refreshed cache into the same account's entries in Following,
				// Blocking and Followers, so every list shows the same name and status.
				this.updateSocial(csf.AccountId);
			}
			// An empty incoming name always takes the cached one. A non-empty one is replaced only
			// when the cache has a strictly higher sequence.
			if (string.IsNullOrEmpty(csf.Name) || (!string.IsNullOrEmpty(node.Name) && node.Seq > csf.Seq))
			{
				csf.Name = node.Name;
			}
			if (csf.Pic == GUID.Invalid || (node.Pic != GUID.Invalid && node.Seq > csf.Seq))
			{
				csf.Pic = node.Pic;
			}
			if (node.Seq > csf.Seq)
			{
				csf.MatchType = node.MatchType;
				csf.GameId = node.GameId;
				csf.Seq = node.Seq;
			}
		}

		/// <summary>
		/// Updates block/challenge from server data.
		/// </summary>
		/// <param name="csr"></param>
		/// <param name="live">Is it a live update or a preemptive update for data refresh.</param>
		private void updateClientSocialRelation(ClientSocialRelation csr, bool live)
		{
			Node node;
			if (!this.lookup.TryGetValue(csr.AccountId, out node))
			{
				this.Register(csr.AccountId, csr.Name, GUID.Invalid, DateTime.MinValue);
				return;
			}
			if (string.IsNullOrEmpty(csr.Name) || (!string.IsNullOrEmpty(node.Name) && node.Seq > csr.Seq))
			{
				csr.Name = node.Name;
			}
			if (node.Seq > csr.Seq)
			{
				csr.Seq = node.Seq;
			}
		}

		/// <summary>
		/// Copies the cache into an existing list entry without comparing sequences. It does
		/// nothing for accounts that are not cached.
		/// </summary>
		private void forceUpdate(ClientSocialFriend csf)
		{
			Node node;
			if (!this.lookup.TryGetValue(csf.AccountId, out node))
			{
				return;
			}
			if (!string.IsNullOrEmpty(node.Name))
			{
				csf.Name = node.Name;
			}
			if (node.Pic != GUID.Invalid)
			{
				csf.Pic = node.Pic;
			}
			csf.MatchType = node.MatchType;
			csf.GameId = node.GameId;
			csf.LastOnline = node.Time;
		}

		private void forceUpdate(ClientSocialRelation csf)
		{
			Node node;
			if (!this.lookup.TryGetValue(csf.AccountId, out node))
			{
				return;
			}
			if (!string.IsNullOrEmpty(node.Name))
			{
				csf.Name = node.Name;
			}
		}

		/// <summary>
		/// Updates the current view in SceneSign for best effort responsivity. Also updates SocialLogPanel.
		/// </summary>
		private void updateCommunityPanel()
		{
			if (CommunityPanel.IsInstantiated)
			{
				CommunityPanel.Instance.UpdateData();
			}
			if (SocialLogPanel.IsInstantiated)
			{
				SocialLogPanel.Instance.UpdateData();
			}
		}

		/// <summary>
		/// Updates the challenge view in SceneSign/MainMenu for best effort responsivity.
		/// </summary>
		private void updateChallengePanel()
		{
			if (Casual2v2Panel.IsInstantiated)
			{
				Casual2v2Panel.Instance.RefreshChallengeState();
			}
			if (MainMenu2.IsInstantiated && MainMenu2.Instance.PlayerProfile != null)
			{
				MainMenu2.Instance.PlayerProfile.UpdateCues();
			}
		}

		/// <summary>
		/// For this client, handles social action messages from the server about FOLLOW.
		/// </summary>
		/// <param name="message"></param>
		public bool handleFollowMessage(SocialAction_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);
			ClientController.Instance.Social.AddFollowing(other);
			this.addNotification(
				new SocialNotify_FeCl(
					SocialNotify.Follow,
					other
				),
				null,
				NotificationFlag.All
			);
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about UNFOLLOW.
		/// </summary>
		/// <param name="message"></param>
		public bool handleUnfollowMessage(SocialAction_FeCl message)
		{
			var other = message.Other;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialRelation(other, true);
			ClientController.Instance.Social.RemoveFollowing(other);
			this.addNotification(
				new SocialNotify_FeCl(
					SocialNotify.Unfollow,
					other
				),
				null,
				NotificationFlag.All
			);
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about BLOCK.
		/// </summary>
		/// <param name="message"></param>
		public bool handleBlockMessage(SocialAction_FeCl message)
		{
			var other = message.Other;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialRelation(other, true);
			ClientController.Instance.Social.AddBlocking(other);
			this.addNotification(
				new SocialNotify_FeCl(
					SocialNotify.Block,
					other
				),
				null,
				NotificationFlag.All
			);

			// As a kindness to the blocking user, mute the player they blocked.
			if (GameController.IsGameValid && GameController.Instance.IsLive)
			{
				GameController.Instance.MutePlayer(other.AccountId);
			}
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about UNBLOCK.
		/// </summary>
		/// <param name="message"></param>
		public bool handleUnblockMessage(SocialAction_FeCl message)
		{
			var other = message.Other;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialRelation(other, true);
			ClientController.Instance.Social.RemoveBlocking(other);
			this.addNotification(
				new SocialNotify_FeCl(
					SocialNotify.Unblock,
					other
				),
				null,
				NotificationFlag.All
			);
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about BLOCKED (by the other person).
		/// This is very similar to challenge cancelation - except server can send it regardless of challenge state.
		/// </summary>
		/// <param name="message"></param>
		public bool handleBlockedMessage(SocialAction_FeCl message)
		{
			var other = message.Other;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			var social = ClientController.Instance.Social;
			// A block only affects the outgoing challenge with the same match group. Otherwise
			// nothing changes and the message is reported as not handled.
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId)
			{
				return false;
			}
			if (!social.CurrentChallenge.Remove(other.AccountId))
			{
				return false;
			}
			// An outgoing challenge left with no one in it is dropped, so CanChallenge and the
			// panels see no current challenge.
			if (social.CurrentChallenge.IsEmpty)
			{
				social.CurrentChallenge = null;
			}

			this.updateClientSocialRelation(other, true);

			this.updateCommunityPanel();
			this.updateChallengePanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about FAVORITE (or UNFAVORITE).
		/// </summary>
		/// <param name="message"></param>
		public bool handleFavoriteMessage(SocialAction_FeCl message, bool value)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);
			// Favoriting and unfavoriting both re-add the player to Following so the stored entry
			// carries the new favourite state.
			ClientController.Instance.Social.AddFollowing(other);
			this.addNotification(
				new SocialNotify_FeCl(
					value ? SocialNotify.Favorite : SocialNotify.Unfavorite,
					other
				),
				null,
				NotificationFlag.All
			);
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about FOLLOWED_BY.
		/// </summary>
		/// <param name="message"></param>
		public bool handleFollowedByMessage(SocialAction_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);
			ClientController.Instance.Social.AddFollower(other);
			this.addNotification(
				new SocialNotify_FeCl(
					SocialNotify.FollowedBy,
					other
				),
				null,
				NotificationFlag.All
			);
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about FOLLOWED_BY_LINK.
		/// Only updates game data, doesn't notify user.
		/// </summary>
		/// <param name="message"></param>
		public bool handleFollowedByLinkMessage(SocialAction_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);
			ClientController.Instance.Social.AddFollower(other);

			// Followed-by-link only refreshes the panels and raises no notification.
			this.updateCommunityPanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about UNFOLLOWED_BY.
		/// </summary>
		/// <param name="message"></param>
		public bool handleUnfollowedByMessage(SocialAction_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);
			ClientController.Instance.Social.RemoveFollower(other);

			this.updateCommunityPanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about BLOCKED_BY.
		/// </summary>
		/// <param name="message"></param>
		public bool handleBlockedByMessage(SocialAction_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);
			ClientController.Instance.Social.RemoveFollower(other);

			this.updateCommunityPanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about UNBLOCKED_BY.
		/// Only updates game data, doesn't notify user.
		/// </summary>
		/// <param name="message"></param>
		public bool handleUnblockedByMessage(SocialAction_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);

			this.updateCommunityPanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about CHALLENGE_1_v_1, CHALLENGE_2_v_2.
		/// This client is issuing a challenge to another so add them to their outbound challenges list.
		/// </summary>
		/// <param name="message"></param>
		public bool handleChallengeMessage(SocialActionChallenge_FeCl message, SocialAction challengeAction, MatchType matchType, SocialNotify notifyType)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			// We sent a challenge so update the relation and the challenge list.
			this.updateClientSocialFriend(other, true);

			ClientSocial social = ClientController.Instance.Social;
			// A challenge for a new match group replaces the current one, with the local player
			// and the message's deck as the issuer. Later targets for the same group are added to
			// it.
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId)
			{
				social.CurrentChallenge = new Challenge(
					matchType,
					message.GameId,
					new NameIdPair(ClientController.Instance.AccountId, ClientController.Instance.PlayerName),
					message.DeckId
				);
			}
			// Add is checked because it can refuse the target. In that case no notification is
			// raised and the message is reported as not handled.
			if (!XDebug.Verify(
				social.CurrentChallenge.Add(
					challengeAction,
					new NameIdPair(other.AccountId, other.Name)
				)
			))
			{
				return false;
			}

			this.addNotification(
				new SocialNotify_FeCl(
					notifyType,
					other
				),
				null,
				NotificationFlag.All
			);

			this.updateChallengePanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about CHALLENGE_1_v_1_BY, CHALLENGE_2_v_2_BY.
		/// This client is being challenged by another so add them to their inbound challenges list.
		/// </summary>
		/// <param name="message"></param>
		public bool handleChallengedByMessage(SocialAction_FeCl message, SocialAction challengeAction, MatchType matchType, SocialNotify notifyType)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			// We received a challenge so update the relation and the challengers list.
			this.updateClientSocialFriend(other, true);

			ClientSocial social = ClientController.Instance.Social;
			if (social.Challengers == null)
			{
				social.Challengers = new Dictionary<DBID, Challenger>();
			}
			else
			{
				// Each challenger keeps only their latest challenge. The old entry is removed
				// first because Dictionary.Add throws on a duplicate key.
				social.Challengers.Remove(other.AccountId);
			}
			XDebug.Verify(message.GameId != DBID.Invalid);
			// Only the ally variant marks the challenger as an ally. Both 2v2 variants use the
			// TwoHG match type.
			bool isAlly = challengeAction == SocialAction.Challenge2v2AllyBy;
			var challenger = new Challenger(
				matchType,
				message.GameId,
				new NameIdPair(other.AccountId, other.Name),
				isAlly,
				DBID.Invalid
				);
			social.Challengers.Add(other.AccountId, challenger);

			this.addNotification(
				new SocialNotify_FeCl(
					notifyType,
					other
				),
				null,
				NotificationFlag.All
			);
			this.updateCommunityPanel();
			this.updateChallengePanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about CANCEL_CHALLENGE.
		/// If the other ID matches the current challenge we're issuing, then cancel it.
		/// </summary>
		/// <param name="message"></param>
		public bool handleCancelChallengeMessage(SocialAction_FeCl message)
		{
			// We cancel a challenge IF we have a current challenge
			ClientSocial social = ClientController.Instance.Social;
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId)
			{
				return false;
			}

			var other = message.Other as ClientSocialFriend;
			// With no other player given, the whole outgoing challenge is cancelled. With one,
			// only that player is removed, and the challenge is dropped once it is empty.
			if (other != null)
			{
				this.updateClientSocialFriend(other, true);
				if (!social.CurrentChallenge.Remove(other.AccountId))
				{
					return false;
				}
				this.addNotification(
					new SocialNotify_FeCl(
						SocialNotify.CancelChallenge,
						other
					),
					null,
					NotificationFlag.All
				);
				if (social.CurrentChallenge.IsEmpty)
				{
					social.CurrentChallenge = null;
				}
			}
			else
			{
				social.CurrentChallenge = null;
			}

			this.updateCommunityPanel();
			this.updateChallengePanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about CANCEL_CHALLENGE_BY.
		/// If the other ID matches the current challenger, then remove the challenge.
		/// </summary>
		/// <param name="message"></param>
		public bool handleCancelChallengeByMessage(SocialAction_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);

			ClientSocial social = ClientController.Instance.Social;
			Challenger challenger;
			if (social.Challengers != null && social.Challengers.TryGetValue(other.AccountId, out challenger))
			{
				// A cancel for a different match group is ignored, so a newer challenge from the
				// same player survives a late cancel for an older one.
				if (challenger.MatchGroupId == message.GameId)
				{
					social.Challengers.Remove(other.AccountId);
					// Removes the earlier challenged-by notifications for this player before the
					// cancel notice is added.
					this.removeChallengeByNotification(other.AccountId);

					this.addNotification(
						new SocialNotify_FeCl(
							SocialNotify.CancelChallengeBy,
							other
						),
						null,
						NotificationFlag.All
					);

					this.updateChallengePanel();
				}
			}
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about DECLINE_CHALLENGE.
		/// If the other ID matches the current challenger, then remove the challenge.
		/// </summary>
		/// <param name="message"></param>
		public bool handleDeclineChallengeMessage(SocialAction_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);

			ClientSocial social = ClientController.Instance.Social;
			Challenger challenger;
			if (social.Challengers != null && social.Challengers.TryGetValue(other.AccountId, out challenger))
			{
				if (challenger.MatchGroupId == message.GameId)
				{
					social.Challengers.Remove(other.AccountId);

					this.updateCommunityPanel();
					this.updateChallengePanel();
				}
			}
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about DECLINE_CHALLENGE_BY.
		/// If the other ID matches the current challenge we're issuing, then remove the challenge.
		/// </summary>
		/// <param name="message"></param>
		public bool handleDeclineChallengeByMessage(SocialAction_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);

			ClientSocial social = ClientController.Instance.Social;
			// Remove runs only after the group check passes, so a decline for another group leaves
			// the current challenge untouched.
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId || !social.CurrentChallenge.Remove(other.AccountId))
			{
				return false;
			}
			if (social.CurrentChallenge.IsEmpty)
			{
				social.CurrentChallenge = null;
			}

			this.addNotification(
				new SocialNotify_FeCl(
					SocialNotify.DeclineChallengeBy,
					other
				),
				null,
				NotificationFlag.All
			);
			this.updateChallengePanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about ACCEPT_CHALLENGE.
		/// For the challenge we're listening to, update its accept state for this user.
		/// </summary>
		/// <param name="message"></param>
		public bool handleAcceptChallengeMessage(SocialActionAcceptChallenge_FeCl message)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			// We accepted a challenge so update the relation.
			this.updateClientSocialFriend(other, true);

			ClientSocial social = ClientController.Instance.Social;
			Challenger challenger;
			if (social.Challengers != null && social.Challengers.TryGetValue(other.AccountId, out challenger))
			{
				// This doesn't operate on a remove-add model, have to put adding logic outside.
				if (challenger.MatchGroupId == message.GameId)
				{
					// The challenger is changed in place, so the entry in Challengers needs no
					// re-adding.
					challenger.Accepted = true;
					challenger.DeckId = message.DeckId;
					this.updateCommunityPanel();
					this.updateChallengePanel();

					// If it's a 2v2 challenge go right to building
					if (MainMenu2.IsInstantiated)
					{
						if (challenger.MatchType == MatchType.TwoHG)
						{
							MainMenu2.Instance.ShowPanel(EPanel.Casual2v2, false, null);
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about ACCEPT_CHALLENGE_BY.
		/// If the other ID matches the current challenge we have, then update its accepted state.
		/// </summary>
		/// <param name="message"></param>
		public bool handleAcceptChallengeByMessage(SocialAction_FeCl message, SocialAction challengeAction)
		{
			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);

			ClientSocial social = ClientController.Instance.Social;
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId || !social.CurrentChallenge.Accept(other.AccountId))
			{
				return false;
			}

			this.addNotification(
				new SocialNotify_FeCl(
					SocialNotify.AcceptChallengeBy,
					other
				),
				null,
				NotificationFlag.All
			);
			this.updateChallengePanel();
			return true;
		}

		/// <summary>
		/// For this client, handles social action messages from the server about BEGIN_CHALLENGE.
		/// If the other ID matches the current challenge, then remove the challenge.
		/// </summary>
		/// <param name="message"></param>
		public bool handleBeginChallengeMessage(SocialAction_FeCl message)
		{
			DBID matchGroupId = message.GameId;

			ClientSocial social = ClientController.Instance.Social;
			// Our own outgoing challenge is checked first. Only when it does not match is the
			// message treated as the start of a challenge someone else sent us, which requires the
			// other player.
			if (social.CurrentChallenge != null && social.CurrentChallenge.MatchGroupId == matchGroupId)
			{
				social.CurrentChallenge = null;
				this.addNotification(
					new SocialNotify_FeCl(
						SocialNotify.BeginChallenge,
						null
					),
					null,
					NotificationFlag.All
				);
			}
			else
			{
				var other = message.Other as ClientSocialFriend;
				if (!XDebug.Verify(other != null))
				{
					return false;
				}

				this.updateClientSocialFriend(other, true);

				Challenger challenger;
				if (social.Challengers != null && social.Challengers.TryGetValue(other.AccountId, out challenger) && challenger.MatchGroupId == matchGroupId)
				{
					social.Challengers.Remove(other.AccountId);
					this.addNotification(
						new SocialNotify_FeCl(
							SocialNotify.BeginChallengeBy,
							other
						),
						null,
						NotificationFlag.All
					);
				}
			}

			this.updateChallengePanel();

			return true;
		}

		/// <summary>
		/// For this client, handles social challenge state update message from the server.
		/// </summary>
		/// <param name="message">The message</param>
		public bool HandleSocialChallengeStateUpdateMessage(SocialChallengeStateUpdate_FeCl message)
		{
			ClientSocial social = ClientController.Instance.Social;
			Challenger challenger;
			// Updates only a challenger whose match group matches. The message always counts as
			// handled, even when nothing changed.
			if (social != null
				&& social.Challengers != null
				&& social.Challengers.TryGetValue(message.ChallengerId, out challenger)
				&& challenger.MatchGroupId == message.GameId)
			{
				challenger.ChallengeState = message.ChallengeState;
				this.updateChallengePanel();
			}
			return true;
		}

		/// <summary>
		/// Handles messages that are mostly processed elsewhere on the server, but we need to raise
		/// snackbars and update whatever UI is appropriate.
		/// </summary>
		/// <param name="message"></param>
		public bool HandleSocialNotifyMessage(SocialNotify_FeCl message)
		{
			switch (message.Type)
			{
			case SocialNotify.Login:
			case SocialNotify.Logout:
			case SocialNotify.EnterGame:
			case SocialNotify.ExitGame:
			case SocialNotify.Block:
			case SocialNotify.Unblock:
			case SocialNotify.Favorite:
			case SocialNotify.Unfavorite:
			case SocialNotify.Follow:
			case SocialNotify.Unfollow:
			case SocialNotify.FollowedBy:
				return this.handleSocialNotifyFriend(message);
			default:
				XDebug.LogError("Unexpected social notify type: {0}", message.Type);
				return false;
			}
		}

		// Handles messages that mostly get processed elsewhere, but we need to raise snackbars and friends for.
		public bool HandleTourneyNotifyMessage(TourneyNotify_FeCl message)
		{
			switch (message.Type)
			{
			case SocialNotify.TourneyOrganizerMatchStart:
				return this.handleNotifyText(message);
			default:
				XDebug.LogError("Unexpected tourney notify type: {0}", message.Type);
				return false;
			}
		}

		/// <summary>
		/// Handler for SocialNotify messages from the server regarding a ClientSocialFriend.
		/// </summary>
		/// <param name="message"></param>
		private bool handleSocialNotifyFriend(SocialNotify_FeCl message)
		{
			// Other is checked twice: once for null, and once for its type.
			if (!XDebug.Verify(message.Other != null))
			{
				return false;
			}

			var other = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(other != null))
			{
				return false;
			}

			this.updateClientSocialFriend(other, true);

			this.addNotification(
				new SocialNotify_FeCl(
					message.Type,
					other
				),
				null,
				NotificationFlag.All
			);
			return true;
		}

		/// <summary>
		/// Handler for tourney organizer notify messages from the server regarding tourney match events.
		/// </summary>
		/// <param name="message"></param>
		private bool handleNotifyText(TourneyNotify_FeCl message)
		{
			// Tourney text is required because it is the only content of the notification.
			if (!XDebug.Verify(!string.IsNullOrEmpty(message.Text)))
			{
				return false;
			}

			this.addNotification(
				new SocialNotify_FeCl(
					message.Type,
					null
				),
				null,
				NotificationFlag.All,
				message.Text
			);
			return true;
		}
		#endregion

		#region Notifications
		private SocialNotification notificationPopup;
		private const int NotificationBuffer = 200;
		private ulong curNotification;
		public class Notification
		{
			public NetMessage Message;
			public SocialNotify Type;
			public DateTime Time;
			public NotificationFlag Flags;

			public Notification(SocialNotify_FeCl msg, DateTime time, NotificationFlag flags)
			{
				// Type is copied from the message so filters work without casting Message.
				this.Type = msg.Type;
				this.Message = msg;
				this.Time = time;
				this.Flags = flags;
			}

			public Notification(TourneyNotify_FeCl msg, DateTime time, NotificationFlag flags)
			{
				this.Type = msg.Type;
				this.Message = msg;
				this.Time = time;
				this.Flags = flags;
			}

			[SuppressMessage("Microsoft.Style", "StyleCop.CSharp.NamingRules")]
			public SocialNotify_FeCl SocialNotify
			{
				get
				{
					return this.Message as SocialNotify_FeCl;
				}
			}

			[SuppressMessage("Microsoft.Style", "StyleCop.CSharp.NamingRules")]
			public TourneyNotify_FeCl TourneyNotify
			{
				get
				{
					return this.Message as TourneyNotify_FeCl;
				}
			}
		}

		/// <summary>
		/// Allows top-level UI for the community panel to register for updates from ClientSocialManager.
		/// </summary>
		/// <param name="popup"></param>
		public void RegisterPopup(SocialNotification popup)
		{
			this.notificationPopup = popup;
		}

		/// <summary>
		/// Allows top-level UI for the community panel to unregister for updates from ClientSocialManager.
		/// </summary>
		/// <param name="popup"></param>
		public void UnregisterPopup(SocialNotification popup)
		{
			// Only the popup that is registered now can unregister itself, so a stale popup cannot
			// clear a newer one.
			if (this.notificationPopup == popup)
			{
				this.notificationPopup = null;
			}
		}

		private void cullNotifications()
		{
			if (this.notifications.Count <= NotificationBuffer)
			{
				return;
			}

			// Runs Count - NotificationBuffer + 1 times. With 201 entries it removes 2 and leaves
			// 199, so the add that follows in addNotification brings the list back to at most 200.
			// The oldest entries are at index 0.
			for (int remain = this.notifications.Count - NotificationBuffer; remain >= 0; --remain)
			{
				var notificationToRemove = this.notifications[0];
				this.notifications.RemoveAt(0);
				if (SocialLogPanel.IsInstantiated)
				{
					// The log panel and the popup each hold their own copy keyed by token, so both
					// must be told, or they would keep showing entries no longer in the list.
					SocialLogPanel.Instance.RemoveNotification(notificationToRemove.Message.Token);
				}
				if (this.notificationPopup != null)
				{
					this.notificationPopup.RemoveNotification(notificationToRemove.Message.Token);
				}
			}
		}

		/// <summary>
		/// Adds a notification to the snackbar. Is universally called to enable cross-display notification.
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="clickAction">If this message will be displayed, the action that should be called on click.</param>
		/// <param name="popupText">Is useful in cases where display has to be more verbose than the log.</param>
		private void addNotification(
			SocialNotify_FeCl msg,
			Action clickAction = null,
			NotificationFlag flags = NotificationFlag.All,
			string popupText = null)
		{
			// Culling happens before the add so the list never exceeds NotificationBuffer once the
			// new entry is in.
			this.cullNotifications();
			if (!XDebug.Verify(msg != null))
			{
				return;
			}
			// Tokens start at 1 and only increase until Clear resets the counter. UI panels match
			// entries by this token for update and removal.
			msg.Token = ++this.curNotification;
			var time = DateTime.UtcNow;
			this.notifications.Add(new Notification(msg, time, flags));
			// Flags decide where the entry is shown. Every entry still goes into the notifications
			// list, whatever its flags.
			if ((flags & NotificationFlag.SocialLog) != 0)
			{
				if (SocialLogPanel.IsInstantiated)
				{
					SocialLogPanel.Instance.AddNotification(msg, time);
				}
			}
			if ((flags & NotificationFlag.Popup) != 0)
			{
				if (this.notificationPopup != null)
				{
					this.notificationPopup.AddNotification(msg, time, popupText, clickAction);
				}
			}
			this.updateCommunityPanel();
		}
		#endregion

		#region Challenges
		#region Public View
		public void ConfirmBlock(DBID accountId, Action blockAction)
		{
			if (!XDebug.Verify(blockAction != null))
			{
				return;
			}

			string name;
			// No dialog appears for a player not in the cache or cached with a null name.
			if (!this.Lookup(accountId, out name) || name == null)
			{
				return;
			}

			GameDialog.Show(
				Localization.GetFormatted("BlockConfirmation", name),
				Localization.Get("OK"),
				delegate (int tok)
				{
					blockAction();
					GameDialog.Hide(tok);
				},
				Localization.Get("Cancel"),
				delegate (int tok)
				{
					GameDialog.Hide(tok);
				}
			);
		}

		public void ConfirmChallenge(DBID accountId, Action<SocialAction> challengeAction)
		{
			if (!XDebug.Verify(challengeAction != null))
			{
				return;
			}

			if (!this.CanChallenge(accountId))
			{
				return;
			}

			string name;
			if (!this.Lookup(accountId, out name) || name == null)
			{
				return;
			}

			var social = ClientController.Instance.Social;
			if (!XDebug.Verify(social != null))
			{
				return;
			}

			int baseCoinRewards = 0;
			bool unlimitedVersus;
			int gr, aip, vp, wp, baseCardXPRewards;
			Versus.GetRewardsPreview(StandaloneSettingsHandle.Instance.ServerSettings,
				ClientController.Instance.PlayerData, MatchType.Versus, true, out baseCoinRewards, out unlimitedVersus, out gr, out aip, out vp,
				out wp, out baseCardXPRewards);
			// The coin warning comes first. The challenge dialog opens only if the player chooses
			// to continue.
			CoinLimitWarning.ShowIfNeeded(baseCoinRewards, MainMenu2.Instance.LoadInPanelParent, delegate(bool continueAnyway)
			{
				if (continueAnyway)
				{
					// A confirmation appears only when there is no current challenge, or when the
					// current one is Versus, which the new challenge replaces. For other match
					// types nothing is shown.
					if (social.CurrentChallenge == null)
					{
						GameDialog.Show(
							Localization.GetFormatted("ChallengeConfirmation", name),
							Localization.Get("Challenge1v1"),
							delegate (int tok)
							{
								challengeAction(SocialAction.Challenge1v1);
								GameDialog.Hide(tok);
							},
							Localization.Get("Cancel"),
							delegate (int tok)
							{
								GameDialog.Hide(tok);
							}
						);
					}
					else if (social.CurrentChallenge.MatchType == MatchType.Versus)
					{
						GameDialog.Show(
							Localization.GetFormatted("ChallengeConfirmationOverride", name),
							Localization.Get("Challenge1v1"),
							delegate (int tok)
							{
								challengeAction(SocialAction.Challenge1v1);
								GameDialog.Hide(tok);
							},
							Localization.Get("Cancel"),
							delegate (int tok)
							{
								GameDialog.Hide(tok);
							}
						);
					}
				}
			});
		}

		public bool CanWatch(DBID accountId)
		{
			var social = ClientController.Instance.Social;
			if (social == null)
			{
				return false;
			}
			ClientSocialFriend csf = null;
			// Following is checked before Followers, so a player in both uses the Following entry.
			if (social.Following == null || !social.Following.TryGetValue(accountId, out csf))
			{
				if (social.Followers == null || !social.Followers.TryGetValue(accountId, out csf))
				{
					return false;
				}
			}
			if (csf == null)
			{
				return false;
			}
			// An invalid game id means the player is not in a match, so there is nothing to watch.
			if (csf.GameId == DBID.Invalid)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Look up information of who is challenging this player.
		/// If match type doesn't specify, it will default to Versus as it's the most basic.
		/// </summary>
		/// <param name="accountId"></param>
		/// <param name="matchType"></param>
		/// <param name="isAlly"></param>
		/// <returns></returns>
		public bool TryGetChallengeInfo(DBID accountId, out MatchType matchType, out bool isAlly, out bool hasAccepted)
		{
			var social = ClientController.Instance.Social;
			if (social == null)
			{
				matchType = MatchType.None;
				isAlly = false;
				hasAccepted = false;
				return false;
			}
			Challenger challenger;
			if (social.Challengers != null && social.Challengers.TryGetValue(accountId, out challenger))
			{
				matchType = challenger.MatchType;
				isAlly = challenger.IsAlly;
				hasAccepted = challenger.Accepted;
				return true;
			}

			Challenge.ChallengeSlot other;
			if (social.CurrentChallenge != null && social.CurrentChallenge.TryGetOther(accountId, out other))
			{
				matchType = social.CurrentChallenge.MatchType;
				isAlly = other.IsAlly;
				hasAccepted = other.Accepted;
				return true;
			}

			matchType = MatchType.None;
			isAlly = false;
			hasAccepted = false;
			return false;
		}

		/// <summary>
		/// Checks to see if this user is being challenged by another user (in the current Challenger set).
		/// This does not check to see if you're already challenging the other.
		/// </summary>
		/// <param name="accountId">Acount to check</param>
		/// <returns>True if challenger was found.</returns>
		public bool IsBeingChallengedBy(DBID accountId)
		{
			var social = ClientController.Instance.Social;
			if (social == null || social.Challengers == null)
			{
				return false;
			}

			// Only incoming challenges count. An outgoing challenge to the same player is not
			// considered.
			return social.Challengers.ContainsKey(accountId) ? true : false;
		}

		/// <summary>
		/// Checks to see if an account allows for challenge accepting.
		/// </summary>
		/// <param name="accountId"></param>
		/// <returns></returns>
		public bool CanAcceptChallenge(DBID accountId)
		{
			var social = ClientController.Instance.Social;
			if (social == null || social.Challengers == null)
			{
				return false;
			}
			Challenger challenger;
			if (!social.Challengers.TryGetValue(accountId, out challenger))
			{
				return false;
			}
			// Already accepted.
			if (challenger.Accepted)
			{
				return false;
			}
			// If the selected deck is invalid or player is in a game, don't try to accept.
			if (!ClientController.Instance.IsEquippedDeckUsable || ClientController.Instance.IsInGame)
			{
				return false;
			}
			return true;
		}

		public bool CanDeclineChallenge(DBID accountId)
		{
			return this.IsBeingChallengedBy(accountId);
		}

		/// <summary>
		/// Checks to see if this user is challengeable (a valid user with no ongoing challenges).
		/// </summary>
		/// <param name="accountId"></param>
		/// <returns></returns>
		public bool CanChallenge(DBID accountId)
		{
			var social = ClientController.Instance.Social;
			if (social == null)
			{
				return false;
			}

			// If we're challenging the user, we can't try to challenge again.
			if (social.CurrentChallenge != null && social.CurrentChallenge.ContainsOther(accountId))
			{
				return false;
			}

			// If a challenge was canceled within 30 seconds, must wait.
			if (Time.time - this.lastChallengeTime <= 30f && social.CurrentChallenge != null)
			{
				return false;
			}

			ClientSocialFriend csf = null;
			// Must not be null.
			if (social.Following == null || !social.Following.TryGetValue(accountId, out csf))
			{
				if (social.Followers == null || !social.Followers.TryGetValue(accountId, out csf))
				{
					return false;
				}
			}
			if (csf == null)
			{
				return false;
			}
			// Must be online.
			if (csf.LastOnline != DateTime.MaxValue)
			{
				return false;
			}

			// Cannot already challenge or block a player.
			if (social.IsBlocking(accountId))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Determines if the local user is currently challenging a given user.
		/// </summary>
		/// <param name="accountId"></param>
		/// <returns></returns>
		public bool IsChallenging(DBID accountId)
		{
			var social = ClientController.Instance.Social;
			if (social == null)
			{
				return false;
			}
			// True only when the player is part of the current outgoing challenge.
			return (social.CurrentChallenge == null ? false : social.CurrentChallenge.ContainsOther(accountId) ? true : false);
		}

		public bool CanCancelChallenge(DBID accountId)
		{
			return this.IsChallenging(accountId);
		}

		public void WatchMatch(DBID accountId)
		{
			if (ClientController.Instance.IsStandAlone || !ClientController.Instance.IsLoggedIn || !XDebug.Verify(accountId != DBID.Invalid))
			{
				return;
			}
			string name;
			GUID pic;
			MatchType matchType;
			DBID gameId;
			// A cached player with no game id is not in a match, so no replay request is sent.
			if (!this.Lookup(accountId, out name, out pic, out matchType, out gameId) || gameId == DBID.Invalid)
			{
				return;
			}

			// Request the game once we have the match id.
			var requestId = ClientController.Instance.RegisterMessageHandler(this, delegate(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
			{
				switch (untypedResponse.EMessage)
				{
				case EMessage.Error:
					{
						var errorResponse = untypedResponse as ErrorMessage;
						var error = errorResponse == null ? "Cast error" : errorResponse.Error;
						XDebug.Verify(false, "Error={0}", error);
					}
					break;
				case EMessage.Replay:
					// The account id is passed along so the replay is tied to the player being
					// watched.
					ClientController.Instance.HandleReplayMessage(untypedResponse as Replay_FeCl, accountId);
					break;
				default:
					XDebug.Verify(false, "Unexpected response");
					break;
				}
			});
			ClientController.Instance.Send(new Replay_ClFe(requestId, gameId));
		}

		public void AcceptChallenge(DBID accountId)
		{
			if (!this.CanAcceptChallenge(accountId))
			{
				return;
			}

			// baseCoinRewards stays 0 when the challenger cannot be found, so the coin warning
			// receives 0 for it.
			int baseCoinRewards = 0;
			var social = ClientController.Instance.Social;
			Challenger challenger;
			if (social != null && social.Challengers != null && social.Challengers.TryGetValue(accountId, out challenger))
			{
				// TwoHG challenges preview TwoHG rewards. Every other type previews Versus rewards
				// for the challenger's match type.
				if (challenger.MatchType == MatchType.TwoHG)
				{
					bool unlimitedTwoHG;
					int b1, b2, b3, cbt, baseCardXPRewards;
					TwoHG.GetRewardsPreview(StandaloneSettingsHandle.Instance.ServerSettings,
						ClientController.Instance.PlayerData, true,
						out baseCoinRewards, out unlimitedTwoHG, out b1, out b2, out b3, out cbt,
						out baseCardXPRewards);
				}
				else
				{
					bool unlimitedVersus;
					int gr, aip, vp, wp, baseCardXPRewards;
					Versus.GetRewardsPreview(StandaloneSettingsHandle.Instance.ServerSettings,
						ClientController.Instance.PlayerData, challenger.MatchType, true,
						out baseCoinRewards, out unlimitedVersus, out gr, out aip, out vp,
						out wp, out baseCardXPRewards);
				}
			}
			CoinLimitWarning.ShowIfNeeded(baseCoinRewards, MainMenu2.Instance.LoadInPanelParent, delegate (bool continueAnyway)
			{
				if (continueAnyway)
				{
					this.ChallengeResponse(accountId, SocialAction.AcceptChallenge);
				}
			});
		}

		public void DeclineChallenge(DBID accountId)
		{
			if (!this.CanDeclineChallenge(accountId))
			{
				return;
			}
			this.ChallengeResponse(accountId, SocialAction.DeclineChallenge);
		}

		/// <summary>
		/// For decline or accept, send the response to the server.
		/// </summary>
		/// <param name="accountId"></param>
		/// <param name="action"></param>
		public void ChallengeResponse(DBID accountId, SocialAction action)
		{
			if (ClientController.Instance.IsStandAlone || !ClientController.Instance.IsLoggedIn || !XDebug.Verify(accountId != DBID.Invalid))
			{
				return;
			}
			// There must be a social object for challenges.
			var social = ClientController.Instance.Social;
			if (social == null)
			{
				return;
			}
			// And a list of challengers.
			if (social.Challengers == null)
			{
				return;
			}
			// It must contain the given challenger.
			Challenger challenger;
			if (!social.Challengers.TryGetValue(accountId, out challenger))
			{
				return;
			}

			// For simple client request: reply handler, no callback.
			var requestId = ClientController.Instance.RegisterErrorMessageHandler(false);

			// Send
			ClientController.Instance.Send(new SocialAction_ClFe(requestId, accountId, action, challenger.MatchGroupId));

			// Wait for response - no need, it's the opponent's action.
			// Remove challenge notifications.
			this.removeChallengeByNotification(accountId);
		}

		private void removeChallengeByNotification(DBID accountId)
		{
			// Remove all challenge notifications about this person (and presumably their challenge).
			this.removeNotification(
				ii =>
				{
					// Only incoming challenge notifications about this account are removed.
					// Outgoing ones and other types stay.
					if (ii.Type == SocialNotify.Challenged1v1By ||
						ii.Type == SocialNotify.Challenged2v2By ||
						ii.Type == SocialNotify.Challenged2v2AllyBy)
					{
						var msg = ii.SocialNotify;
						if (XDebug.Verify(msg != null))
						{
							if (msg.Other != null && msg.Other.AccountId == accountId)
							{
								return true;
							}
						}
					}
					return false;
				});
		}

		/// <summary>
		/// Removes all notifications matching the given notify type.
		/// </summary>
		/// <param name="socialNotify"></param>
		public void RemoveNotificationsOfType(SocialNotify socialNotify)
		{
			this.removeNotification(ii => ii.Type == socialNotify);
		}

		private bool updateNotification(Func<Notification, bool> predicate, string text, Action onClick = null)
		{
			// Searches newest first, so only the most recent matching entry is rewritten. Returns
			// false when none matches, and callers then add a new one.
			for (int ii = this.notifications.Count - 1; ii >= 0; --ii)
			{
				var notif = this.notifications[ii];
				if (predicate(notif))
				{
					var token = notif.Message.Token;
					if (this.notificationPopup != null)
					{
						// If the popup no longer holds this token, for example because it was
						// dismissed, it is shown again with the new text rather than dropped.
						if (!this.notificationPopup.UpdateNotification(token, text, onClick))
						{
							this.notificationPopup.AddNotification(notif.Message, notif.Time, text, onClick);
						}
					}
					return true;
				}
			}
			return false;
		}

		private void removeNotification(Func<Notification, bool> predicate)
		{
			// Iterates backwards so RemoveAt does not shift entries that have not been checked
			// yet. Every match is removed, not just the first.
			for (int ii = this.notifications.Count - 1; ii >= 0; --ii)
			{
				var notif = this.notifications[ii];
				if (predicate(notif))
				{
					this.notifications.RemoveAt(ii);
					if (SocialLogPanel.IsInstantiated)
					{
						SocialLogPanel.Instance.RemoveNotification(notif.Message.Token);
					}
					if (this.notificationPopup != null)
					{
						this.notificationPopup.RemoveNotification(notif.Message.Token);
					}
				}
			}
		}
		#endregion
		#endregion
	}
}
