/*
 * Shows a scrolling log of social and tournament notifications on one panel, kept in the static
 * Instance. Show either creates the panel from a prefab or reactivates the existing one. On a new
 * panel, initialize clears Content, replays the notifications ClientSocialManager already holds,
 * and wires the input field. AddNotification routes each NetMessage to a typed addNotification
 * overload, which picks a prefab and localization key for each SocialNotify value and spawns a row
 * through addEntry or addEntryCustom. Rows are kept in entries with their ticket so
 * RemoveNotification can find and destroy them, and some rows get a click action through
 * setButtonBehavior.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class SocialLogPanel : XPanel
	{
		#region Inspector Settings
		[Header("Prefabs")]
		public LerpToggleBase CanvasGroupLerpToggle = null;
		public ScrollRect     ScrollView            = null;
		public RectTransform  Content               = null;
		/// <summary>
		/// Each SocialLogEntry prefab is cloned under Content for one kind of row, and its
		/// PlayerNameColor sets the colour wrapped around player names in that row.
		/// </summary>
		public SocialLogEntry ActionPrefab          = null;
		public SocialLogEntry LoginPrefab           = null;
		public SocialLogEntry LogoutPrefab          = null;
		public SocialLogEntry FightingPrefab        = null;
		public SocialLogEntry ChallengePrefab       = null;
		public SocialLogEntry FightMePrefab         = null;
		public SocialLogEntry InEmojiPrefab         = null;
		public SocialLogEntry OutEmojiPrefab        = null;
		public ProxyInputField InputField           = null;
		public SocialContextMenu ContextMenu        = null;

		/// <summary>
		/// Given to the input field as its characterLimit in initialize.
		/// </summary>
		public const int InputLimit = 100;
		#endregion

		#region Variables
		/// <summary>
		/// Spawned rows in the order they were added; RemoveNotification searches this list by
		/// Ticket.
		/// </summary>
		private List<SocialLogEntry> entries = new List<SocialLogEntry>();
		#endregion

		#region Accessors
		/// <summary>
		/// The single shared panel, assigned by Show. IsInstantiated compares it with null, and
		/// Unity's overloaded null check also treats a destroyed object as null.
		/// </summary>
		public static SocialLogPanel Instance = null;

		public static bool IsInstantiated { get { return Instance != null; } }
		#endregion

		#region Static Functions
		/// <summary>
		/// If ExistsInScene reports Instance present, Show only reactivates it and turns the toggle
		/// on. Otherwise it clones prefab under parent, where false keeps the prefab's local layout
		/// instead of its world position. It then initializes the clone and returns it. It returns
		/// null only when a new panel is needed and prefab is null.
		/// </summary>
		public static SocialLogPanel Show(SocialLogPanel prefab, Transform parent)
		{
			if (!Instance.ExistsInScene())
			{
				if (!XDebug.Verify(prefab != null)) { return null; }

				Instance = Instantiate(prefab, parent, false);
				Instance.SetActive(true);
				// initialize runs only on a freshly cloned panel, so the stored backlog is
				// replayed once for each panel created.
				Instance.initialize();

				if (XDebug.Verify(Instance.CanvasGroupLerpToggle != null))
				{
					Instance.CanvasGroupLerpToggle.IsOn = true;
				}
				return Instance;
			}
			Instance.SetActive(true);
			Instance.CanvasGroupLerpToggle.IsOn = true;
			return Instance;
		}
		#endregion

		#region Functions
		void SetActive(bool active)
		{
			gameObject.SetActive(active);
		}

		void initialize()
		{
			if (XDebug.Verify(ScrollView != null))
			{
				InputNormalizer.Normalize(ScrollView, 1f);
			}

			if (XDebug.Verify(Content != null))
			{
				// Removes any rows already under Content before the stored notifications are
				// replayed, so the log holds only real entries.
				Content.DestroyChildren();

				if (ClientSocialManager.IsInstantiated)
				{
					List<ClientSocialManager.Notification> n = ClientSocialManager.Instance.Notifications;
					if (n != null)
					{
						foreach (ClientSocialManager.Notification notification in n)
						{
							// Stored notifications take the same routing path as live ones,
							// including the blocking checks.
							AddNotification(notification.Message, notification.Time);
						}
						// On a vertical ScrollRect, 0 is the bottom, so the view opens at the last
						// rows added.
						this.ScrollView.verticalNormalizedPosition = 0f;
					}
				}
			}

			if (XDebug.Verify(InputField != null))
			{
				InputField.Instance.InputField.keyboardType = TouchScreenKeyboardType.Default;
				InputField.Instance.InputField.caretColor = Color.white;
				
				InputField.Instance.characterLimit = InputLimit;
				// inputValidate hands back each character unchanged, so every typed character is
				// accepted up to the limit.
				InputField.Instance.onValidateInput = inputValidate;

				// Clearing first ensures inputEnd is the only end-edit listener on the field.
				InputField.Instance.onEndEdit.RemoveAllListeners();

				InputField.Instance.onEndEdit.AddListener(inputEnd);
			}
		}

		public void UpdateData()
		{
		}
		#endregion

		#region Private Functions
		/// <summary>
		/// Clones prefab under Content, stamps the row with ticket and notifyType, and sets its
		/// text by formatting the key formatStr with csr.Name wrapped in the prefab's
		/// PlayerNameColor. It then shows the row, records it in entries and returns it. It returns
		/// null if the view, Content, prefab or csr is missing, or if the name is empty.
		/// </summary>
		private SocialLogEntry addEntry(ulong ticket, SocialLogEntry prefab, SocialNotify notifyType, string formatStr, ClientSocialRelation csr)
		{
			if (!XDebug.Verify(ScrollView != null && this.Content != null && prefab != null && csr != null && !string.IsNullOrEmpty(csr.Name))) { return null; }

			SocialLogEntry newLog = Instantiate(prefab, Content);
			// The row is hidden while its fields are set and is shown only once its text is in
			// place.
			newLog.Hide(true);
			if (!XDebug.Verify(newLog != null && newLog.Text != null)) { return null; }

			// issue was text box was facing wrong direction since it negatively scale to flip the font to show for the other player
			newLog.transform.localRotation = Quaternion.identity;

			newLog.Ticket = ticket;
			newLog.Type = notifyType;
			newLog.Text.text = Localization.GetFormatted(
				formatStr,
				csr.Name.RichTextWrapColor(prefab.PlayerNameColor));

			newLog.Show();
			entries.Add(newLog);

			// Gives the ScrollRect a vertical push of 250, so the content keeps scrolling by
			// inertia after a row is added.
			ScrollView.velocity = new Vector2(0f, 250f);

			return newLog;
		}

		/// <summary>
		/// Uses the same spawn steps as addEntry but takes finished text, so no
		/// ClientSocialRelation is needed. It serves rows that name several players.
		/// </summary>
		private SocialLogEntry addEntryCustom(ulong ticket, SocialLogEntry prefab, SocialNotify notifyType, string text)
		{
			if (!XDebug.Verify(ScrollView != null && Content != null && prefab != null)) { return null; }

			SocialLogEntry newLog = Instantiate(prefab, Content);
			newLog.Hide(true);
			if (!XDebug.Verify(newLog != null && newLog.Text != null)) { return null; }

			// issue was text box was facing wrong direction since it negatively scale to flip the font to show for the other player
			newLog.transform.localRotation = Quaternion.identity;

			newLog.Ticket = ticket;
			newLog.Type = notifyType;
			newLog.Text.text = text;

			newLog.Show();
			entries.Add(newLog);

			ScrollView.velocity = new Vector2(0f, 250f);

			return newLog;
		}
		/// <summary>
		/// All follow, block and favorite rows share ActionPrefab.
		/// </summary>
		private SocialLogEntry addActionEntry(ulong ticket, SocialNotify notifyType, string formatStr, ClientSocialRelation csr)
		{
			return addEntry(ticket, ActionPrefab, notifyType, formatStr, csr);
		}
		
		/// <summary>
		/// Replaces any click listeners on the row's Button with onClickAction. A null entry from a
		/// failed addEntry is rejected here, so callers pass addEntry's result straight in.
		/// </summary>
		private void setButtonBehavior(SocialLogEntry entry, Action onClickAction)
		{
			if (!XDebug.Verify(entry != null && entry.Button != null && onClickAction != null)) { return; }

			entry.Button.onClick.RemoveAllListeners();
			entry.Button.onClick.AddListener(() => onClickAction());
		}

		
		#region Add Notification
		/// <summary>
		/// Dispatches on EMessage and casts with as. A message whose class does not match its
		/// EMessage therefore reaches the overload as null and is rejected by that overload's
		/// Verify.
		/// </summary>
		public void AddNotification(NetMessage notification, DateTime time)
		{
			if (!XDebug.Verify(notification != null)) { return; }

			switch (notification.EMessage)
			{
				case EMessage.TourneyNotify: addNotification(notification as TourneyNotify_FeCl, time); break;
				case EMessage.SocialNotify: addNotification(notification as SocialNotify_FeCl, time); break;

				default:
					XDebug.LogWarning("SocialLogPanel.AddNotification() - Unhandled message type");
					break;
			}
		}

		private void addNotification(SocialNotify_FeCl notification, DateTime time)
		{
			if (!XDebug.Verify(notification != null
				&& Content != null)) { return; }

			// Each case chooses a prefab and a localization key. Cases that make a clickable row
			// copy the needed id into a local before building the click lambda.
			switch (notification.Type)
			{
				#region From Add/Remove Relationship
				case SocialNotify.Follow:
					addActionEntry(notification.Token, SocialNotify.Follow, "SocialNotify_Following", notification.Other);
					break;
				case SocialNotify.Unfollow:
					addActionEntry(notification.Token, SocialNotify.Unfollow, "SocialNotify_Unfollowing", notification.Other);
					break;
				// Like several cases below, this one breaks out with no row when the other account
				// is on the local block list.
				case SocialNotify.FollowedBy:
					// The server should not send these notifications to the clients, but here is an additional layer of security.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId)) { break; }

					addActionEntry(notification.Token, SocialNotify.FollowedBy, "SocialNotify_FollowedBy", notification.Other);
					break;

				case SocialNotify.Block:
					addActionEntry(notification.Token, SocialNotify.Block, "SocialNotify_Blocking", notification.Other);
					break;
				case SocialNotify.Unblock:
					addActionEntry(notification.Token, SocialNotify.Unblock, "SocialNotify_Unblocking", notification.Other);
					break;

				case SocialNotify.Favorite:
					addActionEntry(notification.Token, SocialNotify.Favorite, "SocialNotify_Favoriting", notification.Other);
					break;
				case SocialNotify.Unfavorite:
					addActionEntry(notification.Token, SocialNotify.Unfavorite, "SocialNotify_Unfavoriting", notification.Other);
					break;
				#endregion

				#region From UpdateInternalState
				case SocialNotify.Login:
					// The server should not send these notifications to the clients, but here is an additional layer of security.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId)) { break; }

					addEntry(notification.Token, LoginPrefab, SocialNotify.Login, "SocialNotify_Login", notification.Other);
					break;
				case SocialNotify.Logout:
					// The server should not send these notifications to the clients, but here is an additional layer of security.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId)) { break; }

					addEntry(notification.Token, LogoutPrefab, SocialNotify.Logout, "SocialNotify_Logout", notification.Other);
					break;

				case SocialNotify.EnterGame:
					// The server should not send these notifications to the clients, but here is an additional layer of security.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId)) { break; }

					// The match type is read from ClientSocialFriend, so Other must be that
					// subtype; otherwise the whole method returns without a row.
					ClientSocialFriend cslEnter = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(cslEnter != null)) { return; }

					// Get the appropriate prefab to spawn which contains a unique button behavior.
					SocialLogEntry prefabEnter = getEnterGamePrefab(cslEnter.MatchType);
					if (!XDebug.Verify(prefabEnter != null)) { return; }

					// Chooses a format string from the base key and the friend's match type; a
					// null result ends the method.
					string formatEnter = SocialNotification.GetMatchTypeFormatString("SocialNotify_EnterGame", cslEnter.MatchType);
					if (!XDebug.Verify(formatEnter != null)) { return; }

					SocialLogEntry entryEnter = addEntry(notification.Token, prefabEnter, SocialNotify.EnterGame, formatEnter, cslEnter);

					// The lambda captures this local, so clicking the row later watches this
					// friend's match.
					DBID friendAccountIdEnter = cslEnter.AccountId;
					setButtonBehavior(entryEnter, () =>
					{
						GlobalSingleton<ClientSocialManager>.Instance.WatchMatch(friendAccountIdEnter);
					});
					break;

				case SocialNotify.ExitGame:
					// The server should not send these notifications to the clients, but here is an additional layer of security.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId)) { break; }

					// Game exits reuse the logout row style.
					addEntry(notification.Token, LogoutPrefab, SocialNotify.ExitGame, "SocialNotify_ExitGame", notification.Other);
					break;

				case SocialNotify.Challenge1v1:
					ClientSocialFriend csl1 = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(csl1 != null)) { return; }

					addEntry(notification.Token, LoginPrefab, SocialNotify.Challenge1v1, "SocialNotify_Challenge1v1", csl1);
					break;
				case SocialNotify.Challenged1v1By:
					// The server should not send these notifications to the clients, but here is an additional layer of security.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId)) { break; }

					ClientSocialFriend csl = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(csl != null)) { return; }

					// The challenge row's button accepts the challenge from this friend.
					SocialLogEntry entry = addEntry(notification.Token, ChallengePrefab, SocialNotify.Challenge1v1, "SocialNotify_Challenged1v1By", csl);

					DBID friendAccountId = csl.AccountId;
					setButtonBehavior(entry, () =>
					{
						GlobalSingleton<ClientSocialManager>.Instance.AcceptChallenge(friendAccountId);
					});
					break;
				case SocialNotify.Challenged2v2By:
				case SocialNotify.Challenged2v2AllyBy:
					// The server should not send these notifications to the clients, but here is an additional layer of security.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId)) { break; }

					ClientSocialFriend csl2 = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(csl2 != null)) { return; }

					// Example: Challenged2v2AllyBy uses the key
					// "SocialNotify_Challenged2v2AllyBy", and Challenged2v2By uses
					// "SocialNotify_Challenged2v2By". Both make a ChallengePrefab row whose button
					// accepts the challenge.
					string formatType = (notification.Type == SocialNotify.Challenged2v2AllyBy)
						? "SocialNotify_Challenged2v2AllyBy"
						: "SocialNotify_Challenged2v2By";
					SocialLogEntry entry2 = addEntry(notification.Token, ChallengePrefab, SocialNotify.Challenge2v2, formatType, csl2);

					DBID friendAccountId2 = csl2.AccountId;
					setButtonBehavior(entry2, () =>
					{
						GlobalSingleton<ClientSocialManager>.Instance.AcceptChallenge(friendAccountId2);
					});
					break;

				case SocialNotify.CancelChallenge:
					ClientSocialFriend csl4 = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(csl4 != null)) { return; }

					addEntry(notification.Token, LoginPrefab, SocialNotify.CancelChallenge, "SocialNotify_CancelChallenge", csl4);
					break;

				case SocialNotify.CancelChallengeBy:
					// The server should not send these notifications to the clients, but here is an additional layer of security.
					if (GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(notification.Other.AccountId)) { break; }

					ClientSocialFriend csl3 = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(csl3 != null)) { return; }

					addEntry(notification.Token, LoginPrefab, SocialNotify.CancelChallengeBy, "SocialNotify_CancelChallengeBy", csl3);
					break;
				case SocialNotify.DeclineChallengeBy:
					ClientSocialFriend csl5 = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(csl5 != null)) { return; }

					addEntry(notification.Token, LogoutPrefab, SocialNotify.DeclineChallengeBy, "SocialNotify_DeclineChallengeBy", csl5);
					break;
				case SocialNotify.AcceptChallengeBy:
					ClientSocialFriend csl6 = notification.Other as ClientSocialFriend;
					if (!XDebug.Verify(csl6 != null)) { return; }

					addEntry(notification.Token, LogoutPrefab, SocialNotify.AcceptChallengeBy, "SocialNotify_AcceptChallengeBy", csl6);
					break;
				#endregion
				
				#region Tournament Organizer
				case SocialNotify.TourneyOrganizerMatchStart:
					// A tournament match start must be a ClientSocialNotifyInfo, which carries the
					// player names, the format text and the game id used below.
					ClientSocialManager.ClientSocialNotifyInfo csni = notification as ClientSocialManager.ClientSocialNotifyInfo;
					if (!XDebug.Verify(csni != null)) { break; }

					SocialLogEntry prefab         = FightingPrefab;
					// Example: names A and B are each wrapped in FightingPrefab's PlayerNameColor
					// and joined as "A, B". That single string then fills the format text.
					string         playerNames    = String.Join(", ", csni.PlayerNames.Select(x => x.RichTextWrapColor(prefab.PlayerNameColor)));
					string         formattedText  = Localization.GetFormatted(csni.FormatText, playerNames);
					SocialLogEntry entry11        = addEntryCustom(notification.Token, FightingPrefab, SocialNotify.TourneyOrganizerMatchStart, formattedText);
					
					DBID gameId = csni.GameId;
					// This button watches the match by game id through ClientController, not by a
					// friend's account id.
					setButtonBehavior(entry11, () =>
					{
						GlobalSingleton<ClientController>.Instance.WatchMatch(gameId);
					});
					break;
				#endregion

				// Ignore these notifications.
				case SocialNotify.SpectatorEnter:
				case SocialNotify.SpectatorLeave:
				case SocialNotify.Challenge2v2:
				case SocialNotify.Challenge2v2Ally:
				case SocialNotify.BeginChallenge:
				case SocialNotify.BeginChallengeBy:
				case SocialNotify.ChallengePending:
				case SocialNotify.MatchInQueue:
				case SocialNotify.MatchOnDeck:
					break;

				// Any other value logs an error and adds no row.
				default:
					XDebug.LogError("Unhandled SocialNotify: {0}", notification.Type);
					break;
			}
		}
		
		/// <summary>
		/// Adds no row. It only logs an error when Type is not the default SocialNotify value.
		/// </summary>
		private void addNotification(TourneyNotify_FeCl notification, DateTime time)
		{
			if (!XDebug.Verify(notification != null && Content != null)) { return; }

			if (notification.Type != default(SocialNotify))
			{
				XDebug.LogError("Unhandled SocialNotify: {0}", notification.Type);
			}
		}
		#endregion

		/// <summary>
		/// Finds the first row whose Ticket matches, removes it from entries, detaches it from
		/// Content and destroys its GameObject. An unknown ticket does nothing, and duplicate
		/// tickets need one call each.
		/// </summary>
		public void RemoveNotification(ulong ticket)
		{
			if (!XDebug.Verify(Content != null && entries != null)) { return; }

			int index = entries.FindIndex(entry => entry.Ticket == ticket);
			if (index < 0 || index >= entries.Count) { return; }

			SocialLogEntry entry = entries[index];
			if (XDebug.Verify(entry != null))
			{
				entries.RemoveAt(index);
				// Unparenting removes the row from Content's layout at once, since Destroy only
				// takes effect at the end of the frame.
				entry.transform.SetParent(null);
				Destroy(entry.gameObject);
			}
		}

		private char inputValidate(string text, int charIndex, char inchar)
		{
			return inchar;
		}

		/// <summary>
		/// Runs when editing ends. It clears the text only if Return or the Submit button went down
		/// this frame, so leaving the field any other way keeps the typed text.
		/// </summary>
		private void inputEnd(string value)
		{
			if (!XDebug.Verify(InputField != null)) { return; }

			if (Input.GetKeyDown(KeyCode.Return) || Input.GetButtonDown("Submit"))
			{
				InputField.Instance.text = "";
			}
		}
		#endregion

		/// <summary>
		/// All listed match types share FightingPrefab. Any other MatchType returns null, which
		/// makes the EnterGame case end without adding a row.
		/// </summary>
		public SocialLogEntry getEnterGamePrefab(MatchType matchType)
		{
			switch(matchType)
			{
				case MatchType.Demo:
				case MatchType.Story:
				case MatchType.Practice:
				case MatchType.Brawl:
				case MatchType.Gauntlet:
				case MatchType.Versus:
				case MatchType.Ranked:
				case MatchType.Arena:
				case MatchType.TwoHG:
				case MatchType.Puzzle:
				case MatchType.Trials:
					return FightingPrefab;
				default:
					return null;
			}
		}
	}
}
