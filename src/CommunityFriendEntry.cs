/*
 * Fills one friend row of the community list from a ClientSocialFriend: name, portrait, status
 * text and a favorite button. SetData must run first, because it sets AccountId and IsFavorite,
 * which the favorite click handler reads. The status text comes from a pending challenge if there
 * is one, otherwise from the friend's online, in-game or spectating state. Clicking the favorite
 * button sends a favorite or unfavorite action through ClientSocialManager.
 */
using System;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// An entry for one friend in the community list.
    /// </summary>
    public class CommunityFriendEntry : CommunityRelationEntry
    {
        public RawImage Portrait;       // Avatar
        public Text Guild;              // guild name, if any
        public Text Status;             // (e.g. see own game, online, offline, etc.)
        public Button Favorite;

        public bool IsFavorite { get; set; }

        public void SetData(ClientSocialFriend csf, bool canFav) {
            AccountId = csf.AccountId;

            if (XDebug.Verify(Name != null)) {
                Name.text = csf.Name != null ? csf.Name : "";
            }

            if (XDebug.Verify(Portrait != null)) {
                // An invalid pic leaves the portrait with whatever texture it already has.
                if (csf.Pic != GUID.Invalid) {
                    var tex = CardUtil.LoadTexture(csf.Pic, ArtTextureQuality.Default);
                    if (XDebug.Verify(tex != null)) {
                        this.Portrait.texture = tex;
                    }
                }
            }

            if (XDebug.Verify(Guild != null)) {
                // Initialize to blank string
                Guild.text = "";
            }

            if (XDebug.Verify(Status != null)) {
                Status.text = getStatus(csf);
            }

            if (XDebug.Verify(Favorite != null)) {
                Favorite.gameObject.SetActive(canFav);
                if (canFav) {
                    if (XDebug.Verify(CommunityPanel.Instance != null && CommunityPanel.Instance.FavoriteOn != null && CommunityPanel.Instance.FavoriteOff != null)) {
                        // The favorite state is a bit test on the friend's social flags.
                        IsFavorite = (csf.Flags & SocialFlags.Favorite) != 0;
                        setFavoriteIcon(IsFavorite);
                        // Clearing the old listeners first means repeated SetData calls do not
                        // stack click handlers.
                        Favorite.onClick.RemoveAllListeners();
                        // This re-enables the button that onClickFavorite turned off when it sent
                        // the action.
                        Favorite.interactable = true;
                        Favorite.onClick.AddListener(() => onClickFavorite());
                    }
                }
            }

            setContextMenu();
       }

        private string getStatus(ClientSocialFriend csf) {
            string retVal = "";
            // First check challenge status
            MatchType type;
            bool localAccepted, remoteAccepted;
            // A pending challenge takes priority over online status. The text is Accepted if the
            // remote side accepted, ChallengingAlly if only the local side accepted, and
            // Challenging otherwise. If that lookup fails, the code falls through to online
            // status.
            if (ClientSocialManager.Instance.TryGetChallengeInfo(csf.AccountId, out type, out localAccepted, out remoteAccepted)) {
                if (Localization.TryGet(remoteAccepted ? "SocialStatus_Accepted" : localAccepted ? "SocialStatus_ChallengingAlly" : "SocialStatus_Challenging", out retVal)) {
                    if (type == MatchType.TwoHG) {
                        retVal += Localization.Get("SocialStatus_2v2");
                    }
                    return retVal;
                }
            }

            // Then check online status
            if (csf.LastOnline == DateTime.MaxValue) {
                // User is online - By default LastOnline should be DateTime.MaxValue.
                if (csf.GameId != DBID.Invalid) {
                    // A game id with match type None is shown as spectating, and any other match type is
                    // shown as in game.
                    if (csf.MatchType != MatchType.None) {
                        // The localization key depends on the friend's match type. If the lookup
                        // fails, the status falls back to Online.
                        if (Localization.TryGet(SocialNotification.GetMatchTypeFormatString("SocialStatus_InGame", csf.MatchType), out retVal)) {
                            return retVal;
                        }
                    }
                    else if (Localization.TryGet("SocialStatus_Spectating", out retVal)) {
                        return retVal;
                    }
                }
                // Online is also used for friends with no game id.
                Localization.TryGet("SocialStatus_Online", out retVal);
                return retVal;
            }
            else if (csf.LastOnline >= DateTime.MinValue) {
                // User is offline
                Localization.TryGet("SocialStatus_Offline", out retVal);
                return retVal;
            }
            else {
                // Since grouped by online/offline this should never be reached
                return retVal;
            }
        }

        private void setFavoriteIcon(bool isFavorite) {
            var image = Favorite.image;
            if (image != null) {
                image.sprite = isFavorite ? CommunityPanel.Instance.FavoriteOn : CommunityPanel.Instance.FavoriteOff;
            }
        }

        private void onClickFavorite() {
            // In stand-alone mode the click does nothing.
            if (!XDebug.Verify(!GlobalSingleton<ClientController>.Instance.IsStandAlone)) { return; }
            
            // The button stays disabled until SetData runs again.
            Favorite.interactable = false;
            ClientSocialManager.Instance.Lookup(AccountId, out string accountName, out var accountPortrait, out var accountLastOnline);
            // The action is chosen from the current IsFavorite value, which this method does not
            // change.
            var action = IsFavorite ? SocialAction.Unfavorite : SocialAction.Favorite;
            ClientSocialManager.Instance.PerformSocialAction(action, accountName, AccountId, accountPortrait, System.DateTime.UtcNow);
        }
    }
}
