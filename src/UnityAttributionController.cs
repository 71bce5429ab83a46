using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AdvertisingIdentifier
    {
        public string Identifier;
        public bool TrackingEnabled;
        
        public AdvertisingIdentifier(string identifier, bool trackingEnabled)
        {
            Identifier = identifier;
            TrackingEnabled = trackingEnabled;
        }
    }
    /// <summary>
    /// Hands the install referrer to callbacks registered before or after it arrives, and caches
    /// the first one in PlayerPrefs so later sessions answer at once.
    /// </summary>
    public class UnityAttributionController : BrisaTec.Util.GlobalSingleton<UnityAttributionController>
    {
        private List<Action<string>> Callbacks = null;
        
        // Only modify this class if absolutely necessary
        private const string fullClassName = "com.example.cardgame.attribution.UnityAttributionBroadcastReceiver";
        private const string ReferrerPlayerPrefsKey = "Referrer";
        private const string ReferrerFetchedPlayerPrefsKey = "ReferrerFetched";

        public void RegisterCallback(Action<string> callback) {
            // Can cache or persist referrer because it is guaranteed the referrer will not change during session
            var needsReferrerFetch = false;

            // Once the fetched flag is set, the stored referrer is returned synchronously and the
            // callback is never queued.
            if (PlayerPrefs.GetInt(ReferrerFetchedPlayerPrefsKey, 0) != 0) {
                // Cached
                var referrer = PlayerPrefs.GetString(ReferrerPlayerPrefsKey);
                if (callback != null)
                    callback(referrer);
            } else {
                // A null list means no fetch is pending, so only the first registration in a batch
                // starts one.
                if (Callbacks == null) {
                    Callbacks = new List<Action<string>>();
                    needsReferrerFetch = true;
                }
                Callbacks.Add(callback);

                // Only the stored default is set here; the fetched flag stays clear and the
                // callback waits in the list for the platform referrer.
                if (needsReferrerFetch && !PlayerPrefs.HasKey(ReferrerPlayerPrefsKey)) PlayerPrefs.SetString(ReferrerPlayerPrefsKey, string.Empty); // Initialize the default value
            }
        }

        public string GetPersistedReferrer() {
            return PlayerPrefs.GetString(ReferrerPlayerPrefsKey);
        }

        // Calls each registered callback then resets the callback list
        // Cache the first referrer received
        public void OnReferrerReceived(string referrer) {
            // Only the first value is persisted; later calls still reach the callbacks but never
            // overwrite the cache.
            if (PlayerPrefs.GetInt(ReferrerFetchedPlayerPrefsKey, 0) == 0) {
                PlayerPrefs.SetInt(ReferrerFetchedPlayerPrefsKey, 1);
                PlayerPrefs.SetString(ReferrerPlayerPrefsKey, referrer);
            }

            CallCallbacks(referrer);
        }

        // Calls each registered callback then resets the callback list
        private void CallCallbacks(string result) {
            if (Callbacks != null) {
                var tmpCallbacks = Callbacks; // Useful if callbacks are added while invoking callbacks
                // The field is cleared before invoking, so a callback that registers again starts
                // a new list instead of changing the one being iterated.
                Callbacks = null;
                foreach(var callback in tmpCallbacks)
                {
                    // Each callback is guarded on its own so one throwing does not stop the rest.
                    try {
                        if (callback != null)
                            callback(result);
                    }
                    catch (Exception e) {
                        XDebug.LogWarning($"Uncaught exception: {e}");
                    }
                }
            }
        }

        /// <summary>
        /// The callback gets exactly one result: either the platform response or a NotSupported
        /// error when the request is refused.
        /// </summary>
        public void GetAdvertisingIdentifierAsync(Action<XResult<AdvertisingIdentifier>> callback) {
            bool requested = Application.RequestAdvertisingIdentifierAsync(
                (advertisingId, trackingEnabled, error) =>
                {
                    if (!string.IsNullOrEmpty(error))
                    {
                        XDebug.LogWarning($"Failed to get advertising identifier: {error}");
                        callback?.Invoke(XResult<AdvertisingIdentifier>.FromError(error));
                        return;
                    }

                    // This call is not null-checked, unlike the error paths, so a null callback
                    // throws here.
                    callback(XResult.FromResult<AdvertisingIdentifier>(new AdvertisingIdentifier(
                        advertisingId,
                        trackingEnabled)));
                });

            if (!requested)
            {
                 XDebug.Log($"Failed to get advertising identifier: NotSupported");
                 callback?.Invoke(XResult<AdvertisingIdentifier>.FromError("NotSupported"));
            }
        }
    }
}
