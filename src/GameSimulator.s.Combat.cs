/*
 * Resolves one combat swing between an attacker and the defenders of the lanes it strikes, inside
 * CombatContext. resolveCombat first works out the attack power and each defender's counter power.
 * strikeCreature then deals each blow, applying protection, reduction and kill checks and firing
 * the damage triggers and script events. Damage to defending players, from empty lanes and from
 * Overrun, is gathered per player and applied after all defenders. Killed creatures are then
 * removed and the trigger queue is processed, all recorded in one Presentation.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {
        public partial struct CombatContext
        {
            /// <summary>
            /// The Focused bonus counts only for a creature standing in the lane it strikes.
            /// </summary>
            private static int GetFocus(SCreature creature, int laneIndex)
            {
                // A creature outside the given lane gets no Focus, so a creature striking from
                // another lane adds nothing.
                if (creature == null || creature.Lane != laneIndex)
                {
                    return 0;
                }
                return creature.GetCachedValue(CardEffect.EffectCache.Focused);
            }

            /// <summary>
            /// Resolves the swing built by the constructor and ResolvePreCombatAttack. The attacker
            /// strikes every lane of laneIndexes with attack + Focus (toward the primary lane) +
            /// Slayer (when a living defender exists). A living defender strikes back with its
            /// attack + Focus (toward the attacker's lane) + Slayer: after the attacker's blow if it
            /// survived it, first with FirstStrike (the attacker then strikes only if alive), and
            /// even when killed with DoubleStrike. An empty lane, and with Overrun the damage left
            /// over after a defender's health, hits that lane's defending player. Dead creatures
            /// are killed and the queued triggers run at the end.
            /// </summary>
            public void ResolveCombat()
            {
                // Nothing happens when there is no attacker, when the attacker is already dead, or
                // when no defenders were set.
                if (attacker == null || !attacker.IsAlive || defenders == null)
                {
                    return;
                }
                // The using block disposes the Presentation once every combat effect has been
                // recorded in it.
                using (Presentation presentation = Presentation.Build(sgame, "ResolveCombat"))
                {
                    resolveCombat(presentation);
                }
            }

            private void resolveCombat(Presentation presentation)
            {

                // Health values are captured before any blow, and the overrun and reduction
                // tallies restart at zero for this swing.
                attackerBaseHealth = attacker.CurHealth;
                attackingPlayerHealth = attackingPlayer != null ? attackingPlayer.CurHealth : 0;
                defendingPlayerHealth = defendingTeamPrimaryPlayer != null ? defendingTeamPrimaryPlayer.CurHealth : 0;
                overrunDamage = 0;
                damageReduced = 0;

                // Slayer applies to the whole swing when at least one defender is alive, including
                // the blows that go into empty lanes.
                bool anyLivingDefender = false;
                foreach (DefenderContext defender in defenders)
                {
                    if (defender.Defender != null && defender.Defender.IsAlive)
                    {
                        anyLivingDefender = true;
                        break;
                    }
                }

                // ZeroPower, or an attack of 0 or less, skips the bonuses entirely; attack 5 with
                // Focus 1 and Slayer 2 gives 8.
                int attackPower = attacker.HasEffectFlag(CardEffectFlag.ZeroPower) ? 0 : attacker.Attack;
                if (attackPower > 0)
                {
                    attackPower += GetFocus(attacker, primaryLaneIndex);
                    if (anyLivingDefender)
                    {
                        attackPower += attacker.GetCachedValue(CardEffect.EffectCache.Slayer);
                    }
                }
                // Negative Focus or Slayer could push the total below zero, so it is held at 0.
                attackPower = XMath.Max(0, attackPower);

                // DefenderDoesntStrike on the attacker stops every defender's counterattack.
                bool defendersStrike = !attacker.HasEffectFlag(CardEffectFlag.DefenderDoesntStrike);
                Dictionary<int, int> playerDamage = null;
                Dictionary<int, int> playerOverrun = null;
                List<SCreature> killed = null;

                foreach (DefenderContext defender in defenders)
                {
                    SCreature screature = defender.Defender;
                    if (screature == null || !screature.IsAlive)
                    {
                        // An empty or dead defender slot sends the full attack power to that
                        // lane's defending player, tallied per player index; with no defending
                        // player the blow is lost.
                        if (defender.DefendingPlayer != null)
                        {
                            accumulateDefendingPlayerStat(ref playerDamage, defender.DefendingPlayer.Index, attackPower);
                        }
                        continue;
                    }

                    int counterPower = 0;
                    // A defender counters only with a positive attack, and its Focus is measured
                    // against the attacker's lane, not its own.
                    if (defendersStrike && !screature.HasEffectFlag(CardEffectFlag.ZeroPower) && screature.Attack > 0)
                    {
                        counterPower = XMath.Max(0, screature.Attack + GetFocus(screature, attackerLaneIndex)
                            + screature.GetCachedValue(CardEffect.EffectCache.Slayer));
                    }

                    bool firstStrike = screature.HasEffectFlag(CardEffectFlag.FirstStrike);
                    // FirstStrike hits before the attacker does; if that kills the attacker, this
                    // defender takes no blow and gets no PostCombatDefend trigger, though later
                    // defenders are still visited.
                    if (firstStrike && counterPower > 0)
                    {
                        strikeCreature(screature, attacker, counterPower, presentation, ref killed);
                        if (!attacker.IsAlive)
                        {
                            continue;
                        }
                    }

                    // Health is read before the blow so that Overrun can measure how much damage
                    // went past it.
                    int defenderHealth = screature.CurHealth;
                    int dealt = strikeCreature(attacker, screature, attackPower, presentation, ref killed);

                    // Only damage beyond the defender's health carries over: 6 dealt into health 4
                    // sends 2 to the player, counted both as player damage and as overrun.
                    if (attacker.HasEffectFlag(CardEffectFlag.Overrun) && defender.DefendingPlayer != null && dealt > defenderHealth)
                    {
                        int excess = dealt - XMath.Max(0, defenderHealth);
                        accumulateDefendingPlayerStat(ref playerDamage, defender.DefendingPlayer.Index, excess);
                        accumulateDefendingPlayerStat(ref playerOverrun, defender.DefendingPlayer.Index, excess);
                        overrunDamage += excess;
                    }

                    // Without FirstStrike the defender strikes back after the attacker's blow if
                    // it survived or has DoubleStrike; a FirstStrike defender never strikes twice.
                    if (!firstStrike && counterPower > 0 && (screature.IsAlive || screature.HasEffectFlag(CardEffectFlag.DoubleStrike)))
                    {
                        strikeCreature(screature, attacker, counterPower, presentation, ref killed);
                    }

                    // Every defender that took part in an exchange gets its PostCombatDefend
                    // trigger, even one that died.
                    SAbilities.TriggerAbilities(new SActivationContext(sgame, screature, Trigger.PostCombatDefend, attacker));
                }

                // Player damage is applied once per player after all lanes, so a player facing two
                // empty lanes takes both amounts in a single hit.
                if (playerDamage != null)
                {
                    foreach (KeyValuePair<int, int> kv in playerDamage)
                    {
                        SPlayer splayer = sgame.GetPlayer(kv.Key);
                        if (splayer == null || kv.Value <= 0)
                        {
                            continue;
                        }
                        int overrun = 0;
                        if (playerOverrun != null)
                        {
                            // The overrun part is only reported to the script event; that damage
                            // is already included in the total.
                            playerOverrun.TryGetValue(kv.Key, out overrun);
                        }
                        int healthDelta = -kv.Value;
                        // ModifyHealth may change the delta through the ref, so the triggers below
                        // use the amount actually applied, and nothing fires when that amount is 0
                        // or less.
                        splayer.ModifyHealth(sgame, attacker, ref healthDelta, true, true);
                        int amount = -healthDelta;
                        if (amount <= 0)
                        {
                            continue;
                        }
                        IDictionary<string, object> dealtStore = EvalValueStore.Create();
                        dealtStore.Add("DamageDealt", amount);
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.DealCombatDamageToPlayer, splayer, dealtStore));
                        IDictionary<string, object> takenStore = EvalValueStore.Create();
                        takenStore.Add("DamageTaken", amount);
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, splayer, Trigger.TakeDamage, NullSEntity.Instance, takenStore));
                        ScenarioScript.FireEvent(GameScriptContext.DealCombatDamageToPlayer(sgame, attacker, splayer, amount, overrun, presentation));
                    }
                }

                // The attacker's PostCombatAttack fires only if it survived every exchange.
                if (attacker.IsAlive)
                {
                    SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.PostCombatAttack, NullSEntity.Instance));
                }

                // Kills wait until every blow and trigger has run; a creature that has already
                // left play by then is skipped.
                if (killed != null)
                {
                    foreach (SCreature dead in killed)
                    {
                        if (dead.IsInPlay(sgame))
                        {
                            KillCreature(sgame, dead);
                        }
                    }
                }

                // Triggers queued during combat are processed last, after the kills.
                ProcessTriggerQueue(sgame);
            }

            /// <summary>
            /// One combat blow. Invulnerable stops it, Warded absorbs it (and is spent), damage
            /// reduction minus Frailty lowers it unless the striker has Piercing, and
            /// DoubleDamageVsMinions doubles it. DeathTouch kills on any damage. Returns the damage
            /// the target actually took; a target brought to 0 health is added to killed.
            /// </summary>
            private int strikeCreature(SCreature striker, SCreature target, int power, Presentation presentation, ref List<SCreature> killed)
            {
                // A zero-power blow does nothing, and so does a blow on a target that is already
                // dead.
                if (power <= 0 || !target.IsAlive)
                {
                    return 0;
                }
                if (target.HasEffectFlag(CardEffectFlag.Invulnerable))
                {
                    return 0;
                }
                // A Ward absorbs the whole blow and is spent through WardEffect, whatever the
                // power; it does not count as damage taken.
                if (target.HasEffectFlag(CardEffectFlag.Warded))
                {
                    target.WardEffect(sgame);
                    return 0;
                }

                int damage = power;
                // Doubling comes before reduction: power 8 doubles to 16, and with DamageReduction
                // 3 and Frailty 1 the reduction takes 2 off, leaving 14.
                if (striker.HasEffectFlag(CardEffectFlag.DoubleDamageVsMinions))
                {
                    damage *= 2;
                }
                int reduction = striker.HasEffectFlag(CardEffectFlag.Piercing) ? 0 : target.GetCachedValue(CardEffect.EffectCache.DamageReduction);
                reduction -= target.GetCachedValue(CardEffect.EffectCache.Frailty);
                // When Frailty outweighs the reduction, reduced comes out negative and the damage
                // grows instead; only positive reductions are added to damageReduced.
                int reduced = XMath.Min(damage, reduction);
                damage -= reduced;
                if (reduced > 0)
                {
                    damageReduced += reduced;
                }
                // A blow fully absorbed by reduction fires no triggers and counts as no damage.
                if (damage <= 0)
                {
                    return 0;
                }

                target.HealthModify(sgame, -damage);
                target.SequenceHealthUpdate(sgame, true);

                IDictionary<string, object> dealtStore = EvalValueStore.Create();
                dealtStore.Add("DamageDealt", damage);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, striker, Trigger.DealCombatDamageToCreature, target, dealtStore));
                IDictionary<string, object> takenStore = EvalValueStore.Create();
                takenStore.Add("DamageTaken", damage);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, target, Trigger.TakeCombatDamage, striker, takenStore));
                ScenarioScript.FireEvent(GameScriptContext.DealCombatDamageToCreature(sgame, striker, target, damage, presentation));
                ScenarioScript.FireEvent(GameScriptContext.TakeCombatDamage(sgame, target, damage, presentation));

                // DeathTouch takes the rest of the health only after the damage triggers, and the
                // returned damage stays the blow's own amount, which is what Overrun uses.
                if (striker.HasEffectFlag(CardEffectFlag.DeathTouch) && target.CurHealth > 0)
                {
                    target.HealthModify(sgame, -target.CurHealth);
                }

                // A target at 0 health or below is only queued in killed here; the actual kill
                // happens at the end of resolveCombat.
                if (target.CurHealth <= 0)
                {
                    XList.GetAndCreateIfNull(ref killed).Add(target);
                    SAbilities.TriggerAbilities(new SActivationContext(sgame, striker, Trigger.CombatKill, target));
                    ScenarioScript.FireEvent(GameScriptContext.CombatKill(sgame, striker, target, presentation));
                }
                return damage;
            }
        }
    }
}
