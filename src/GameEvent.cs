/*
 * Holds a small target descriptor for game events and a dispatcher that forwards game script
 * events to the achievement and daily mission collections. InitializeRefereneces must be called
 * before Fire; until then both collection fields are null.
 */
using System.Collections.Generic;
using BrisaTec;
using XDebug = BrisaTec.XDebug;
using ParamGuard = BrisaTec.ParamGuard;

namespace BrisaTec.Ccg {
    public struct GameEventTarget {
        public GameEventTargetType Type;
        public int PlayerIndex;
        public IID Iid;
        public int Data0;

        public GameEventTarget(GameEventTargetType type, int playerIndex, IID iid, int data0 = 0) {
            Type = type; PlayerIndex = playerIndex; Iid = iid; Data0 = data0;
        }

        public static GameEventTarget BuildPlayer(Player player) { return new GameEventTarget(GameEventTargetType.Player, player.Index, player.Iid); }
        /// <summary>
        /// Data0 holds the card's logical index in its owner's hand, taken from Hand.LogicalIndex,
        /// while BuildPlayer leaves Data0 at 0.
        /// </summary>
        public static GameEventTarget BuildCardInHand(Card card) { return new GameEventTarget(GameEventTargetType.Card, card.Owner.Index, card.Iid, card.Owner.Hand.LogicalIndex(card)); }

        public override string ToString() {
            return string.Format("Target({0}, PlayerIndex: {1}, Data0: {2}, Iid: {3})", Type, PlayerIndex, Data0, Iid);
        }
    }

    public class SGameEventDispatcher {
        private SAchievementCollection SAchievementCollection;
        private SDailyMissionCollection SDailyMissionCollection;

        public void InitializeRefereneces(SAchievementCollection achievementCollection, SDailyMissionCollection dailyMissionCollection) {
            SAchievementCollection = achievementCollection;
            SDailyMissionCollection = dailyMissionCollection;
        }

        public void Fire(ref List<NetMessage> updateMessages, GameScriptEvent gameEvent, MatchType matchType, object context = null, int value = 1) {
            // Wraps the single event in a GameScriptEventSet so both overloads end in the same
            // path.
            Fire(ref updateMessages, new GameScriptEventSet(gameEvent), matchType, context, value);
        }

        public void Fire(ref List<NetMessage> updateMessages, GameScriptEventSet gameEvent, MatchType matchType, object context, int value = 1) {
            // Achievements are handled before daily missions, and both receive the same
            // updateMessages list by ref.
            SAchievementCollection.OnGameEvent(ref updateMessages, gameEvent, matchType, context, value);
            SDailyMissionCollection.OnGameEvent(ref updateMessages, gameEvent, matchType, context, value);
        }
    }
}
