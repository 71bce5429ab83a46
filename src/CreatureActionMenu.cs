/*
 * Shows a fan of ability buttons around a creature and turns a click on the hovered button into an
 * activate-ability game action. Show builds one button per live ability with the Activate trigger
 * and spreads the buttons evenly in an arc. It then registers the menu as a modal state for the
 * creature, passing Hide; Hide destroys the buttons and clears that modal state. Pointer enter and
 * exit track the hovered button. OnPointerClick looks up the simulation creature again, hides the
 * menu and re-checks the ability, then performs it at once or starts targeting first.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The ring of ability buttons shown around a creature whose activated abilities can be used.
    /// Each button is an ActionMenuTarget; clicking the hovered one activates its ability through
    /// the rules (abilities that need a target go through the TargetingController first).
    /// </summary>
    public class CreatureActionMenu : MonoBehaviour
    {
        public ActionMenuTarget TargetPrefab;
        /// <summary>
        /// Radius is each button's distance from the creature in local units; WedgeDegrees is the
        /// angle between neighbouring buttons.
        /// </summary>
        public CreatureActionMenuTargetPositioningData Positioning = new CreatureActionMenuTargetPositioningData { Radius = 1.5f, WedgeDegrees = 45f };

        /// <summary>
        /// Buttons currently shown; this menu creates them in Show and Hide empties the list.
        /// </summary>
        readonly List<ActionMenuTarget> targets = new List<ActionMenuTarget>();

        public Creature Creature { get; private set; }
        public ActionMenuTarget HoveredTarget { get; private set; }
        public IList<ActionMenuTarget> Targets { get { return targets; } }
        /// <summary>
        /// The menu counts as shown exactly while Creature is set; Hide and the failing paths of
        /// Show reset it to null.
        /// </summary>
        public bool IsShown { get { return Creature != null; } }

        /// <summary>
        /// Opens the menu for the creature: one button per activated ability, enabled when the
        /// rules allow it now.
        /// </summary>
        public void Show(Creature creature)
        {
            // Hiding first means opening the menu for another creature destroys the previous
            // buttons and clears the previous modal state.
            Hide();
            if (creature == null || !GameController.IsGameValid) {
                return;
            }
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            var screature = sgame.GetEntity<SCreature>(creature.Iid);
            if (screature == null) {
                return;
            }
            Creature = creature;
            transform.position = creature.transform.position;
            var player = creature.Controller;
            if (player == null) {
                // Creature was already set above, so it is cleared again; without a controlling
                // player no action can be built.
                Creature = null;
                return;
            }
            var abilities = screature.Abilities.GetAbilities(screature.CardData);
            if (abilities != null) {
                // The first pass only counts matching abilities, so the second pass can centre the
                // arc on them.
                int count = 0;
                for (int i = 0; i < abilities.Length; ++i) {
                    if (abilities[i] != null && abilities[i].IsAlive && abilities[i].IsTriggered(Trigger.Activate)) {
                        ++count;
                    }
                }
                int slot = 0;
                for (int i = 0; i < abilities.Length; ++i) {
                    var ability = abilities[i];
                    if (ability == null || !ability.IsAlive || !ability.IsTriggered(Trigger.Activate)) {
                        continue;
                    }
                    var target = TargetPrefab != null ? Instantiate(TargetPrefab, transform) : null;
                    if (target == null) {
                        continue;
                    }
                    // i is the index into the full abilities array, not the slot, so a click maps
                    // back to the same ability; the button's enabled flag comes from
                    // CanActivateAbility evaluated at this moment.
                    target.Init(this, creature, i, screature.CanActivateAbility(sgame, sgame.GetPlayer(player.Index), ability, i), null);
                    // Angles are centred on zero: with count 3 and 45 degrees, slots 0, 1 and 2
                    // give -45, 0 and 45 degrees; with count 2 they give -22.5 and 22.5. Sin on x
                    // and Cos on y put angle zero straight above the creature.
                    float angle = (slot - (count - 1) * 0.5f) * Positioning.WedgeDegrees * Mathf.Deg2Rad;
                    target.transform.localPosition = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0) * Positioning.Radius;
                    targets.Add(target);
                    ++slot;
                }
            }
            ModalStates.Instance.Set(ModalState.CreatureActionMenu, creature, Hide);
        }

        public void Hide()
        {
            foreach (var target in targets) {
                if (target != null) {
                    // Each button fades out and destroys itself, so the list can be cleared right
                    // away.
                    target.FadeOutAndDestroy();
                }
            }
            targets.Clear();
            HoveredTarget = null;
            // The modal state is cleared only when the menu was open, so calling Hide twice, or
            // before any Show, leaves it untouched.
            if (Creature != null) {
                Creature = null;
                ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
            }
        }

        public void OnPointerEnter(ActionMenuTarget target)
        {
            HoveredTarget = target;
        }

        public void OnPointerExit(ActionMenuTarget target)
        {
            // Only the hovered button may clear the hover, so a late exit from one button after
            // entering another keeps the new hover.
            if (HoveredTarget == target) {
                HoveredTarget = null;
            }
        }

        /// <summary>
        /// Activates the hovered ability of the creature.
        /// </summary>
        public void OnPointerClick()
        {
            var target = HoveredTarget;
            var creature = Creature;
            if (target == null || creature == null || !GameController.IsGameValid) {
                return;
            }
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            var screature = sgame.GetEntity<SCreature>(creature.Iid);
            var player = creature.Controller;
            // The index is read before Hide, which clears HoveredTarget and Creature.
            int abilityIndex = target.AbilityIndex;
            Hide();
            if (screature == null || player == null) {
                return;
            }
            var abilities = screature.Abilities.GetAbilities(screature.CardData);
            // The stored index is checked against the ability array fetched now, not the one the
            // menu was built from.
            if (abilities == null || !abilities.IsValidIdx(abilityIndex)) {
                return;
            }
            var ability = abilities[abilityIndex];
            // Activation is checked again at click time, so a click on a disabled button ends
            // here.
            if (!screature.CanActivateAbility(sgame, sgame.GetPlayer(player.Index), ability, abilityIndex)) {
                return;
            }
            // Abilities with no target flags are performed at once with no target.
            if (ability.Data.targetFlags == TargetFlagPreset.None) {
                GamePerformer.Instance.Perform(player, GameAction.BuildActivateAbility(screature, ActionTarget.None, abilityIndex), true, true);
                return;
            }
            // Otherwise the creature enters its targeting state and the TargetingController picks
            // the target. The first callback accepts an entity only if it has a simulation entity
            // and the ability triggers on it. The second ends the activation and performs it on
            // the chosen target, or does nothing more when no target resolves.
            creature.BeginActivateAbilityTargeting();
            SceneSingleton<TargetingController>.Instance.StartTargeting(player.Index, creature, TargetingStyle.SpellAbility, false,
                entity => {
                    var starget = entity != null ? sgame.GetEntity(entity.Iid) : null;
                    if (starget == null) {
                        return false;
                    }
                    var context = new SActivationContext(sgame, screature, Trigger.Activate, starget, null);
                    return ability.IsTriggeredOnTarget(context);
                },
                args => {
                    creature.EndActivateAbility(0);
                    var starget = args.target != null ? sgame.GetEntity(args.target.Iid) : null;
                    if (starget != null) {
                        GamePerformer.Instance.Perform(player, GameAction.BuildActivateAbility(screature, starget.BuildActionTarget(), abilityIndex), true, true);
                    }
                });
        }
    }
}
