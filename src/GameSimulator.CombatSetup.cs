/*
 * Covers the combat part of the simulator: ending a match, sending ability removal to the right
 * actor type, a snapshot of per-player setup values, and the combat context for one attack. The
 * context holds the attacker, the defending team and one defender entry per attacked lane. It is
 * built first. ResolvePreCombatAttack then fires pre-combat triggers, drains the trigger queue and
 * re-reads each lane's defender, so later steps see the lanes as they stand after those triggers.
 * CalculatePresentationAtackBuffs then fills the display attack values for the attacker and each
 * living defender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;



namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {



        #region Combat

        /// <summary>
        /// Fires a WinMatch event for each winning player before the general EndGame event. It then
        /// sets GameOver before closing open phases. Everything is built inside one Presentation,
        /// which is disposed when the using block ends.
        /// </summary>
        public static void EndGame(SGame sgame, bool isLocalUIAction)
        {
            using (Presentation p = Presentation.Build(sgame, "GameSimulator.EndGame"))
            {
                foreach (SPlayer player in sgame.players)
                {
                    if (player.IsWinner)
                    {
                        ScenarioScript.FireEvent(GameScriptContext.WinMatch(sgame, player, p));
                    }
                }
                ScenarioScript.FireEvent(GameScriptContext.EndGame(sgame, p));

                sgame.GamePhase = GamePhaseT.GameOver;
                closeOpenPhases(sgame, isLocalUIAction);

                // UI follow-up only runs for presentation games. Each scheduled callback checks at
                // run time whether the GameEnd modal is already active, so the end screen or retry
                // is not started twice.
                if (sgame.IsPresentation)
                {
                    // Retry is only taken when the game is a puzzle, as checked through
                    // XDebug.Verify. It is scheduled 1.2 seconds out, against 1.0 for the normal
                    // end.
                    if (sgame.Retry && XDebug.Verify(sgame.MatchType == MatchType.Puzzle))
                    {
                        p.Sequence(IID.Invalid, 1.2f, () =>
                        {
                            if (!ModalStates.Instance.IsActive(ModalState.GameEnd))
                            {
                                SceneSingleton<GameController>.Instance.Retry();
                            }
                        });                        
                    }
                    else
                    {
                        // FindIndex gives the first winner's index, or -1 when no player is marked
                        // as winner. It is read now, so the callback uses the value from when the
                        // game ended.
                        int winnerIndex = sgame.players.FindIndex(splayer => splayer.IsWinner);
                        p.Sequence(IID.Invalid, 1.0f, () =>
                        {
                            if (!ModalStates.Instance.IsActive(ModalState.GameEnd))
                            {
                                SceneSingleton<GameController>.Instance.OnEndGame(winnerIndex);
                            }
                        }
                             );
                    }


                }
            }
        }

        /// <summary>
        /// Returns null on success and an error message otherwise. Every failure path returns a
        /// string rather than throwing. The actor's ActionTargetType picks the concrete class, and
        /// a failed cast for that type is reported as an error.
        /// </summary>
        public static string RemoveAbility(ref SActivationContext context, CardAbilityData abilityData, IID sourceIid, bool disable = false)
        {
            if (!XDebug.Verify(context.sactor != null))
            {
                return "RemoveAbility() - null actor";
            }

            ActionTarget.Type typeEnum = context.sactor.ActionTargetType;
            switch (typeEnum)
            {
                case ActionTarget.Type.Card:
                    {
                        SCard scard;
                        if (!XDebug.Verify((scard = context.sactor as SCard) != null))
                        {
                            return "RemoveAbility() - error casting actor as card";
                        }
                        // SCard takes the context after sourceIid, unlike the other actor types.
                        scard.RemoveAbility(abilityData, sourceIid, ref context, disable);
                    }
                    break;
                
                case ActionTarget.Type.Creature:
                    {
                        SCreature screature;
                        if (!XDebug.Verify((screature = context.sactor as SCreature) != null))
                        {
                            return "RemoveAbility() - error casting actor as creature";
                        }
                        screature.RemoveAbility(ref context, abilityData, sourceIid, disable);
                    }
                    break;
                case ActionTarget.Type.LaneEnchantment:
                    {
                        SLaneEnchantment scard;
                        if (!XDebug.Verify((scard = context.sactor as SLaneEnchantment) != null))
                        {
                            return "RemoveAbility() - error casting actor as enchantment";
                        }
                        scard.RemoveAbility(ref context, abilityData, sourceIid, disable);
                    }
                    break;
                case ActionTarget.Type.Player:
                    {
                        SPlayer splayer;
                        if (!XDebug.Verify((splayer = context.sactor as SPlayer) != null))
                        {
                            return "RemoveAbility() - error casting actor as player";
                        }
                        splayer.RemoveAbility(ref context, abilityData, sourceIid, disable);
                    }
                    break;
                case ActionTarget.Type.PlayerModifier:
                    {
                        SPlayerModifier smod;
                        if (!XDebug.Verify((smod = context.sactor as SPlayerModifier) != null))
                        {
                            return "RemoveAbility() - error casting actor as SPlayerModifier";
                        }
                        smod.RemoveAbility(ref context, abilityData, sourceIid, disable);
                    }
                    break;
                // Path and Power actors are both handled as SRelic.
                case ActionTarget.Type.Path:
                case ActionTarget.Type.Power:
                    {
                        SRelic srelic;
                        if (!XDebug.Verify((srelic = context.sactor as SRelic) != null))
                        {
                            return "RemoveAbility() - error casting actor as srelic";
                        }
                        srelic.RemoveAbility(ref context, abilityData, sourceIid, disable);
                    }
                    break;
                default:
                    return string.Format("Unhandled remove ability from ActionTargetType: {0}", context.sactor.ActionTargetType);
            }
            return null;
        }

        /// <summary>
        /// Copies the values needed to set up one player, taken from an SPlayer at construction
        /// time.
        /// </summary>
        private struct PlayerInit
        {
            public int playerIndex;
            public IID iid;
            public IID playerModifierSlotStartIid;
            public IID libraryIid;
            public IID graveyardIid;
            public PlayerSetup setupData;
            public bool isAi;
            public bool isLocal;
            public int libraryCount;
            public List<SLibCard> libraryCardList;
            public List<CardCount> deckCardList;
            public int curHealth;
            public PlayerInit(int index, SPlayer splayer, DBID localController)
            {
                playerIndex = index;
                iid = splayer.Iid;
                // Only the Iid of modifier slot 0 is stored, as the start of that player's
                // modifier slots.
                playerModifierSlotStartIid = splayer.GetPlayerModifierSlot(0).Iid;
                libraryIid = splayer.Library.Iid;
                graveyardIid = splayer.Graveyard.Iid;
                setupData = splayer.SetupData;
                isAi = splayer.IsAi;
                isLocal = splayer.IsLocal(localController);
                libraryCount = splayer.library.Count;
                libraryCardList = splayer.library.GetCardTrackerList();
                // This is the deck list held by setupData, not one rebuilt from the library.
                deckCardList = setupData.deck;
                curHealth = splayer.CurHealth;
            }
        }

        public partial struct CombatContext
        {
            public SGame sgame;
            public SPlayer attackingPlayer;
            public SCreature attacker;
            public STeam defendingTeam;
            public SPlayer defendingTeamPrimaryPlayer;
            public int overrunDamage;
            public int attackerBaseHealth;
            public int attackerTemporaryHealth;
            public int attackingPlayerHealth;
            public int defendingPlayerHealth;
            public int damageReduced;
            public int primaryLaneIndex;
            /// <summary>
            /// Holds one entry per element of laneIndexes, in the same order, so defenders[i]
            /// belongs to laneIndexes[i].
            /// </summary>
            public DefenderContext[] defenders;

            
            /// <summary>
            /// Set to -1 when there is no attacker. CalculatePresentationAtackBuffs does not read
            /// this field; it computes its own local lane index.
            /// </summary>
            private int attackerLaneIndex;
            public List<int> laneIndexes;
            public int PresentationAttack;
            public int PresentationAttackModifier;

            public CombatContext(SGame sgame, SPlayer attackingPlayer, SCreature attacker, STeam defendingTeam, int primaryLaneIndex, List<int> laneIndexes)
            {
                this.sgame = sgame;
                this.attackingPlayer = attackingPlayer;
                this.attacker = attacker;
                this.defendingTeam = defendingTeam;
                defendingTeamPrimaryPlayer = sgame.GetPlayer(defendingTeam.PrimaryPlayerIndex);
                this.primaryLaneIndex = primaryLaneIndex;
                this.laneIndexes = laneIndexes;


                // For each attacked lane, the defending player is looked up per lane through
                // STeam.GetDefendingPlayer. The defender is whatever creature the defending team
                // has in that lane, which later code treats as possibly null.
                defenders = new DefenderContext[laneIndexes.Count];
                for (int i = 0; i < laneIndexes.Count; i++)
                {
                    SPlayer defendingPlayer = sgame.GetPlayer(STeam.GetDefendingPlayer(sgame, attackingPlayer.Index, laneIndexes[i]));
                    defenders[i] = new DefenderContext(defendingPlayer, defendingTeam.GetCreatureFromLane(laneIndexes[i]), laneIndexes[i]);
                }

                // A struct constructor must assign every field before it returns, so the remaining
                // fields are zeroed here explicitly.
                attackerBaseHealth = 0;
                attackerTemporaryHealth = 0;
                attackingPlayerHealth = 0;
                defendingPlayerHealth = 0;
                overrunDamage = 0;
                damageReduced = 0;

                attackerLaneIndex = attacker != null ? attacker.lane : -1;

                PresentationAttack = 0;
                PresentationAttackModifier = 0;
            }

            /// <summary>
            /// Adds value to the running total for index. Zero values are skipped, so the
            /// dictionary is only created once something non-zero arrives, which is why lookup is
            /// passed by ref. Example: adding 3 and then 2 for index 1 leaves lookup[1] = 5.
            /// </summary>
            private void accumulateDefendingPlayerStat(ref Dictionary<int, int> lookup, int index, int value)
            {
                if (value == 0)
                {
                    return;
                }
                
                if (lookup == null)
                {
                    lookup = new Dictionary<int, int>();
                }
                
                if (!lookup.ContainsKey(index))
                {
                    lookup.Add(index, value);
                    return;
                }
                
                lookup[index] += value;
            }

            /// <summary>
            /// Each lane with a creature fires two triggers: PreCombatAttack on the attacker
            /// targeting the defender, and PreCombatDefend on the defender targeting the attacker.
            /// An empty lane only fires the attacker's PreCombatAttack, aimed at the defending
            /// player with both lanes given. Each lane also fires a matching scenario event.
            /// </summary>
            public void ResolvePreCombatAttack()
            {
                foreach (DefenderContext defender in defenders)
                {
                    if (defender.Defender != null)
                    {
                        SAbilities.TriggerAbilities(new SActivationContext(
                            sgame,
                            attacker,
                            Trigger.PreCombatAttack,
                            defender.Defender
                            ));

                        SAbilities.TriggerAbilities(new SActivationContext(
                            sgame,
                            defender.Defender,
                            Trigger.PreCombatDefend,
                            attacker
                            ));

                        ScenarioScript.FireEvent(GameScriptContext.PreCombatAttack(sgame, attacker, defender.Defender));
                    }
                    else
                    {
                        SAbilities.TriggerAbilities(
                            new SActivationContext(
                                sgame,
                                attacker,
                                Trigger.PreCombatAttack,
                                defender.DefendingPlayer,
                                attacker.Lane,
                                defender.LaneIndex)
                            );
                        ScenarioScript.FireEvent(GameScriptContext.PreCombatAttack(sgame, attacker, defender.DefendingPlayer));
                    }
                }

                // The queued triggers are resolved here, before defenders are re-read, so any
                // change they make to the lanes is picked up below.
                ProcessTriggerQueue(sgame);

                if (XDebug.Verify(this.laneIndexes != null))
                {
                    // Rebuilds every defender entry the same way the constructor does. This
                    // replaces any presentation values already stored in the old entries.
                    for (int i = 0; i < laneIndexes.Count; i++)
                    {
                        SPlayer defendingPlayer = sgame.GetPlayer(STeam.GetDefendingPlayer(sgame, attackingPlayer.Index, laneIndexes[i]));
                        defenders[i] = new DefenderContext(defendingPlayer, defendingTeam.GetCreatureFromLane(laneIndexes[i]), laneIndexes[i]);
                    }
                }

            }

            /// <summary>
            /// Presentation attack is the attacker's Attack. The modifier adds focus toward the
            /// primary lane, plus the Slayer cached value once if any defender is alive, but only
            /// when Attack is above zero. Example: Attack 3, focus 1, Slayer 2 and one living
            /// defender give PresentationAttack 3 and PresentationAttackModifier 3. A missing or
            /// dead attacker leaves both values as they were.
            /// </summary>
            public void CalculatePresentationAtackBuffs()
            {
                int attackerLaneIndex = -1;
                if (attacker != null && attacker.IsAlive)
                {
                    attackerLaneIndex = attacker.Lane;
                    PresentationAttack = attacker.Attack;
                    PresentationAttackModifier = 0;
                    if (PresentationAttack > 0)
                    {                        
                        PresentationAttackModifier += GetFocus(attacker, primaryLaneIndex);
                        for (int i = 0; i < defenders.Length; i++)
                        {
                            SCreature defender = defenders[i].Defender;
                            if (defender != null && defender.IsAlive)
                            {
                                PresentationAttackModifier += attacker.GetCachedValue(CardEffect.EffectCache.Slayer);
                                // The break keeps Slayer from being added once per living
                                // defender.
                                break;
                            }
                        }
                    }
                }
                // Defender entries that are empty or dead keep their earlier presentation values.
                if (defenders != null)
                {
                    for (int i = 0; i < defenders.Length; i++)
                    {
                        SCreature defender = defenders[i].Defender;
                        if (defender != null && defender.IsAlive)
                        {
                            defenders[i].PresentationAttack = defender.Attack;
                            defenders[i].PresentationAttackModifier = 0;
                            if (defenders[i].PresentationAttack > 0)
                            {
                                // Focus is measured toward the attacker's lane. That lane stays -1
                                // here when the attacker is missing or dead.
                                defenders[i].PresentationAttackModifier = GetFocus(defender, attackerLaneIndex);
                                defenders[i].PresentationAttackModifier += defender.GetCachedValue(CardEffect.EffectCache.Slayer);
                            }
                        }
                    }
                }
            }
        }
        #endregion // Combat
    }
}
