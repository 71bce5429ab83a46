/*
 * Changes the health of players and creatures by an amount taken from the ability, as damage or
 * healing depending on the harmOrHeal mode given at construction. The instance methods evaluate
 * the amount and piercing, then pass them to a static routine that other effects can also call
 * directly. That routine walks the targets and applies invulnerability, heal blocking, ward,
 * damage reduction, frailty and tag immunity to creatures. When perform is true it changes health,
 * fires DealDamage and TakeDamage triggers and script events, and kills creatures no longer alive.
 * The returned result gathers NoTargets, Zero, Destroyed, Warded, Invulnerable and Success across
 * all targets.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace BrisaTec.Ccg
{
    public class HarmOrHealEffect : CardEffect
    {
        private int harmOrHeal;    // harm < 0 < heal   - used to flip the sign on healthDelta
                                   //                   - heal:2 is special and doesn't trigger the TakeDamage script event
        private bool isDamage;     // enables damage-specific handling (for example warded)

        /// <summary>
        /// Any negative value counts as harm and any positive value as a normal heal, including 2,
        /// which differs only in not firing the script event.
        /// </summary>
        public HarmOrHealEffect(int harmOrHeal, bool isDamage)
        {
            this.harmOrHeal = harmOrHeal;
            this.isDamage = isDamage;
        }

        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.AnyBeing; }
        }

        private static bool IsHarm(int harmOrHeal)
        {
            return harmOrHeal < 0;
        }

        private static bool IsHeal(int harmOrHeal)
        {
            return harmOrHeal > 0;
        }

        private static bool IsHealAll(int harmOrHeal)
        {
            return harmOrHeal == 0;
        }

        private static bool IsHealOrHealAll(int harmOrHeal)
        {
            return IsHeal(harmOrHeal) || IsHealAll(harmOrHeal);
        }

        private static bool TriggerScriptEvent(int harmOrHeal)
        {
            return harmOrHeal != 2; // special 'heal' that doesn't trigger the TakeDamage script event
        }

        /// <summary>
        /// Check-only pass; during placement the Fizzled result carries no error message and so
        /// counts as targetable.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return InternalActivate(ref context, ability, effectIndex, false).Error == null;
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            SGame sgame = context.sgame;
            if (sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled, null);// can't target

            // For heal-all the ability value is not evaluated, so healthDelta stays 0 until it is
            // recomputed per creature from missing health.
            int healthDelta = 0;
            // heal:0 always heals to full
            if (harmOrHeal != 0)
                healthDelta = ability.Values[effectIndex].EvaluateInteger(ref context);

            // Piercing comes from the ability's flags or from the acting entity, and makes
            // creature damage skip damage reduction.
            bool piercing = ability.Data.effectFlags.HasFlags(CardEffectFlag.Piercing) || context.sactor != null && context.sactor.HasEffectFlag(CardEffectFlag.Piercing);

            // Targets are copied into a list because the static routine enumerates them twice.
            return Activate(context.sgame, context.ActingPlayer, context.sactor, context.GetTargets().ToList<ISEntity>(), healthDelta, harmOrHeal, piercing, isDamage, ability.revealedStealth, perform);

        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }

        // This allows the harm effect to be called from other effects without having to create an ability (for splash damage for example)
        public static ActivationResult Activate(SGame sgame, SPlayer activatingPlayer, ISEntity sactor, IEnumerable<ISEntity> stargets, int healthDelta, int harmOrHeal, bool piercing, bool isDamage, uint abilityRevealedStealth, bool perform)
        {
            // Must have at least 1 valid target
            if (!stargets.GetEnumerator().MoveNext())
                return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: no targets");

            // Amounts arrive positive and are negated for harm, so from here damage is negative
            // and healing positive: 3 damage becomes -3.
            if (IsHarm(harmOrHeal))
                healthDelta = -healthDelta; // make negative

            // baseDamage keeps the unreduced amount; healthDelta is reset to it for each target,
            // so reductions on one target don't carry to the next.
            int baseDamage = healthDelta;

            using (Presentation presentation = Presentation.Build(sgame, "HarmOrHealEffect"))
            {
                // The result starts as NoTargets, which is cleared once a player or a live
                // creature in play is reached; the other flags accumulate across targets.
                ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
                InitializeActivationResultStealth(ref result, sactor, abilityRevealedStealth);

                foreach (ISEntity starget in stargets)
                {
                    healthDelta = baseDamage; // copy damage amount 
                    if (starget == NullSEntity.Instance)
                        continue;

                    TryRevealStealthAndPresent(ref result, sgame, sactor, starget, presentation, perform);

                    // Player target
                    if (starget.ActionTargetType == ActionTarget.Type.Player)
                    {

                        // Heal-all on a player ends the whole activation with an error result,
                        // dropping flags gathered for earlier targets.
                        if (IsHealAll(harmOrHeal))
                            return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: can't healAll player");

                        SPlayer target = starget as SPlayer;
                        if (target == null)
                            return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: invalid target player");

                        result.NoTargets = false;
                        // A zero amount marks Zero and skips the player without setting Success.
                        if (healthDelta == 0)
                        {
                            result.Zero = true;
                            continue;
                        }

                        if (perform)
                        {
                            bool triggerEvents = TriggerScriptEvent(harmOrHeal);
                            // healthDelta is passed by reference, and the triggers and events
                            // below test and report the value ModifyHealth leaves behind, not the
                            // requested amount.
                            target.ModifyHealth(sgame, sactor, ref healthDelta, isDamage, triggerEvents);
                            if (IsHarm(healthDelta))
                            {
                                // do DealDamage trigger from sactor
                                IDictionary<string, object> valueStore1 = EvalValueStore.Create();
                                // Both triggers receive the damage as a positive number: -3
                                // becomes 3.
                                valueStore1.Add("DamageDealt", -healthDelta);
                                SAbilities.TriggerAbilities(new SActivationContext(sgame, sactor, Trigger.DealDamage, target, valueStore1));

                                // do TakeDamage trigger on target
                                IDictionary<string, object> valueStore2 = EvalValueStore.Create();
                                valueStore2.Add("DamageTaken", -healthDelta);
                                SAbilities.TriggerAbilities(new SActivationContext(sgame, target, Trigger.TakeDamage, NullSEntity.Instance, valueStore2));

                                if (triggerEvents)
                                {
                                    ScenarioScript.FireEvent(GameScriptContext.TakeDamage(sgame, starget, -healthDelta, presentation));
                                    ScenarioScript.FireEvent(GameScriptContext.DealNonCombatDamageToPlayer(sgame, sactor, starget, -healthDelta, presentation));
                                }
                            }
                        }
                        // Set in check mode too, for any player target with a nonzero amount.
                        result.Success = true;
                    }
                    // Creature target
                    else if (starget.ActionTargetType == ActionTarget.Type.Creature)
                    {
                        SCreature ctarget = starget as SCreature;
                        if (ctarget == null)
                            return new ActivationResult(ActivationResultType.CantTarget, "simulate HarmOrHealEffect: invalid target creature");

                        // Dead or out-of-play creatures set Destroyed and are skipped without
                        // clearing NoTargets, so a list of only such creatures returns NoTargets
                        // together with Destroyed.
                        if (!ctarget.IsAlive)
                        {
                            result.Destroyed = true;
                            continue; // can't target destroyed creature currently in play
                        }
                        if (!ctarget.IsInPlay(sgame))
                        {
                            result.Destroyed = true;
                            continue; // can't target creature not in play
                        }

                        result.NoTargets = false; // successfully targeted a creature

                        // start stealth targeting
                        if (IsHarm(harmOrHeal) && perform)
                        {
                            ctarget.TryRevealStealthAndPresent(sgame, presentation);
                        }

                        // Invulnerable can't be harmed but can still be healed or transformed
                        if (isDamage && IsHarm(harmOrHeal) && ctarget.HasEffectFlag(CardEffectFlag.Invulnerable))
                        {
                            // Invulnerability blocks only harm flagged as damage; with isDamage
                            // false the harm proceeds.
                            result.Invulnerable = true;
                            continue;
                        }

                        // Can't heal creatures that can't be healed.
                        if (IsHealOrHealAll(harmOrHeal) && !ctarget.CanBeHealed)
                        {
                            // Blocked healing shows text only for a positive amount; heal-all
                            // still has healthDelta 0 here, so it never shows the text.
                            if (healthDelta > 0)
                            {
                                // Show floating text
                                ctarget.CantHealEffect(sgame);
                            }
                            healthDelta = 0;
                        }
                        else // >still< possible to heal or dmg the creature
                        {
                            int thickSkin = 0;
                            
                            // heal all function
                            if (IsHealAll(harmOrHeal))
                            {
                                // Heal-all restores missing health: MaxHealth 10 and CurHealth 6
                                // give 4, never less than 0.
                                healthDelta = Util.XMath.Max(0, ctarget.MaxHealth - ctarget.CurHealth);
                            }
                            // calculate harm damage taking into account thick skinned, warded, and damage immunity from tags
                            else if (IsHarm(harmOrHeal))
                            {
                                if (!ctarget.IsAlive) // can't negatively affect a dead creature
                                    continue;
                                // check for zero damage
                                if (healthDelta == 0)
                                {
                                    // Zero damage sets Zero and skips the target before the ward
                                    // check, so the ward effect is not triggered.
                                    result.Zero = true;
                                    continue;
                                }
                                // check warded
                                if (isDamage && ctarget.HasEffectFlag(CardEffectFlag.Warded))
                                {
                                    // With isDamage, a ward absorbs the whole hit: health is
                                    // unchanged and no triggers fire.
                                    ctarget.WardEffect(sgame);
                                    result.Warded = true;
                                    continue;
                                }

                                // Check Damage Reduction (applies to Thick Skinned as well)

                                // damage reduction and thick skinned don't protect against Piercing spells.
                                int damageReduction = piercing ? 0 : ctarget.GetCachedValue(EffectCache.DamageReduction);
                                // Frailty applies even for Piercing spells.
                                damageReduction -= ctarget.GetCachedValue(EffectCache.Frailty);
                                    	
                                // ignore minus over-reductions
                                thickSkin += Util.XMath.Min(-healthDelta, damageReduction);
                                // Worked through: 5 damage (-5) with reduction 2 gives thickSkin 2
                                // and -3; reduction 7 gives thickSkin 5 and 0 rather than a heal;
                                // frailty 3 with no reduction makes the reduction -3, thickSkin -3
                                // and the damage -8.
                                healthDelta = Util.XMath.Min<int>(0, healthDelta + thickSkin); // don't heal creatures on harm

                                // check if the creature is Immune from damage
                                if (healthDelta < 0)
                                {
                                    // Immunity needs an acting card whose tags overlap the
                                    // creature's immune tags; the remaining damage moves into
                                    // thickSkin and the hit drops to 0.
                                    HashSet<string> damageImmunityFromTags = ctarget.DamageImmunityFromTags;
                                    if (damageImmunityFromTags != null && sactor.HasCard && sactor.SCard.Tags != null)
                                    {
                                        if (damageImmunityFromTags.Overlaps(sactor.SCard.Tags))
                                        {
                                            thickSkin += -healthDelta; // fix total predrain counter tally
                                            healthDelta = 0;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Normal heals are capped at missing health: 4 healing on a
                                // creature at 8 of 10 gives 2, and negative amounts become 0.
                                healthDelta = Util.XMath.Clamp(healthDelta, 0, ctarget.MaxHealth - ctarget.CurHealth);
                            }

                            // Zero here covers fully reduced damage, immunity, full-health targets
                            // and blocked heals; none of these set Success.
                            if (healthDelta == 0)
                            {
                                result.Zero = true;
                            }
                            else
                            {
                                if (perform)
                                {
                                    if (healthDelta != 0)
                                        ctarget.HealthModify(sgame, healthDelta);

                                    // Only harm fires DealDamage, TakeDamage and the script
                                    // events; heals change health with only the health update
                                    // presented.
                                    if (IsHarm(harmOrHeal))
                                    {
                                        // do DealDamage trigger on sactor
                                        IDictionary<string, object> valueStore1 = EvalValueStore.Create();
                                        valueStore1.Add("DamageDealt", -healthDelta);
                                        SAbilities.TriggerAbilities(new SActivationContext(sgame, sactor, Trigger.DealDamage, ctarget, valueStore1));
                                        // do TakeDamage trigger on target
                                        IDictionary<string, object> valueStore2 = EvalValueStore.Create();
                                        valueStore2.Add("DamageTaken", -healthDelta);
                                        SAbilities.TriggerAbilities(new SActivationContext(sgame, ctarget, Trigger.TakeDamage, NullSEntity.Instance, valueStore2));
                                        
                                        // Fire Game Scripting events
                                        ScenarioScript.FireEvent(GameScriptContext.TakeDamage(sgame, starget, -healthDelta, presentation));
                                        ScenarioScript.FireEvent(GameScriptContext.DealNonCombatDamageToCreature(sgame, sactor, starget, -healthDelta, presentation));

                                        if (ctarget.IsAlive)
                                        {
                                            // The ThickSkinned effect plays only when reduction
                                            // absorbed some damage and the creature survived; a
                                            // negative thickSkin from frailty doesn't show it.
                                            if (thickSkin > 0 && sgame.IsPresentation)
                                                ctarget.SequenceFx("ThickSkinned", GameDatabase.Instance.prefabs.ThickSkinnedFx);
                                        }
                                    }

                                    if (healthDelta != 0)
                                        ctarget.SequenceHealthUpdate(sgame, true);

                                    // Kill the damn thing!
                                    if (!ctarget.IsAlive)
                                    {
                                        // The kill gets its own presentation, advanced by the
                                        // death removal delay, so removal follows the damage
                                        // visuals after that pause.
                                        using (Presentation presentation2 = Presentation.Build(sgame, "HarmOrHealEffect - Kill"))
                                        {
                                            float removalDelaySec = GameDatabase.Instance.uiData.CreatureDeathRemovalDelaySec;

                                            presentation2.IncrementCurrentTime(removalDelaySec);

                                            // A kill error ends the activation at once with that
                                            // message, leaving later targets unprocessed.
                                            string err = GameSimulator.KillCreature(sgame, ctarget);
                                            if (err != null)
                                                return new ActivationResult(ActivationResultType.Error, err);
                                        }
                                    }
                                }

                                // Set in check mode too, for any creature whose computed change is
                                // nonzero.
                                result.Success = true;
                            }
                        }
                    }
                    else
                        return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: invalid target type");
                }

                return result;
            }
        }
    }

}
