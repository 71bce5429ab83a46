/*
 * Keeps scheduled notifications in memory, keyed by id, with fire times stored as UTC. Scheduling,
 * cancelling and clearing only change this dictionary.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class LocalNotificationController : GlobalSingleton<LocalNotificationController>
    {
        /// <summary>
        /// One scheduled entry; FireTimeUtc is a local time converted to UTC.
        /// </summary>
        public class PendingNotification
        {
            public int Id;
            public DateTime FireTimeUtc;
            public string Title;
            public string Body;
            public NotificationImportance Importance;
        }

        /// <summary>
        /// One entry per id, so scheduling under an existing id overwrites it.
        /// </summary>
        private readonly Dictionary<int, PendingNotification> pending = new Dictionary<int, PendingNotification>();

        /// <summary>Scheduled notifications not yet cancelled, by id.</summary>
        public IEnumerable<PendingNotification> Pending
        {
            // A live view of the dictionary, so changing it while enumerating throws.
            get { return pending.Values; }
        }

        /// <summary>Schedules a notification; one already scheduled under the same id is replaced.</summary>
        public void SendNotification(int id, DateTime fireTime, string title, string body, NotificationImportance importance)
        {
            // Example: scheduling id 5 twice keeps only the second. Local times are converted to
            // UTC, while UTC and unspecified kinds are stored unchanged.
            pending[id] = new PendingNotification
            {
                Id = id,
                FireTimeUtc = fireTime.Kind == DateTimeKind.Local ? fireTime.ToUniversalTime() : fireTime,
                Title = title,
                Body = body,
                Importance = importance,
            };
        }

        /// <summary>
        /// Removing an id that is not scheduled does nothing.
        /// </summary>
        public void CancelNotification(int id)
        {
            pending.Remove(id);
        }

        /// <summary>
        /// Drops every scheduled entry at once.
        /// </summary>
        public void ClearNotifications()
        {
            pending.Clear();
        }
    }
}
