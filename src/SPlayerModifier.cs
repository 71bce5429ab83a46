/*
 * Keeps the game-state side of a card sitting in a player's modifier slot. It registers under its
 * own IID and answers the ISEntity queries by forwarding to the wrapped card. It decides and pays
 * activation costs from its own action flag and durability. Ability changes go through the card's
 * SAbilities and then OnAddOrRemoveAbilities, which schedules the rules follow-up and, in a
 * presenting game, queues an ability snapshot for the board's PlayerModifier. Leaving play,
 * control changes, cloning, checksums and JSON restore all walk the covered chain through
 * subEntity. Board updates are queued on a Presentation with values captured at queue time.
 */
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// An artifact or brand sitting in one of a player's modifier slots. It wraps the card (whose
    /// abilities it uses), remembers its controller and slot, its durability (artifacts with
    /// health lose durability instead of health) and whether its action is still unused this
    /// turn. Stacking artifacts keep the modifier they cover as SubEntity.
    /// </summary>
    [System.Serializable]
    public class SPlayerModifier : SEntity, ISubSEntity
    {
        /// <summary>
        /// What the client needs to build one covered (nested) artifact of a stack.
        /// </summary>
        [System.Serializable]
        public class NestedArtifactData
        {
            public IID iid;
            public IID cardIid;
            public GUID cardGuid;
            public int owner;
            public BurnState burnState;
            public CardFlags cardFlags;
            public uint revealed;
            public uint revealedStealth;
            public SAbilities abilities;
        }

        /// <summary>
        /// A destroyed modifier as the presentation needs it: its IID and the abilities it had.
        /// </summary>
        public class PlayerModifierToDestroy
        {
            public IID iid;
            public SAbilities abilities;

            public PlayerModifierToDestroy(IID iid, SAbilities abilities)
            {
                this.iid = iid;
                this.abilities = abilities;
            }
        }

        /// <summary>
        /// Excluded from serialization and from the checksum; IsAlive treats a null value as not
        /// alive.
        /// </summary>
        [OmitFromChecksum]
        [System.NonSerialized]
        private SGame sgame; // set at creation, on Clone and on restore
        /// <summary>
        /// Identity in the game's entity table; Clone keeps the same IID so a copied game finds the
        /// copy under it.
        /// </summary>
        public IID iid;
        public SCard scard;
        public int controller;              // player index whose slot holds the modifier
        public int slotIndex;
        /// <summary>
        /// Only meaningful when MaxDurability is above 0; CanPayAbilityCost and PayAbilityCost
        /// ignore it otherwise.
        /// </summary>
        [OmitIfDefault] public int durability;
        /// <summary>
        /// PayAbilityCost clears it for action costs; in the code shown, only the constructor and
        /// the HasAction setter set it to true.
        /// </summary>
        public bool hasAction = true;
        /// <summary>
        /// Head of the covered chain: a stacking modifier points to the one under it, which may
        /// point further down. The loops that walk it stop at the first entry that is not an
        /// SPlayerModifier or, in Present, has no card.
        /// </summary>
        [OmitIfDefault] public ISubSEntity subEntity;

        private SPlayerModifier() { } // used only by Clone() and serialization

        /// <summary>
        /// Takes a fresh IID and registers with the game; the card's owner controls it and the
        /// card becomes its child. It starts at full durability with its action available.
        /// </summary>
        public SPlayerModifier(SGame sgame, SCard scard, int slotIndex)
        {
            // sgame must not be null, since it supplies the IID and the registration below.
            this.sgame = sgame;
            this.iid = sgame.GenerateIID();
            this.slotIndex = slotIndex;
            this.controller = scard != null ? scard.owner : -1;
            this.scard = scard;
            if (scard != null)
            {
                scard.ParentEntityIid = iid;
                scard.Zone = TargetZone.InPlay;
            }
            // MaxDurability reads the card assigned above, so this must come after scard is set; a
            // card without durability gives 0.
            this.durability = MaxDurability;
            this.hasAction = true;
            // Registration comes last, so the entity is complete once the game can see it.
            sgame.AddEntity(iid, this);
        }

        #region ISEntity
        public override ISEntity ISEntity => this;

        public IID Iid => iid;
        public string Desc => string.Format("SPlayerModifier [{0} (IID:{1}) slot:{2}]", Name, Iid, slotIndex);
        public string Name => scard != null ? scard.Name : "(null)";
        public SGame SGame => sgame;

        /// <summary>
        /// Uses the controller, not the card owner, so a pillaged modifier acts for its new player;
        /// OwnerIndex still gives the owner.
        /// </summary>
        public int GetPlayerIdx(SGame sgame) => controller;
        public int GetTeamIndex(SGame sgame) => sgame.GetTeamIndex(controller);

        public bool HasCard => scard != null;
        public SCard SCard => scard;
        public GUID CardGuid => scard != null ? scard.Guid : GUID.Invalid;
        public GUID BaseGuid => scard != null ? scard.BaseGuid : GUID.Invalid;
        public CardData CardData => scard != null ? scard.CardData : null;
        public TargetZone Zone => TargetZone.InPlay;
        /// <summary>
        /// Dereferences scard without a check, so callers test HasCard first, as the ability
        /// methods below do.
        /// </summary>
        public ref SAbilities Abilities => ref scard.Abilities;
        public int Lane => -1;

        /// <summary>
        /// Artifacts target as PlayerModifier, anything else (brands) as Brand.
        /// </summary>
        public ActionTarget.Type ActionTargetType
        {
            // A missing card or CardData also falls to Brand.
            get { return CardData != null && CardData.type == CardType.Artifact ? ActionTarget.Type.PlayerModifier : ActionTarget.Type.Brand; }
        }

        public ActionTarget BuildActionTarget()
        {
            return ActionTargetType == ActionTarget.Type.PlayerModifier ? ActionTarget.BuildPlayerModifier(this) : ActionTarget.BuildBrand(this);
        }

        public bool ImplementsValuesStore => scard != null;
        public SValueStore ValueStoreImmutable => scard == null ? new SValueStore() : scard.ValueStore;
        /// <summary>
        /// Without a card, each call hands back a fresh empty store, so values written through it
        /// are not kept.
        /// </summary>
        public SValueStore ValueStoreMutable => scard == null ? new SValueStore() : scard.ValueStoreMutable;
        #endregion

        #region Properties
        public int OwnerIndex => scard != null ? scard.owner : -1;
        public int SlotIndex { get { return slotIndex; } set { slotIndex = value; } }
        public bool HasAction { get { return hasAction; } set { hasAction = value; } }
        public ISubSEntity SubEntity { get { return subEntity; } set { subEntity = value; } }
        public bool IsEphemeral => scard != null && scard.IsEphemeral;
        /// <summary>
        /// A stacking artifact covers a modifier of the same base card instead of replacing it.
        /// </summary>
        public bool IsStacking => HasCard && ISEntityExtensions.HasEffectFlag(this, CardEffectFlag.StackingArtifact);
        public bool HasEffectFlag(CardEffectFlagSet flags) => ISEntityExtensions.HasEffectFlag(this, flags);

        /// <summary>
        /// Card health doubles as durability: an artifact card with HasDurability and health 3
        /// starts at durability 3. Any other card gives 0, which turns durability off.
        /// </summary>
        public int MaxDurability => CardData != null && CardData.HasDurability ? CardData.health : 0;
        public int Durability { get { return durability; } set { durability = value; } }

        /// <summary>
        /// Alive while it is still the registered entity for its IID and, for artifacts with
        /// durability, has durability left.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                // The identity check makes a modifier that was unregistered or replaced in the
                // entity table count as dead, even if its own fields are intact.
                if (!HasCard || sgame == null || sgame.GetEntity<SEntity>(iid) != this)
                    return false;
                // With MaxDurability 0, durability is ignored. With MaxDurability 3 and durability
                // 0, it is dead.
                return MaxDurability <= 0 || durability > 0;
            }
        }
        #endregion

        #region Activation
        /// <summary>
        /// Lazy: nothing runs until enumeration. One activation context holding all targets is
        /// shared by every ability test, and abilities that are no longer alive are skipped.
        /// </summary>
        public IEnumerable<SCardAbility> GetAbilitiesTriggeredOnTargets(SGame sgame, ISEntity[] targets, Trigger trigger)
        {
            if (!HasCard)
                yield break;
            var context = new SActivationContext(sgame, this, trigger, targets);
            foreach (var ability in Abilities.GetAbilities(CardData))
                if (ability.IsAlive && ability.IsTriggeredOnTarget(context))
                    yield return ability;
        }

        /// <summary>
        /// True when at least one activated ability can be used now.
        /// </summary>
        public bool CanActivate(SGame sgame)
        {
            // Only on the controller's turn; CanActivateAbility itself does not check whose turn
            // it is.
            if (!IsAlive || !sgame.IsPlayersTurn(controller))
                return false;
            foreach (var ability in Abilities.GetAbilities(CardData))
                if (CanActivateAbility(sgame, ability))
                    return true;
            return false;
        }

        /// <summary>
        /// Checks run in order: ability state, once-per-turn use, the modifier's own action and
        /// durability, and then whatever the controlling player must pay.
        /// </summary>
        public bool CanActivateAbility(SGame sgame, SCardAbility ability)
        {
            if (ability == null || !IsAlive)
                return false;
            if (!ability.IsAlive || !ability.IsTriggered(Trigger.Activate))
                return false;
            // usedOnTurn equal to the current turn means the ability already fired this turn.
            if (ability.OncePerTurn && ability.usedOnTurn == sgame.Turn)
                return false;
            if (!CanPayAbilityCost(ability))
                return false;
            var player = sgame.GetPlayer(controller);
            return player != null && player.CanPayAbilityCost(this, ability);
        }

        /// <summary>
        /// The modifier pays the action part of a cost (its once-per-turn action) and the
        /// durability part (creature-life cost on an artifact).
        /// </summary>
        public bool CanPayAbilityCost(SCardAbility ability)
        {
            SCardAbilityCost cost = ability.Cost;
            if (cost == null)
                return true;
            // costAction and costEnergyAction both consume the same single action.
            if ((cost.costAction || cost.costEnergyAction) && !hasAction)
                return false;
            // Example: durability 2 with costCreatureLife 3 fails. Durability 3 passes and
            // PayAbilityCost leaves 1. Equal values pass and bring durability to 0, after which
            // IsAlive is false.
            if (cost.costCreatureLife > 0 && MaxDurability > 0 && durability < cost.costCreatureLife)
                return false;
            return true;
        }

        /// <summary>
        /// Pays only the modifier's share of the cost; the player's part is not paid here. Returns
        /// false without changing anything when CanPayAbilityCost fails.
        /// </summary>
        public bool PayAbilityCost(SCardAbility ability, Presentation presentation)
        {
            if (!CanPayAbilityCost(ability))
                return false;
            SCardAbilityCost cost = ability.Cost;
            if (cost == null)
                return true;
            if (cost.costAction || cost.costEnergyAction)
                hasAction = false;
            if (cost.costCreatureLife > 0 && MaxDurability > 0)
            {
                durability -= cost.costCreatureLife;
                // The durability change is sequenced whenever a presentation is given, while the
                // action update below also needs it to be active.
                if (presentation != null)
                    PlayerModifier.SequenceModifyDurability(sgame, this, -cost.costCreatureLife, durability, presentation);
            }
            if (presentation != null && presentation.IsActive)
            {
                // Copied into locals so the queued callback shows the values at payment time, not
                // whatever they are when it runs.
                IID modifierIid = iid;
                bool action = hasAction;
                presentation.Sequence(modifierIid, PresentationChannel.Property, 0f, () =>
                {
                    // The board object may not exist, in which case the update is skipped.
                    var pmod = GameController.Instance.TryGetObject<PlayerModifier>(modifierIid);
                    if (pmod != null)
                        pmod.UpdateHasAction(action);
                });
            }
            return true;
        }
        #endregion

        #region Abilities
        /// <summary>
        /// Runs after every successful add, remove or conditional update, and from ReturnFromPlay.
        /// </summary>
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            SGame gs = context.ActivationContext.sgame ?? sgame;
            // When this change gave the card stealth it did not have before, the current reveal
            // mask is copied into revealedStealth. This runs even when no game is available.
            if (scard != null && !context.HadStealth && scard.HasStealth)
                scard.revealedStealth = scard.revealed;
            if (gs == null)
                return;
            SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);

            if (gs.IsPresentation && scard != null)
            {
                using (var presentation = new Presentation("SPlayerModifier.OnAddOrRemoveAbilities"))
                {
                    IID modifierIid = iid;
                    // Cloned now so the board receives the ability set as it is right after this
                    // change.
                    SAbilities modifierAbilities = Abilities.Clone();
                    presentation.Sequence(modifierIid, PresentationChannel.Property, 0f, () =>
                    {
                        var pmod = GameController.Instance.TryGetObject<PlayerModifier>(modifierIid);
                        if (pmod != null)
                            pmod.OverwriteAbilities(modifierAbilities);
                    });
                }
            }
        }

        public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
        {
            // The follow-up runs only when the card's SAbilities reports a change; a failed add
            // leaves everything untouched.
            if (!HasCard || !scard.Abilities.AddAbility(CardData, ability, ref context))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        public bool AddAbility(ref SActivationContext context, SCardAbility ability)
        {
            var acontext = new AddOrRemoveAbilityContext(ref context, this);
            return AddAbility(ability, ref acontext);
        }

        public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid, bool disable = false)
        {
            if (!HasCard)
                return false;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // disable is passed straight to RemoveAbilitySoft; only its true or false result
            // decides whether the follow-up runs.
            if (!scard.Abilities.RemoveAbilitySoft(CardData, abilityData, sourceIid, ref context, disable))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
        {
            if (!HasCard)
                return false;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // mask and source choose which expired abilities are removed; false means nothing was
            // removed and no follow-up is scheduled.
            if (!scard.Abilities.RemoveExpiredAbilities(mask, source, ref context))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        public void UpdateConditionalAbilities(ref SActivationContext activationContext)
        {
            if (!HasCard)
                return;
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // The follow-up runs only when the update changed something.
            if (scard.Abilities.UpdateConditionalAbilities(this, ref context))
                OnAddOrRemoveAbilities(ref context);
        }
        #endregion

        #region Leaving play / control
        /// <summary>
        /// Bounce: the modifier leaves its slot (the covered one, if any, takes it back), loses
        /// its in-play abilities and is unregistered; the caller sends the card on.
        /// </summary>
        public bool ReturnFromPlay(SActivationContext activationContext)
        {
            if (!HasCard)
                return false;
            var gs = activationContext.sgame;
            var player = gs.GetPlayer(controller);
            if (!XDebug.Verify(player != null))
                return false;
            // Order: out of the slot, in-play abilities removed with their follow-up scheduled,
            // card unparented, then unregistered. Once unregistered, IsAlive reports false.
            player.RemovePlayerModifier(gs, this);
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            scard.RemoveInPlayAbilities(ref context);
            OnAddOrRemoveAbilities(ref context);
            scard.ParentEntityIid = IID.Invalid;
            // Skips removal when the table no longer holds anything under this IID.
            if (gs.GetEntity<SEntity>(iid) != null)
                gs.RemoveEntity(iid);

            if (gs.IsPresentation)
            {
                using (var presentation = new Presentation("SPlayerModifier.ReturnFromPlay"))
                {
                    // The abilities cloned here are what remains after the in-play ones were
                    // removed.
                    var toDestroy = new List<PlayerModifierToDestroy> { new PlayerModifierToDestroy(iid, Abilities.Clone()) };
                    PlayerModifier.SequenceDestroyPlayerModifier(gs, controller, toDestroy, true, presentation, false);
                }
            }
            return true;
        }

        /// <summary>
        /// Pillage: the modifier (with anything it covers) moves into slotIndex of newController.
        /// Returns null on success or the reason it failed.
        /// </summary>
        public string ChangeController(SPlayer newController, int slotIndex)
        {
            if (newController == null)
                return "ChangeController: null controller";
            // Prefers the new controller's game and falls back to this modifier's own.
            var gs = newController.SGame ?? sgame;
            var oldController = gs.GetPlayer(controller);
            if (oldController == null)
                return "ChangeController: invalid current controller";
            // The slot is checked against the new player's slot list.
            if (!newController.PlayerModifiers.IsValidIdx(slotIndex))
                return "ChangeController: invalid slot index";

            // The modifier is taken from the old controller before anything is placed. An occupant
            // of the target slot is then destroyed through the simulator, and its error string is
            // returned as is.
            oldController.RemovePlayerModifier(gs, this);
            var existing = newController.GetPlayerModifier(slotIndex);
            if (existing != null)
            {
                List<PlayerModifierToDestroy> destroyed = null;
                var error = GameSimulator.SimulateDestroyPlayerModifier(gs, existing, false, true, ref destroyed);
                if (error != null)
                    return error;
            }

            // Every modifier in the covered chain gets the new controller and slot, so the whole
            // stack moves together. The walk stops at the first sub-entity that is not an
            // SPlayerModifier.
            for (ISubSEntity e = this; e != null; e = (e as SPlayerModifier)?.subEntity)
            {
                var pm = e as SPlayerModifier;
                if (pm == null)
                    break;
                pm.controller = newController.Index;
                pm.slotIndex = slotIndex;
            }
            newController.SetPlayerModifier(gs, this, slotIndex, true);
            // Triggers fire only after placement, with this modifier passed as both source and
            // target.
            SAbilities.TriggerAbilities(new SActivationContext(gs, this, Trigger.ChangeController, this));
            return null;
        }

        /// <summary>
        /// Lets a covered chain clone itself through the ISubSEntity interface.
        /// </summary>
        ISubSEntity ISubSEntity.Clone(SGame sgame)
        {
            return Clone(sgame);
        }

        /// <summary>
        /// Deep copy, including the covered modifiers, registered in sgame under the same IIDs.
        /// </summary>
        public SPlayerModifier Clone(SGame sgame)
        {
            SCard cscard = null;
            if (scard != null)
            {
                // A card already present in sgame under the same IID is reused, so the modifier
                // and the game share one card instance; otherwise the card is cloned here.
                cscard = sgame != null ? sgame.GetEntity<SCard>(scard.Iid) : null;
                if (cscard == null)
                    cscard = scard.Clone(sgame);
                if (!XDebug.Verify(cscard != null))
                    return null;
            }
            var clone = new SPlayerModifier();
            clone.sgame = sgame;
            clone.iid = iid;
            clone.scard = cscard;
            clone.controller = controller;
            clone.slotIndex = slotIndex;
            clone.durability = durability;
            clone.hasAction = hasAction;
            // Registered only when the IID is free; if the table already holds an entity there,
            // that entity keeps the slot.
            if (sgame != null && sgame.GetEntity<SEntity>(iid) == null)
                sgame.AddEntityClone(iid, clone);
            if (subEntity != null)
            {
                // Same reuse rule for the covered modifier; otherwise it clones itself recursively
                // through ISubSEntity.Clone.
                var existing = sgame != null ? sgame.GetEntity<SEntity>(subEntity.Iid) as ISubSEntity : null;
                clone.subEntity = existing ?? subEntity.Clone(sgame);
            }
            return clone;
        }

        /// <summary>
        /// Resume: the board's piece of this modifier, with the pieces it covers, is made in its
        /// slot (values captured now).
        /// </summary>
        public void Present(SGame sgame, Presentation presentation)
        {
            // Lists this modifier first, then each covered one down the chain, stopping at the
            // first with no card.
            var stack = new List<NestedArtifactData>();
            for (var pm = this; pm != null && pm.scard != null; pm = pm.subEntity as SPlayerModifier)
                stack.Add(new NestedArtifactData { iid = pm.iid, cardIid = pm.scard.Iid, cardGuid = pm.scard.CardGuid, owner = pm.scard.owner, burnState = pm.scard.BurnState,
                    cardFlags = pm.scard.Flags, revealed = pm.scard.revealed, revealedStealth = pm.scard.revealedStealth, abilities = pm.Abilities.Clone() });
            // Captured into locals so the queued callback builds the piece from the state at queue
            // time.
            int playerIndex = controller;
            int slot = slotIndex;
            int curDurability = durability;
            int maxDurability = MaxDurability;
            bool action = hasAction;
            presentation.Sequence(iid, 0f, () =>
            {
                var player = GameController.GetPlayer(playerIndex);
                // The first entry builds the head piece. It is then dropped from the list, and the
                // rest are instantiated beneath it in order.
                var head = stack.Count > 0 ? PlayerModifier.instantiateSubEntity(player, slot, stack[0]) : null;
                if (!XDebug.Verify(head != null))
                    return;
                stack.RemoveAt(0);
                head.SetActive(true);
                player.SetPlayerModifier(head, slot);
                head.InstantiateSubEntities(player, stack);
                head.UpdateStackCount();
                head.UpdateDurability(curDurability, maxDurability);
                head.UpdateHasAction(action);
            });
        }
        #endregion

        #region Checksum / Json
        /// <summary>
        /// Fields are added in the same order as in Print, so both produce the same value for one
        /// state.
        /// </summary>
        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                crc = CRC32.Add((uint)Iid, crc);
            if (scard != null)
                crc = scard.Checksum(crc, checksumFlags);
            // Only the low 8 bits of controller enter the CRC, so -1 adds as 255.
            crc = CRC32.Add((byte)controller, crc);
            crc = CRC32.Add(slotIndex, crc);
            crc = CRC32.Add(durability, crc);
            crc = CRC32.Add(hasAction, crc);
            // The covered chain is folded in after the head, so a change in any covered modifier
            // changes the result.
            if (subEntity != null)
                crc = subEntity.Checksum(crc, checksumFlags);
            return crc;
        }

        /// <summary>
        /// Each AppendFormat updates crc inside its own arguments, so each line of text shows the
        /// running value after that field.
        /// </summary>
        public uint Print(StringBuilder strb, uint crc, ChecksumFlags checksumFlags)
        {
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, crc = CRC32.Add((uint)Iid, crc));
            if (scard != null)
                crc = scard.Print(strb, crc, checksumFlags);
            strb.AppendFormat("controller: {0} [{1:x}]\n", controller, crc = CRC32.Add((byte)controller, crc));
            strb.AppendFormat("slotIndex: {0} [{1:x}]\n", slotIndex, crc = CRC32.Add(slotIndex, crc));
            strb.AppendFormat("durability: {0} [{1:x}]\n", durability, crc = CRC32.Add(durability, crc));
            strb.AppendFormat("hasAction: {0} [{1:x}]\n", hasAction, crc = CRC32.Add(hasAction, crc));
            if (subEntity != null)
            {
                var sub = subEntity as SPlayerModifier;
                if (sub != null)
                {
                    strb.Append("subEntity:\n");
                    crc = sub.Print(strb, crc, checksumFlags);
                }
                else
                {
                    // A sub-entity that is not an SPlayerModifier still adds to the CRC but writes
                    // no text.
                    crc = subEntity.Checksum(crc, checksumFlags);
                }
            }
            return crc;
        }

        /// <summary>
        /// First restore pass: the card is set in play and linked to this IID, and the modifier is
        /// registered. It fails on a null card, an IID already in the table, or a controller that
        /// differs from splayer. Covered modifiers are restored the same way, recursively.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            if (!XDebug.Verify(scard != null, "Player modifier deserialization null scard"))
                return false;
            scard.Zone = TargetZone.InPlay;
            if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, 0))
                return false;
            scard.ParentEntityIid = iid;
            if (!XDebug.Verify(sgame.GetEntity<SEntity>(iid) == null, "Player modifier deserialization Iid duplication"))
                return false;
            if (!XDebug.Verify(controller == splayer.Index, "Player modifier deserialization controller mismatch"))
                return false;
            // sgame is set only after the checks pass; on failure it stays null, which keeps
            // IsAlive false.
            this.sgame = sgame;
            sgame.RestoreEntity(iid, this);
            if (subEntity != null && !subEntity.OnAfterJsonDeserialize1Self(sgame, splayer))
                return false;
            return true;
        }

        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            // Second pass relies on the first: scard is not null-checked here because
            // OnAfterJsonDeserialize1Self already verified it.
            if (!scard.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            if (subEntity != null && !subEntity.OnAfterJsonDeserialize2Post(sgame, splayer))
                return false;
            return true;
        }
        #endregion

        public override string ToString()
        {
            return string.Format("SPlayerModifier({0}[{1}])@{2}", Name, CardGuid, Iid);
        }
    }
}
