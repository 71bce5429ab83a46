/*
 * Keeps the player's social lists (followed players, followers and blocked players) together with
 * the challenges made to and by the player. Every add and remove goes through one pair of generic
 * helpers. Adding replaces any entry with the same account id and recreates a list that was set to
 * null; removing ignores null lists and null entries. The Get...Data methods copy a filtered and
 * optionally sorted snapshot into a list the caller owns. DefaultNameFilter and the Default sort
 * comparisons are ready-made arguments for them; the name filter must be wrapped to fit
 * Func<string, bool>, e.g. name => DefaultNameFilter(name, text).
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Lists are keyed by account id. ClientSocialManager keeps them up to date from the social
    /// messages of the server.
    /// </summary>
    public class ClientSocial
    {
        /// <summary>
        /// The three lists start empty, but add takes them by ref and rebuilds one that was set to
        /// null, and every query tests for null, so a null list reads as empty.
        /// </summary>
        public Dictionary<DBID, ClientSocialFriend> Following = new Dictionary<DBID, ClientSocialFriend>();
        public Dictionary<DBID, ClientSocialFriend> Followers = new Dictionary<DBID, ClientSocialFriend>();
        public Dictionary<DBID, ClientSocialRelation> Blocking = new Dictionary<DBID, ClientSocialRelation>();
        /// <summary>Players challenging this player, by challenger account id.</summary>
        public Dictionary<DBID, Challenger> Challengers;
        /// <summary>The challenge this player is making, null if none.</summary>
        public Challenge CurrentChallenge;

        /// <summary>
        /// Only the key decides the answer; the stored entry is not looked at.
        /// </summary>
        public bool IsFollowing(DBID accountId)
        {
            return Following != null && Following.ContainsKey(accountId);
        }

        public bool IsBlocking(DBID accountId)
        {
            return Blocking != null && Blocking.ContainsKey(accountId);
        }

        /// <summary>
        /// Entries are added as ClientSocialFriend but removed by any ClientSocialRelation, since
        /// removal needs only the account id.
        /// </summary>
        public void AddFollowing(ClientSocialFriend other)
        {
            add(ref Following, other);
        }

        public void RemoveFollowing(ClientSocialRelation other)
        {
            remove(Following, other);
        }

        public void AddFollower(ClientSocialFriend other)
        {
            add(ref Followers, other);
        }

        public void RemoveFollower(ClientSocialRelation other)
        {
            remove(Followers, other);
        }

        /// <summary>
        /// Blocked players are kept as plain relations, without the friend data that sorting by
        /// favorite or online needs.
        /// </summary>
        public void AddBlocking(ClientSocialRelation other)
        {
            add(ref Blocking, other);
        }

        public void RemoveBlocking(ClientSocialRelation other)
        {
            remove(Blocking, other);
        }

        /// <summary>Fills data with the followed players whose name passes filterResult, sorted by sortResult (both optional).</summary>
        public void GetFollowingData(List<ClientSocialFriend> data, Func<string, bool> filterResult = null, Comparison<ClientSocialFriend> sortResult = null)
        {
            getData(Following, data, filterResult, sortResult);
        }

        public void GetFollowersData(List<ClientSocialFriend> data, Func<string, bool> filterResult = null, Comparison<ClientSocialFriend> sortResult = null)
        {
            getData(Followers, data, filterResult, sortResult);
        }

        public void GetBlockingData(List<ClientSocialRelation> data, Func<string, bool> filterResult = null, Comparison<ClientSocialRelation> sortResult = null)
        {
            getData(Blocking, data, filterResult, sortResult);
        }

        /// <summary>True when filter is empty or name contains it, ignoring case.</summary>
        public static bool DefaultNameFilter(string name, string filter)
        {
            // An empty filter lets every name through, even a null one; otherwise a null name
            // never matches. The filter is trimmed but the name is not, so the filter " bo "
            // matches "Bob".
            if (string.IsNullOrEmpty(filter))
            {
                return true;
            }
            return name != null && name.IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Favorites first, then online players, then by name.</summary>
        public static int DefaultSortFriend(ClientSocialFriend a, ClientSocialFriend b)
        {
            // Each step only runs when the one before ties. Two online favorites named "ann" and
            // "Ann" tie on the name, so LastOnline then decides between them.
            if (a.IsFavorite != b.IsFavorite)
            {
                return a.IsFavorite ? -1 : 1;
            }
            if (a.IsOnline != b.IsOnline)
            {
                return a.IsOnline ? -1 : 1;
            }
            int byName = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            if (byName != 0)
            {
                return byName;
            }
            // most recently online first
            return b.LastOnline.CompareTo(a.LastOnline);
        }

        public static int DefaultSortRelation(ClientSocialRelation a, ClientSocialRelation b)
        {
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static void add<T>(ref Dictionary<DBID, T> list, T other) where T : ClientSocialRelation
        {
            if (!XDebug.Verify(other != null, XDebug.PG))
            {
                return;
            }
            if (list == null)
            {
                list = new Dictionary<DBID, T>();
            }
            // Indexer assignment: a second add for the same account id replaces the earlier entry
            // instead of throwing as Dictionary.Add would.
            list[other.AccountId] = other;
        }

        private static void remove<T>(Dictionary<DBID, T> list, ClientSocialRelation other) where T : ClientSocialRelation
        {
            if (list != null && other != null)
            {
                // Removing an account id that is not in the list does nothing.
                list.Remove(other.AccountId);
            }
        }

        private static void getData<T>(Dictionary<DBID, T> source, List<T> data, Func<string, bool> filterResult, Comparison<T> sortResult) where T : ClientSocialRelation
        {
            // The caller's list is always cleared first, so it ends empty when the source is null
            // or nothing passes the filter.
            data.Clear();
            if (source != null)
            {
                foreach (T entry in source.Values)
                {
                    // The filter sees only the entry's name, never its other fields.
                    if (filterResult == null || filterResult(entry.Name))
                    {
                        data.Add(entry);
                    }
                }
            }
            if (sortResult != null)
            {
                // List.Sort is not stable, and dictionary value order is undefined, so entries the
                // comparison calls equal may come out in any order.
                data.Sort(sortResult);
            }
        }
    }
}
