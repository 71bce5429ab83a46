/*
 * Bundles what a game script needs to react to one event: the game, the acting entity, the event
 * or events raised, the targets, an optional presentation and a string-keyed store of extra
 * numbers such as damage amounts. Every constructor is private, so contexts are made only through
 * the static factories, and every overload forwards to the first full constructor after wrapping a
 * single event into a GameScriptEventSet or a single target into a one-element array. Scripts read
 * the numeric payload through TryGetValue, and SActivationContext converts the whole context into
 * the form that expression evaluators take.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public struct GameScriptContext
    {
        public readonly SGame SGame;
        public readonly GameScriptEventSet EventType;
        public readonly Presentation Presentation;
        /// <summary>
        /// The entity that causes the event; factories with no natural actor, such as None and
        /// EndGame, pass NullSEntity.Instance rather than null.
        /// </summary>
        public readonly ISEntity Actor;
        /// <summary>
        /// Most factories wrap a single entity into a one-element array, while CastSpell stores the
        /// caller's array as given, so only there can it be null or empty.
        /// </summary>
        public readonly ISEntity[] Targets;

        /// <summary>
        /// Not readonly and a reference type, so every copy of this struct refers to the same
        /// dictionary; factories without a numeric payload leave it null, which TryGetValue treats
        /// as an empty store.
        /// </summary>
        public Dictionary<string, object> KeyValueStore;

        /// <summary>
        /// Returns the first target, or null when Targets is null or empty. Contexts built without
        /// a target get NullSEntity.Instance here instead, because the target-less constructor
        /// fills Targets with it.
        /// </summary>
        public ISEntity Target
        {
            get
            {
                if (Targets == null || Targets.Length == 0)
                {
                    return null;
                }
                return Targets[0];
            }
        }

        /// <summary>
        /// Builds a new SActivationContext on every read from the game, actor, targets and store,
        /// with the event set converted by ToTrigger; code that must pass it by ref has to keep it
        /// in a local first.
        /// </summary>
        public SActivationContext SActivationContext
        {
            get
            {
                return new SActivationContext(SGame, Actor, EventType.ToTrigger(), Targets, KeyValueStore);
            }
        }

        /// <summary>
        /// The only constructor that assigns fields; every other overload forwards here.
        /// </summary>
        GameScriptContext(SGame sgame, ISEntity actor, GameScriptEventSet eventType, ISEntity[] targets, Presentation presentation, Dictionary<string, object> keyValueStore = null)
        {
            this.SGame = sgame;
            this.Actor = actor;
            this.EventType = eventType;
            this.Targets = targets;
            this.Presentation = presentation;
            this.KeyValueStore = keyValueStore;
        }
        /// <summary>
        /// Target-less form used by None, BeginGame and EndGame: Targets becomes a single
        /// NullSEntity.Instance.
        /// </summary>
        GameScriptContext(SGame sgame, ISEntity actor, GameScriptEvent eventType, Presentation presentation, Dictionary<string, object> keyValueStore = null) : this(sgame, actor, new GameScriptEventSet(eventType), new ISEntity[] { NullSEntity.Instance }, presentation, keyValueStore) { }
        GameScriptContext(SGame sgame, ISEntity actor, GameScriptEventSet eventType, ISEntity target, Presentation presentation, Dictionary<string, object> keyValueStore = null) : this(sgame, actor, eventType, new ISEntity[] { target }, presentation, keyValueStore) { }
        /// <summary>
        /// Used by CastSpell, the one factory that passes a whole targets array.
        /// </summary>
        GameScriptContext(SGame sgame, ISEntity actor, GameScriptEvent eventType, ISEntity[] targets, Presentation presentation, Dictionary<string, object> keyValueStore = null) : this(sgame, actor, new GameScriptEventSet(eventType), targets, presentation, keyValueStore) { }
        /// <summary>
        /// The shape most single-event factories resolve to: one event, one target.
        /// </summary>
        GameScriptContext(SGame sgame, ISEntity actor, GameScriptEvent eventType, ISEntity target, Presentation presentation, Dictionary<string, object> keyValueStore = null) : this(sgame, actor, new GameScriptEventSet(eventType), new ISEntity[] { target }, presentation, keyValueStore) { }

        public static GameScriptContext None(SGame sgame, Presentation presentation)
        {
            return new GameScriptContext(sgame, NullSEntity.Instance, GameScriptEvent.None, presentation);
        }

        public static GameScriptContext BeginGame(SGame sgame, ISEntity sentity, Presentation presentation)
        {
            return new GameScriptContext(sgame, sentity, GameScriptEvent.BeginGame, presentation);
        }

        public static GameScriptContext EndGame(SGame sgame, Presentation presentation)
        {
            return new GameScriptContext(sgame, NullSEntity.Instance, GameScriptEvent.EndGame, presentation);
        }

        /// <summary>
        /// The player is passed as both actor and target, so conditions inspecting either one see
        /// the winner.
        /// </summary>
        public static GameScriptContext WinMatch(SGame sgame, ISEntity player, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.WinMatch, player, presentation);
        }

        /// <summary>
        /// Uses the BeginPlayPhase event, and EndTurn uses EndPlayPhase; in both the player fills
        /// actor and target.
        /// </summary>
        public static GameScriptContext BeginTurn(SGame sgame, ISEntity player, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.BeginPlayPhase, player, presentation);
        }

        public static GameScriptContext EndTurn(SGame sgame, ISEntity player, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.EndPlayPhase, player, presentation);
        }

        public static GameScriptContext Draw(SGame sgame, ISEntity player, ISEntity card, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.Draw, card, presentation);
        }

        public static GameScriptContext Burn(SGame sgame, ISEntity player, ISEntity burnedCard, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.Burn, burnedCard, presentation);
        }

        public static GameScriptContext PlayCard(SGame sgame, ISEntity player, ISEntity playedCard, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.PlayCard, playedCard, presentation);
        }

        /// <summary>
        /// The card is its own actor and target. Presentation defaults to null here, as it does in
        /// Summon, PreCombatAttack and Divination.
        /// </summary>
        public static GameScriptContext InitCard(SGame sgame, ISEntity card, Presentation presentation = null)
        {
            return new GameScriptContext(sgame, card, GameScriptEvent.InitCard, card, presentation);
        }

        public static GameScriptContext Summon(SGame sgame, ISEntity card, ISEntity summonedEntity, Presentation presentation = null)
        {
            return new GameScriptContext(sgame, card, GameScriptEvent.Summon, summonedEntity, presentation);
        }

        public static GameScriptContext PreCombatAttack(SGame sgame, ISEntity attacker, ISEntity target, Presentation presentation = null)
        {
            return new GameScriptContext(sgame, attacker, GameScriptEvent.PreCombatAttack, target, presentation);
        }

        /// <summary>
        /// Raises two events at once, the specific DealNonCombatDamageToPlayer and the general
        /// DealDamage, so triggers listening for either one match; the amount goes under
        /// DamageDealt. The other Deal factories follow the same pattern.
        /// </summary>
        public static GameScriptContext DealNonCombatDamageToPlayer(SGame sgame, ISEntity attacker, ISEntity target, int amount, Presentation presentation)
        {
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.DamageDealt, amount } };
            var eventType = new GameScriptEventSet(GameScriptEvent.DealNonCombatDamageToPlayer, GameScriptEvent.DealDamage);
            return new GameScriptContext(sgame, attacker, eventType, target, presentation, keyValueStore);
        }

        public static GameScriptContext DealNonCombatDamageToCreature(SGame sgame, ISEntity attacker, ISEntity target, int amount, Presentation presentation)
        {
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.DamageDealt, amount } };
            var eventType = new GameScriptEventSet(GameScriptEvent.DealNonCombatDamageToCreature, GameScriptEvent.DealDamage);
            return new GameScriptContext(sgame, attacker, eventType, target, presentation, keyValueStore);
        }

        public static GameScriptContext DealCombatDamageToPlayer(SGame sgame, ISEntity attacker, ISEntity player, int amount, int overrunDamage, Presentation presentation)
        {
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.DamageDealt, amount } };
            // OverrunDamage is stored only when positive: with amount 5 and overrunDamage 0 the
            // store holds just DamageDealt, so TryGetValue for OverrunDamage returns false rather
            // than a zero.
            if (overrunDamage > 0)
            {
                keyValueStore.Add(GameScriptContextValueStoreKeys.OverrunDamage, overrunDamage);
            }
            var eventType = new GameScriptEventSet(GameScriptEvent.DealCombatDamageToPlayer, GameScriptEvent.DealDamage);
            return new GameScriptContext(sgame, attacker, eventType, player, presentation, keyValueStore);
        }

        public static GameScriptContext DealCombatDamageToCreature(SGame sgame, ISEntity attacker, ISEntity defender, int amount, Presentation presentation)
        {
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.DamageDealt, amount } };
            var eventType = new GameScriptEventSet(GameScriptEvent.DealCombatDamageToCreature, GameScriptEvent.DealDamage);
            return new GameScriptContext(sgame, attacker, eventType, defender, presentation, keyValueStore);
        }

        /// <summary>
        /// The damaged entity is both actor and target. The event set pairs TakeCombatDamage with
        /// the general TakeDamage, whereas the TakeDamage factory below raises TakeDamage alone.
        /// </summary>
        public static GameScriptContext TakeCombatDamage(SGame sgame, ISEntity actor, int amount, Presentation presentation)
        {
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.DamageTaken, amount } };
            var eventType = new GameScriptEventSet(GameScriptEvent.TakeCombatDamage, GameScriptEvent.TakeDamage);
            return new GameScriptContext(sgame, actor, eventType, actor, presentation, keyValueStore);
        }

        public static GameScriptContext TakeDamage(SGame sgame, ISEntity actor, int amount, Presentation presentation)
        {
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.DamageTaken, amount } };
            return new GameScriptContext(sgame, actor, GameScriptEvent.TakeDamage, actor, presentation, keyValueStore);
        }

        public static GameScriptContext LifeTap(SGame sgame, ISEntity actor, int amount, Presentation presentation)
        {
            // LifeTap stores its amount under the same HealthGained key that the HealthGained
            // factory uses, so only the event type tells the two apart.
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.HealthGained, amount } };
            return new GameScriptContext(sgame, actor, GameScriptEvent.LifeTap, actor, presentation, keyValueStore);
        }

        public static GameScriptContext HealthGained(SGame sgame, ISEntity actor, ISEntity target, int amount, Presentation presentation)
        {
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.HealthGained, amount } };
            return new GameScriptContext(sgame, actor, GameScriptEvent.HealthGained, target, presentation, keyValueStore);
        }

        public static GameScriptContext HealthLost(SGame sgame, ISEntity actor, ISEntity target, int amount, Presentation presentation)
        {
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.HealthLost, amount } };
            return new GameScriptContext(sgame, actor, GameScriptEvent.HealthLost, target, presentation, keyValueStore);
        }

        public static GameScriptContext Death(SGame sgame, ISEntity entity, Presentation presentation)
        {
            return new GameScriptContext(sgame, entity, GameScriptEvent.Death, entity, presentation);
        }

        /// <summary>
        /// The caller's array is kept as given, so Target reads its first element and yields null
        /// if the array is null or empty.
        /// </summary>
        public static GameScriptContext CastSpell(SGame sgame, ISEntity card, ISEntity[] targets, Presentation presentation)
        {
            return new GameScriptContext(sgame, card, GameScriptEvent.CastSpell, targets, presentation);
        }

        public static GameScriptContext CombatKill(SGame sgame, ISEntity killer, ISEntity killedEntity, Presentation presentation)
        {
            return new GameScriptContext(sgame, killer, GameScriptEvent.CombatKill, killedEntity, presentation);
        }

        public static GameScriptContext SurviveCombat(SGame sgame, ISEntity survivor, Presentation presentation)
        {
            return new GameScriptContext(sgame, survivor, GameScriptEvent.SurviveCombat, survivor, presentation);
        }

        /// <summary>
        /// The acting player becomes the target, not the actor; the amount goes under
        /// DivinationCount.
        /// </summary>
        public static GameScriptContext Divination(SGame sgame, ISEntity actor, ISEntity actingPlayer, int amount, Presentation presentation = null)
        {
            var keyValueStore = new Dictionary<string, object>() { { GameScriptContextValueStoreKeys.DivinationCount, amount } };
            return new GameScriptContext(sgame, actor, GameScriptEvent.Divination, actingPlayer, presentation, keyValueStore);
        }

        public static GameScriptContext RemoveCardFromGraveyard(SGame sgame, ISEntity actor, ISEntity scard, Presentation presentation)
        {
            return new GameScriptContext(sgame, actor, GameScriptEvent.RemoveCardFromGraveyard, scard, presentation);
        }

        public static GameScriptContext DiscardCard(SGame sgame, ISEntity actor, ISEntity scard, Presentation presentation)
        {
            return new GameScriptContext(sgame, actor, GameScriptEvent.Discard, scard, presentation);
        }

        public static GameScriptContext ActivateAbility(SGame sgame, ISEntity actor, ISEntity target, Presentation presentation)
        {
            return new GameScriptContext(sgame, actor, GameScriptEvent.ActivateAbility, target, presentation);
        }


        /// <summary>
        /// SelectionChanged, BeginDrag and EndDrag share one shape: the player acts and the
        /// selected or dragged entity is the target.
        /// </summary>
        public static GameScriptContext SelectionChanged(SGame sgame, ISEntity player, ISEntity selected, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.SelectionChanged, selected, presentation);
        }

        public static GameScriptContext BeginDrag(SGame sgame, ISEntity player, ISEntity dragging, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.BeginDrag, dragging, presentation);
        }

        public static GameScriptContext EndDrag(SGame sgame, ISEntity player, ISEntity dragging, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.EndDrag, dragging, presentation);
        }

        /// <summary>
        /// Keys of the numeric payload. The class is private, so code outside this struct has to
        /// use the same literal strings to read the values back.
        /// </summary>
        private static class GameScriptContextValueStoreKeys
        {
            public const string DamageTaken = "DamageTaken";
            public const string DamageDealt = "DamageDealt";
            public const string HealthGained = "HealthGained";
            public const string HealthLost = "HealthLost";
            public const string OverrunDamage = "OverrunDamage";
            public const string DivinationCount = "DivinationCount";
        }

        // Value store access
        public bool TryGetValue(string key, out object value)
        {
            // A null store counts as a miss: value is set to null and false is returned.
            if (KeyValueStore != null)
            {
                return KeyValueStore.TryGetValue(key, out value);
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Succeeds only when the key exists and the stored object is a T. Amounts are stored as
        /// int, so for a DamageDealt of 3, TryGetValue&lt;int&gt; gives 3 and true, while
        /// TryGetValue&lt;long&gt; gives 0 and false, because a boxed int is not a long.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            if (TryGetValue(key, out object objValue) && (objValue is T))
            {
                value = (T)objValue;
                return true;
            }
            value = default(T);
            return false;
        }
    }
}
