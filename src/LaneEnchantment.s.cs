/*
 * Models an enchantment card placed in a lane as a game-state entity. It wraps one SCard, records
 * the controlling team and a lane index, and registers itself with its SGame under its IID.
 * Identity and ability queries are mostly forwarded to the wrapped card. Each ability change
 * builds an AddOrRemoveAbilityContext, and notification through onAddOrRemoveAbilities follows
 * only when the card reports a change; notification schedules the change and, in a presentation
 * game, queues the matching client update. Checksum and Print fold the same fields in the same
 * order, and deserialization runs in two passes: validate and re-register first, then finish the
 * card.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [System.Serializable]
    public class SLaneEnchantment : SEntity, ISEntity
    {
        [OmitFromChecksum]
        private SGame sgame; // connection from a static to a dynamic context; set only at object creation, not on Clone
        public IID iid;
        public SCard scard;
        /// <summary>
        /// IsAlive reads lane &gt;= 0, and PreviousOrCurrentLane maps negative values back to a
        /// lane index for player lookups.
        /// </summary>
        public int lane = -1; // starts off "not in play".

        [SerializeToJson]
        private int controller = 0;

        private SLaneEnchantment() { } // used only by Clone() and serialization

        /// <summary>
        /// iid must be assigned before setSCard, because setSCard stamps the card's ParentEntityIid
        /// from Iid; the constructor ends by registering the entity with AddEntity.
        /// </summary>
        public SLaneEnchantment(SGame sgame, IID iid, SCard scard, int teamIndex)
        {
            this.sgame = sgame;
            this.iid = iid;
            setSCard(scard);
            this.controller = teamIndex;
            sgame.AddEntity(iid, this);
        }

        public static bool IsValid(SLaneEnchantment enchantment)
        {
            return enchantment != null && SCard.IsValid(enchantment.scard);
        }

        /// <summary>
        /// Detaches any previous card by resetting its ParentEntityIid to IID.Invalid, then
        /// attaches the new card to this entity's IID and puts it in the InPlay zone; a null value
        /// clears the card without attaching anything.
        /// </summary>
        private void setSCard(SCard value)
        {
            if (scard != null)
            {
                scard.ParentEntityIid = IID.Invalid;
            }
            scard = value;
            if (scard != null)
            {
                scard.ParentEntityIid = Iid;
                scard.Zone = TargetZone.InPlay;
            }
        }

        public override ISEntity ISEntity => this;

        public IID Iid { get { return iid; } }
        public string Desc
        {
            get { return string.Format("SLaneEnchantment [{0} (IID:{1})]", Name, Iid); }
        }

        public int GetPlayerIdx(SGame sgame)
        {
            // Uses PreviousOrCurrentLane rather than lane, so an enchantment whose lane has gone
            // negative still resolves to a player.
            return sgame.getPlayerIdx(ActionTarget.Type.LaneEnchantment, controller, PreviousOrCurrentLane);
        }

        public int GetTeamIndex(SGame sgame)
        {
            return controller;
        }

        public bool HasCard { get { return true; } }
        public SCard SCard { get { return scard; } }
        public GUID CardGuid { get { return scard.Guid; } }
        public CardData CardData { get { return scard.CardData; } }
        public TargetZone Zone { get { return TargetZone.InPlay; } }
        public ref SAbilities Abilities { get { return ref scard.Abilities; } }
        public SCardAbility.Flags AbilityFlags { get { return Abilities.GetAbilityFlags(this.CardData); } }
        public int Lane { get { return lane; } }
        // This method accounts for the lane mechanism used in the client to sequence off-lane destruction effects relative to other actions in the lane.
        // This method is kept here to keep logic dealing with negative lanes contained to SLaneEnchantment.
        public int PreviousOrCurrentLane
        {
            get
            {
                // Non-negative lanes are returned unchanged; negative ones are shifted by 20, so a
                // lane of -18 yields 2.
                if (lane >= 0)
                {
                    return lane;
                }
                else
                {
                    return lane + 20; // This is the equivalent of subtracting off-lane destruction offset
                }
            }
        }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.LaneEnchantment; } }

        public ActionTarget BuildActionTarget() { return ActionTarget.BuildLaneEnchantment(this); }

        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { onAddOrRemoveAbilities(ref context); }

        /// <summary>
        /// With no card there is no store: both value-store properties then return a new empty
        /// SValueStore on each read, so nothing written through ValueStoreMutable is kept on this
        /// entity.
        /// </summary>
        public bool ImplementsValuesStore => scard != null;

        public SValueStore ValueStoreImmutable => scard == null ? new SValueStore() : scard.ValueStore;

        public SValueStore ValueStoreMutable => scard == null ? new SValueStore() : scard.ValueStoreMutable;
        public string Name { get { return scard.CardData.name; } }
        public SGame SGame { get { return sgame; } }

        // ISTeamEntity
        public int TeamIndex { get { return controller; } set { controller = value; } }
        public STeam Team { get { return sgame.GetTeam(controller); } }

        public int OwnerIndex
        {
            get
            {
                // -1 signals no owner when there is no card.
                if (scard == null)
                {
                    return -1;
                }
                return scard.owner;
            }
        }

        public bool HasEffectFlag(CardEffectFlagSet flags)
        {
            return ISEntityExtensions.HasEffectFlag(this, flags);
        }

        public int GetCachedValue(CardEffect.EffectCache cacheIndex)
        {
            // Without a card, the default for the cache slot is read from EffectCacheDefaults,
            // indexed by the enum's integer value.
            return scard == null ? CardEffect.EffectCacheDefaults[(int)cacheIndex] : scard.GetCachedValue(cacheIndex);
        }

        public HashSet<string> Tags { get { return this.SCard.Tags; } }

        public bool IsEphemeral => scard.IsEphemeral;

        public bool IsPawn => scard.IsPawn;

        /// <summary>
        /// The initial lane of -1 keeps a new enchantment not alive until a lane index of 0 or more
        /// is assigned.
        /// </summary>
        public bool IsAlive => lane >= 0;

        /// <summary>
        /// Builds a copy bound to the given game with the same IID. The card is cloned first, and a
        /// failed card clone yields null. The private constructor skips AddEntity and setSCard, so
        /// registration goes through AddEntityClone instead, and only when a game is given.
        /// </summary>
        public SLaneEnchantment Clone(SGame sgame)
        {
            var cscard = scard.Clone(sgame);
            if (!XDebug.Verify(cscard != null))
            {
                return null;
            }

            var clone = new SLaneEnchantment();
            clone.sgame = sgame;
            clone.iid = iid;
            clone.scard = cscard;
            clone.controller = controller;
            clone.lane = lane;

            if (sgame != null)
            {
                sgame.AddEntityClone(iid, clone);
            }

            return clone;
        }

        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            // Folds the IID (unless IgnoreIid is set), the card, the controller and the lane into
            // the running CRC, in that order. controller is cast to byte, so only its low 8 bits
            // count; lane is cast to uint, so -1 contributes 0xFFFFFFFF.
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
            {
                crc = CRC32.Add((uint)Iid, crc);
            }
            crc = scard.Checksum(crc, checksumFlags);
            crc = CRC32.Add((byte)controller, crc);
            crc = CRC32.Add((uint)lane, crc);
            return crc;
        }

        public uint Print(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags)
        {
            // Must add the same fields in the same order and with the same casts as Checksum, so
            // the CRC printed after each line traces Checksum step by step and the returned value
            // equals Checksum's.
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, crc = CRC32.Add((uint)Iid, crc));
            crc = scard.Print(strb, crc, checksumFlags);
            strb.AppendFormat("controller: {0} [{1:x}]\n", controller, crc = CRC32.Add((byte)controller, crc));
            strb.AppendFormat("lane: {0} [{1:x}]\n", lane, crc = CRC32.Add((uint)lane, crc));
            return crc;
        }

        public void Present(SGame sgame, Presentation presentation)
        {
            // Every value the callback needs is copied into locals first, including a clone of the
            // abilities, so the callback uses the state as of this call instead of reading this
            // entity whenever it runs.
            int playerIndex = GetPlayerIdx(sgame);

            IID cardIid = SCard.Iid;
            CardData cardData = SCard.CardData;

            IID enchantmentIid = Iid;
            int lane = Lane;

            var burnState = SCard.BurnState;
            uint revealed = SCard.revealed;
            uint revealedStealth = SCard.revealedStealth;
            CardFlags cardFlags = SCard.Flags;
            SAbilities laneAbilities = Abilities.Clone();

            presentation.Sequence(enchantmentIid, 0f,
            () =>
            {
                // Create the card

                var player = GameController.GetPlayer(playerIndex);
                var card = Card.Instantiate(cardData);

                if (XDebug.Verify(player != null && card != null))
                {
                    // The card is set to the InPlay state, deactivated and tracked in the InPlay
                    // zone before Enchant attaches it to the lane at the captured index.
                    card.Init(cardIid, cardData, burnState, playerIndex, cardFlags, revealed, revealedStealth, false, true);
                    card.SetState(CardState.InPlay);
                    card.SetActive(false);
                    GameController.TrackCard(player.Index, playerIndex, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
                    var enchantment = player.Enchant(enchantmentIid, card, player.GetLaneByIndex(lane));

                    if (XDebug.Verify(enchantment != null && enchantment.Card != null))
                    {
                        // The client card's abilities are replaced with the snapshot taken before
                        // sequencing.
                        enchantment.Card.OverwriteAbilities(laneAbilities);
                    }
                }
            });
        }

        // Protects SLaneEnchantment.Abilities from being modified directly, forcing the exec system to invoke it.
        private void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            // The game comes from the ability context, not from the sgame field.
            SGame gs = context.ActivationContext.sgame;

            // Scheduling happens in every game; the client update below is queued only when the
            // game is a presentation game.
            SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);

            if (gs.IsPresentation)
            {
                using (var presentation = new Presentation("LaneEnchantment.onAddOrRemoveAbilities"))
                {
                    IID laneEnchantmentIid = Iid;
                    // Cloned now so the queued update shows the ability set as it stands after
                    // this change; the added and removed condition-eval sets choose which effects
                    // play on each side.
                    SAbilities enchantmentAbilities = Abilities.Clone();
                    HashSet<GUID> addedConditionEvalAbilities = context.AddedConditionEvalAbilities;
                    HashSet<GUID> removedConditionEvalAbilities = context.RemovedConditionEvalAbilities;

                    presentation.Sequence(laneEnchantmentIid, PresentationChannel.Property, 0f,
                    () =>
                    {
                        var enchantment = GameController.Instance.GetObject<LaneEnchantment>(laneEnchantmentIid);
                        if (XDebug.Verify(enchantment != null))
                        {
                            // Without a client card the overwrite is skipped, but the
                            // condition-eval effects still play.
                            if (enchantment.Card != null)
                            {
                                enchantment.OverwriteAbilities(enchantmentAbilities);
                                enchantment.Card.OnAddOrRemoveAbilities(null);
                            }

                            CardAbilities.TryPlayConditionEvalAbilitiesFx(addedConditionEvalAbilities, enchantment, true);
                            CardAbilities.TryPlayConditionEvalAbilitiesFx(removedConditionEvalAbilities, enchantment, false);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Returns false without notification when the card rejects the ability, so scheduling and
        /// presentation only happen for a real change; the other ability methods below follow the
        /// same delegate-then-notify pattern.
        /// </summary>
        public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
        {
            if (!HasCard)
            {
                return false;
            }

            if (!scard.AddAbility(ability, ref context))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        /// <summary>
        /// Overload that wraps the activation context in a new AddOrRemoveAbilityContext for this
        /// entity.
        /// </summary>
        public bool AddAbility(ref SActivationContext context, SCardAbility ability)
        {
            AddOrRemoveAbilityContext addOrRemoveAbilityContext = new AddOrRemoveAbilityContext(ref context, this);
            bool retVal = AddAbility(ability, ref addOrRemoveAbilityContext);
            return retVal;
        }

        public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid, bool disable = false)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.RemoveAbility(abilityData, sourceIid, ref context, disable))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        /// <summary>
        /// Removes abilities whose flags match mask; the result reports whether anything was
        /// removed and so whether notification ran.
        /// </summary>
        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.abilities.RemoveExpiredAbilities(mask, source, ref context))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask)
        {
            // Passes NullSEntity.Instance as the source.
            return RemoveExpiredAbilities(ref activationContext, mask, NullSEntity.Instance);
        }

        public bool AddMovingIntoRangeAbilities(ref SActivationContext context)
        {
            var addOrRemoveCtx = new AddOrRemoveAbilityContext(ref context, this);

            if (!scard.abilities.AddMovingIntoRangeAbilities(ref addOrRemoveCtx))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref addOrRemoveCtx);

            return true;
        }

        public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (!scard.abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                return;
            }

            // Calls the private handler directly, which has the same effect as
            // OnAddOrRemoveAbilities, since that only forwards to it.
            onAddOrRemoveAbilities(ref context);
        }

        public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (!scard.abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                return;
            }

            onAddOrRemoveAbilities(ref context);
        }

        public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // Marks this enchantment as the actor on the context before removal; the suppress and
            // unsuppress paths leave the actor as given.
            context.ActivationContext.sactor = this;

            if (!scard.abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
            {
                return;
            }
            onAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Checks run in order, and the first failure returns false. The once-per-turn check
        /// compares usedOnTurn with the current turn: an ability used on turn 5 is blocked while
        /// gs.Turn is 5 and allowed again on turn 6.
        /// </summary>
        public bool CanActivateAbility(SGame gs, SPlayer player, SCardAbility ability, int abilityIndex)
        {
            if (!ability.IsAlive)
                return false;
            if (!ability.IsTriggered(Trigger.Activate))
                return false;
            if (!CanPayAbilityCost(ability))
                return false;
            if (!player.CanPayAbilityCost(this, ability))
                return false;
            if (ability.OncePerTurn && ability.usedOnTurn == gs.Turn)
                return false;

            return true;
        }

        public bool CanPayAbilityCost(SCardAbility ability)
        {
            AbilityCost cost = ability.Cost;
            return true;
        }

        /// <summary>
        /// Fires BeginPlayPhase on the active turn and BeginOpponentPlayPhase otherwise, then
        /// removes abilities flagged ExpiresAtBeginningOfTurn. Since the triggers run first, those
        /// abilities still react to this phase. Returns whether any ability was removed.
        /// </summary>
        public bool BeginPlayPhase(SGame sgame, bool activeTurn)
        {
            if (activeTurn)
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this));
            }
            else
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this));
            }

            // this all only happens in the play phase
            SActivationContext activationContext = new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this);
            return RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtBeginningOfTurn);
        }

        /// <summary>
        /// Same order as BeginPlayPhase for the end of the phase. The removal context carries both
        /// end triggers, and its result is not used.
        /// </summary>
        public void EndPlayPhase(SGame sgame, bool isActiveTurn)
        {
            if (isActiveTurn)
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndPlayPhase, this));
            }
            else
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndOpponentPlayPhase, this));
            }
            // this all only happens in the play phase
            SActivationContext activationContext = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this);
            RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtEndOfTurn);
        }

        /// <summary>
        /// Strips the card's in-play abilities and then notifies, so the removal is scheduled and
        /// presented like any other ability change.
        /// </summary>
        private void removeInPlayAbilities(ref AddOrRemoveAbilityContext context)
        {
            scard.RemoveInPlayAbilities(ref context);
            OnAddOrRemoveAbilities(ref context);
        }

        public bool ReturnFromPlay(SActivationContext activationContext)
        {
            if (!HasCard)
            {
                return false;
            }

            // Order matters: the player index is read while the enchantment is still in its lane,
            // then it is taken off the team's lane, its in-play abilities are stripped, and its
            // IID is removed from the game's entities.
            int playerIndex = GetPlayerIdx(activationContext.sgame);
            activationContext.sgame.GetPlayer(playerIndex).Team.RemoveEnchantmentFromLane(this);
            AddOrRemoveAbilityContext abilityContext = new AddOrRemoveAbilityContext(ref activationContext, this);
            removeInPlayAbilities(ref abilityContext);
            activationContext.sgame.RemoveEntity(Iid);

            if (activationContext.sgame.IsPresentation)
            {
                using (var presentation = new Presentation("LaneEnchantment.ReturnFromPlay"))
                {
                    // Create local copies of the state for the delegate
                    IID laneEnchantmentIid = Iid;
                    IID cardIid = SCard.Iid;

                    // Cloned after the in-play abilities were stripped, so the client receives the
                    // post-return set.
                    var postReturnAbilities = Abilities.Clone();

                    presentation.Sequence(iid, 0f, 0f,
                    () =>
                    {
                        // Get the client-side instance
                        var laneEnchantment = GameController.Instance.GetObject<LaneEnchantment>(laneEnchantmentIid);

                        if (XDebug.Verify(laneEnchantment != null))
                        {
                            // Tell the client-side instance to also return to hand
                            laneEnchantment.ReturnFromPlay(postReturnAbilities);
                        }
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// First deserialization pass. It places the card in play and deserializes it with this
        /// entity as parent. It then checks that the IID is not yet registered, that controller
        /// matches the player's team and that the player's lane record at lane holds this object.
        /// Any failure returns false before sgame is reattached and RestoreEntity runs.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            if (!XDebug.Verify(scard != null, "Lane enchantment deserialization null scard"))
            {
                return false;
            }

            scard.Zone = TargetZone.InPlay;
            if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags))
            {
                return false;
            }

            // Must run before RestoreEntity below, which registers this IID.
            if (!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Lane enchantment deserialization Iid duplication"))
            {
                return false;
            }

            if (!XDebug.Verify(controller == sgame.GetTeamIndex(splayer.Index), "Lane enchantment deserialization controller mismatch"))
            {
                return false;
            }

            if (!XDebug.Verify(splayer.badbad.GetEnchantment(lane) == this, "Lane enchantment deserialization lane mismatch"))
            {
                return false;
            }

            this.sgame = sgame; // connection from a static to a dynamic context; set only at object creation, not on Clone
            sgame.RestoreEntity(Iid, this);
            return true;
        }

        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            // Second pass: forwards to the card with this entity as parent and passes its result
            // through.
            if (!scard.OnAfterJsonDeserialize2Post(sgame, this))
            {
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            // Falls back to GUID.Invalid when there is no card.
            GUID scardGuid = GUID.Invalid;
            if(SCard != null)
            {
                scardGuid = SCard.Guid;
            }
            return string.Format("SLaneEnchantment({0}[{1}])@{2}", Name??"(null)", scardGuid, Iid);
        }
    }
}
