/*
 * Tracks one player's arena run as serializable data. Begin starts a draft, and SetDeck or OnDeck
 * moves the run to OnDeck once the deck is valid. HandleNextBout and HandleBoutResult fill a
 * nine-slot stage array and step Stage forward until the last slot marks the run Complete.
 * Per-game rewards are computed in GetRewards, with all gold diverted into RewardsEscrow, while
 * PaidEscrow tracks how much of the entry fee can still be refunded. GetFinalRewards pays out both
 * escrows and the win-count prize table, then clears them. After data arrives, PostReceiveFixup
 * must run so a draft in progress gets its non-serialized parameters back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
    [System.Serializable]
    public class ArenaState : BaseGameMode, IJsonSerializeReceiver, ISequencedPersistenceData
    {
        /// <summary>
        /// Kinds of arena action; nothing in this class reads them.
        /// </summary>
        public enum EAction
        {
            Start = 0,
            Deck,
            Yield,
            Next,
            Result,
            CollectReward,
        };

        /// <summary>
        /// Run lifecycle. GetFinalRewards compares with &gt;=, so BonusDraft, OnDeck and Complete
        /// must stay declared after Drafting and in this order.
        /// </summary>
        public enum EState
        {
            None = 0,
            Expired,
            Drafting,
            BonusDraft,
            OnDeck,
            Complete
        };

        /// <summary>
        /// Sixty days expressed in milliseconds, the same unit as StartTime and LastPlayTime.
        /// </summary>
        public static long Expiry = 60L * 24 * 60 * 60 * 1000;
        public static int CurrentVersion = 1;

        public long PersistenceSequenceNumber;
        public int Version;
        public long StartTime, LastPlayTime;
        public EState State;
        public int Stage, Wins, Losses;
        public bool PaidEntry;
        public int PaidEscrow;
        public HashSet<GUID> Relics;
        public CardList Collection;
        public List<int> ColorWeights;
        public HashSet<ManaType> AvailableDraftColors;
        public Deck Deck;
        public SDraft DraftState;
        public int MinDeckSize;
        public ArenaStage[] Stages;
        public Rewards RewardsEscrow;

        public void OnBeforeJsonSerialize(OptionFlags flags) {}

        long ISequencedPersistenceData.PersistenceSequenceNumber
        {
            get { return PersistenceSequenceNumber; }
            set { PersistenceSequenceNumber = value; }
        }

        /// <summary>
        /// Wipes all per-run data but leaves State, Version, ColorWeights and MinDeckSize
        /// untouched; reset and expire each set State themselves.
        /// </summary>
        void clear(){
            Stage = 0;
            Wins = Losses = 0;
            Relics = null;
            Collection = null;
            AvailableDraftColors = null;
            Deck = null;
            DraftState = null;
            Stages = null;
            StartTime = LastPlayTime = 0;
            PaidEntry = false;
            PaidEscrow = 0;
            RewardsEscrow = null;
        }

        /// <summary>
        /// A null reason skips the log line but still returns the run to None.
        /// </summary>
        void reset(string reason){
            if(reason != null)
                XDebug.Log("Reset arena state: {0}", reason);
            State = EState.None;
            StartTime = 0;
            LastPlayTime = 0;
            clear();
        }

        void expire(){
            XDebug.Log("Expired arena state");
            State = EState.Expired;
            clear();
        }

        /// <summary>
        /// Hands back a clone, so later edits such as initParams raising TargetRounds never reach
        /// the shared resource-loaded parameters.
        /// </summary>
        private SDraftParameters getDraftParameters(){
            return SDraftParameters.GetOrLoadFromResource("DraftParameters").Clone();
        }

        /// <summary>
        /// Gives a deserialized deck without a name the localized default draft deck name.
        /// </summary>
        public  void OnAfterJsonDeserialize(OptionFlags flags) 
        {
            if(Deck != null && Deck.Name == null)
            {
                Deck.Name = Localization.Get("DraftDeck");
            }
        }
        /// <summary>
        /// Returns false only when a draft-state run lacks its collection, colors or draft object;
        /// if the parameters cannot be loaded, it leaves the draft untouched and still returns
        /// true. Relics is created when null, so the draft init and later callers get a set.
        /// </summary>
        public bool PostReceiveFixup()
        {
            // in the client, the draft state is not presented deterministically by the server.
            // it's only occasionally updated by the server and manipulated locall. therefore new clients
            // need to fixup their draft state from these calculations while it has it.
            XHashSet.GetOrCreate(ref Relics);
            if(State == EState.Drafting)
            {
                if(!XDebug.Verify(Collection != null && AvailableDraftColors != null && DraftState != null))
                    return false;
                //have to re-inject the parameters, as they can't be serialized
                var p = getDraftParameters();
                if(XDebug.Verify(p != null))
                    DraftState.Init(null, p, Relics, Collection, ColorWeights, AvailableDraftColors, null, Deck);
            }
            // A bonus draft needs its round target raised by the loss-based bonus picks before the
            // draft is re-initialised.
            if(State == EState.BonusDraft)
            {
                if(!XDebug.Verify(Collection != null && AvailableDraftColors != null && DraftState != null))
                    return false;
                //have to re-inject the parameters, as they can't be serialized
                var p = getDraftParameters();
                if(XDebug.Verify(p != null))
                {
                    initParams(p);
                    DraftState.Init(null, p, Relics, Collection, ColorWeights, AvailableDraftColors, null, Deck);
                }
            }
            XHashSet.GetOrCreate(ref Relics);
            return true;
        }

        /// <summary>
        /// Wins count double. For example, 3 wins and 2 losses give (6 + 2) * 150 = 1200.
        /// </summary>
        public static int CalculateArenaMmr(int wins, int losses) => (wins * 2 + losses) * 150;
        /// <summary>
        /// Integer scaling in which 1200 arena MMR maps to 59999. The multiply runs before the
        /// divide, so small values keep their precision.
        /// </summary>
        public static int ArenaMmrToRpEquivalent(int arenaMmr) => arenaMmr * 59999 / 1200;
        public int ArenaMmr => CalculateArenaMmr(Wins, Losses);
        /// <summary>
        /// With no deck this is false, so SetDeck with a null card list and no existing deck
        /// reports "Invalid deck".
        /// </summary>
        public bool IsDeckValid => Deck != null && Deck.Count >= MinDeckSize;
        public bool InProgress => State != EState.None && State != EState.Expired;
        public bool HasNextBout => InProgress && State != EState.Complete;
        public bool IsReady => State == EState.OnDeck && IsDeckValid;
        public bool CanEditDeck => State == EState.Drafting || State == EState.BonusDraft || State == EState.OnDeck;

        /// <summary>
        /// Returns null on success or an error message. Name, art and cardback are checked in that
        /// order, and the cardback may be adjusted in place by its validator. A new card list is
        /// first pruned against the drafted Collection and then built into a fresh arena deck; a
        /// null list only renames or re-skins the existing deck. The run moves to OnDeck only when
        /// no draft is still short of its target rounds.
        /// </summary>
        public string SetDeck(CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback, IPlayerData playerData)
        {
            if(!Deck.ValidateDeckName(name))
                return "Invalid deck name";
            if(!Deck.ValidateDeckArt(art))
                return "Invalid deck art";
            string cardbackError = DeckCardback.ValidateCardback(playerData, ref cardback);
            if(cardbackError != null)
                return cardbackError;
            if(deck != null)
            {
                //validate the cards
                deck.Prune(Collection);
                Deck = new Deck(DBID.Invalid, name, art, cardback, 0, 0, deck.Count,
                    DeckFlags.Arena, 
                    Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Path),
                    Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Power),
                    deck.CardColorFlags,
                    null);
                Deck.SetAllCards(deck);
                Deck.SetPlayerModifiers(playerModifiers, Relics);
            }
            else if(Deck != null)
            {
                Deck.Name = name;
                Deck.Art = art;
                Deck.Cardback = cardback;
            }
            if(!IsDeckValid)
                return "Invalid deck";
            // if we're still drafting, don't progress the state, as we need to finish drafting too.
            if(DraftState != null && DraftState.Round < DraftState.TargetRounds)
                return null;
            State = EState.OnDeck;
            DraftState = null;
            LastPlayTime = XTime.Milliseconds;
            return null;
        }

        /// <summary>
        /// Forces OnDeck from any deck-editable state and drops the draft. From any other state it
        /// only fails the verify and changes nothing.
        /// </summary>
        public void OnDeck()
        {
            if(XDebug.Verify(State == EState.Drafting || State == EState.BonusDraft || State == EState.OnDeck) )
            {
                State = EState.OnDeck;
                DraftState = null;
            }
        }

        /// <summary>
        /// Returns false, and changes nothing, if the draft parameters cannot be loaded. Otherwise
        /// it wipes the previous run through reset and starts a fresh draft at stage 0. All mana
        /// types from Blue through Red inclusive are offered, which relies on those enum values
        /// being contiguous. Stages stays null until the first bout arrives.
        /// </summary>
        public bool Begin(Rng rng, GameSettings gameSettings, bool paidEntry, Dictionary<GUID, uint> availablePrestigeCards)
        {
            var def = getDraftParameters();
            if(!XDebug.Verify(def != null))
                return false;
            reset("begin arena");
            Version = CurrentVersion;
            StartTime = XTime.Milliseconds;
            State = EState.Drafting;
            Stage = 0;
            Wins = Losses = 0;
            PaidEntry = paidEntry;
            //the escrow is based on the game settings, as it is waived if arena pass is used, but
            //the game settings could change.
            PaidEscrow = paidEntry ? gameSettings.ArenaEntryFeeGold : 0;
            Relics = new HashSet<GUID>();
            Collection = new CardList();
            ColorWeights = SDraft.GetDefaultColorWeights();
            AvailableDraftColors = new HashSet<ManaType>();
            for(var i = ManaType.Blue; i <= ManaType.Red; ++i)
                AvailableDraftColors.Add(i);
            // make sure we copy the original draft parameters, so that they can be unchanged.
            DraftState = new SDraft(rng, def, Relics, Collection, ColorWeights, AvailableDraftColors, availablePrestigeCards);
            MinDeckSize = def.MinDeckSize;
            Stages = null;
            return true;
        }

        /// <summary>
        /// One of the nine bouts in a run, with the opponent's cached name and art and the bout's
        /// outcome.
        /// </summary>
        [System.Serializable]
        public class ArenaStage
        {
            public enum EState {
                None = 0,
                InProgress,
                Won,
                Lost,
            };

            public DBID Id;
            public int StageIndex;
            public CachedPlayerName CachedPlayerName;
            public GUID Art;
            public uint Params;
            public EState State = EState.None;
            //state occasionally referenced
            public SGame GameState;
            public GameHistory GameHistory;
            
            /// <summary>
            /// Parameterless construction is kept private; callers outside the class use the
            /// index-and-id overload.
            /// </summary>
            ArenaStage() {}
            public ArenaStage(int stageIndex, DBID id) {
                StageIndex = stageIndex;
                Id = id;
                GameState = null;
            }
        };

        /// <summary>
        /// Null unless the run is OnDeck and Stage indexes an allocated slot; the opponent
        /// properties below build on this.
        /// </summary>
        private ArenaStage currentStage => 
            XDebug.VerifyWarn(State == EState.OnDeck)
            && XDebug.Verify(Stages != null && Stage >= 0 && Stage < Stages.Length)
            ? Stages[Stage] : null;

        public string CurrentOpponentName
        {
            get
            {
                var stage = currentStage;
                return XDebug.VerifyWarn(stage != null) ? stage.CachedPlayerName.Name : null;
            }
        }
        public GUID CurrentOpponentArt
        {
            get
            {
                var stage = currentStage;
                return XDebug.VerifyWarn(stage != null) ? stage.Art : GUID.Invalid;
            }
        }

        /// <summary>
        /// Stores a bout sent for the next stage. The slot array is allocated only when the
        /// incoming stage is index 0, so a run cannot start at a later stage. Indices outside 0 to
        /// 8 are rejected with false.
        /// </summary>
        public bool HandleNextBout(ArenaStage stage)
        {
            if(!XDebug.Verify(stage != null))
                return false;
            if(!XDebug.Verify(stage.StageIndex >= 0 && stage.StageIndex < 9))
                return false;
            if(Stages == null)
            {
                if(!XDebug.Verify(stage.StageIndex == 0))
                    return false;
                Stages = new ArenaStage[9];
            }
            Stages[stage.StageIndex] = stage;
            State = EState.OnDeck;
            return true;
        }

        /// <summary>
        /// The bonus index is Losses / 2; for example, 3 losses give index 1. It adds
        /// BonusRoundPicks[1] to the parameters' TargetRounds and returns the base target plus
        /// BonusRoundPicks[0]. An index past the end of the list leaves the parameters unchanged.
        /// </summary>
        int initParams(SDraftParameters draftParams) {
            int targetRounds = draftParams.TargetRounds;
            int idx = XMath.Max(0,Losses / 2);
            if(XDebug.Verify(draftParams != null && draftParams.BonusRoundPicks != null && idx < draftParams.BonusRoundPicks.Count))
            {
                if(idx > 0)
                    targetRounds += draftParams.BonusRoundPicks[idx-1];
                draftParams.TargetRounds += draftParams.BonusRoundPicks[idx];
            }
            return targetRounds;
        }
        /// <summary>
        /// Applies a finished bout: it stores the stage and copies the win and loss totals. Index 8
        /// ends the run as Complete; any lower index advances Stage to the following slot and
        /// returns to OnDeck. A nonzero energy delta is applied to the client's player data.
        /// </summary>
        public bool HandleBoutResult(ArenaActionBoutResult_FeCl message)
        {
            if(!XDebug.Verify(message != null && message.Stage != null && message.Stage.StageIndex >= 0 && message.Stage.StageIndex < 9))
                return false;
            if(Stages == null)
                Stages = new ArenaStage[9];
            var mystage = message.Stage.StageIndex;
            Stages[mystage] = message.Stage;
            Wins = message.Wins;
            Losses = message.Losses;
            State = message.State;
            //the server is supposed to force the 'complete' state on the 9th stage, but to be extra safe, we'll also do it here.
            if(mystage >= Stages.Length - 1)
            {
                State = EState.Complete;
            }
            else
            {
                Stage = mystage + 1; 
                State = EState.OnDeck;
            }
            // the server generates rewards, but the client still needs to subtract the energy consumed.
            if(message.EnergyDelta != 0)
                ClientController.Instance.PlayerData.ModifyArenaEnergy(ClientController.Instance.GameSettings, message.EnergyDelta);
            LastPlayTime = XTime.Milliseconds;
            return true;
        }

        static DBID generateGameId(int stage) {
            return DBID.Generate(DBID.Class.Game, stage);
        }

        /// <summary>
        /// Besides resetting, in standalone mode this clears the client's arena-in-progress flag
        /// and calls SaveLocal with save set to false.
        /// </summary>
        public void Reset(string reason)
        {
            reset(reason);
            //client-side hack
            if(ClientController.Instance.IsStandAlone)
            {
                ClientController.Instance.ArenaInProgress = false;
                ClientController.Instance.SaveLocal(save: false);
            }
        }

        /// <summary>
        /// Builds the standard arena rewards and adds paid-entry extras. A non-loser gets back fee
        /// / 9 from PaidEscrow; for example, a 900 fee refunds 100 per game until the escrow runs
        /// out. A loser instead has any ante taken from PaidEscrow. A winner also gets the ante,
        /// capped at 1000, plus loot from the table for Wins + 1. Finally all gold is moved out of
        /// the result into RewardsEscrow.
        /// </summary>
        public Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
        {
            var r = BaseGameMode.GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Arena", 1, true, true, true, true, false, true);
            // only give this bonus gold to paid entries.
            if(PaidEntry && serverSettings != null && playerData != null)
            {
                var gs = serverSettings.GameSettings;
                var res = gameResult.GetPlayerResult(playerData.AccountId);
                if(gs != null && res != null)
                {
                    if(!res.IsLoser)
                    {
                        // give the player some of the gold back back, based on how much they are still escrowed
                        // add to the standard base rewards, but don't give more than what's left in escrow
                        var escrow = XMath.Min(gs.ArenaEntryFeeGold / 9, PaidEscrow);
                        r.AddGold(escrow);
                        PaidEscrow = XMath.Max(0, PaidEscrow - escrow);
                    }
                    else if(gameResult.Ante > 0)
                    {
                        PaidEscrow = XMath.Max(0, PaidEscrow - gameResult.Ante);
                    }
                    //give the prize only on wins
                    if(res.IsWinner)
                    {
                        if(gameResult.Ante > 0)
                        {
                            var antegold = XMath.Min(gameResult.Ante, 1000);
                            r.AddGold(antegold);
                        }
                        var rewardtableguid = MTSingleton<WorldDatabase>.Instance.GetArenaRewards(Wins + 1);
                        if(rewardtableguid != GUID.Invalid)
                        {
                            var rewardtable = MTSingleton<LootTableDatabase>.Instance.Get(rewardtableguid);
                            if(XDebug.Verify(rewardtable != null))
                            {
                                var items = new List<Item>();
                                if(XDebug.Verify(rewardtable.GenerateItems(items, serverSettings, playerData, rng) == LootTableResult.Success))
                                {
                                    r.AddLootTableResults(items, true);
                                }
                            }
                        }
                    }
                }
            }
            escrowCoin(r);
            return r;
        }

        //this is a client-side hack. the server does not treat data as persistent across calls,
        //so this coin needs to be stored locally, and doled out as stages advance.
        void escrowCoin(Rewards rewards)
        {
            foreach(var reward in rewards)
            {
                var type = reward.type;
                if(type == Rewards.Type.Gold )
                {
                    if(RewardsEscrow == null)
                        RewardsEscrow = new Rewards();
                    RewardsEscrow.AddGold(reward.value.iValue);
                    reward.value.iValue = 0;
                }
            }
            //remove coin entries with no value, not a necessary step, but good housekeeping.
            rewards.rewards.RemoveAll(reward=>reward.type == Rewards.Type.Gold && reward.value.iValue == 0);
        }

        // gold won is not an accurate value since win streak is not predictable
        public static void GetRewardsPreview(IRng rng, IServerSettings serverSettings, IPlayerData playerData,  bool paidEntry, int wins, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward, out int LoserCoin, out int LoserXp)
        {
            // Fills the out values from the standard preview for one arena match.
            BaseGameMode.GetStandardRewardsPreview(serverSettings, playerData, MatchType.Arena, 1,true, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward, out LoserCoin, out LoserXp);
            // only give this bonus gold to paid entries.
            if(paidEntry && serverSettings != null && serverSettings.GameSettings != null)
            {
                // Previews two refund shares capped at 1000; for example, a 900 fee gives 200.
                int BonusGold = XMath.Min(serverSettings.GameSettings.ArenaEntryFeeGold / 9 * 2, 1000);
                Coin += BonusGold;
            }
            // Unlike GetRewards, which uses Wins + 1, this uses the win count exactly as passed
            // in, and the rolled table's gold is folded into Coin.
            var rewardtableguid = MTSingleton<WorldDatabase>.Instance.GetArenaRewards(wins);
            if(rewardtableguid != GUID.Invalid)
            {
                var rewardtable = MTSingleton<LootTableDatabase>.Instance.Get(rewardtableguid);
                if(XDebug.Verify(rewardtable != null))
                {
                    var items = new List<Item>();
                    if(XDebug.Verify(rewardtable.GenerateItems(items, serverSettings, playerData, rng) == LootTableResult.Success))
                    {
                        var r = new Rewards();
                        r.AddLootTableResults(items, true);
                        Coin += r.GetTotal(Rewards.Type.Gold);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null if player data or settings are missing, or if the run never got past
        /// Drafting. Every call empties RewardsEscrow and PaidEscrow, so a second call pays only
        /// the loot table again.
        /// </summary>
        public Rewards GetFinalRewards(IServerSettings serverSettings, IPlayerData playerData, IRng rng)
        {
            if(!XDebug.Verify(playerData != null && serverSettings != null))
                return null;
            if(!XDebug.Verify(State >= EState.BonusDraft))
                return null;
            //if we've got escrowed gold, then add it to the rewards.
            var r = RewardsEscrow != null ? RewardsEscrow : new Rewards();
            RewardsEscrow = null;
            if(PaidEscrow > 0)
            {
                var g = XMath.Min(PaidEscrow, serverSettings.GameSettings.ArenaEntryFeeGold);
                // The remaining entry fee, capped at the full fee, comes back only with at least 4
                // wins; with fewer it is forfeited when PaidEscrow is zeroed below.
                if(Wins >= 4)
                {
                    r.AddGold(g);
                }
                PaidEscrow = 0;
            }
            //add the prize based on the number of wins
            var rewardtableguid = MTSingleton<WorldDatabase>.Instance.GetArenaRewards(Wins);
            if(rewardtableguid != GUID.Invalid)
            {
                var rewardtable = MTSingleton<LootTableDatabase>.Instance.Get(rewardtableguid);
                if(XDebug.Verify(rewardtable != null))
                {
                    var items = new List<Item>();
                    if(XDebug.Verify(rewardtable.GenerateItems(items, serverSettings, playerData, rng) == LootTableResult.Success))
                    {
                        r.AddLootTableResults(items, true);
                    }
                }
            }
            return r;
        }
    }
}
