// Stand-in for the game server's economy part: decks, crafting, packs, the store, the weekly chest, missions, claims, codes and the profile.
using BrisaTec.Util;

namespace BrisaTec.Ccg.ServerStandIn
{
    public sealed partial class GameServer
    {
        /// <summary>The server's settings: the shared rules' own numbers, with this server's GameSettings.</summary>
        private sealed class EconomySettings : StandaloneServerSettings, IServerSettings, IServerSettingsHandle
        {
            public GameSettings Game;
            GameSettings IServerSettings.GameSettings { get { return Game; } }
            public IServerSettings ServerSettings { get { return this; } }
        }

        private EconomySettings economy;
        private readonly Rng rng = new Rng((uint)Environment.TickCount);

        /// <summary>A field of a request the client sends without a class of its own (ClientController's Request_ClFe).</summary>
        private static T arg<T>(NetMessage m, string name)
        {
            object value = m.GetType().GetField(name)?.GetValue(m);
            return value is T typed ? typed : default(T);
        }

        /// <summary>The rewards rules over an account, their game events going to its achievements and daily missions.</summary>
        private SRewardsController rewardsOf(PlayerData player)
        {
            var events = new SGameEventDispatcher();
            events.InitializeRefereneces(new SAchievementCollection(player.AchievementStateCollection), missionsOf(player));
            return new SRewardsController(XDebug.LogInstance, player, economy, events);
        }

        private SDailyMissionCollection missionsOf(PlayerData player)
        {
            if (player.DailyMissionStateCollection == null)
                player.DailyMissionStateCollection = new SDailyMissionStateCollection();
            return new SDailyMissionCollection(XDebug.LogInstance, economy, null, player.DailyMissionStateCollection);
        }

        private Task reply(Session s, NetMessage m, string error)
        {
            return Send(s, error != null ? new ErrorMessage(m.Token, error) : (NetMessage)new PlayerDataMessage(m.Token, s.Account.Player), true);
        }

        partial void registerEconomy()
        {
            economy = new EconomySettings { Game = Settings };

            // Decks: a deck new to the account gets its id here.
            handlers[EMessage.SaveDeck] = (s, m) =>
            {
                Deck deck = arg<Deck>(m, "Deck");
                PlayerData player = s.Account.Player;
                if (!player.DeckList.HasDeck(deck.Dbid))
                    deck.Dbid = DBID.Generate(DBID.Class.Deck);
                player.SetDeck(deck);
                return Send(s, new DeckSaveResponse_FeCl(m.Token, deck), true);
            };
            handlers[EMessage.DeleteDeck] = (s, m) =>
            {
                s.Account.Player.DeckList.Remove(arg<DBID>(m, "Dbid"));
                return Task.CompletedTask;
            };
            handlers[EMessage.SetEquippedDeck] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                DBID deckId = ((SetEquippedDeckMessage)m).DeckId;
                if (player.DeckList.HasDeck(deckId))
                    player.DeckList.Equipped = player.CurrentDeck = deckId;
                return Send(s, new SetEquippedDeckMessage(m.Token, player.DeckList.Equipped), true);
            };

            // Crafting, with the collection's make and unmake amounts.
            handlers[EMessage.MakeCard] = (s, m) => reply(s, m, makeCard(s.Account.Player, arg<GUID>(m, "Guid"), arg<bool>(m, "Flag"), arg<bool>(m, "Flag2")));
            handlers[EMessage.UnmakeCard] = (s, m) => reply(s, m, unmakeCard(s.Account.Player, arg<GUID>(m, "Guid")));
            handlers[EMessage.AutoUnmake] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                int essence = player.Essence;
                int count = 0, total = 0;
                var cards = new List<AutoUnmake_FeCl.Info>();
                foreach (KeyValuePair<GUID, uint> pair in player.Collection.ToList())
                {
                    CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(pair.Key);
                    uint max = card != null ? GameDatabase.GetMaxCountInDeckByRarity(card.rarity) : pair.Value;
                    if (pair.Value <= max)
                        continue;
                    int excess = (int)(pair.Value - max);
                    int value = CardCollection.GetUnmakeAmount(Settings, card, out _) * excess;
                    count += excess;
                    total += value;
                    cards.Add(new AutoUnmake_FeCl.Info(pair.Key, value));
                    if (!((AutoUnmake_ClFe)m).Charge)
                        player.Collection.SetCardCount(pair.Key, max);
                }
                // The preview tells the totals; the unmake tells the essence before and each card's share.
                if (((AutoUnmake_ClFe)m).Charge)
                    return Send(s, new AutoUnmake_FeCl(m.Token, count, total, cards), true);
                player.Essence += total;
                return Send(s, new AutoUnmake_FeCl(m.Token, count, essence, cards), true);
            };

