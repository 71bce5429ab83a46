/*
 * Stores a game's action log and replays it. GameRecord pairs a game state with its GameHistory;
 * Parse loads one from JSON after a version check, and Validate rebuilds a game from its setup and
 * replays the logged actions, checking checksums before and after each. GameHistory keeps one
 * serialized, ordered list of nodes (actions, turn ends and events), plus a second list of only
 * the action nodes. The Add methods and TruncateAtNode keep the second list in step, and
 * OnAfterJsonDeserialize rebuilds it after loading. Node times are milliseconds measured from
 * beginTime, which Init sets.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using XMath = BrisaTec.Util.XMath;
using XList = BrisaTec.Util.XList;
using XDebug = BrisaTec.XDebug;
using ParamGuard = BrisaTec.ParamGuard;

namespace BrisaTec.Ccg {
    /***********************************************************
     * GameRecord
     ***********************************************************/
    [Serializable]
    public class GameRecord : IPersistenceData {
        public SGame GameState;
        public GameHistory History;
        
        private GameRecord() { }
        public GameRecord(SGame sgame, GameHistory history) {
            GameState = sgame;
            History = history;
        }

        //----------------------------------------------------
        // Parse
        //----------------------------------------------------
        public static GameRecord Parse(string data, OptionFlags flags = OptionFlags.PerformVersioning) {
            var result = new GameRecord();
            var errorMessage = "";
            // The version is read first, so old or unreadable data is rejected before the full
            // parse runs.
            var version = Json.ParseVersion(data, out errorMessage, flags);
            // A version below XVersion.Zero means reading the version failed and is logged as an
            // error. A readable version below MinimumValidGameState is only logged. Both cases
            // return null.
            if (version < XVersion.Zero) {
                XDebug.LogError("Error parsing game state version:\n {0}", errorMessage);
                return null;
            } else if (version < XVersion.MinimumValidGameState) {
                XDebug.Log("Discarded game state with version: {0} (less than minimum)", version);
                return null;
            }
            if (!Json.Parse(data, out result, out errorMessage, flags)) {
                XDebug.LogError("Error parsing game state:\n {0}", errorMessage);
                return null;
            }
            // A successful parse can still lack the game state or its setup, and either gap
            // returns null.
            if (!XDebug.Verify(result.GameState != null, "Game state missing game state.")) return null;
            if (!XDebug.Verify(result.GameState.GameSetup != null, "Game state missing setup.")) return null;
            return result;
        }

        /// <summary>
        /// Returns the final replayed state, or null at the first failure. An endGameActionIndex of
        /// -1 replays every action, and any other value is capped at GameActionCount: 7 with 4
        /// actions replays 4. A value of 0, or any negative value other than -1, replays nothing
        /// and returns the state just after BeginGame. With ignoreChecksums set, mismatching
        /// checksums are overwritten inside the nodes, so the passed history is changed.
        /// </summary>
        public static SGame Validate(GameSetup gameSetup, GameHistory history, DBID localController, int endGameActionIndex = -1, bool ignoreChecksums = false) {
            if (!XDebug.Verify(gameSetup != null)) return null;
            var sgame = new SGame(gameSetup, true);
            if (!XDebug.Verify(sgame != null && sgame.GameSetup != null)) return null;
            // The first prechecksum is compared against the state after both SetupGame and
            // BeginGame have run.
            GameSimulator.SetupGame(sgame, localController, false);
            GameSimulator.BeginGame(sgame);
            
            // Iterate through actions from beginning to end.  Each GameAction node contains
            // a set of serialized input commands from a player.
            var computedChecksum = 0u;
            // actualChecksum always holds the checksum of the current sgame; computedChecksum is
            // only a copy used for the comparison and the log.
            var actualChecksum = sgame.Checksum();
            if (history != null) {
                endGameActionIndex = (endGameActionIndex == -1) ? history.GameActionCount : XMath.Min(endGameActionIndex, history.GameActionCount);
                for (var ii = 0; ii < endGameActionIndex; ii++) {
                    var node = history.GameAction(ii);
                    
                    // Test the prechecksum
                    computedChecksum = actualChecksum;
                    // A stored PreChecksum of 0 skips the test, so nodes recorded without
                    // checksums still replay.
                    if (node.PreChecksum != 0 && computedChecksum != node.PreChecksum) {
                        if (ignoreChecksums) {
                            XDebug.Log($"GameHistory.Validate() Prechecksum Mismatch. Index:{ii}  Expected:{node.PreChecksum}  Computed:{computedChecksum}");
                            node.PreChecksum = computedChecksum;
                        }
                        else {
                            XDebug.LogWarning("GameRecord.Validate(). Prechecksum mismatch in node {0}.", ii);
                            return null;
                        }
                    }

                    // Apply the game action
                    var playerId = sgame.GetPlayer(node.AccountId);
                    // A negative result means the node's account is not a player in this game.
                    if (playerId < 0) {
                        XDebug.LogWarning("GameRecord.Validate(). Invalid player in node {0}.", ii);
                        return null;
                    }
                    // The action is first checked against the current state; both out values are
                    // discarded.
                    var error = GameSimulator.ValidateAction(sgame, playerId, node.Action, out _, out _);
                    if (error != null) {
                        XDebug.LogWarning("GameRecord.Validate(). ValidateAction error node {0}. Error={1}.", ii, error);
                        return null;
                    }
                    // The action is applied to a clone, and sgame is replaced by that clone only
                    // after the postchecksum test passes or is ignored.
                    var clonedState = sgame.CloneForValidation();
                    error = GameSimulator.ApplyAction(clonedState, playerId, node.Action);
                    if (error != null) {
                        XDebug.LogWarning("GameRecord.Validate(). ApplyAction error node {0}. Error={1}.", ii, error);
                        return null;
                    }
                    // As with the prechecksum, a stored 0 disables the test below. On a mismatch
                    // without ignoreChecksums, the clone is written to the debug log before null
                    // is returned.
                    actualChecksum = clonedState.Checksum();

                    // Test the postchecksum
                    if (node.PostChecksum != 0 && actualChecksum != node.PostChecksum) {
                        if (ignoreChecksums) {
                            XDebug.Log($"GameHistory.Validate() Postchecksum Mismatch. Index:{ii}  Expected:{node.PostChecksum}  Computed:{actualChecksum}");
                            node.PostChecksum = actualChecksum;
                        }
                        else {
                            XDebug.LogWarning("GameRecord.Validate(). Postchecksum mismatch in node {0}.", ii);
                            clonedState.DebugLog("LocallyReplayingEachGameActionSGame");
                            return null;
                        }
                    }

                    // Move to the next game state
                    sgame = clonedState;
                }
            }
            // With a null history, this is the freshly begun game.
            return sgame;
        }
    }

    /***********************************************************
     * GameHistory
     ***********************************************************/
    [Serializable]
    public class GameHistory : IJsonSerializeReceiver {
        public enum NodeType {
            GameAction,
            EndTurn,
            GameEvent,
        }

        /// <summary>
        /// Upper bound in milliseconds on the gap between consecutive action node times; it is
        /// applied only in OnAfterJsonDeserialize.
        /// </summary>
        static int MaxTimeDifference = 30000; // 30 seconds

        /// <summary>
        /// Common base for the three node kinds. The Add methods that use history.Count make Index
        /// the node's position in the full list.
        /// </summary>
        public abstract class BaseNode : INode {
            public int Index;
            
            private BaseNode() { }
            protected BaseNode(int index) { Index = index; }

            public abstract NodeType NodeType { get; }
            /// <summary>
            /// The explicit INode.Time here returns 0. GameActionNode and GameEventNode list INode
            /// again in their base lists and map Time to their stored field, so through INode they
            /// report that value while EndTurnNode reports 0.
            /// </summary>
            int INode.Time { get { return 0; } }
            public abstract INode Clone();
            /// <summary>
            /// Copies only Index; each subclass has its own CloneInternal overload that calls this
            /// one and then copies its own fields.
            /// </summary>
            protected void CloneInternal(BaseNode other) { other.Index = Index; }
        }

        public class GameActionNode: BaseNode, INode {
            public ulong Token;
            public DBID AccountId;
            public GameAction Action;
            public uint PreChecksum;
            public uint PostChecksum;
            public int MovesConsidered;
            public int Time;

            /// <summary>
            /// Not serialized and not copied by Clone, so cloned and deserialized nodes have this
            /// set to null.
            /// </summary>
            [NonSerialized] public SGame SGame;

            public override NodeType NodeType { get { return NodeType.GameAction; } }
            int INode.Time { get { return Time; } }

            private GameActionNode() : base(-1) { }
            public GameActionNode(int index, ulong token, DBID accountId, GameAction action, uint preChecksum, uint postChecksum, SGame sgame, int movesConsidered, int time) : base(index) {
                Token = token;
                AccountId = accountId;
                Action = action;
                PreChecksum = preChecksum;
                PostChecksum = postChecksum;
                // Stores a copy made with Clone(true) rather than the passed reference, and null
                // stays null.
                SGame = (sgame == null) ? null : sgame.Clone(true);
                MovesConsidered = movesConsidered;
                Time = time;
            }

            /// <summary>
            /// Because clone is typed GameActionNode, this call resolves to the GameActionNode
            /// overload below, which chains to the base one.
            /// </summary>
            public override INode Clone() {
                var clone = new GameActionNode();
                CloneInternal(clone);
                return clone;
            }
            protected void CloneInternal(GameActionNode other) {
                base.CloneInternal(other);
                other.Token = Token;
                other.AccountId = AccountId;
                // Action is assigned rather than cloned, unlike Event in GameEventNode.
                other.Action = Action;
                other.PreChecksum = PreChecksum;
                other.PostChecksum = PostChecksum;
                other.MovesConsidered = MovesConsidered;
                other.Time = Time;
            }
        }

        public class EndTurnNode: BaseNode, INode {
            public int Turn;

            public override NodeType NodeType { get { return NodeType.EndTurn; } }

            private EndTurnNode() : base(-1) { }
            public EndTurnNode(int index, int turn) : base(index) { Turn = turn; }
            int INode.Time { get { return 0; } }
            public override INode Clone() {
                var clone = new EndTurnNode();
                CloneInternal(clone);
                return clone;
            }
            protected void CloneInternal(EndTurnNode other) {
                base.CloneInternal(other);
                other.Turn = Turn;
            }
        }

        public class GameEventNode : BaseNode, INode {
            public IGameEvent Event;
            public int Time;

            public override NodeType NodeType { get { return NodeType.GameEvent; } }
            int INode.Time { get { return Time; } }
            
            private GameEventNode() : base(-1) { }
            public GameEventNode(int index, IGameEvent ev, int time) : base(index) {
                Event = ev;
                Time = time;
            }

            public override INode Clone() {
                var clone = new GameEventNode();
                CloneInternal(clone);
                return clone;
            }
            protected void CloneInternal(GameEventNode other) {
                base.CloneInternal(other);
                // The event is copied through its own Clone method rather than by assignment.
                other.Event = Event.Clone();
                other.Time = Time;
            }
        }

        public interface INode {
            NodeType NodeType { get; }
            INode Clone();
            int Time { get; }
        }

        /// <summary>
        /// Count covers every node, while GameActionCount covers only action nodes, which
        /// GameAction(ii) indexes.
        /// </summary>
        public int Count { get { return history.Count; } }
        public int GameActionCount { get { return gameActionHistory.Count; } }

        /// <summary>
        /// Any index at or past Count returns null; a negative index is not checked here and goes
        /// straight to the list indexer.
        /// </summary>
        public INode this[int index] { get { return (index < history.Count) ? history[index]: null;} }
        /// <summary>
        /// Only this list is serialized. gameActionHistory holds the same GameActionNode objects
        /// and is rebuilt from it after deserialization.
        /// </summary>
        [SerializeToJson] private List<INode> history = new List<INode>();
        [NonSerialized] private List<GameActionNode> gameActionHistory = new List<GameActionNode>();

        /// <summary>
        /// Not serialized, so it stays 0 until Init runs; in that state node times come straight
        /// from XTime.Milliseconds.
        /// </summary>
        [NonSerialized] private long beginTime;
        public long  BeginTime { get{ return beginTime;}}
        /// <summary>
        /// Measured from the last action node's time only; event and end-turn nodes are not
        /// counted.
        /// </summary>
        public long  TimeSinceLastNode { get{ return XTime.Milliseconds - beginTime - lastNodeTimeOrZero();}}
        
        //----------------------------------------------------
        // Init
        //----------------------------------------------------
        public void Init(long timeOffset = 0) {
            // Sets beginTime so node times continue from the last action. With now at 1,000,000, a
            // last action Time of 20,000 and an offset of 0, beginTime becomes 980,000, and a node
            // added at once gets Time 20,000. A positive timeOffset moves beginTime earlier and
            // raises later times by that amount.
            beginTime = XTime.Milliseconds;
            beginTime -= lastNodeTimeOrZero();
            beginTime -= timeOffset;
        }

        //----------------------------------------------------
        // GameAction
        //----------------------------------------------------
        public GameActionNode GameAction(int ii) {
            // Invalid indices are reported through Verify and return null.
            if (!XDebug.Verify(gameActionHistory.IsValidIdx(ii))) return null;
            return gameActionHistory[ii];
        }

        //----------------------------------------------------
        // LastGameActionNode
        //----------------------------------------------------
        private long lastNodeTimeOrZero() { return LastGameActionNode?.Time ?? 0; }
        /// <summary>
        /// Only action nodes count here, even if later event nodes carry larger times.
        /// </summary>
        public GameActionNode LastGameActionNode {
            get {
                if (gameActionHistory.Count <= 0) {
                    return null;
                }
                return gameActionHistory[gameActionHistory.Count - 1];
            }
        }
       
        //----------------------------------------------------
        // Add
        //----------------------------------------------------
        public void Add(ulong token, DBID accountId, GameAction action, uint preChecksum, uint postChecksum, SGame sgame, int movesConsidered = 0) {
            var lastnode = LastGameActionNode;
            // A preChecksum that differs from the last action's PostChecksum is reported through
            // Verify, but the node is still appended.
            if (lastnode != null) {
                XDebug.Verify(preChecksum == lastnode.PostChecksum);
            }
            // The node's Index is its position in the full history.
            var node = new GameActionNode(history.Count, token, accountId, action, preChecksum, postChecksum, sgame, movesConsidered, (int)(XTime.Milliseconds - beginTime));
            // Time is the milliseconds since beginTime, cast to int. The node goes into both lists
            // so the full history and GameActionCount stay in step.
            history.Add(node);
            gameActionHistory.Add(node);
        }
        public void AddEndTurn(int turnNumber) {
            // End-turn nodes carry no time and go only into the full history.
            history.Add(new EndTurnNode(history.Count, turnNumber));
        }
        public void Add(IGameEvent gameEvent) {
            // Event nodes are timed like action nodes but go only into the full history.
            history.Add(new GameEventNode(history.Count, gameEvent, (int)(XTime.Milliseconds - beginTime)));
        }
        public void Add(GameActionNode other) {
            // Keeps the other node's Index and Time instead of using history.Count and the clock.
            // It stores no SGame snapshot and sets MovesConsidered to 0.
            var node = new GameActionNode(other.Index, other.Token, other.AccountId, other.Action, other.PreChecksum, other.PostChecksum, null, 0, other.Time);
            history.Add(node);
            gameActionHistory.Add(node);
        }

        //-----------------------------------------------------
        // Reverse search through history for most recent node for player.
        //-----------------------------------------------------
        public bool MatchesPlayersLastAction(DBID accountId, GameAction action, uint preChecksum, uint postChecksum) {
            // Only the newest action by this account is compared. If that node differs in either
            // checksum or in the action, the result is false even when an older node would match.
            // The result is also false when the account has no action at all.
            for (var ii = gameActionHistory.Count - 1; ii >= 0; ii--) {
                var node = gameActionHistory[ii];
                if (accountId == node.AccountId) {
                    return (preChecksum == node.PreChecksum)  &&  (postChecksum == node.PostChecksum)  &&  (action == node.Action);
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the action nodes from gameActionStart up to, but not including, gameActionEnd,
        /// plus the non-action nodes around them. A negative end means all actions; end is capped
        /// at GameActionCount and start is clamped into 0..end. Copied nodes keep their original
        /// Index, and copied action nodes lose their SGame.
        /// </summary>
        public GameHistory Clone(int gameActionStart, int gameActionEnd) {
            var result = new GameHistory();
            if (history != null) {
                if (gameActionEnd < 0) gameActionEnd = GameActionCount;
                gameActionEnd = XMath.Min(gameActionEnd, GameActionCount);
                gameActionStart = XMath.Clamp(gameActionStart, 0, gameActionEnd);
                var nodeIndex = 0;
                var actionCount = 0;
                // Non-action nodes are copied once actionCount reaches gameActionStart, so nodes
                // after action start-1 are kept. For nodes A0 E A1 T A2 with start 1 and end 2,
                // the loop skips A0 and copies E and A1; the next loop adds T and stops at A2,
                // giving E A1 T.
                while (actionCount < gameActionEnd) {
                    var node = history[nodeIndex];
                    if (actionCount >= gameActionStart) {
                        var newNode = node.Clone();
                        result.history.Add(newNode);
                        if (newNode is GameActionNode actionNode) result.gameActionHistory.Add(actionNode);
                    }
                    if (node is GameActionNode) actionCount++;
                    nodeIndex++;
                }
                // Add the non-action nodes up to the next game action so the turn end state of the game is accurate.
                while (nodeIndex < history.Count) {
                    var node = history[nodeIndex];
                    if (node is GameActionNode) {
                        break;
                    }
                    var newNode = node.Clone();
                    result.history.Add(newNode);
                    nodeIndex++;
                }
            }
            return result;
        }
        /// <summary>
        /// Copies every node, because an end of GameActionCount is followed by all the trailing
        /// non-action nodes.
        /// </summary>
        public GameHistory Clone() { return Clone(0, GameActionCount); }
        public void TruncateAtNode(int nodeIndex) {
            // Indices outside 0..Count-1 leave the history unchanged.
            if (nodeIndex>=0 && nodeIndex<history.Count) {
                history.RemoveRange(nodeIndex, history.Count-nodeIndex);
                // Action nodes no longer in history are dropped so gameActionHistory matches the
                // shortened list.
                gameActionHistory.RemoveAll(node => !history.Contains(node));
            }
        }
        
        //----------------------------------------------------
        // IJsonSerializeReceiver
        //----------------------------------------------------
        public void OnBeforeJsonSerialize(OptionFlags flags) { }
        /// <summary>
        /// Rebuilds gameActionHistory from history after loading, since it is not serialized.
        /// </summary>
        public void OnAfterJsonDeserialize(OptionFlags flags) {
            if (history != null) {
                XList.GetAndCreateIfNull(ref gameActionHistory);
                gameActionHistory.Clear();
                foreach (var node in history) {
                    if (node is GameActionNode gameActionNode) {
                        // Unless the Transmit flag is set, action times are made non-decreasing
                        // and gaps are capped at MaxTimeDifference. After a node at 10,000, a node
                        // at 8,000 becomes 10,000 and one at 50,000 becomes 40,000. Each node is
                        // compared with the already adjusted time of the one before.
                        if ((flags & OptionFlags.Transmit) == 0 && gameActionHistory.Count > 0) {
                            var lastNode = gameActionHistory[gameActionHistory.Count - 1];
                            if (gameActionNode.Time < lastNode.Time) {
                                gameActionNode.Time = lastNode.Time;
                            } 
                            else if (gameActionNode.Time - lastNode.Time > MaxTimeDifference) {
                                gameActionNode.Time = lastNode.Time + MaxTimeDifference;
                            }
                        }
                        gameActionHistory.Add(gameActionNode);
                    }
                }
            }
        }
    }
}
