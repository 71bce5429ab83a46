/*
 * Carries a player's emote as a game event that the server checks and records and each client then
 * plays. Validate confirms that the sending account sits at PlayerIndex and that Class is in
 * range. It also applies two sliding-window rate limits, kept as a timestamp list in the sender's
 * MessageThrottle, and SPerform then appends the event to the game history. Perform routes the
 * emote through the player's EmoteControl, or through the AIConverser for players tied to a mob
 * GUID, and passes built-in classes on to other local AI players.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    [Serializable, Readable]
    public class EmoteEvent : IGameEvent {
        /// <summary>
        /// With ShortThrottleMax at 3, a fourth emote inside any 5-second window still passes
        /// CheckThrottle and a fifth is refused. For example, stamps at 0, 1, 2 and 3 seconds block
        /// a request at 4 seconds.
        /// </summary>
        static TimeSpan ShortThrottle = TimeSpan.FromSeconds(5);
        static int ShortThrottleMax = 3;
        /// <summary>
        /// With LongThrottleMax at 10, ten stamps inside the last 60 seconds still pass the check,
        /// so eleven emotes fit in the window before the next one is refused.
        /// </summary>
        static TimeSpan LongThrottle = TimeSpan.FromSeconds(60);
        static int LongThrottleMax = 10;

        /// <summary>
        /// Values below EmoteClass.Count name a built-in class. Larger values are Count plus an
        /// index into the player's own emote list, and Validate checks that index.
        /// </summary>
        public int Class;
        /// <summary>
        /// A negative Index skips EmoteControl.Perform and the AI forwarding in Perform, and makes
        /// PlayAgain receive false.
        /// </summary>
        public int Index;
        public int PlayerIndex = -1;

        /// <summary>
        /// Used by Clone. It leaves PlayerIndex at its -1 default until the copy sets it.
        /// </summary>
        EmoteEvent() {}
        
        public bool Broadcast => true;

        public bool IsNetReliable() => true;

        public bool CanPerformDuringReplay => true;

        public int ThrottleCost => 1;

        public EmoteEvent(int playerIndex, int emoteClass, int emoteIndex) {
            PlayerIndex = playerIndex;
            Class = emoteClass;
            Index = emoteIndex;
        }

        public void Perform() {
            Player player = GameController.GetPlayer(PlayerIndex);

            if (!XDebug.Verify(player != null, "{0} - Failed to get player index {1}", this, PlayerIndex))
                return;

            // Only emotes sent by the local player reset the idle emote timer.
            if (SceneSingleton<GameController>.Instance.LocalPlayer == player) {
                GamePerformer.Instance?.ResetIdleEmoteTimer();
            }

            GUID mobGuid = player.SetupData.mobGuid;
            // If we don't have a mob GUID, look up the portrait
            if (mobGuid == GUID.Invalid && player.SetupData.isAi) {
                GauntletMobData mobData = null;
                // An AI player without a mob GUID borrows the EmoteLike GUID of the gauntlet mob
                // registered under its portrait. If no mob matches, mobGuid stays invalid and the
                // EmoteControl branch runs.
                if (MTSingleton<WorldDatabase>.Instance.GetGauntletMobs().ByPortraitGuid.TryGetValue(player.SetupData.portrait, out mobData)) {
                    mobGuid = mobData.EmoteLike;
                }
            }

            if (mobGuid == GUID.Invalid) {
                if (XDebug.Verify(player.EmoteControl != null)) {
                    if (Index >= 0) {
                        EmoteClass emoteClass = player.EmoteControl.Perform(Class, Index);
                        // Only classes below Count are forwarded to local AI opponents, so they
                        // never react to the other classes.
                        if (emoteClass < EmoteClass.Count) {
                            // Pass emote information onto any AIConverser on the local client.
                            triggerAIEmoteHandling(player, emoteClass);
                        }
                    }
                }

                // Runs even when Index is negative, in which case PlayAgain receives false for
                // this player. GoodGame needs nothing further here.
                switch ((EmoteClass)Class) {
                    case EmoteClass.GoodGame:
                        break;
                    case EmoteClass.PlayAgain:
                        if (SceneSingleton<GameController>.IsInstantiated)
                            SceneSingleton<GameController>.Instance.PlayAgain(PlayerIndex, Index >= 0);
                        break;
                }
            } else {
                // Mob-driven players emote through their own AIConverser instead. This path does
                // no forwarding to other AIs and no PlayAgain handling.
                var converser = player.transform.GetComponent<AIConverser>();
                if (XDebug.Verify(converser != null)) {
                    converser.PerformEmote(Class, Index);
                }
            }
        }

        /// <summary>
        /// Notifies every other player that is both AI-controlled and local. Players without an
        /// AIConverser component are skipped silently.
        /// </summary>
        void triggerAIEmoteHandling(Player player, EmoteClass emoteClass) {
            foreach (var otherPlayer in SceneSingleton<GameController>.Instance.Players) {
                if (otherPlayer != player && otherPlayer.IsAi && otherPlayer.IsLocal) {
                    var converser = otherPlayer.transform.GetComponent<AIConverser>();
                    if (converser != null) {
                        converser.OnEmote(player, emoteClass);
                    }
                }
            }
        }

        public bool SPerform(SGame sgame, IServerPlayer serverPlayer, GameHistory history, bool isLive, bool isLocal) {
            // Only records the event. All checks live in Validate, and the true result does not
            // depend on any input.
            history.Add(this);
            return true;
        }

        /// <summary>
        /// Rejects when the account's seat differs from PlayerIndex, so a client cannot emote for
        /// another seat.
        /// </summary>
        public bool Validate(SGame sgame, IServerPlayer serverPlayer) {
            if (sgame == null || serverPlayer == null)
                return false;

            int playerIdx = sgame.GetPlayer(serverPlayer.AccountId);
            if (playerIdx < 0)
                return false;

            if (playerIdx != PlayerIndex)
                return false;

            SPlayer sPlayer = sgame.GetPlayer(playerIdx);
            if (sPlayer == null)
                return false;

            // Negative classes are always refused.
            if (Class < 0)
                return false;
            // Classes at or above Count index into the player's own emote list, which is capped
            // at 8 entries no matter how long the list is.
            if (Class >= (int)EmoteClass.Count) {
                if (sPlayer.SetupData == null)
                    return false;

                var emoteList = sPlayer.SetupData.EmoteList;
                if (emoteList == null)
                    return false;
                // A missing or empty list rejects every class at or above Count. For example,
                // Count+2 with a 5-entry list gives offset 2, which is below 5 and passes.
                if (Class - (int)EmoteClass.Count >= Util.XMath.Min<int>(emoteList.Count, 8))
                    return false;
            }

            // A null MessageThrottle turns off rate limiting for this player. Otherwise the
            // timestamp list is created on first use and stored in the dictionary, so later calls
            // see earlier stamps.
            var throttle = serverPlayer.MessageThrottle;
            if (throttle != null) {
                List<DateTime> emoteThrottle = null;
                if (!throttle.TryGetValue(MessageThrottleClass.Emote, out emoteThrottle) || emoteThrottle == null) {
                    emoteThrottle = new List<DateTime>();
                    throttle.Add(MessageThrottleClass.Emote, emoteThrottle);
                }

                var now = DateTime.UtcNow;
                if (!CheckThrottle(emoteThrottle, now))
                    return false;
                // Only accepted emotes are stamped, so refused attempts do not extend the
                // throttle.
                emoteThrottle.Add(now);
            }
            return true;
        }

        /// <summary>
        /// Drops entries older than 60 seconds from the front and stops at the first newer one.
        /// This relies on the list being in ascending time order, which holds because Validate
        /// appends DateTime.UtcNow.
        /// </summary>
        public static void PruneThrottle(List<DateTime> throttle, DateTime now) {
            var startTime = now - LongThrottle;
            while (throttle.Count > 0) {
                if (throttle[0] >= startTime)
                    break;
                throttle.RemoveAt(0);
            }
        }

        /// <summary>
        /// Prunes the list in place before counting, so it changes its argument. The short check
        /// reads the stamp ShortThrottleMax places back from the newest (index 0 when four stamps
        /// exist) and refuses if that stamp is under five seconds old. A stamp exactly five seconds
        /// old does not block because the comparison is strict, and a null list returns false.
        /// </summary>
        public static bool CheckThrottle(List<DateTime> throttle, DateTime now) {
            if (throttle == null)
                return false;
            
            PruneThrottle(throttle, now);

            if (throttle.Count > LongThrottleMax)
                return false;

            var startTime = now - ShortThrottle;
            if (throttle.Count > ShortThrottleMax &&
                throttle[throttle.Count - 1 - ShortThrottleMax] > startTime)
                return false;

            return true;
        }

        public override string ToString() => $"EmoteEvent(PlayerIndex:{PlayerIndex}; EmoteClass:{Class}; Index:{Index})";

        /// <summary>
        /// Builds the copy through the private constructor and copies all three public fields.
        /// </summary>
        public IGameEvent Clone() => new EmoteEvent() {
            PlayerIndex = PlayerIndex,
            Class = Class,
            Index = Index
        };
    }
}