            // Packs: the server rolls the cards (LootTableDatabase.OpenPack).
            handlers[EMessage.OpenPack] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                GUID type = arg<GUID>(m, "Guid");
                Item pack = Item.IsBooster(type) ? player.Inventory.Items.FirstOrDefault(ii => ii != null && ii.ItemTypeGuid == type && ii.Quantity > 0) : null;
                if (pack == null)
                    return Send(s, new ErrorMessage(m.Token, "NoPackToOpen"), true);
                List<GUID> cards = LootTableDatabase.OpenPack(economy, player, pack.DbId, type, out _, player.Karma, rng);
                if (cards == null)
                    return Send(s, new ErrorMessage(m.Token, "OpenPackFailed"), true);
                if (--pack.Quantity <= 0)
                    player.Inventory.Items.Remove(pack);
                foreach (GUID card in cards)
                {
                    player.Collection.SetCardCount(card, player.Collection.GetCardCount(card) + 1);
                    player.Collection.SetIsNew(card, true);
                }
                return Send(s, new PackOpenResponse_FeCl(m.Token, cards), true);
            };

            // The store, with gold or mythril (SStore).
            handlers[EMessage.BuyStoreItemWithGold] = (s, m) =>
            {
                List<NetMessage> updates = null;
                PurchaseResult result = SStore.ProcessPurchaseWithGold(economy, s.Account.Player, ((BuyStoreItemWithGold_ClFe)m).Sku, 1, false, rewardsOf(s.Account.Player), ref updates);
                return Send(s, new BuyStoreItemPurchaseResponse_FeCl(m.Token, result), true);
            };
            handlers[EMessage.BuyStoreItemWithMythril] = (s, m) =>
            {
                List<NetMessage> updates = null;
                PurchaseResult result = SStore.ProcessPurchaseWithMythril(economy, s.Account.Player, ((BuyStoreItemWithMythril_ClFe)m).Sku, 1, false, rewardsOf(s.Account.Player), ref updates);
                return Send(s, new BuyStoreItemPurchaseResponse_FeCl(m.Token, result), true);
            };
        }

        /// <summary>The crafting panel's rules: the copy limit, a wildcard for a plain card, a prestige upgrade for mythril, else essence.</summary>
        private string makeCard(PlayerData player, GUID cardGuid, bool useWild, bool prestige)
        {
            var cardDb = MTSingleton<CardDatabase>.Instance;
            CardData card = cardDb.GetCardData(cardGuid);
            CardCollection collection = player.Collection;
            if (card == null)
                return "InvalidCard";
            uint owned = collection.GetCardCount(cardGuid);
            if (card.type != CardType.Wild && owned >= GameDatabase.GetMaxCountInDeckByRarity(card.rarity))
                return "MaxCardsOwned";
            if (useWild)
            {
                GUID wild = card.type == CardType.Wild || card.IsVanity ? GUID.Invalid
                    : new[] { cardDb.GetWildCardToCraft(card), cardDb.GetWildCard(card.set, card.rarity, ManaType.Clear) }.FirstOrDefault(w => w.IsValid && collection.GetCardCount(w) > 0);
                if (!wild.IsValid)
                    return "NotEnoughWildcards";
                collection.SetCardCount(wild, collection.GetCardCount(wild) - 1);
                collection.AddOp(CardOp.MakeWild, cardGuid, 1);
            }
            else if (prestige)
            {
                int cost = card.IsVanity ? CardCollection.GetPrestigeUpgradeAmount(Settings, card, out _) : 0;
                GUID baseGuid = cardDb.GetBaseCard(cardGuid);
                uint baseCount = baseGuid.IsValid && baseGuid != cardGuid ? collection.GetCardCount(baseGuid) : 0;
                if (cost <= 0 || baseCount == 0)
                    return "CannotCraft";
                if (cost > player.Premium)
                    return "NotEnoughMythril";
                player.Premium -= cost;
                collection.SetCardCount(baseGuid, baseCount - 1);
                collection.AddOp(CardOp.Upgrade, cardGuid, cost);
            }
            else
            {
                int cost = CardCollection.GetMakeAmountWithUndo(Settings, collection, card, out int opindex, out _, out _);
                if (cost <= 0)
                    return "CannotCraft";
                if (cost > player.Essence)
                    return "NotEnoughEssence";
                player.Essence -= cost;
                if (opindex >= 0)
                    collection.RemoveOp(opindex);
                else
                    collection.AddOp(CardOp.MakeEss, cardGuid, cost);
            }
            collection.SetCardCount(cardGuid, owned + 1);
            return null;
        }

        private string unmakeCard(PlayerData player, GUID cardGuid)
        {
            CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
            CardCollection collection = player.Collection;
            uint count = collection.GetCardCount(cardGuid);
            if (card == null || count == 0)
                return "InvalidCard";
            int value = CardCollection.GetUnmakeAmountWithUndo(Settings, collection, card, out int opindex, out _, out _);
            if (value <= 0)
                return "CannotUnmake";
            collection.SetCardCount(cardGuid, count - 1);
            if (opindex >= 0)
                collection.RemoveOp(opindex);
            else
                collection.AddOp(CardOp.Unmake, cardGuid, value);
            player.Essence += value;
            return null;
        }
    }
}
