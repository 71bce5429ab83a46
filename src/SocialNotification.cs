/*
 * Shows social and tournament notifications one at a time from a FIFO queue of Node entries in a
 * single faded UI panel. AddNotification sorts each incoming message by type and kind into an
 * entry with localized text, a glow flag, a click action and a minimum and maximum on-screen time,
 * then appends it. Each frame, Update decides from curTime whether to keep the head entry, drop it
 * and load the next, or hide the panel once the queue is empty. Suspend pauses display by fading
 * the panel out and restarts the head entry's timer on resume. Callers can later change, rewire or
 * remove an entry through the ticket it was queued with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class SocialNotification : XPanel
    {
        public Text Text;
        public Image Icon;
        public GameObject Glow;
        /// <summary>
        /// Fade duration used when Update hides the panel during a suspension.
        /// </summary>
        public float SuspendFadeTime;
        public XButton Button;

        private class Node
        {
            public ulong Ticket;
            public Sprite Icon;
            public string Text;
            public float MinTime;
            public float MaxTime;
            public bool ShowGlow;
            public Action OnClick;
        }

        private Canvas Canvas { get; set; }

        /// <summary>
        /// Time.time at which the head entry started showing; 0 means no entry is on screen, and
        /// the next Update loads the head.
        /// </summary>
        private float curTime;
        /// <summary>
        /// Time.time at which Suspend(true) was called; any value above 0 means display is paused.
        /// </summary>
        private float suspendTime;
        /// <summary>
        /// Keeps Update from registering with the social manager more than once.
        /// </summary>
        private bool registered;
        /// <summary>
        /// Pending entries in arrival order; index 0 is the one on screen.
        /// </summary>
        private List<Node> nodes = new List<Node>();
        public Color PlayerNameColor = Color.white;

        protected override void Awake()
        {
            base.Awake();

            Canvas = GetComponentInParent<Canvas>();
            // Starts faded out and not clickable, so nothing is visible until Update shows a
            // queued entry.
            Fade(0.0f, 0.0f, null, -1.0f);
            Interactable = false;
        }

        protected override void OnDestroy()
        {
            // The manager is checked first, so destruction doesn't touch it when it isn't
            // instantiated.
            if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
                GlobalSingleton<ClientSocialManager>.Instance.UnregisterPopup(this);

            base.OnDestroy();
        }

        public void Initialize()
        {
            transform.gameObject.SetActive(true);

            // Registering here sets the flag, so Update won't register a second time.
            GlobalSingleton<ClientSocialManager>.Instance.RegisterPopup(this);
            registered = true;

            Hide(true);
        }

        protected void Update()
        {
            if (!GlobalSingleton<ClientSocialManager>.IsInstantiated)
                return;
            
            // Late registration for panels never given Initialize; once the manager exists the
            // panel registers itself and starts hidden if nothing is queued.
            if (!registered)
            {
                GlobalSingleton<ClientSocialManager>.Instance.RegisterPopup(this);
                registered = true;
                if (nodes.Count == 0)
                    Hide(true);
            }
            
            if (!XDebug.Verify(Text != null))
                return;

            if (nodes.Count == 0)
            {
                Hide();
                return;
            }

            // An entry is already on screen, so decide whether it stays.
            if (curTime > 0.0f)
            {
                // While suspended, the timer is left alone and the panel fades out unless a fade
                // is already running.
                if (suspendTime > 0.0f)
                {
                    if (!GetComponent<XPanelFade>().enabled)
                        Hide(SuspendFadeTime);
                    return;
                }

                var FadeComponent = GetComponent<XPanelFade>();
                // Fully transparent with no fade running means a suspension just ended, so the
                // current entry is shown again.
                if (XMath.Approximately(Alpha, 0.0f) && !FadeComponent.enabled)
                {
                    Show();
                }

                var delta = Time.time - curTime;

                // A lone entry stays until MaxTime, but with others waiting it yields after
                // MinTime. With min 1.5 and max 2.5: alone it shows 2.5 s; with a second entry
                // queued it leaves at 1.5 s.
                if (delta < nodes[0].MaxTime && (nodes.Count <= 1 || delta < nodes[0].MinTime))
                    return;

                nodes.RemoveAt(0);
                // Resetting the timer makes the next entry, if any, load below in this same frame.
                curTime = 0.0f;

                if (nodes.Count == 0)
                    return;
            }

            // Starts timing the newly loaded head entry.
            curTime = Time.time;

            var node = nodes[0];
            updateNode(node);

            // Hide then Show restarts the fade-in for the new entry; while suspended it is loaded
            // but kept hidden until resume.
            if (suspendTime <= 0.0f)
            {
                Hide(true);
                Show();
            }
        }

        /// <summary>
        /// Copies an entry's icon, text, glow and click action onto the panel widgets, turning
        /// clicks off when the entry has no action.
        /// </summary>
        private void updateNode(Node node)
        {
            if (XDebug.Verify(Icon != null))
            {
                if (node.Icon == null)
                    Icon.gameObject.SetActive(false);
                else
                {
                    Icon.gameObject.SetActive(true);
                    Icon.sprite = node.Icon;
                }
            }

            if (XDebug.Verify(Text != null))
                Text.text = node.Text;

            if (XDebug.Verify(Glow != null))
                Glow.SetGameObjectActive(node.ShowGlow);

            if (XDebug.Verify(Button != null))
            {
                if (node.OnClick != null)
                {
                    Interactable = true;
                    // The lambda captures this entry, so a click runs the action of the entry
                    // shown when it was wired.
                    Button.SetClickAction(()=>
                    {
                        node.OnClick();
                    });
                }
                else
                {
                    Interactable = false;
                }
            }
        }

        /// <summary>
        /// Suspending records the start time. Resuming restarts the current entry's timer, so the
        /// entry gets its full display time again instead of being cut short by the pause.
        /// </summary>
        public void Suspend(bool suspend)
        {
            if (suspend)
            {
                suspendTime = Time.time;
                return;
            }
            else
            {
                if (curTime > 0.0f)
                    curTime = Time.time;

                suspendTime = 0.0f;
            }
        }

        // <summary>
        // adds a social notification
        // </summary>
        public void AddNotification(NetMessage notification, DateTime time, string customText, Action onClick = null)
        {
            // The message is cast with as, so a type that doesn't match its EMessage reaches the
            // overload as null and is rejected there.
            switch (notification.EMessage)
            {
            case EMessage.TourneyNotify:
                addNotification(notification as TourneyNotify_FeCl, time, customText, onClick);
                break;

            case EMessage.SocialNotify:
                addNotification(notification as SocialNotify_FeCl, time, customText, onClick);
                break;

            default:
                XDebug.LogWarning("Unhandled notification type");
                break;
            }
        }

        /// <summary>
        /// Maps each SocialNotify kind to a localization key and display times. Outgoing challenges
        /// get the challenge icon and glow, incoming ones stay longer (2.5 to 3.5 s), and kinds
        /// about another player are skipped when that player is blocked.
        /// </summary>
        private void addNotification(SocialNotify_FeCl notification, DateTime time, string customText, Action onClick=null)
        {
            if (!XDebug.Verify(notification != null))
                return;

            switch (notification.Type)
            {
            case SocialNotify.Follow:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_Following", notification.Other, 1.5f, 2.5f, false);
                break;

            case SocialNotify.Unfollow:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_Unfollowing", notification.Other, 1.5f, 2.5f, false);
                break;

            case SocialNotify.FollowedBy:
                // Nothing is queued for blocked players' follows, logins, game entries or
                // challenges.
                if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
                    break;
                addNotification(notification.Token, notification.Type, null, "SocialNotify_FollowedBy", notification.Other, 1.5f, 2.5f, false);
                break;

            case SocialNotify.Block:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_Blocking", notification.Other, 1.5f, 2.5f, false);
                break;

            case SocialNotify.Unblock:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_Unblocking", notification.Other, 1.5f, 2.5f, false);
                break;

            case SocialNotify.Favorite:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_Favoriting", notification.Other, 0.3f, 2f, false);
                break;

            case SocialNotify.Unfavorite:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_Unfavoriting", notification.Other, 0.3f, 2f, false);
                break;

            case SocialNotify.Login:
                if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
                    break;
                addNotification(notification.Token, notification.Type, null, "SocialNotify_Login", notification.Other, 1, 2.5f, false);
                break;
            case SocialNotify.Logout:
                if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
                    break;
                addNotification(notification.Token, notification.Type, null, "SocialNotify_Logout", notification.Other, 1, 2.5f, false);
                break;
            case SocialNotify.EnterGame:
                if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
                    break;
               
                var friend = notification.Other as ClientSocialFriend;
                if (!XDebug.Verify(friend != null))
                    return;
                // The key depends on the friend's match type, e.g. Ranked gives
                // "SocialNotify_EnterGameRanked"; a null key or a non-friend returns early, which
                // also skips the click-action step below.
                var formatstring = GetMatchTypeFormatString("SocialNotify_EnterGame", friend.MatchType);
                if (!XDebug.Verify(formatstring != null))
                    return;
                addNotification(notification.Token, notification.Type, null, formatstring, friend, 1.5f, 2.5f, false);
                break;
            case SocialNotify.ExitGame:
                if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
                    break;
                var ExitingFriend = notification.Other as ClientSocialFriend;
                if (!XDebug.Verify(ExitingFriend != null))
                    return;
                addNotification(notification.Token, notification.Type, null, "SocialNotify_ExitGame", ExitingFriend, 1.5f, 2.5f, false);
                break;
            case SocialNotify.SpectatorEnter:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_SpectatorEnter", notification.Other, 1.5f, 2.5f, false);
                break;
            case SocialNotify.SpectatorLeave:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_SpectatorLeave", notification.Other, 1.5f, 2.5f, false);
                break;

            case SocialNotify.Challenge1v1:
                addNotification(notification.Token, notification.Type, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenge1v1", notification.Other, 1.5f, 2.5f, true);
                break;

            case SocialNotify.Challenge2v2:
                addNotification(notification.Token, notification.Type, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenge2v2", notification.Other, 1.5f, 2.5f, true);
                break;

            case SocialNotify.Challenge2v2Ally:
                addNotification(notification.Token, notification.Type, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenge2v2Ally", notification.Other, 1.5f, 2.5f, true);
                break;

            case SocialNotify.Challenged1v1By:
                if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
                    break;
                addNotification(notification.Token, notification.Type, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenged1v1By", notification.Other, 2.5f, 3.5f, true);
                break;

            case SocialNotify.Challenged2v2By:
                if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
                    break;
                addNotification(notification.Token, notification.Type, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenged2v2By", notification.Other, 2.5f, 3.5f, true);
                break;

            case SocialNotify.Challenged2v2AllyBy:
                if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
                    break;
                addNotification(notification.Token, notification.Type, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenged2v2AllyBy", notification.Other, 2.5f, 3.5f, true);
                break;

            case SocialNotify.CancelChallenge:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_CancelChallenge", notification.Other, 1.5f, 2.5f, true);
                break;

            case SocialNotify.CancelChallengeBy:
                if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId))
                    break;
                addNotification(notification.Token, notification.Type, null, "SocialNotify_CancelChallengeBy", notification.Other, 1.5f, 2.5f, true);
                break;

            case SocialNotify.DeclineChallengeBy:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_DeclineChallengeBy", notification.Other, 1.5f, 2.5f, true);
                break;

            case SocialNotify.AcceptChallengeBy:
                addNotification(notification.Token, notification.Type, null, "SocialNotify_AcceptChallengeBy", notification.Other, 1.5f, 2.5f, true);
                break;

            case SocialNotify.ChallengePending:
                // These kinds show caller-supplied text as-is, with no localization or name
                // lookup.
                addNotification(notification.Token, notification.Type, customText, 1.5f, 2.5f, false);
                break;

            case SocialNotify.MatchInQueue:
                addNotification(notification.Token, notification.Type, customText, 1.5f, 2.5f, false);
                break;

            case SocialNotify.MatchOnDeck:
                addNotification(notification.Token, notification.Type, customText, 1.5f, 2.5f, true);
                break;

            case SocialNotify.NotificationBroadcast:
                if (customText != null)
                {
                    float baseMinDuration = 5.0f;
                    float baseMaxDuration = 10.0f;
                    float addedMinDurationPer20Words = 6.0f;
                    float addedMaxDurationPer20Words = 1.2f;

                    // Split() counts whitespace-separated words, and each word adds 0.3 s (20 / 6
                    // words per second). With 10 words: min = 5 + 3 = 8 s and max = 8 × 1.2 = 9.6
                    // s. With 20 or more words, min is capped at 10 s and max becomes 12 s.
                    var minDuration = XMath.Min(baseMinDuration + ((customText.Split().Length) / (20 / addedMinDurationPer20Words)), baseMaxDuration);
                    var maxDuration = XMath.Min(minDuration * addedMaxDurationPer20Words, 15f);
                    addNotification(notification.Token, notification.Type, customText, minDuration, maxDuration, true);
                }
                break;
            case SocialNotify.TourneyOrganizerMatchStart:
                // This kind arrives as ClientSocialManager.ClientSocialNotifyInfo; any other
                // object is logged and nothing is queued.
                var cssNotifyInfo = notification as ClientSocialManager.ClientSocialNotifyInfo;
                if (!XDebug.Verify(cssNotifyInfo != null))
                    break;


                // Each player name is wrapped in the name color and the names are joined with ", "
                // into the one format argument.
                var playerNames = string.Join(", ", cssNotifyInfo.PlayerNames.Select(x => UITextUtility.RichTextWrapColor(x, PlayerNameColor)));
                var text = Localization.GetFormatted(cssNotifyInfo.FormatText, playerNames);

                // The id is copied to a local, so the click action captures the value instead of
                // the message object.
                var gameId = cssNotifyInfo.GameId;
                addNotification(notification.Token, notification.Type, text, 3, 6, true, ()=> {
                    GlobalSingleton<ClientController>.Instance.WatchMatch(gameId);
                });
                break;
            // Challenge start messages queue nothing.
            case SocialNotify.BeginChallenge:
                break;
            case SocialNotify.BeginChallengeBy:
                break;
            default:
                XDebug.LogError("Unhandled SocialNotify: {0}", notification.Type);
                break;
            }

            // A click action passed in is applied after queuing by ticket, replacing any action the
            // entry got above; with none passed the entry keeps its own, and with no entry queued
            // it does nothing.
            if (onClick != null)
            {
                SetNotificationClickAction(notification.Token, onClick);
            }
        }

        /// <summary>
        /// Queues tournament text, timed by word count like broadcasts.
        /// </summary>
        private void addNotification(TourneyNotify_FeCl notification, DateTime time, string customText, Action onClick = null)
        {
            if (!XDebug.Verify(notification != null))
                return;
            
            switch(notification.Type)
            {
            case SocialNotify.Text:
                if (notification.Text != null)
                {
                    float baseMinDuration = 5.0f;
                    float baseMaxDuration = 10.0f;
                    float addedMinDurationPer20Words = 6.0f;
                    float addedMaxDurationPer20Words = 1.2f;

                    var minDuration = XMath.Min(baseMinDuration + ((notification.Text.Split().Length) / (20 / addedMinDurationPer20Words)), baseMaxDuration);
                    var maxDuration = XMath.Min(minDuration * addedMaxDurationPer20Words, 15f);
                    addNotification(notification.Token, notification.Type, notification.Text, minDuration, maxDuration, true);
                }
                break;
            default:
                XDebug.LogError("Unhandled SocialNotify: {0}", notification.Type);
                break;
            }

            // Runs even when onClick is null, so it then clears the click action on the entry with
            // this ticket.
            SetNotificationClickAction(notification.Token, onClick);
        }

        /// <summary>
        /// Changes the click action of the first queued entry with the given ticket; an unknown
        /// ticket does nothing. The display only picks up the change when updateNode next runs for
        /// that entry.
        /// </summary>
        public void SetNotificationClickAction(ulong ticket, Action clickAction)
        {
            if (!XDebug.Verify(nodes != null))
                return;

            var index = nodes.FindIndex((Node entry) => entry.Ticket == ticket);
            if (index < 0 || index >= nodes.Count)
                return;

            nodes[index].OnClick = clickAction;
        }

        /// <summary>
        /// Replaces the text and click action of the first entry with this ticket, where a null
        /// onClick clears the action. Returns false if no entry matches.
        /// </summary>
        public bool UpdateNotification(ulong ticket, string text, Action onClick = null)
        {
            if (!XDebug.Verify(nodes != null))
                return false;

            var index = nodes.FindIndex((Node entry) => entry.Ticket == ticket);
            if (index < 0 || index >= nodes.Count)
                return false;

            var node = nodes[index];

            node.Text = text;
            node.OnClick = onClick;

            // Only a lone head entry is redrawn at once, and its timer restarts. In every other
            // case only the stored data changes.
            if (index == 0 && nodes.Count == 1)
            {
                curTime = Time.time; // force an update

                updateNode(node);
            }

            return true;
        }

        /// <summary>
        /// Drops the first entry with this ticket. If it was the one on screen, clearing curTime
        /// makes the next Update load the new head, or hide the panel if the queue is empty.
        /// </summary>
        public void RemoveNotification(ulong ticket)
        {
            if (!XDebug.Verify(nodes != null))
                return;

            var index = nodes.FindIndex((Node entry) => entry.Ticket == ticket);
            if (index < 0 || index >= nodes.Count)
                return;

            nodes.RemoveAt(index);

            if (index == 0)
                curTime = 0;
        }


        /// <summary>
        /// Builds an entry from a localization key, passing the player's colored name as its
        /// argument. It is skipped silently when the key doesn't exist, and it needs a relation
        /// with a non-empty name.
        /// </summary>
        private void addNotification(ulong ticket, SocialNotify type, Sprite icon, string formatStr, ClientSocialRelation csr, float minTime, float maxTime, bool showGlow, Action onClick = null)
        {
            if (!Localization.HasKey(formatStr))
                return;
            
            if (!XDebug.Verify(csr != null && !string.IsNullOrEmpty(csr.Name)))
                return;
            

            // Activating the object makes sure Update runs to show the new entry.
            var node = new Node();
            node.Ticket = ticket;
            node.MinTime = minTime;
            node.MaxTime = maxTime;
            node.Text = Localization.GetFormatted(formatStr, UITextUtility.RichTextWrapColor(csr.Name, PlayerNameColor));
            node.ShowGlow = showGlow;
            node.OnClick = onClick;
            nodes.Add(node);

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Entries queued through this overload keep the default ticket of 0.
        /// </summary>
        private void addNotification(SocialNotify type, string formatStr, ClientSocialFriend csr, float minTime, float maxTime, bool showGlow, Action onClick = null)
        {
            if (!XDebug.Verify(csr != null && !string.IsNullOrEmpty(csr.Name)))
                return;
            

            var node = new Node();
            node.MinTime = minTime;
            node.MaxTime = maxTime;
            node.Text = Localization.GetFormatted(formatStr, UITextUtility.RichTextWrapColor(csr.Name, PlayerNameColor));
            node.ShowGlow = showGlow;
            node.OnClick = onClick;
            nodes.Add(node);

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Queues literal text with no localization or name check.
        /// </summary>
        private void addNotification(ulong ticket, SocialNotify type, string text, float minTime, float maxTime, bool showGlow, Action onClick=null)
        {
            var node = new Node();
            node.Ticket = ticket;
            node.MinTime = minTime;
            node.MaxTime = maxTime;
            node.Text = text;
            node.ShowGlow = showGlow;
            node.OnClick = onClick;
            nodes.Add(node);

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Appends a suffix for the match type to the key prefix, where TwoHG gives "2HG". None and
        /// any unlisted type return null.
        /// </summary>
        public static string GetMatchTypeFormatString(string prefix, MatchType matchType)
        {
            switch (matchType)
            {
            case MatchType.Demo:
                return prefix + "Demo";
            case MatchType.Story:
                return prefix + "Story";
            case MatchType.Practice:
                return prefix + "Practice";
            case MatchType.Brawl:
                return prefix + "Brawl";
            case MatchType.Gauntlet:
                return prefix + "Gauntlet";
            case MatchType.Versus:
                return prefix + "Versus";
            case MatchType.Ranked:
                return prefix + "Ranked";
            case MatchType.Arena:
                return prefix + "Arena";
            case MatchType.TwoHG:
                return prefix + "2HG";
            case MatchType.Puzzle:
                return prefix + "Puzzle";
            case MatchType.Trials:
                return prefix + "Trials";
            case MatchType.None:
            default:
                return null;
            }
        }
    }

}
