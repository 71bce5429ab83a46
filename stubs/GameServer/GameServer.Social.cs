// Stand-in for the game server's social part and the web services the settings point at it: relations, find player, challenges, the tournament organizer, notifications, account linking and browser login, Twitch, crash reports and string tables (gallery art: GameServer.cs).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.ServerStandIn
{
    public sealed partial class GameServer
    {
        /// <summary>A challenge on its way: the challenger and the challenged, until accepted, declined or cancelled.</summary>
        public sealed class PendingChallenge
        {
            public DBID MatchGroupId;
            public MatchType MatchType;
            public Account Challenger;
            public Account Target;
            /// <summary>The organizer who paired them, or null for a friend's challenge.</summary>
            public Account Organizer;
            /// <summary>A 2v2 partner's accept: the pair is a team until its host queues it and the game begins.</summary>
            public bool Accepted;
            /// <summary>An organizer's 2v2 pairing: the challenger's opponents (Target is his partner), asked as Target is; its game begins once all asked have accepted.</summary>
            public readonly List<Account> Opponents = new List<Account>();
            public readonly HashSet<Account> AcceptedBy = new HashSet<Account>();
            public IEnumerable<Account> Asked { get { return Opponents.Prepend(Target); } }
        }

        /// <summary>Whom each account follows (with its flags) and blocks.</summary>
        private readonly Dictionary<DBID, Dictionary<DBID, SocialFlags>> following = new Dictionary<DBID, Dictionary<DBID, SocialFlags>>();
        private readonly Dictionary<DBID, HashSet<DBID>> blocking = new Dictionary<DBID, HashSet<DBID>>();
        public readonly Dictionary<DBID, PendingChallenge> Challenges = new Dictionary<DBID, PendingChallenge>();
        private readonly Dictionary<string, Account> linkCodes = new Dictionary<string, Account>();
        private readonly Dictionary<string, Account> externalLogins = new Dictionary<string, Account>();
        private long socialSeq;

        /// <summary>The form bodies of the crash reports POSTed to /ClientError/.</summary>
        public readonly ConcurrentQueue<string> CrashReports = new ConcurrentQueue<string>();

        /// <summary>The Twitch overlay messages POSTed to twitch/extensions/message/{id}, with their Authorization header.</summary>
        public readonly ConcurrentQueue<KeyValuePair<string, string>> TwitchMessages = new ConcurrentQueue<KeyValuePair<string, string>>();

        partial void registerSocial()
        {
            // What the settings point at this machine.
            Settings.CrashReportHost = BaseUrl;
            Settings.TwitchOverlayPubSubUrlBase = BaseUrl + "twitch/";
            // A second language: its table in the data, served with its hash, approved (the site config carries the approved locales).
            Settings.ApprovedLocales = "es-ES";
            Settings.PublishedLocaleHashes = serveStringTables("en-US", Settings.ApprovedLocales);

            // The token of an external login opened in the browser logs in as the account's own token does.
            Func<Session, NetMessage, Task> tokenLogin;
            handlers.TryGetValue(EMessage.LoginWithToken, out tokenLogin);
            handlers[EMessage.LoginWithToken] = (s, m) =>
            {
                var login = (LoginWithTokenMessage)m;
                bool external;
                lock (sync)
                    external = externalLogins.ContainsKey(login.LoginToken ?? "");
                return external || tokenLogin == null ? loginWithToken(s, login) : tokenLogin(s, m);
            };
            // A login gets the game settings and the social lists; the followers see the account online.
            foreach (EMessage login in new[] { EMessage.LoginWithPassword, EMessage.LoginWithTwoFactor, EMessage.LoginWithToken, EMessage.LoginAsGuest })
            {
                Func<Session, NetMessage, Task> inner;
                if (!handlers.TryGetValue(login, out inner))
                    continue;
                handlers[login] = async (s, m) =>
                {
                    await inner(s, m).ConfigureAwait(false);
                    if (s.Account != null)
                        await loggedIn(s).ConfigureAwait(false);
                };
            }

            // A closed client back on a new connection is online to its followers again.
            Func<Session, NetMessage, Task> reconnect = handlers[EMessage.LoginWithReconnectToken];
            handlers[EMessage.LoginWithReconnectToken] = async (s, m) =>
            {
                Account back = account(((LoginWithReconnectTokenMessage)m).AccountId);
                bool closed = back != null && back.Session != null && back.Session.Closed;
                await reconnect(s, m).ConfigureAwait(false);
                if (closed && back.Online)
                    await notifyFollowers(back, SocialNotify.Login).ConfigureAwait(false);
            };

            handlers[EMessage.SocialFindPlayer] = (s, m) =>
            {
                var find = (SocialFindPlayer_ClFe)m;
                List<NameIdPair> found;
                lock (sync)
                    found = Accounts.Where(a => a != s.Account && (!find.OnlineOnly || a.Online)
                            && a.Player.Name != null && a.Player.Name.IndexOf(find.SearchText ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Take((int)find.MaxResults).Select(a => new NameIdPair(a.Id, a.Player.Name)).ToList();
                return Send(s, new SocialFindPlayerResults_FeCl(m.Token, found), true);
            };
            handlers[EMessage.SocialAction] = (s, m) => socialAction(s, (SocialAction_ClFe)m);
            handlers[EMessage.TourneyOrganizerChallenge] = (s, m) => organizerChallenge(s, (TourneyOrganizerChallenge_ClFe)m);
            handlers[EMessage.LinkOAuthProviderBrowser] = (s, m) =>
            {
                string code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                lock (sync)
                    linkCodes[code] = s.Account;
                return Send(s, new LinkOAuthProviderBrowserResponse_FeCl(m.Token, code), true);
            };
            handlers[EMessage.GetTwitchToken] = (s, m) =>
            {
                bool linked = s.Account.Player.LinkedOAuthProviders != null && s.Account.Player.LinkedOAuthProviders.Contains(OAuthProvider.Twitch);
                // The stub makes up the Twitch user id and token from the account id and gives
                // them a fixed four-hour lifetime. Real Twitch user tokens are issued by Twitch's
                // OAuth service after the user authorizes. Only a linked Twitch provider on the
                // account decides whether both values are null.
                return Send(s, new TwitchTokenGetResponse_FeCl(m.Token, linked ? "twitch-" + s.Account.Id : null, linked ? "twitch-token-" + s.Account.Id : null, TimeSpan.FromHours(4)), true);
            };

            // The website's pages: linking Twitch with the link code, the external provider's sign-in and its poll.
            routes["/Account/Twitch"] = async context =>
            {
                string code = context.Request.QueryString["LinkCode"];
                Account account;
                lock (sync)
                    linkCodes.TryGetValue(code ?? "", out account);
                if (account == null)
                {
                    Respond(context, 404, "Unknown link code", "text/plain");
                    return;
                }
                Respond(context, 200, "<html><body>Twitch linked.</body></html>", "text/html");
                await gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (account.Player.LinkedOAuthProviders == null)
                        account.Player.LinkedOAuthProviders = new HashSet<OAuthProvider>();
                    account.Player.LinkedOAuthProviders.Add(OAuthProvider.Twitch);
                    await Push(account, new PlayerDataMessage(0, account.Player)).ConfigureAwait(false);
                    await Push(account, new LinkOAuthProviderBrowserLinked_FeCl(account.Id, OAuthProvider.Twitch, code)).ConfigureAwait(false);
                }
                finally
                {
                    gate.Release();
                }
            };
            routes["/Account/ExternalLogin"] = context =>
            {
                string token = context.Request.QueryString["RhinoAuthToken"];
                // The first account signs in on the provider's page.
                Account account = Default;
                lock (sync)
                    externalLogins[token ?? ""] = account;
                Respond(context, 200, "<html><body>Signed in as " + WebUtility.HtmlEncode(account.Player.Name) + ".</body></html>", "text/html");
                return Task.CompletedTask;
            };
            routes["/Account/ExternalLoginAccountId"] = context =>
            {
                Account account;
                lock (sync)
                    externalLogins.TryGetValue(context.Request.QueryString["rhinoAuthToken"] ?? "", out account);
                if (account == null)
                    Respond(context, 404, "{}");
                else
                    Respond(context, 200, Json.Write(new Dictionary<string, DBID> { { "AccountId", account.Id } }));
                return Task.CompletedTask;
            };

            routes["/twitch/extensions/message/*"] = context =>
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    TwitchMessages.Enqueue(new KeyValuePair<string, string>(context.Request.Headers["Authorization"], reader.ReadToEnd()));
                Respond(context, 200, "{}");
                return Task.CompletedTask;
            };
            routes["/ClientError/"] = context =>
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    CrashReports.Enqueue(reader.ReadToEnd());
                Respond(context, 200, "{}");
                return Task.CompletedTask;
            };
            routes["/Localization/StringTable"] = context =>
            {
                serveStringTable(context, context.Request.QueryString["Locale"]);
                return Task.CompletedTask;
            };
        }

        /// <summary>Registers the hashed CDN path of each string table the server has; returns the "locale hash" lines of the settings.</summary>
        private string serveStringTables(params string[] locales)
        {
            var lines = new StringBuilder();
            foreach (string locale in locales)
            {
                string text = stringTableText(locale);
                if (text == null)
                    continue;
                string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
                routes["/static/gamedata/StringTable." + locale + "." + hash + ".json"] = context =>
                {
                    serveStringTable(context, locale);
                    return Task.CompletedTask;
                };
                lines.Append(locale).Append(' ').Append(hash).Append('\n');
            }
            return lines.ToString();
        }

        private static string stringTableText(string locale)
        {
            var asset = Resources.Load(FileSystem.PathCombine(FileSystem.GameDataResourcePath, "StringTable." + locale)) as TextAsset;
            return asset != null ? asset.text : null;
        }

        /// <summary>The table with its ETag; 304 when the client's If-None-Match names it.</summary>
        private static void serveStringTable(HttpListenerContext context, string locale)
        {
            string text = locale != null ? stringTableText(locale) : null;
            if (text == null)
            {
                Respond(context, 404, "{}");
                return;
            }
            byte[] body = Encoding.UTF8.GetBytes(text);
            string etag = "\"" + Convert.ToHexString(MD5.HashData(body)).ToLowerInvariant() + "\"";
            context.Response.Headers["ETag"] = etag;
            if (context.Request.Headers["If-None-Match"] == etag)
            {
                context.Response.StatusCode = 304;
                context.Response.Close();
                return;
            }
            Respond(context, 200, body, "application/json");
        }

        private async Task loginWithToken(Session s, LoginWithTokenMessage login)
        {
            Account account;
            lock (sync)
            {
                externalLogins.TryGetValue(login.LoginToken ?? "", out account);
                if (account == null || account.Id != login.AccountId)
                    account = Accounts.FirstOrDefault(a => a.Id == login.AccountId && a.LoginToken == login.LoginToken);
            }
            if (account == null)
            {
                await Send(s, new ErrorMessage(login.Token, "InvalidLogin"), false).ConfigureAwait(false);
                return;
            }
            BindSession(s, account);
            await Send(s, new LoginResponseMessage(login.Token, account.Id, account.LoginToken, s.ReconnectToken, false), false).ConfigureAwait(false);
        }

        private async Task loggedIn(Session s)
        {
            await Send(s, new GameSettingsMessage(0, Settings), true).ConfigureAwait(false);
            await pushSocial(s.Account).ConfigureAwait(false);
            await notifyFollowers(s.Account, SocialNotify.Login).ConfigureAwait(false);
        }

        /// <summary>A connection closed without Log Out: its account is offline to the others (its followers hear it went offline), its session kept for a reconnect.</summary>
        private async Task connectionClosed(Connection c)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                Session s = c.Session;
                if (s.Connection != c || s.Account == null || s.Account.Session != s)
                    return;
                s.Closed = true;
                await notifyFollowers(s.Account, SocialNotify.Logout).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>The account's followers hear it came online, went offline, entered or left a game (its entry then tells the game, which they can watch).</summary>
        private async Task notifyFollowers(Account account, SocialNotify type)
        {
            foreach (Account follower in followersOf(account.Id))
                await NotifySocial(follower, type, account).ConfigureAwait(false);
        }

        //----------------------------------------------------
        // Relations
        //----------------------------------------------------

        private Account account(DBID id)
        {
            lock (sync)
                return Accounts.FirstOrDefault(a => a.Id == id);
        }

        private Dictionary<DBID, SocialFlags> followingOf(DBID id)
        {
            Dictionary<DBID, SocialFlags> list;
            if (!following.TryGetValue(id, out list))
                following[id] = list = new Dictionary<DBID, SocialFlags>();
            return list;
        }

        private HashSet<DBID> blockingOf(DBID id)
        {
            HashSet<DBID> list;
            if (!blocking.TryGetValue(id, out list))
                blocking[id] = list = new HashSet<DBID>();
            return list;
        }

        private List<Account> followersOf(DBID id)
        {
            return following.Where(f => f.Value.ContainsKey(id)).Select(f => account(f.Key)).Where(a => a != null).ToList();
        }

        /// <summary>The other account as the viewer sees it: online, in which game, favourite.</summary>
        private ClientSocialFriend friend(Account viewer, Account other)
        {
            SocialFlags flags;
            followingOf(viewer.Id).TryGetValue(other.Id, out flags);
            PlayGame game = Games.Values.FirstOrDefault(g => !g.IsOver && g.Humans.Contains(other));
            return new ClientSocialFriend(other.Id, other.Player.Name, ++socialSeq)
            {
                Pic = other.Player.Portrait,
                LastOnline = other.Online ? DateTime.MaxValue : DateTime.UtcNow,
                Flags = flags,
                MatchType = game != null ? game.Setup.MatchType : MatchType.None,
                GameId = game != null ? game.Id : DBID.Invalid,
            };
        }

        /// <summary>The viewer's lists and challenges, as the ClientSocial_FeCl push carries them.</summary>
        private ClientSocial socialOf(Account viewer)
        {
            var social = new ClientSocial();
            foreach (DBID id in followingOf(viewer.Id).Keys)
                social.AddFollowing(friend(viewer, account(id)));
            foreach (Account follower in followersOf(viewer.Id))
                social.AddFollower(friend(viewer, follower));
            foreach (DBID id in blockingOf(viewer.Id))
                social.AddBlocking(new ClientSocialRelation(id, account(id).Player.Name, ++socialSeq));
            foreach (PendingChallenge c in Challenges.Values)
            {
                if (c.Asked.Contains(viewer))
                {
                    if (social.Challengers == null)
                        social.Challengers = new Dictionary<DBID, Challenger>();
                    social.Challengers[c.Challenger.Id] = new Challenger(c.MatchType, c.MatchGroupId, new NameIdPair(c.Challenger.Id, c.Challenger.Player.Name), c.MatchType == MatchType.TwoHG && c.Target == viewer, DBID.Invalid) { Accepted = c.Accepted || c.AcceptedBy.Contains(viewer) };
                }
                else if (c.Challenger == viewer && c.Organizer == null)
                {
                    social.CurrentChallenge = new Challenge(c.MatchType, c.MatchGroupId, new NameIdPair(viewer.Id, viewer.Player.Name), viewer.Player.DeckList.Equipped);
                    social.CurrentChallenge.Add(challengeAction(c.MatchType), new NameIdPair(c.Target.Id, c.Target.Player.Name));
                    if (c.Accepted)
                        social.CurrentChallenge.Accept(c.Target.Id);
                }
            }
            return social;
        }

        private Task pushSocial(Account to)
        {
            return Push(to, new ClientSocial_FeCl(to.Id, socialOf(to)));
        }

        /// <summary>Another player's client, logged in without a connection: what is sent to it waits unacknowledged.</summary>
        public Session Connect(Account account)
        {
            var session = new Session();
            BindSession(session, account);
            return session;
        }

        /// <summary>A message from another player's client, handled as a frame from its connection is.</summary>
        public async Task Receive(Account from, NetMessage message)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await handlers[message.EMessage](from.Session, message).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>What the server's own events send: a social notice to one account about another.</summary>
        public Task NotifySocial(Account to, SocialNotify type, Account other)
        {
            return Push(to, new SocialNotify_FeCl(type, friend(to, other)));
        }

        /// <summary>A broadcast to every account logged in.</summary>
        public async Task Broadcast(string message, bool localize)
        {
            List<Account> online;
            lock (sync)
                online = Accounts.Where(a => a.Session != null).ToList();
            foreach (Account a in online)
                await Push(a, new NotificationBroadcastMessage(localize, message)).ConfigureAwait(false);
        }

        private async Task socialAction(Session s, SocialAction_ClFe m)
        {
            Account me = s.Account;
            Account other = account(m.AccountId);
            PendingChallenge challenge;
            Challenges.TryGetValue(m.GameId, out challenge);
            if (other == null && !(m.Action == SocialAction.CancelChallenge && challenge != null))
            {
                await Send(s, new SocialAction_FeCl(m.Token, m.Action, null, m.GameId, "ErrorNotFound"), true).ConfigureAwait(false);
                return;
            }
            switch (m.Action)
            {
                case SocialAction.Follow:
                case SocialAction.Favorite:
                case SocialAction.Unfavorite:
                    followingOf(me.Id)[other.Id] = m.Action == SocialAction.Favorite ? SocialFlags.Favorite : SocialFlags.None;
                    blockingOf(me.Id).Remove(other.Id);
                    await Send(s, new SocialAction_FeCl(m.Token, m.Action, friend(me, other)), true).ConfigureAwait(false);
                    if (m.Action == SocialAction.Follow)
                        await Push(other, new SocialAction_FeCl(0, SocialAction.FollowedBy, friend(other, me))).ConfigureAwait(false);
                    break;
                case SocialAction.Unfollow:
                    followingOf(me.Id).Remove(other.Id);
                    await Send(s, new SocialAction_FeCl(m.Token, m.Action, friend(me, other)), true).ConfigureAwait(false);
                    await Push(other, new SocialAction_FeCl(0, SocialAction.UnfollowedBy, friend(other, me))).ConfigureAwait(false);
                    break;
                case SocialAction.Block:
                    followingOf(me.Id).Remove(other.Id);
                    blockingOf(me.Id).Add(other.Id);
                    await Send(s, new SocialAction_FeCl(m.Token, m.Action, new ClientSocialRelation(other.Id, other.Player.Name, ++socialSeq)), true).ConfigureAwait(false);
                    await Push(other, new SocialAction_FeCl(0, SocialAction.BlockedBy, friend(other, me))).ConfigureAwait(false);
                    break;
                case SocialAction.Unblock:
                    blockingOf(me.Id).Remove(other.Id);
                    await Send(s, new SocialAction_FeCl(m.Token, m.Action, new ClientSocialRelation(other.Id, other.Player.Name, ++socialSeq)), true).ConfigureAwait(false);
                    await Push(other, new SocialAction_FeCl(0, SocialAction.UnblockedBy, friend(other, me))).ConfigureAwait(false);
                    break;
                case SocialAction.Challenge1v1:
                case SocialAction.Challenge2v2Ally:
                    if (!other.Online || blockingOf(other.Id).Contains(me.Id))
                    {
                        await Send(s, new SocialAction_FeCl(m.Token, m.Action, friend(me, other), m.GameId, "ChallengeUnavailable"), true).ConfigureAwait(false);
                        return;
                    }
                    await issueChallenge(me, other, m.Action == SocialAction.Challenge2v2Ally ? MatchType.TwoHG : MatchType.Versus, null, m.Token).ConfigureAwait(false);
                    return;
                case SocialAction.AcceptChallenge:
                case SocialAction.DeclineChallenge:
                    if (challenge == null || !challenge.Asked.Contains(me) || challenge.Challenger != other)
                    {
                        await Send(s, new ErrorMessage(m.Token, "ChallengeNotFound"), true).ConfigureAwait(false);
                        return;
                    }
                    if (m.Action == SocialAction.AcceptChallenge && challenge.MatchType == MatchType.TwoHG && challenge.Organizer == null)
                    {
                        // The partner's accept makes the pair a team: it queues when its host queues (QueueChallengeGame), the partner's 2v2 panel shows both.
                        challenge.Accepted = true;
                        await Send(s, new SocialActionAcceptChallenge_FeCl(m.Token, m.Action, friend(me, other), challenge.MatchGroupId, me.Player.DeckList.Equipped), true).ConfigureAwait(false);
                        await Push(other, new SocialAction_FeCl(0, SocialAction.AcceptChallengeBy, friend(other, me), challenge.MatchGroupId)).ConfigureAwait(false);
                        var team = new ClientChallengeState { PlayerStates = new ClientChallengeState.PlayerState[GameSetup.GetPlayerCountFromMatchType(MatchType.TwoHG)] };
                        team.PlayerStates[0] = new ClientChallengeState.PlayerState { Player = friend(me, other), IsAlly = true, Accepted = true };
                        team.PlayerStates[1] = new ClientChallengeState.PlayerState { Player = new ClientSocialFriend(me.Id, me.Player.Name, ++socialSeq), IsAlly = true, Accepted = true };
                        await Send(s, new SocialChallengeStateUpdate_FeCl(other.Id, challenge.MatchGroupId, team), true).ConfigureAwait(false);
                        return;
                    }
                    if (m.Action == SocialAction.DeclineChallenge)
                    {
                        Challenges.Remove(challenge.MatchGroupId);
                        await Send(s, new SocialAction_FeCl(m.Token, m.Action, friend(me, other), challenge.MatchGroupId), true).ConfigureAwait(false);
                        await Push(other, new SocialAction_FeCl(0, SocialAction.DeclineChallengeBy, friend(other, me), challenge.MatchGroupId)).ConfigureAwait(false);
                        foreach (Account asked in challenge.Asked.Where(a => a != me))
                            await Push(asked, new SocialAction_FeCl(0, SocialAction.CancelChallengeBy, friend(asked, other), challenge.MatchGroupId)).ConfigureAwait(false);
                        await organizerUpdate(challenge, TourneyOrganizerGameUpdate.ChallengeCanceled).ConfigureAwait(false);
                        return;
                    }
                    await Send(s, new SocialActionAcceptChallenge_FeCl(m.Token, m.Action, friend(me, other), challenge.MatchGroupId, me.Player.DeckList.Equipped), true).ConfigureAwait(false);
                    await Push(other, new SocialAction_FeCl(0, SocialAction.AcceptChallengeBy, friend(other, me), challenge.MatchGroupId)).ConfigureAwait(false);
                    challenge.AcceptedBy.Add(me);
                    if (challenge.AcceptedBy.Count < challenge.Asked.Count())
                        return;
                    // All have accepted: the challenge begins as a game.
                    Challenges.Remove(challenge.MatchGroupId);
                    await Push(other, new SocialAction_FeCl(0, SocialAction.BeginChallenge, friend(other, me), challenge.MatchGroupId)).ConfigureAwait(false);
                    foreach (Account asked in challenge.Asked)
                        await Push(asked, new SocialAction_FeCl(0, SocialAction.BeginChallenge, friend(asked, other), challenge.MatchGroupId)).ConfigureAwait(false);
                    startChallengeGame(challenge);
                    await organizerUpdate(challenge, TourneyOrganizerGameUpdate.GameStarted).ConfigureAwait(false);
                    return;
                case SocialAction.CancelChallenge:
                    if (challenge == null || challenge.Challenger != me)
                    {
                        await Send(s, new ErrorMessage(m.Token, "ChallengeNotFound"), true).ConfigureAwait(false);
                        return;
                    }
                    Challenges.Remove(challenge.MatchGroupId);
                    await Send(s, new SocialAction_FeCl(m.Token, m.Action, other != null ? friend(me, challenge.Target) : null, challenge.MatchGroupId), true).ConfigureAwait(false);
                    await Push(challenge.Target, new SocialAction_FeCl(0, SocialAction.CancelChallengeBy, friend(challenge.Target, me), challenge.MatchGroupId)).ConfigureAwait(false);
                    return;
                default:
                    await Send(s, new SocialAction_FeCl(m.Token, m.Action, friend(me, other), m.GameId, "NotSupported"), true).ConfigureAwait(false);
                    return;
            }
            // The lists of both as they now stand.
            await pushSocial(me).ConfigureAwait(false);
            await pushSocial(other).ConfigureAwait(false);
        }

        /// <summary>The challenge of a match type: 1v1, or the 2v2 host's invitation to his partner.</summary>
        private static SocialAction challengeAction(MatchType matchType)
        {
            return matchType == MatchType.TwoHG ? SocialAction.Challenge2v2Ally : SocialAction.Challenge1v1;
        }

        /// <summary>The challenger's side learns of its challenge (as a reply or a push), the challenged one is asked.</summary>
        private async Task<PendingChallenge> issueChallenge(Account challenger, Account target, MatchType matchType, Account organizer, ulong token)
        {
            var challenge = new PendingChallenge { MatchGroupId = DBID.Generate(DBID.Class.Game), MatchType = matchType, Challenger = challenger, Target = target, Organizer = organizer };
            Challenges[challenge.MatchGroupId] = challenge;
            var issued = new SocialActionChallenge_FeCl(token, challengeAction(matchType), friend(challenger, target), challenge.MatchGroupId, challenger.Player.DeckList.Equipped);
            if (organizer == null)
                await Send(challenger.Session, issued, true).ConfigureAwait(false);
            else
                await Push(challenger, issued).ConfigureAwait(false);
            SocialAction asked = matchType == MatchType.TwoHG ? SocialAction.Challenge2v2AllyBy : SocialAction.Challenge1v1By;
            await Push(target, new SocialAction_FeCl(0, asked, friend(target, challenger), challenge.MatchGroupId)).ConfigureAwait(false);
            return challenge;
        }

        /// <summary>A 2v2 team's game begins: its challenge ends for the host and his partner.</summary>
        private async Task beginTeamChallenge(DBID matchGroupId)
        {
            PendingChallenge challenge;
            if (!matchGroupId.IsValid || !Challenges.TryGetValue(matchGroupId, out challenge))
                return;
            Challenges.Remove(matchGroupId);
            await Push(challenge.Challenger, new SocialAction_FeCl(0, SocialAction.BeginChallenge, friend(challenge.Challenger, challenge.Target), matchGroupId)).ConfigureAwait(false);
            await Push(challenge.Target, new SocialAction_FeCl(0, SocialAction.BeginChallenge, friend(challenge.Target, challenge.Challenger), matchGroupId)).ConfigureAwait(false);
        }

        //----------------------------------------------------
        // Tournament organizer
        //----------------------------------------------------

        private async Task organizerChallenge(Session s, TourneyOrganizerChallenge_ClFe m)
        {
            List<Account> players = m.Players.Select(p => account(p.AccountId)).ToList();
            if (!s.Account.Player.GetFlag(PlayerDataStatusFlags.TourneyOrganizer))
            {
                await Send(s, new ErrorMessage(m.Token, "NotTourneyOrganizer"), true).ConfigureAwait(false);
                return;
            }
            if (m.MatchType != MatchType.Versus && m.MatchType != MatchType.TwoHG || players.Count != GameSetup.GetPlayerCountFromMatchType(m.MatchType)
                || players.Distinct().Count() != players.Count || players.Any(p => p == null || !p.Online))
            {
                await Send(s, new ErrorMessage(m.Token, "PlayersUnavailable"), true).ConfigureAwait(false);
                return;
            }
            PendingChallenge challenge = await issueChallenge(players[0], players[1], m.MatchType, s.Account, 0).ConfigureAwait(false);
            // A 2v2 pairing: the first two are partners (Challenge.IsAllySlot), the first challenges the other two as their opponents.
            foreach (Account opponent in players.Skip(2))
            {
                challenge.Opponents.Add(opponent);
                await Push(players[0], new SocialActionChallenge_FeCl(0, SocialAction.Challenge2v2, friend(players[0], opponent), challenge.MatchGroupId, players[0].Player.DeckList.Equipped)).ConfigureAwait(false);
                await Push(opponent, new SocialAction_FeCl(0, SocialAction.Challenge2v2By, friend(opponent, players[0]), challenge.MatchGroupId)).ConfigureAwait(false);
            }
            await Send(s, new TourneyOrganizerGameUpdate_FeCl(m.Token, m.MatchType, challenge.MatchGroupId, m.Players, TourneyOrganizerGameUpdate.ChallengeIssued, DBID.Invalid, null), true).ConfigureAwait(false);
        }

        /// <summary>Tells the organizer of a paired challenge how it went; a started game comes with its id.</summary>
        private async Task organizerUpdate(PendingChallenge challenge, TourneyOrganizerGameUpdate update)
        {
            if (challenge.Organizer == null)
                return;
            var players = challenge.Asked.Prepend(challenge.Challenger).Select(a => new NameIdPair(a.Id, a.Player.Name)).ToList();
            // A started game is the one just registered for the pair, which the organizer can watch.
            PlayGame game = update == TourneyOrganizerGameUpdate.GameStarted ? Games.Values.LastOrDefault(g => !g.IsOver && g.Humans.Contains(challenge.Target)) : null;
            await Push(challenge.Organizer, new TourneyOrganizerGameUpdate_FeCl(0, challenge.MatchType, challenge.MatchGroupId, players, update, game != null ? game.Setup.id : DBID.Invalid, null)).ConfigureAwait(false);
        }
    }
}
