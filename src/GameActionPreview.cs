using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// What an action would do if performed now: the action is run on a copy of the game and the
    /// health of players and creatures before and after is compared. Show makes it the current
    /// preview (read by the board for its damage/heal hints); Hide clears it.
    /// </summary>
    public class GameActionPreview
    {
        public struct Entry
        {
            public IID Iid;
            public bool IsPlayer;
            public int HealthBefore;
            public int HealthAfter;
            public bool Dies;
        }

        readonly SGame sgame;
        readonly int actingPlayer;
        readonly int lane;
        readonly bool showAll;
        readonly List<Entry> entries = new List<Entry>();

        public static GameActionPreview Current { get; private set; }

        /// <summary>
        /// Only the entities of the previewed lane are kept when set; otherwise every entity the
        /// action changes (when the preview was made with showAll).
        /// </summary>
        public bool SpecificOnly { get; set; }

        public IList<Entry> Entries { get { return entries; } }
        public SGame ResultGame { get; private set; }
        public int ActingPlayer { get { return actingPlayer; } }

        public GameActionPreview(SGame sgame, int actingPlayer, int lane, bool showAll)
        {
            this.sgame = sgame;
            this.actingPlayer = actingPlayer;
            this.lane = lane;
            this.showAll = showAll;
            SpecificOnly = !showAll;
        }

        /// <summary>
        /// Runs the action on a copy of the game. Returns null on success, else the error.
        /// </summary>
        public string ApplyAction(int playerIndex, GameAction action)
        {
            entries.Clear();
            ResultGame = null;
            if (sgame == null || action == null) {
                return "no game or action to preview";
            }
            SGame result;
            uint postChecksum;
            string error = GameSimulator.ValidateAction(sgame, playerIndex, action, out result, out postChecksum);
            if (error != null) {
                return error;
            }
            ResultGame = result;
            collect(result);
            return null;
        }

        void collect(SGame result)
        {
            for (int p = 0; p < sgame.players.Count && p < result.players.Count; ++p) {
                var before = sgame.players[p];
                var after = result.players[p];
                if (before == null || after == null || before.CurHealth == after.CurHealth) {
                    continue;
                }
                entries.Add(new Entry { Iid = before.Iid, IsPlayer = true, HealthBefore = before.CurHealth, HealthAfter = after.CurHealth, Dies = after.CurHealth <= 0 });
            }
            if (sgame.teams == null) {
                return;
            }
            for (int t = 0; t < sgame.teams.Length; ++t) {
                for (int l = 0; l < sgame.LanesPerSide; ++l) {
                    if (SpecificOnly && lane >= 0 && l != lane) {
                        continue;
                    }
                    var before = sgame.teams[t].GetCreatureFromLane(l);
                    if (before == null) {
                        continue;
                    }
                    var after = result.GetEntity<SCreature>(before.Iid);
                    int healthAfter = after != null ? after.CurHealth : 0;
                    if (after != null && healthAfter == before.CurHealth) {
                        continue;
                    }
                    entries.Add(new Entry { Iid = before.Iid, IsPlayer = false, HealthBefore = before.CurHealth, HealthAfter = healthAfter, Dies = after == null || healthAfter <= 0 });
                }
            }
        }

        public bool TryGetEntry(IID iid, out Entry entry)
        {
            foreach (var e in entries) {
                if (e.Iid == iid) {
                    entry = e;
                    return true;
                }
            }
            entry = default(Entry);
            return false;
        }

        public void Show()
        {
            Current = this;
        }

        public static void Hide()
        {
            Current = null;
        }
    }
}
