/*
 * Holds the rules-side state of one creature in a lane and carries it through play. The
 * constructor registers it with the game when one is given. Turn hooks (BeginPlayPhase,
 * EndPlayPhase, FinalizeEndTurn, Regenerate, Blight) refresh its actions and health, and the
 * attack, move and ability checks read the card's effect flags through hasEffect. The
 * ability-changing methods send each successful change through OnAddOrRemoveAbilities, which
 * reapplies the health modifier, may queue a death check for ProcessPendingOnAddOrRemoveAbilities
 * and, in a presentation game, queues a view update. Leaving play goes through FinalizeDeath,
 * FinalizeRemoveCard or ReturnFromPlay, while Clone, Checksum/Print and the JSON hooks copy and
 * verify the same fields.
 */
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A creature standing in a lane. It wraps the creature card (whose abilities it uses) and
    /// holds the per-creature state: controller team, lane, actions, health pools, energy and the
    /// turn flags. Health is kept in two pools: base health (printed health less damage) and
    /// temporary health (health granted by ability modifiers less the damage it absorbed). Damage
    /// takes the temporary pool first; losing a modifier takes back only what is left of it.
    /// </summary>
    [System.Serializable]
    public class SCreature : SEntity, ISEntity
    {
        /// <summary>
        /// Bit flags kept in the flags field. The three attack/move bits are cleared when the
        /// controller's turn begins and on a change of controller; the other bits are set and
        /// cleared only through the bool properties below.
        /// </summary>
        [System.Flags]
        public enum CreatureFlags : uint
        {
            None                            = 0,
            MovedThisTurn                   = 1 << 0,
            AttackedThisTurn                = 1 << 1,
            AttackedThisTurnUsingStandard   = 1 << 2,
            HasBrokenStealth                = 1 << 3,
            /// <summary>
            /// While set, CanAttack, CanMove and the action part of CanPayAbilityCost all fail;
            /// FinalizeEnterPlay clears it and hands out any Haste or Swift actions.
            /// </summary>
            IsEnteringPlay                  = 1 << 4,
            /// <summary>
            /// MarkedForDeath, MarkedForBanish and Destroyed each make IsAlive false even while
            /// health remains above zero.
            /// </summary>
            MarkedForDeath                  = 1 << 5,
            MarkedForBanish                 = 1 << 6,
            Destroyed                       = 1 << 7,

            /// <summary>
            /// The flags the client view mirrors.
            /// </summary>
            PresentMask = MovedThisTurn | AttackedThisTurn | AttackedThisTurnUsingStandard | HasBrokenStealth | IsEnteringPlay,
        }

        /// <summary>
        /// Lanes of a creature that left play are shifted by this much (see SLanes.RemoveCreature).
        /// </summary>
        const int OffLaneOffset = 20;

        /// <summary>
        /// Kept out of the checksum and out of binary serialization, so a restored creature has it
        /// null until OnAfterJsonDeserialize1Self sets it; members that may run without a game test
        /// it for null first.
        /// </summary>
        [OmitFromChecksum]
        [System.NonSerialized]
        private SGame sgame; // set at creation, on Clone and on restore
        public IID iid;
        public SCard scard;
        /// <summary>
        /// Values below -1 mark a creature that left play; PreviousOrCurrentLane recovers the
        /// former index from them.
        /// </summary>
        public int lane = -1; // starts off "not in play"
        /// <summary>
        /// Private but written to JSON; the team index behind GetTeamIndex, Team and the lane
        /// lookups, changed only by TeamIndex or ChangeController.
        /// </summary>
        [SerializeToJson]
        private int controller = 0; // team index

        [OmitIfDefault] public CreatureFlags flags;
        /// <summary>
        /// Action counters are 16-bit; GrantStandardAction and GrantMoveAction stop at
        /// ushort.MaxValue instead of wrapping to zero.
        /// </summary>
        [OmitIfDefault] public ushort standardActions;
        [OmitIfDefault] public ushort moveActions;
        /// <summary>
        /// Printed health less the damage temporary health did not absorb; heavy damage can push it
        /// to zero or below, and IsAlive then reads the creature as dead unless temporary health
        /// remains.
        /// </summary>
        public int baseHealth;
        [OmitIfDefault] public int temporaryHealth;
        /// <summary>
        /// MaxHealth is printed health plus this value, clamped at zero. applyHealthModifier
        /// compares the cache against it to find how much health to add or take back.
        /// </summary>
        [OmitIfDefault] public int healthModifier;   // the ability health modifier already applied
        [OmitIfDefault] public int energy;
        /// <summary>
        /// Game turn at construction, or 0 without a game; Clone copies it and Checksum folds it
        /// in.
        /// </summary>
        public int turnCreated;

        /// <summary>
        /// Leaves sgame null; Clone sets it right after construction.
        /// </summary>
        private SCreature() { } // used only by Clone() and serialization

        /// <summary>
        /// Registers itself with the game. The creature enters with its printed health and energy
        /// and with no actions; FinalizeEnterPlay hands out the first ones.
        /// </summary>
        public SCreature(SGame sgame, IID iid, SCard scard, int teamIndex)
        {
            // sgame and iid are set before SetSCard because SetSCard writes iid into the card's
            // ParentEntityIid.
            this.sgame = sgame;
            this.iid = iid;
            this.controller = teamIndex;
            SetSCard(sgame, scard);
            // A null game is tolerated: the creature is then dated turn 0 and not registered
            // anywhere.
            this.turnCreated = sgame != null ? sgame.Turn : 0;
            if (sgame != null)
                sgame.AddEntity(iid, this);
        }

        /// <summary>
        /// Both the creature and its card must pass, so a creature whose card was detached by
        /// banishment, bounce or FinalizeRemoveCard fails.
        /// </summary>
        public static bool IsValid(SCreature creature)
        {
            return creature != null && SCard.IsValid(creature.scard);
        }

        #region ISEntity
        /// <summary>
        /// The creature serves as its own ISEntity view.
        /// </summary>
        public override ISEntity ISEntity => this;

        public IID Iid => iid;
        public string Desc => string.Format("SCreature [{0} (IID:{1})]", Name, Iid);
        public string Name => scard != null ? scard.Name : "(null)";
        public SGame SGame => sgame;

        /// <summary>
        /// Passes PreviousOrCurrentLane rather than lane, so a creature whose lane was shifted off
        /// the board is still looked up by its former lane index.
        /// </summary>
        public int GetPlayerIdx(SGame sgame)
        {
            return sgame.getPlayerIdx(ActionTarget.Type.Creature, controller, PreviousOrCurrentLane);
        }

        /// <summary>
        /// The game argument is not read; the stored team index is returned.
        /// </summary>
        public int GetTeamIndex(SGame sgame)
        {
            return controller;
        }

        public bool HasCard => scard != null;
        public SCard SCard => scard;
        public GUID CardGuid => scard != null ? scard.Guid : GUID.Invalid;
        public CardData CardData => scard != null ? scard.CardData : null;
        public TargetZone Zone => TargetZone.InPlay;
        /// <summary>
        /// Returns a reference into the card, so callers change the card's abilities in place; it
        /// dereferences scard, so it needs a card attached.
        /// </summary>
        public ref SAbilities Abilities => ref scard.Abilities;
        public int Lane => lane;
        public ActionTarget.Type ActionTargetType => ActionTarget.Type.Creature;
        public ActionTarget BuildActionTarget() => ActionTarget.BuildCreature(this);

        public bool ImplementsValuesStore => scard != null;
        /// <summary>
        /// Without a card each read yields a new empty store, so anything written to it is not
        /// kept.
        /// </summary>
        public SValueStore ValueStoreImmutable => scard == null ? new SValueStore() : scard.ValueStore;
        public SValueStore ValueStoreMutable => scard == null ? new SValueStore() : scard.ValueStoreMutable;
        #endregion

        #region Properties
        /// <summary>
        /// Switches team only; unlike ChangeController it moves nothing between lanes and resets no
        /// counters or flags.
        /// </summary>
        public int TeamIndex { get { return controller; } set { controller = value; } }
        public STeam Team => sgame != null ? sgame.GetTeam(controller) : null;
        /// <summary>
        /// -1 when no card is attached.
        /// </summary>
        public int OwnerIndex => scard != null ? scard.owner : -1;
        public int TurnCreated => turnCreated;

        /// <summary>
        /// A creature that left play keeps its lane shifted by -20; this maps it back.
        /// </summary>
        public int PreviousOrCurrentLane => lane >= 0 || lane == -1 ? lane : lane + OffLaneOffset;

        /// <summary>
        /// Null rather than an empty set when no card is attached, so callers must test for it.
        /// </summary>
        public HashSet<string> Tags => scard != null ? scard.Tags : null;
        public HashSet<string> DamageImmunityFromTags => scard != null ? Abilities.GetDamageImmunityFromTags(CardData) : null;
        public bool IsEphemeral => scard != null && scard.IsEphemeral;
        public bool HasStealth => scard != null && scard.HasStealth;
        /// <summary>
        /// Per-player reveal masks later tested with SPlayer.IsRevealed; without a card they read
        /// as 0, revealed to nobody.
        /// </summary>
        public uint Revealed => scard != null ? scard.revealed : 0;
        public uint RevealedStealth => scard != null ? scard.revealedStealth : 0;

        public ushort StandardActions { get { return standardActions; } set { standardActions = value; } }
        public ushort MoveActions { get { return moveActions; } set { moveActions = value; } }
        public int Energy { get { return energy; } set { energy = value; } }

        /// <summary>
        /// Each of these properties maps one CreatureFlags bit through hasFlag and setFlag, so the
        /// flags field is the only storage.
        /// </summary>
        public bool MovedThisTurn { get { return hasFlag(CreatureFlags.MovedThisTurn); } set { setFlag(CreatureFlags.MovedThisTurn, value); } }
        public bool AttackedThisTurn { get { return hasFlag(CreatureFlags.AttackedThisTurn); } set { setFlag(CreatureFlags.AttackedThisTurn, value); } }
        public bool AttackedThisTurnUsingStandard { get { return hasFlag(CreatureFlags.AttackedThisTurnUsingStandard); } set { setFlag(CreatureFlags.AttackedThisTurnUsingStandard, value); } }
        public bool HasBrokenStealth { get { return hasFlag(CreatureFlags.HasBrokenStealth); } set { setFlag(CreatureFlags.HasBrokenStealth, value); } }
        public bool IsEnteringPlay { get { return hasFlag(CreatureFlags.IsEnteringPlay); } set { setFlag(CreatureFlags.IsEnteringPlay, value); } }
        public bool IsMarkedForDeath { get { return hasFlag(CreatureFlags.MarkedForDeath); } set { setFlag(CreatureFlags.MarkedForDeath, value); } }
        public bool IsMarkedForBanish { get { return hasFlag(CreatureFlags.MarkedForBanish); } set { setFlag(CreatureFlags.MarkedForBanish, value); } }
        /// <summary>
        /// Gone for good: banished, bounced or stripped of its card. A creature that merely died
        /// is not destroyed and can still be reanimated.
        /// </summary>
        public bool Destroyed { get { return hasFlag(CreatureFlags.Destroyed); } set { setFlag(CreatureFlags.Destroyed, value); } }

        bool hasFlag(CreatureFlags flag) { return (flags & flag) != 0; }
        /// <summary>
        /// Setting true ORs the bit in and false masks it out, so repeated sets of the same value
        /// change nothing.
        /// </summary>
        void setFlag(CreatureFlags flag, bool value) { if (value) flags |= flag; else flags &= ~flag; }

        /// <summary>
        /// The public check takes a flag set and does not test HasCard; the private hasEffect does
        /// and answers false once the card is gone.
        /// </summary>
        public bool HasEffectFlag(CardEffectFlagSet flags) => ISEntityExtensions.HasEffectFlag(this, flags);
        bool hasEffect(CardEffectFlag flag) => HasCard && ISEntityExtensions.HasEffectFlag(this, flag);

        /// <summary>
        /// Without a card the table default for that slot is returned, so attack and regeneration
        /// fall back to their defaults instead of failing.
        /// </summary>
        public int GetCachedValue(CardEffect.EffectCache cacheIndex)
        {
            return scard == null ? CardEffect.EffectCacheDefaults[(int)cacheIndex] : scard.GetCachedValue(cacheIndex);
        }

        /// <summary>
        /// Printed attack plus the ModifyAttack cache and may go negative: attack 2 with a modifier
        /// of -3 gives -1, which Attack then clamps to 0.
        /// </summary>
        public int UnclampedAttack => CardData != null ? CardData.attack + GetCachedValue(CardEffect.EffectCache.ModifyAttack) : 0;
        public int Attack => XMath.Max(0, UnclampedAttack);

        /// <summary>
        /// Health modifiers from abilities are summed in the ModifyHealth effect cache slot; it is
        /// looked up by name so a table without that slot reads as no modifier.
        /// </summary>
        static readonly int healthCacheIndex = System.Enum.TryParse("ModifyHealth", out CardEffect.EffectCache index) ? (int)index : -1;

        /// <summary>
        /// Returns 0 without a card or when healthCacheIndex is not above zero, so the health math
        /// then treats the card as unmodified.
        /// </summary>
        static int cachedHealthModifier(SCard card)
        {
            return card != null && healthCacheIndex > 0 ? card.GetCachedValue((CardEffect.EffectCache)healthCacheIndex) : 0;
        }

        /// <summary>
        /// These setters write the pools directly with no clamping and fire no triggers;
        /// HealthModify is the path that raises HealthGained and HealthLost.
        /// </summary>
        public int BaseHealth { get { return baseHealth; } set { baseHealth = value; } }
        public int TemporaryHealth { get { return temporaryHealth; } set { temporaryHealth = value; } }
        /// <summary>
        /// Sum of both pools: base 2 and temporary 3 give 5. Can fall to zero or below after
        /// damage.
        /// </summary>
        public int CurHealth => baseHealth + temporaryHealth;
        public int PrintedHealth => CardData != null ? CardData.health : 0;
        /// <summary>
        /// Printed 4 with modifier +2 gives 6; with modifier -5 the sum is -1 and the clamp gives
        /// 0.
        /// </summary>
        public int MaxHealth => XMath.Max(0, PrintedHealth + healthModifier);

        /// <summary>
        /// Scarred creatures cannot be healed.
        /// </summary>
        public bool CanBeHealed => !hasEffect(CardEffectFlag.Scarred);

        /// <summary>
        /// Alive means in a lane with health left and not on its way out.
        /// </summary>
        public bool IsAlive => HasCard && lane >= 0 && CurHealth > 0
            && (flags & (CreatureFlags.MarkedForDeath | CreatureFlags.MarkedForBanish | CreatureFlags.Destroyed)) == 0;
        #endregion

        /// <summary>
        /// Releases the old card only if it still points at this creature, then adopts the new one,
        /// puts it in play and rebuilds the health pools and energy from its printed stats.
        /// </summary>
        public void SetSCard(SGame sgame, SCard value)
        {
            if (scard != null && scard.ParentEntityIid == iid)
                scard.ParentEntityIid = IID.Invalid;
            scard = value;
            // Passing null only detaches; health, modifier and energy keep their old values.
            if (scard == null)
                return;
            scard.ParentEntityIid = iid;
            scard.Zone = TargetZone.InPlay;
            // A new card brings its own printed stats; the modifiers it carries are applied as
            // temporary health.
            baseHealth = scard.CardData != null ? scard.CardData.health : 0;
            // Printed 5 with modifier +2 gives base 5 and temporary 2; with -2 it gives base 3 and
            // temporary 0. Either way CurHealth starts equal to MaxHealth.
            healthModifier = cachedHealthModifier(scard);
            temporaryHealth = XMath.Max(0, healthModifier);
            if (healthModifier < 0)
                baseHealth = XMath.Max(0, baseHealth + healthModifier);
            // Energy restarts at the card's printed value, discarding whatever the previous card
            // left.
            energy = scard.CardData != null ? scard.CardData.Energy : 0;
        }

        /// <summary>
        /// Tests that the lane slot holds this very instance, not just that lane is in range, so a
        /// stale lane index after removal reads as not in play.
        /// </summary>
        public bool IsInPlay(SGame sgame)
        {
            var team = sgame.GetTeam(controller);
            return team != null && team.lanes.IsValidIdx(lane) && team.lanes[lane].creature == this;
        }

        public int GetLaneLine()
        {
            return scard != null ? scard.GetLaneLine() : 1;
        }

        /// <summary>
        /// With no lane (-1) control follows team membership; otherwise CanControlLane decides,
        /// using the former lane for a creature shifted off the board.
        /// </summary>
        public bool CanBeControlledBy(SGame sgame, int playerIndex)
        {
            int l = PreviousOrCurrentLane;
            if (l < 0)
                return sgame.GetTeamIndex(playerIndex) == controller;
            return sgame.CanControlLane(playerIndex, controller, l);
        }

        #region Health
        /// <summary>
        /// Damage (negative delta) is taken from temporary health first; healing (positive delta)
        /// restores base health up to the printed health, then temporary health up to the
        /// modifier. Presentation is left to SequenceHealthUpdate.
        /// </summary>
        public void HealthModify(SGame sgame, int delta)
        {
            // The total is taken before any change so the trigger below follows the net effect,
            // not the requested delta.
            int before = CurHealth;
            if (delta < 0)
            {
                // Damage example: temporary 2, base 4, delta -5. Two points come off temporary,
                // the delta shrinks to -3 and base becomes 1, so CurHealth drops from 6 to 1. Base
                // can go negative under heavy damage.
                int fromTemporary = XMath.Min(temporaryHealth, -delta);
                if (fromTemporary > 0)
                {
                    temporaryHealth -= fromTemporary;
                    delta += fromTemporary;
                }
                baseHealth += delta;
            }
            else if (delta > 0)
            {
                // Heal example: printed 5, base 3, modifier 2, temporary 0, delta 4. Base takes 2
                // to reach 5, the remaining 2 fill temporary up to the modifier, and CurHealth
                // goes from 3 to 7.
                int toBase = XMath.Max(0, XMath.Min(delta, PrintedHealth - baseHealth));
                baseHealth += toBase;
                delta -= toBase;
                // The Max(0, …) keeps a negative modifier, or temporary health already above the
                // modifier, from draining health during a heal.
                int toTemporary = XMath.Max(0, XMath.Min(delta, healthModifier - temporaryHealth));
                temporaryHealth += toTemporary;
                delta -= toTemporary;
                // Healing beyond both caps only happens when max health shrank below the printed
                // health; it is dropped.
            }

            // Only a net change fires a trigger, so a zero delta or a heal stopped entirely by the
            // caps raises nothing.
            int change = CurHealth - before;
            if (change > 0)
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.HealthGained, this));
            else if (change < 0)
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.HealthLost, this));
        }

        /// <summary>
        /// Adds value to the creature's health without the heal caps: base health is filled up to
        /// the printed health and the rest goes to temporary health.
        /// </summary>
        public void HealthIncrementBaseTemporary(SGame sgame, int value)
        {
            // Zero or negative values go straight into base health, skipping temporary health
            // unlike HealthModify's damage path, and no health trigger fires here.
            if (value <= 0)
            {
                baseHealth += value;
                return;
            }
            // Printed 4, base 3, value 5: base takes 1 and temporary takes the other 4, with no
            // cap at the modifier.
            int toBase = XMath.Max(0, XMath.Min(value, PrintedHealth - baseHealth));
            baseHealth += toBase;
            temporaryHealth += value - toBase;
        }

        /// <summary>
        /// Applies a change of the ability health modifier: a gain adds temporary health, a loss
        /// takes temporary health first and then base health. Returns true when health changed.
        /// </summary>
        bool applyHealthModifier()
        {
            // Loss example: modifier 3 drops to 0 with temporary 1 and base 4. Temporary loses its
            // 1 and base loses the other 2, ending at 0 and 2.
            if (scard == null)
                return false;
            int newModifier = cachedHealthModifier(scard);
            int delta = newModifier - healthModifier;
            // An unchanged cache leaves both pools alone, which lets OnAddOrRemoveAbilities call
            // this after every ability change.
            if (delta == 0)
                return false;
            // Storing the new modifier makes it the baseline for the next comparison, so the same
            // gain is never applied twice.
            healthModifier = newModifier;
            if (delta > 0)
            {
                temporaryHealth += delta;
            }
            else
            {
                int fromTemporary = XMath.Min(temporaryHealth, -delta);
                temporaryHealth -= fromTemporary;
                baseHealth -= (-delta) - fromTemporary;
            }
            return true;
        }

        /// <summary>
        /// End of the controller's turn: the regeneration value heals the creature.
        /// </summary>
        public void Regenerate(SGame sgame)
        {
            // A dead, marked or off-lane creature does not regenerate.
            if (!IsAlive)
                return;
            int amount = GetCachedValue(CardEffect.EffectCache.Regenerate);
            // The heal is capped at the gap to MaxHealth: regeneration 3 at health 5 of 7 heals 2,
            // and a Scarred or full creature is skipped.
            if (amount <= 0 || !CanBeHealed || CurHealth >= MaxHealth)
                return;
            HealthModify(sgame, XMath.Min(amount, MaxHealth - CurHealth));
            SequenceHealthUpdate(sgame, true);
        }

        /// <summary>
        /// Start of the controller's turn: a creature carrying the blight modifier withers by one
        /// health per blight it carries, and dies when nothing is left.
        /// </summary>
        public void Blight(SGame sgame)
        {
            if (!IsAlive)
                return;
            // Without a blight modifier in the database the step is skipped.
            var blight = CardAbilityDatabase.Instance.BlightModifier;
            if (blight == null)
                return;
            // Each live copy of the blight ability counts once, so two copies cost two health.
            int count = 0;
            foreach (var ability in Abilities.GetAbilities(CardData))
                if (ability.Data == blight && ability.IsAlive)
                    ++count;
            if (count == 0)
                return;
            HealthModify(sgame, -count);
            SequenceHealthUpdate(sgame, true);
            // Death is decided here at once rather than through the pending ability check.
            if (CurHealth <= 0)
                GameSimulator.KillCreature(sgame, this);
        }
        #endregion

        #region Actions
        /// <summary>
        /// The creature's own turn begins: its actions are refreshed (Immobile creatures get no
        /// move) and shown on the board, and the turn flags cleared. Both sides fire their begin
        /// triggers and drop abilities that expire at the beginning of a turn.
        /// </summary>
        public bool BeginPlayPhase(SGame sgame, bool activeTurn)
        {
            // Only the active side gets fresh actions: one standard action and one move, or no
            // move when Immobile. The counters are set, not added to, so leftover actions do not
            // stack.
            if (activeTurn)
            {
                flags &= ~(CreatureFlags.MovedThisTurn | CreatureFlags.AttackedThisTurn | CreatureFlags.AttackedThisTurnUsingStandard);
                standardActions = 1;
                moveActions = (ushort)(hasEffect(CardEffectFlag.Immobile) ? 0 : 1);
                // presentActions captures the refreshed counters and highlights before the begin
                // trigger runs.
                presentActions(sgame);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this));
            }
            else
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this));
            }

            // A second context is built for expiry; both sides drop abilities flagged to expire at
            // the beginning of a turn, and the return value tells whether any were removed.
            SActivationContext activationContext = new SActivationContext(sgame, this, activeTurn ? Trigger.BeginPlayPhase : Trigger.BeginOpponentPlayPhase, this);
            return RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtBeginningOfTurn);
        }

        public void EndPlayPhase(SGame sgame, bool isActiveTurn)
        {
            // Fires the end trigger for this side, then expires end-of-turn abilities through a
            // context that carries both end triggers.
            SAbilities.TriggerAbilities(new SActivationContext(sgame, this, isActiveTurn ? Trigger.EndPlayPhase : Trigger.EndOpponentPlayPhase, this));
            SActivationContext activationContext = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this);
            RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtEndOfTurn);
        }

        /// <summary>
        /// The controller's turn is over: unused actions lapse and broken stealth is restored.
        /// </summary>
        public void FinalizeEndTurn(SGame sgame, bool isActiveTurn)
        {
            // Only the active side loses its unused actions and regains hidden stealth; the
            // opposing side keeps its counters.
            if (!isActiveTurn)
                return;
            standardActions = 0;
            moveActions = 0;
            HasBrokenStealth = false;
        }

        /// <summary>
        /// Runs from the trigger queue after the summon/enter-play triggers: summoning sickness
        /// leaves a fresh creature without actions unless it has Haste (attack and move) or Swift
        /// (move).
        /// </summary>
        public void FinalizeEnterPlay(ref SActivationContext context)
        {
            // Runs once: the flag is cleared first, so a second call returns early.
            if (!IsEnteringPlay)
                return;
            IsEnteringPlay = false;
            bool haste = hasEffect(CardEffectFlag.Haste);
            // Immobile blocks the move even with Haste; existing actions are kept, and Haste or
            // Swift only raise a counter that is at zero to one.
            bool canMove = (haste || hasEffect(CardEffectFlag.Swift)) && !hasEffect(CardEffectFlag.Immobile);
            if (haste && standardActions == 0)
                standardActions = 1;
            if (canMove && moveActions == 0)
                moveActions = 1;
            presentActions(context.sgame);
        }

        public void GrantStandardAction()
        {
            // Stops at ushort.MaxValue rather than wrapping.
            if (standardActions < ushort.MaxValue)
                ++standardActions;
        }

        public void GrantMoveAction()
        {
            if (moveActions < ushort.MaxValue)
                ++moveActions;
        }

        /// <summary>
        /// AttackedThisTurn is set even when no standard action was left to spend;
        /// AttackedThisTurnUsingStandard only when one was actually spent.
        /// </summary>
        public void ConsumeAttackAction()
        {
            if (standardActions > 0)
            {
                --standardActions;
                AttackedThisTurnUsingStandard = true;
            }
            AttackedThisTurn = true;
        }

        public void ConsumeMoveAction()
        {
            // Does nothing at zero, so the counter never wraps.
            if (moveActions > 0)
                --moveActions;
        }

        bool isControllersTurn(SGame sgame)
        {
            return sgame.IsTeamsTurn(controller);
        }

        /// <summary>
        /// All must hold: alive in its own lane slot, past entering play, a standard action left on
        /// its controller's turn, and no CannotAttack, Stun or Defender.
        /// </summary>
        public bool CanAttack(SGame sgame)
        {
            if (!IsAlive || !IsInPlay(sgame) || IsEnteringPlay)
                return false;
            if (standardActions == 0 || !isControllersTurn(sgame))
                return false;
            if (hasEffect(CardEffectFlag.CannotAttack) || hasEffect(CardEffectFlag.Stun) || hasEffect(CardEffectFlag.Defender))
                return false;
            return true;
        }

        /// <summary>
        /// Immobile wins over Teleport. Teleport gives LanesPerSide, which reaches every lane on
        /// the side; otherwise the range is one lane.
        /// </summary>
        public int GetMoveRange(SGame sgame)
        {
            if (hasEffect(CardEffectFlag.Immobile))
                return 0;
            return hasEffect(CardEffectFlag.Teleport) ? sgame.LanesPerSide : 1;
        }

        /// <summary>
        /// Stun blocks moving, but unlike attacking, Defender does not.
        /// </summary>
        public bool CanMove(SGame sgame)
        {
            if (!IsAlive || !IsInPlay(sgame) || IsEnteringPlay)
                return false;
            if (moveActions == 0 || !isControllersTurn(sgame))
                return false;
            if (hasEffect(CardEffectFlag.Stun))
                return false;
            return GetMoveRange(sgame) > 0;
        }

        /// <summary>
        /// Lanes in move range the controlling player controls; occupied ones mean a swap.
        /// </summary>
        public int[] GetMoveDestinations(SGame sgame)
        {
            // Empty when the creature has no team or no valid lane.
            var result = new List<int>();
            var team = Team;
            if (team == null || !team.lanes.IsValidIdx(lane))
                return result.ToArray();
            int range = GetMoveRange(sgame);
            int playerIndex = GetPlayerIdx(sgame);
            for (int l = 0; l < team.lanes.Count; ++l)
            {
                // On four lanes, a creature in lane 1 with range 1 gets distances 1, 0, 1, 2;
                // lanes 0 and 2 qualify, its own lane is skipped at distance 0 and lane 3 is too
                // far.
                int distance = l > lane ? l - lane : lane - l;
                if (distance == 0 || distance > range)
                    continue;
                // A lane is kept only when the creature's player may control it on this team; an
                // occupied lane stays in the list.
                if (team.CanControl(sgame, playerIndex, l))
                    result.Add(l);
            }
            return result.ToArray();
        }

        /// <summary>
        /// How this creature relates to the given lane of another team: range (same lane, or an
        /// adjacent one with Agile or TridentAttack), hidden stealth defenders, Defender
        /// protection of neighbouring lanes, and whether a creature or the player would be hit.
        /// </summary>
        public ThreatenResult ThreatensLane(SGame sgame, int teamIndex, int laneIndex)
        {
            // Checks run in a fixed order and the first failure decides the result: bad lane or
            // creature off the board, own team, Defender, attack restriction, range, hidden
            // stealth target, then a neighbouring Defender.
            var team = sgame.GetTeam(teamIndex);
            if (team == null || !team.lanes.IsValid || !team.lanes.IsValidIdx(laneIndex) || lane < 0)
                return ThreatenResult.InvalidLane;
            if (teamIndex == controller)
                return ThreatenResult.NotEnemy;
            if (hasEffect(CardEffectFlag.Defender))
                return ThreatenResult.DefendersCantAttack;
            if (hasEffect(CardEffectFlag.CannotAttack) || hasEffect(CardEffectFlag.Stun))
                return ThreatenResult.AttackRestriction;

            // Distance 1 needs Agile or TridentAttack, and Agile takes precedence when both are
            // present; any greater distance is out of range.
            int distance = laneIndex > lane ? laneIndex - lane : lane - laneIndex;
            bool viaAgile = false, viaTrident = false;
            if (distance == 1)
            {
                if (hasEffect(CardEffectFlag.Agile)) viaAgile = true;
                else if (hasEffect(CardEffectFlag.TridentAttack)) viaTrident = true;
                else return ThreatenResult.OutOfRange;
            }
            else if (distance != 0)
            {
                return ThreatenResult.OutOfRange;
            }

            int playerIndex = GetPlayerIdx(sgame);
            SCreature target = team.GetCreatureFromLane(laneIndex);
            bool targetIsDefender = false;
            // A dead or missing creature counts as an empty lane, so the attack would reach the
            // player.
            if (target != null && target.IsAlive)
            {
                // A stealthed target still hidden from this creature's player makes the lane read
                // as Lurking, even before Defender protection is checked.
                if (target.HasStealth && !target.HasBrokenStealth && !SPlayer.IsRevealed(target.RevealedStealth, playerIndex))
                    return ThreatenResult.Lurking;
                targetIsDefender = target.hasEffect(CardEffectFlag.Defender);
            }
            else
            {
                target = null;
            }

            // A visible enemy Defender protects the lanes next to it.
            if (!targetIsDefender)
            {
                // Visits only laneIndex-1 and laneIndex+1 and skips indexes off the board. A
                // hidden stealthed Defender gives no protection, and when the target is itself a
                // Defender its neighbours are not checked.
                for (int l = laneIndex - 1; l <= laneIndex + 1; l += 2)
                {
                    if (!team.lanes.IsValidIdx(l))
                        continue;
                    var neighbour = team.GetCreatureFromLane(l);
                    if (neighbour != null && neighbour.IsAlive && neighbour.hasEffect(CardEffectFlag.Defender)
                        && (!neighbour.HasStealth || neighbour.HasBrokenStealth || SPlayer.IsRevealed(neighbour.RevealedStealth, playerIndex)))
                        return ThreatenResult.Defended;
                }
            }

            // With a live target the result names how it is reached; otherwise the same routes
            // lead to the player.
            if (target != null)
            {
                if (viaAgile) return ThreatenResult.CanAttackMinionViaAgile;
                if (viaTrident) return ThreatenResult.CanAttackMinionViaTridentAttack;
                return targetIsDefender ? ThreatenResult.CanAttackMinionWithDefender : ThreatenResult.CanAttackMinion;
            }
            if (viaAgile) return ThreatenResult.CanAttackPlayerViaAgile;
            if (viaTrident) return ThreatenResult.CanAttackPlayerViaTridentAttack;
            return ThreatenResult.CanAttackPlayer;
        }

        /// <summary>
        /// Relies on enum order: any result at or above ThreatenResult.CanAttack counts as allowed,
        /// so a new success value has to sort there.
        /// </summary>
        public bool CanAttackLane(SGame sgame, int teamIndex, int laneIndex)
        {
            return ThreatensLane(sgame, teamIndex, laneIndex) >= ThreatenResult.CanAttack;
        }

        /// <summary>
        /// True only when the lane is empty, so the attack would reach the player; a creature in
        /// the lane blocks it.
        /// </summary>
        public bool CanAttackPlayerThroughLane(SGame sgame, int teamIndex, int laneIndex)
        {
            // Tests lane relations only, without the action and turn checks of CanAttack.
            var threat = ThreatensLane(sgame, teamIndex, laneIndex);
            return threat == ThreatenResult.CanAttackPlayer
                || threat == ThreatenResult.CanAttackPlayerViaAgile
                || threat == ThreatenResult.CanAttackPlayerViaTridentAttack;
        }
        #endregion

        #region Ability activation
        /// <summary>
        /// The creature side of an activated ability: it must be alive and in play, the ability
        /// live and activatable, once-per-turn respected, and the creature able to pay the action,
        /// energy and life parts of the cost; the player side is checked by the player.
        /// </summary>
        public bool CanActivateAbility(SGame sgame, SPlayer player, SCardAbility ability, int abilityIndex)
        {
            // Cheap creature checks come first; the player's part of the cost is checked last, and
            // a null player fails.
            if (ability == null || !IsAlive || !IsInPlay(sgame))
                return false;
            if (!ability.IsAlive || !ability.IsTriggered(Trigger.Activate))
                return false;
            // Once-per-turn compares the turn the ability was last used with the current game
            // turn.
            if (ability.OncePerTurn && ability.usedOnTurn == sgame.Turn)
                return false;
            if (!CanPayAbilityCost(ability))
                return false;
            if (player == null || !player.CanPayAbilityCost(this, ability))
                return false;
            return true;
        }

        /// <summary>
        /// A null cost is free. An action cost needs a standard action on a creature past entering
        /// play and not stunned; energy and creature-life costs need at least that amount, so a
        /// life cost of 3 at health 3 passes and leaves the creature at 0.
        /// </summary>
        public bool CanPayAbilityCost(SCardAbility ability)
        {
            SCardAbilityCost cost = ability.Cost;
            if (cost == null)
                return true;
            if ((cost.costAction || cost.costEnergyAction) && (standardActions == 0 || IsEnteringPlay || hasEffect(CardEffectFlag.Stun)))
                return false;
            if (cost.costEnergy > 0 && energy < cost.costEnergy)
                return false;
            if (cost.costCreatureLife > 0 && CurHealth < cost.costCreatureLife)
                return false;
            return true;
        }

        /// <summary>
        /// Pays the creature side of the cost. Paying life can leave the creature at 0 health; the
        /// caller kills it.
        /// </summary>
        public bool PayAbilityCost(SGame sgame, SPlayer player, SCardAbility ability)
        {
            // Affordability is checked again first, so nothing is spent on a payment that cannot
            // be completed.
            if (!CanPayAbilityCost(ability))
                return false;
            SCardAbilityCost cost = ability.Cost;
            if (cost == null)
                return true;
            // Either action flag spends a single standard action; the guard keeps the ushort from
            // wrapping.
            if ((cost.costAction || cost.costEnergyAction) && standardActions > 0)
                --standardActions;
            if (cost.costEnergy != 0)
                energy -= cost.costEnergy;
            if (cost.costCreatureLife > 0)
            {
                // Life is paid as damage, so temporary health goes first and HealthLost fires.
                HealthModify(sgame, -cost.costCreatureLife);
                SequenceHealthUpdate(sgame, true);
            }
            // The view receives the reduced counters together with freshly computed highlights.
            presentActions(sgame);
            return true;
        }
        #endregion

        #region Abilities
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            // Uses the context's game when set, otherwise the stored one; with neither, only the
            // stealth and health steps run.
            SGame gs = context.ActivationContext.sgame ?? sgame;

            // A creature that just gained stealth hides from everyone who cannot see its face.
            if (scard != null && !context.HadStealth && HasStealth)
                scard.revealedStealth = scard.revealed;

            // Health modifier changes are applied now; death from them is checked once the
            // current trigger has resolved (ProcessPendingOnAddOrRemoveAbilities).
            bool healthChanged = applyHealthModifier();
            // The death check is queued by IID for ProcessPendingOnAddOrRemoveAbilities, so a
            // creature brought to zero here is not killed inside the trigger that caused it.
            if (healthChanged && gs != null)
                gs.SchedulePendingOnAddRemoveAbilities(iid);

            if (gs != null)
                SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);

            if (gs != null && gs.IsPresentation && scard != null)
            {
                using (var presentation = new Presentation("SCreature.OnAddOrRemoveAbilities"))
                {
                    // Every value the view needs is read into locals now; the callback runs later
                    // and would otherwise see whatever state the game has reached by then.
                    IID creatureIid = iid;
                    SAbilities creatureAbilities = Abilities.Clone();
                    int attack = Attack;
                    int curHealth = CurHealth;
                    int maxHealth = MaxHealth;
                    CreatureFlags creatureFlags = flags & CreatureFlags.PresentMask;
                    Creature.PresentationFlag presentationFlags = GetPresentationFlags(gs);
                    HashSet<GUID> added = context.AddedConditionEvalAbilities;
                    HashSet<GUID> removed = context.RemovedConditionEvalAbilities;

                    presentation.Sequence(creatureIid, PresentationChannel.Property, 0f, () =>
                    {
                        // The view object is looked up by IID and the update is skipped if it no
                        // longer exists.
                        var creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                        if (creature != null)
                        {
                            creature.OverwriteAbilities(creatureAbilities);
                            creature.Attack = attack;
                            creature.SetHealth(curHealth, maxHealth);
                            creature.Flags = creatureFlags;
                            creature.PresentationFlags = presentationFlags;
                            creature.SetupAttackHealthText();
                            creature.UpdateLaneLine();
                            CardAbilities.TryPlayConditionEvalAbilitiesFx(added, creature, true);
                            CardAbilities.TryPlayConditionEvalAbilitiesFx(removed, creature, false);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Kills the creature when ability changes left it without health.
        /// </summary>
        public void ProcessPendingOnAddOrRemoveAbilities(SGame sgame)
        {
            // Shows the health first, then kills only a creature still in its lane and not already
            // marked, so a queued check for one already on its way out does nothing.
            SequenceHealthUpdate(sgame, true);
            if (CurHealth <= 0 && IsInPlay(sgame) && !IsMarkedForDeath && !IsMarkedForBanish)
                GameSimulator.KillCreature(sgame, this);
        }

        /// <summary>
        /// False without a card or when the ability list refuses the ability; the follow-up runs
        /// only after a real change.
        /// </summary>
        public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
        {
            if (!HasCard || !scard.Abilities.AddAbility(CardData, ability, ref context))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        /// <summary>
        /// Builds the add/remove context from an activation context and defers to the overload
        /// above.
        /// </summary>
        public bool AddAbility(ref SActivationContext context, SCardAbility ability)
        {
            var acontext = new AddOrRemoveAbilityContext(ref context, this);
            return AddAbility(ability, ref acontext);
        }

        /// <summary>
        /// A soft removal matched by ability data and source IID; disable is passed through to the
        /// ability list.
        /// </summary>
        public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid, bool disable = false)
        {
            if (!HasCard)
                return false;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (!scard.Abilities.RemoveAbilitySoft(CardData, abilityData, sourceIid, ref context, disable))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        /// <summary>
        /// mask selects the expiry flag to match and source is handed to the ability list; the
        /// overload below passes NullSEntity.Instance.
        /// </summary>
        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
        {
            if (!HasCard)
                return false;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (!scard.Abilities.RemoveExpiredAbilities(mask, source, ref context))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask)
        {
            return RemoveExpiredAbilities(ref activationContext, mask, NullSEntity.Instance);
        }

        /// <summary>
        /// Adds the card's moving-into-range abilities; presentation and health follow only when
        /// something was added.
        /// </summary>
        public bool AddMovingIntoRangeAbilities(ref SActivationContext context)
        {
            if (!HasCard)
                return false;
            var acontext = new AddOrRemoveAbilityContext(ref context, this);
            if (!scard.Abilities.AddMovingIntoRangeAbilities(ref acontext))
                return false;
            OnAddOrRemoveAbilities(ref acontext);
            return true;
        }

        /// <summary>
        /// Reevaluates the card's conditional abilities against this creature; the follow-up runs
        /// only when the set changed.
        /// </summary>
        public void UpdateConditionalAbilities(ref SActivationContext activationContext)
        {
            if (!HasCard)
                return;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (scard.Abilities.UpdateConditionalAbilities(this, ref context))
                OnAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Refreshes the card's cached evaluated values; a change goes through the same follow-up
        /// as an ability change, health modifier included.
        /// </summary>
        public bool UpdateCachedEvalValues(ref SActivationContext activationContext)
        {
            if (!HasCard)
                return false;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (!scard.UpdateCachedEvalValues(ref context))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        /// <summary>
        /// Suppresses the listed abilities granted by source without removing them; the unsuppress
        /// method below reverses it.
        /// </summary>
        public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            if (!HasCard)
                return;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (scard.Abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
                OnAddOrRemoveAbilities(ref context);
        }

        public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            if (!HasCard)
                return;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (scard.Abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
                OnAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Removes the listed abilities granted by source outright.
        /// </summary>
        public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            if (!HasCard)
                return;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // The copied context names this creature as its actor before the removal runs.
            context.ActivationContext.sactor = this;
            if (scard.Abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
                OnAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Warded absorbs one hit and is spent: the first live ability granting Warded is removed.
        /// </summary>
        public void WardEffect(SGame sgame)
        {
            // Only the first live Warded grant is removed, so a creature holding two keeps one;
            // the health view is refreshed even when none was found.
            if (HasCard)
            {
                foreach (var ability in Abilities.GetAbilities(CardData))
                {
                    if (ability.IsAlive && ability.Data.effectFlags.HasFlags(CardEffectFlag.Warded))
                    {
                        var context = new SActivationContext(sgame, this, TriggerSet.None, this);
                        RemoveAbility(ref context, ability.Data, ability.Source);
                        break;
                    }
                }
            }
            SequenceHealthUpdate(sgame, true);
        }

        /// <summary>
        /// A heal hit a creature that cannot be healed: the view shows its unchanged health.
        /// </summary>
        public void CantHealEffect(SGame sgame)
        {
            SequenceHealthUpdate(sgame, true);
        }
        #endregion

        #region Stealth
        /// <summary>
        /// Delegates to the card, which holds the reveal masks; without a card nothing happens.
        /// </summary>
        public void RevealStealthAll(SGame sgame)
        {
            if (scard != null)
                scard.RevealStealthAll(sgame);
        }

        /// <summary>
        /// Reveals a stealthed creature to everyone before it acts or is hit, and shows it.
        /// </summary>
        public void TryRevealStealthAndPresent(SGame sgame, Presentation presentation)
        {
            // Returns early once every player already sees the stealth, so repeated calls add no
            // presentation time.
            if (scard == null || !HasStealth || scard.revealedStealth == sgame.AllPlayersRevealedFlags)
                return;
            RevealStealthAll(sgame);
            // The presentation clock moves on by the value the reveal returns, so later steps in
            // the same presentation come after it.
            if (presentation != null && presentation.IsActive)
                presentation.IncrementCurrentTime(Creature.PresentStealthCreatureReveal(sgame, this, presentation));
        }
        #endregion

        #region Leaving play
        /// <summary>
        /// Runs from the trigger queue after killCreature: in-play abilities go, and the card goes
        /// to its owner's graveyard, or is banished (removeFromPlay, or an ephemeral card), which
        /// also destroys the creature.
        /// </summary>
        public void FinalizeDeath(ref SActivationContext context, bool removeFromPlay)
        {
            // A creature already destroyed or without a card returns at once, so a second run
            // changes nothing.
            var gs = context.sgame ?? sgame;
            if (scard == null || Destroyed)
                return;
            var acontext = new AddOrRemoveAbilityContext(ref context, this);
            // In-play abilities are stripped before the destination is chosen, and
            // OnAddOrRemoveAbilities is not called for this removal.
            scard.RemoveInPlayAbilities(ref acontext);

            // Any one of the three conditions means banishment; presentDeath runs before scard is
            // cleared because it clones the card's abilities.
            bool banish = removeFromPlay || IsMarkedForBanish || scard.IsEphemeral;
            presentDeath(gs, banish);
            if (banish)
            {
                // Banish path: card and creature both leave the entity table and the creature is
                // destroyed for good; each removal is guarded so an entity already gone is
                // skipped.
                scard.Zone = TargetZone.Banished;
                if (gs.GetEntity<SEntity>(scard.Iid) != null)
                    gs.RemoveEntity(scard.Iid);
                scard.ParentEntityIid = IID.Invalid;
                scard = null;
                Destroyed = true;
                if (gs.GetEntity<SEntity>(iid) != null)
                    gs.RemoveEntity(iid);
            }
            else
            {
                // Graveyard path: the creature is not destroyed and keeps its card reference,
                // which reanimation relies on.
                var owner = gs.GetPlayer(scard.owner);
                if (XDebug.Verify(owner != null))
                    owner.SendCardToGraveyard(gs, scard);
            }
            // The queued death check is dropped on both paths.
            gs.TryRemovePendingOnAddRemoveAbilities(iid);
        }

        /// <summary>
        /// The board follows: the creature leaves, its card goes to the graveyard or is banished.
        /// A dead creature left in the game until its next copy is pending destruction meanwhile.
        /// </summary>
        void presentDeath(SGame gs, bool banish)
        {
            // In the view a banished card plays its banish animation; otherwise the card is shown
            // going to the graveyard and the creature view is added to PendingDestruction instead
            // of being destroyed at once.
            if (!gs.IsPresentation)
                return;
            using (var presentation = new Presentation("SCreature.FinalizeDeath"))
            {
                IID creatureIid = iid;
                // Abilities are cloned now because the banish path clears scard right after this
                // call.
                SAbilities abilities = scard.Abilities.Clone();
                presentation.Sequence(creatureIid, PresentationChannel.Position | PresentationChannel.Property, 0f, () =>
                {
                    var creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                    var card = creature != null ? creature.card : null;
                    if (card == null)
                        return;
                    if (banish)
                        card.AnimateBanishFromGame(true, abilities);
                    else
                    {
                        card.OverwriteAbilities(abilities);
                        card.ShowCard(ignoreEffectiveZoom: false);
                        card.SendToGraveyard();
                    }
                    creature.FinalizeRemoveCard();
                    if (!banish)
                        GameController.Instance.PendingDestruction.Add(creatureIid);
                });
            }
        }

        /// <summary>
        /// Detaches the card of a dead creature (reanimation takes it back) and retires the
        /// creature entity.
        /// </summary>
        public void FinalizeRemoveCard(SGame sgame)
        {
            // Clears the lane only if the slot still holds this instance, so a creature already
            // replaced leaves the new occupant alone.
            if (lane >= 0)
            {
                var team = sgame.GetTeam(controller);
                if (team != null && team.GetCreatureFromLane(lane) == this)
                    team.RemoveCreatureFromLane(this);
            }
            if (scard != null && scard.ParentEntityIid == iid)
                scard.ParentEntityIid = IID.Invalid;
            // Unlike the graveyard path of FinalizeDeath, the card reference is dropped and
            // Destroyed is set.
            scard = null;
            Destroyed = true;
            sgame.TryRemovePendingOnAddRemoveAbilities(iid);
            if (sgame.GetEntity<SEntity>(iid) != null)
                sgame.RemoveEntity(iid);
        }

        /// <summary>
        /// Bounce: the creature leaves its lane, loses its in-play abilities and is retired; the
        /// caller sends the card on.
        /// </summary>
        public bool ReturnFromPlay(SActivationContext activationContext)
        {
            // The context arrives by value, so changes made through the ref below stay in this
            // call's copy.
            if (!HasCard)
                return false;
            var gs = activationContext.sgame;
            var team = gs.GetTeam(controller);
            if (team != null && team.lanes.IsValidIdx(lane) && team.GetCreatureFromLane(lane) == this)
                team.RemoveCreatureFromLane(this);
            var acontext = new AddOrRemoveAbilityContext(ref activationContext, this);
            scard.RemoveInPlayAbilities(ref acontext);
            // Unlike death, the ability change goes through OnAddOrRemoveAbilities while the
            // creature is still registered in the game.
            OnAddOrRemoveAbilities(ref acontext);
            // scard stays on the creature; only the card's link back is cleared, so the caller can
            // still reach the card.
            scard.ParentEntityIid = IID.Invalid;
            Destroyed = true;
            gs.TryRemovePendingOnAddRemoveAbilities(iid);
            gs.RemoveEntity(iid);

            if (gs.IsPresentation)
            {
                using (var presentation = new Presentation("SCreature.ReturnFromPlay"))
                {
                    IID creatureIid = iid;
                    presentation.Sequence(creatureIid, PresentationChannel.Position | PresentationChannel.Property, 0f, () =>
                    {
                        var creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                        if (creature != null)
                        {
                            creature.Controller.RemoveCreatureFromLane(creature);
                            creature.FinalizeRemoveCard();
                        }
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// The creature moves to the same lane index on newPlayer's team and starts over there
        /// without actions.
        /// </summary>
        public void ChangeController(SGame sgame, SPlayer newPlayer, int laneIndex)
        {
            // The target lane must exist on the new team and be empty; if any check fails, the
            // creature stays where it was.
            if (!XDebug.Verify(newPlayer != null))
                return;
            var oldTeam = sgame.GetTeam(controller);
            var newTeam = newPlayer.Team;
            if (!XDebug.Verify(newTeam != null && newTeam.lanes.IsValidIdx(laneIndex) && newTeam.GetCreatureFromLane(laneIndex) == null))
                return;
            // The old lane is released before controller changes, and the creature is then added
            // on the new team.
            if (oldTeam != null && oldTeam.lanes.IsValidIdx(lane) && oldTeam.GetCreatureFromLane(lane) == this)
                oldTeam.RemoveCreatureFromLane(this);
            controller = newTeam.TeamIndex;
            newTeam.AddCreatureToLane(this, laneIndex);
            // Counters and turn flags are reset, so the creature cannot act for its new controller
            // until its actions are refreshed.
            standardActions = 0;
            moveActions = 0;
            flags &= ~(CreatureFlags.MovedThisTurn | CreatureFlags.AttackedThisTurn | CreatureFlags.AttackedThisTurnUsingStandard);
            SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.ChangeController, this));
        }
        #endregion

        #region Presentation
        /// <summary>
        /// What the local player may do with the creature right now, for the view's highlights.
        /// </summary>
        public Creature.PresentationFlag GetPresentationFlags(SGame sgame)
        {
            // Abilities are searched only on the controller's turn, and the loop stops at the
            // first match since one is enough to set the flag.
            Creature.PresentationFlag result = Creature.PresentationFlag.None;
            if (CanAttack(sgame))
                result |= Creature.PresentationFlag.CanAttack;
            if (CanMove(sgame))
                result |= Creature.PresentationFlag.CanMove;
            // An ability whose cost needs no action may be used even with no action left.
            if (isControllersTurn(sgame))
            {
                var abilities = Abilities.GetAbilities(CardData);
                // The player is the one tied to this creature's lane, and that player's part of
                // each cost is checked as well.
                SPlayer player = sgame.GetPlayer(GetPlayerIdx(sgame));
                for (int i = 0; i < abilities.Length && (result & Creature.PresentationFlag.CanActivateAbility) == 0; ++i)
                    if (CanActivateAbility(sgame, player, abilities[i], i))
                        result |= Creature.PresentationFlag.CanActivateAbility;
            }
            return result;
        }

        void presentActions(SGame sgame)
        {
            if (sgame == null || !sgame.IsPresentation)
                return;
            using (var presentation = new Presentation("SCreature.Actions"))
            {
                IID creatureIid = iid;
                // Only the presented subset of flags travels to the view, together with the
                // counters and the highlights computed now.
                CreatureFlags creatureFlags = flags & CreatureFlags.PresentMask;
                Creature.PresentationFlag presentationFlags = GetPresentationFlags(sgame);
                ushort standard = standardActions;
                ushort move = moveActions;
                presentation.Sequence(creatureIid, PresentationChannel.Property, 0f, () =>
                {
                    var creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                    if (creature != null)
                    {
                        creature.Flags = creatureFlags;
                        creature.PresentationFlags = presentationFlags;
                        creature.StandardActions = standard;
                        creature.MoveActions = move;
                        creature.Controller.UpdateCreatureActionIndicators();
                    }
                });
            }
        }

        public void SequenceHealthUpdate(SGame sgame, bool animate)
        {
            // With animate false the length is zero and only the final values are set; with
            // animate true ModifyHealth is called with the configured length first.
            if (sgame == null || !sgame.IsPresentation)
                return;
            using (var presentation = new Presentation("SCreature.SequenceHealthUpdate"))
            {
                IID creatureIid = iid;
                int curHealth = CurHealth;
                int maxHealth = MaxHealth;
                float length = animate ? GameDatabase.Instance.uiData.CreatureHealthModifySec : 0f;
                presentation.Sequence(creatureIid, PresentationChannel.Property, 0f, length, () =>
                {
                    var creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                    if (creature != null)
                    {
                        if (animate)
                            creature.ModifyHealth(curHealth, length);
                        creature.SetHealth(curHealth, maxHealth);
                    }
                });
            }
        }

        public void SequenceFx(string debugName, FxRoot fxPrefab)
        {
            // Uses the stored game, not a parameter, so it does nothing on a creature built
            // without one.
            if (sgame == null || !sgame.IsPresentation || fxPrefab == null)
                return;
            using (var presentation = new Presentation("SCreature.SequenceFx " + debugName))
            {
                IID creatureIid = iid;
                presentation.Sequence(creatureIid, PresentationChannel.Property, 0f, () =>
                {
                    var creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                    if (creature != null)
                        creature.PlayFxFromPrefab(fxPrefab, creature, 0);
                });
            }
        }

        /// <summary>
        /// Builds the client creature for this state (game load and reconnect). Everything is
        /// captured now; the callback runs later.
        /// </summary>
        public void Present(SGame sgame, Presentation presentation)
        {
            // Creatures without a card or off the board are skipped; everything the view needs, a
            // clone of the abilities included, is captured before sequencing.
            if (scard == null || lane < 0)
                return;
            int playerIndex = GetPlayerIdx(sgame);
            int teamIndex = controller;
            IID creatureIid = iid;
            IID cardIid = scard.Iid;
            CardData cardData = scard.CardData;
            int ownerIndex = scard.owner;
            var burnState = scard.BurnState;
            uint revealed = scard.revealed;
            uint revealedStealth = scard.revealedStealth;
            CardFlags cardFlags = scard.Flags;
            SAbilities creatureAbilities = Abilities.Clone();
            int creatureLane = lane;
            int laneLine = GetLaneLine();
            CreatureFlags creatureFlags = flags & CreatureFlags.PresentMask;
            Creature.PresentationFlag presentationFlags = GetPresentationFlags(sgame);
            ushort standard = standardActions;
            ushort move = moveActions;
            int attack = Attack;
            int curHealth = CurHealth;
            int maxHealth = MaxHealth;

            // The callback creates the card view and registers it with the tracker as in play,
            // then creates the creature view, places it in the captured lane and line, and sets
            // its abilities.
            presentation.Sequence(creatureIid, 0f, () =>
            {
                var player = GameController.GetPlayer(playerIndex);
                var card = Card.Instantiate(cardData);
                if (!XDebug.Verify(player != null && card != null))
                    return;
                card.Init(cardIid, cardData, burnState, ownerIndex, cardFlags, revealed, revealedStealth, false, true);
                card.SetState(CardState.InPlay);
                card.SetActive(false);
                GameController.TrackCard(ownerIndex, playerIndex, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
                var creature = Creature.Instantiate();
                if (!XDebug.Verify(creature != null))
                    return;
                creature.Init(creatureIid, card, teamIndex, standard, move, creatureFlags, presentationFlags, attack, curHealth, maxHealth);
                player.AddCreatureToLane(creature, player.Team.Lanes.Get(creatureLane), laneLine, true);
                creature.OverwriteAbilities(creatureAbilities);
                creature.SetState(Creature.State.IdleInPlay);
            });
        }
        #endregion

        #region Clone / Checksum / Json
        /// <summary>
        /// Deep copy bound to sgame and registered there under the same IID. A card that the
        /// target game already holds (a dead creature's card cloned with the graveyard) is shared
        /// instead of cloned twice.
        /// </summary>
        public SCreature Clone(SGame sgame)
        {
            // A card the target game already holds under the same IID is reused, otherwise it is
            // cloned; a failed clone aborts with null.
            SCard cscard = null;
            if (scard != null)
            {
                cscard = sgame != null ? sgame.GetEntity<SCard>(scard.Iid) : null;
                if (cscard == null)
                    cscard = scard.Clone(sgame);
                if (!XDebug.Verify(cscard != null))
                    return null;
            }

            // The private constructor skips SetSCard, so health pools and modifier are copied as
            // they stand instead of being rebuilt from printed stats.
            var clone = new SCreature();
            clone.sgame = sgame;
            clone.iid = iid;
            clone.scard = cscard;
            clone.lane = lane;
            clone.controller = controller;
            clone.flags = flags;
            clone.standardActions = standardActions;
            clone.moveActions = moveActions;
            clone.baseHealth = baseHealth;
            clone.temporaryHealth = temporaryHealth;
            clone.healthModifier = healthModifier;
            clone.energy = energy;
            clone.turnCreated = turnCreated;

            // The clone is registered only if its IID is still free in the target game; otherwise
            // it is returned unregistered.
            if (sgame != null && sgame.GetEntity<SEntity>(iid) == null)
                sgame.AddEntityClone(iid, clone);
            return clone;
        }

        /// <summary>
        /// Field order must match Print.
        /// </summary>
        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            // IgnoreIid leaves this creature's IID out of the sum; the card's checksum is folded
            // in only when a card is attached.
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                crc = CRC32.Add((uint)Iid, crc);
            if (scard != null)
                crc = scard.Checksum(crc, checksumFlags);
            // Print folds the same values with the same casts in the same order; changing one
            // without the other makes the two disagree.
            crc = CRC32.Add((byte)controller, crc);
            crc = CRC32.Add((uint)lane, crc);
            crc = CRC32.Add((uint)flags, crc);
            crc = CRC32.Add(standardActions, crc);
            crc = CRC32.Add(moveActions, crc);
            crc = CRC32.Add(baseHealth, crc);
            crc = CRC32.Add(temporaryHealth, crc);
            crc = CRC32.Add(healthModifier, crc);
            crc = CRC32.Add(energy, crc);
            crc = CRC32.Add(turnCreated, crc);
            return crc;
        }

        /// <summary>
        /// Returns the same running value as Checksum while writing each field with the sum after
        /// it, so a difference between two states can be located line by line.
        /// </summary>
        public uint Print(StringBuilder strb, uint crc, ChecksumFlags checksumFlags)
        {
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, crc = CRC32.Add((uint)Iid, crc));
            if (scard != null)
                crc = scard.Print(strb, crc, checksumFlags);
            strb.AppendFormat("controller: {0} [{1:x}]\n", controller, crc = CRC32.Add((byte)controller, crc));
            strb.AppendFormat("lane: {0} [{1:x}]\n", lane, crc = CRC32.Add((uint)lane, crc));
            strb.AppendFormat("flags: {0} [{1:x}]\n", flags, crc = CRC32.Add((uint)flags, crc));
            strb.AppendFormat("standardActions: {0} [{1:x}]\n", standardActions, crc = CRC32.Add(standardActions, crc));
            strb.AppendFormat("moveActions: {0} [{1:x}]\n", moveActions, crc = CRC32.Add(moveActions, crc));
            strb.AppendFormat("baseHealth: {0} [{1:x}]\n", baseHealth, crc = CRC32.Add(baseHealth, crc));
            strb.AppendFormat("temporaryHealth: {0} [{1:x}]\n", temporaryHealth, crc = CRC32.Add(temporaryHealth, crc));
            strb.AppendFormat("healthModifier: {0} [{1:x}]\n", healthModifier, crc = CRC32.Add(healthModifier, crc));
            strb.AppendFormat("energy: {0} [{1:x}]\n", energy, crc = CRC32.Add(energy, crc));
            strb.AppendFormat("turnCreated: {0} [{1:x}]\n", turnCreated, crc = CRC32.Add(turnCreated, crc));
            return crc;
        }

        /// <summary>
        /// Restores from saved JSON. Fails on a null card, a duplicate IID, a controller that is
        /// not the player's team, or a lane that does not hold this creature.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            // Stops at the first failed step; the game reference and registration come last, so a
            // rejected creature is never registered, though its card may already point at it.
            if (!XDebug.Verify(scard != null, "Creature deserialization null scard"))
                return false;
            scard.Zone = TargetZone.InPlay;
            if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, 0))
                return false;
            scard.ParentEntityIid = iid;
            // Checked after the card restored itself; a duplicate IID fails the load.
            if (!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Creature deserialization Iid duplication"))
                return false;
            if (!XDebug.Verify(controller == sgame.GetTeamIndex(splayer.Index), "Creature deserialization controller mismatch"))
                return false;
            // The lane slot in badbad must already hold this very instance.
            if (!XDebug.Verify(splayer.badbad.IsValidIdx(lane) && splayer.badbad[lane].creature == this, "Creature deserialization lane mismatch"))
                return false;

            this.sgame = sgame;
            sgame.RestoreEntity(Iid, this);
            return true;
        }

        /// <summary>
        /// Second pass, handed to the card; it dereferences scard without a check, so the first
        /// pass must have succeeded.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            return scard.OnAfterJsonDeserialize2Post(sgame, this);
        }
        #endregion

        /// <summary>
        /// Compact debug form with card name, card GUID and IID; the checksum-backed dump is Print.
        /// </summary>
        public override string ToString()
        {
            return string.Format("SCreature({0}[{1}])@{2}", Name, CardGuid, Iid);
        }
    }
}
