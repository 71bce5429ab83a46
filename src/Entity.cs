using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Base of every object of the combat board that stands for a game entity (cards, creatures,
    /// players, lanes, piles, artifacts ...). Subclasses implement IEntity and return themselves.
    /// </summary>
    public abstract class Entity : MonoBehaviour
    {
        public virtual IEntity IEntity { get { return this as IEntity; } }

        public bool IsEntityInitialized { get; private set; }

        /// <summary>
        /// The rect the pointer must hit to select the entity while a modal selection is shown.
        /// </summary>
        public RectTransform PointerHitRect
        {
            get { return GetComponent<RectTransform>(); }
        }

        /// <summary>
        /// Common set up, called by the subclasses' own Init once their owner is known: hooks a
        /// TargetableObject on the object to this entity.
        /// </summary>
        protected void Init()
        {
            IsEntityInitialized = true;
            var targetable = GetComponent<TargetableObject>();
            if (targetable != null && IEntity != null) {
                targetable.Init(IEntity);
            }
        }

        /// <summary>
        /// Draws casting arrows from this entity to the targets for every viewer of the board;
        /// TargetingController.CancelCastingArrows with this entity's iid removes them.
        /// </summary>
        public void ShowTargetingLines(Player player, IEnumerable<ISEntity> targets)
        {
            if (IEntity == null || targets == null || !SceneSingleton<TargetingController>.IsInstantiated) {
                return;
            }
            SceneSingleton<TargetingController>.Instance.ShowCastingArrows(IEntity, player, targets);
        }

        /// <summary>
        /// Whether this entity's activated ability may be aimed at the target by the player: the
        /// target itself satisfies the ability, or it is a player (or pile) whose library or
        /// graveyard holds what the ability reaches.
        /// </summary>
        protected bool AbilityCanTargetEntity(Player player, int abilityIndex, IEntity target)
        {
            if (player == null || target == null || IEntity == null || !GameController.IsGameValid) {
                return false;
            }
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            var sactor = sgame.GetEntity(IEntity.Iid);
            var starget = sgame.GetEntity(target.Iid);
            if (sactor == null || starget == null) {
                return false;
            }
            var abilities = sactor.Abilities.GetAbilities(sactor.CardData);
            if (abilities == null || !abilities.IsValidIdx(abilityIndex) || abilities[abilityIndex] == null) {
                return false;
            }
            sgame.ActingPlayer = player.Index;
            if (AbilityCanTargetCardInTargetLibrary(sgame, player.Index, abilities, abilityIndex, starget)
                || AbilityCanTargetCardInTargetGraveyard(sgame, player.Index, sactor, abilities, abilityIndex, starget)) {
                return true;
            }
            var context = new SActivationContext(sgame, sactor, Trigger.Activate, starget, null);
            return abilities[abilityIndex].IsTriggeredOnTarget(context);
        }

        /// <summary>
        /// True when the ability targets cards in a library and the chosen target is a player (or
        /// a library) whose library it may reach.
        /// </summary>
        public static bool AbilityCanTargetCardInTargetLibrary(SGame sgame, int playerIndex, SCardAbility[] abilities, int abilityIndex, ISEntity starget)
        {
            SCardAbility ability;
            int targetPlayerIndex;
            if (!zoneTargetCommon(sgame, playerIndex, abilities, abilityIndex, starget, ActionTarget.Type.Library, out ability, out targetPlayerIndex)) {
                return false;
            }
            if (!ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary)) {
                return false;
            }
            var targetPlayer = sgame.GetPlayer(targetPlayerIndex);
            return targetPlayer != null && targetPlayer.library.Count > 0;
        }

        /// <summary>
        /// True when the ability targets cards in a graveyard and the chosen target is a player
        /// (or a graveyard) whose graveyard holds a card the ability may target.
        /// </summary>
        public static bool AbilityCanTargetCardInTargetGraveyard(SGame sgame, int playerIndex, ISEntity sactor, SCardAbility[] abilities, int abilityIndex, ISEntity starget)
        {
            SCardAbility ability;
            int targetPlayerIndex;
            if (!zoneTargetCommon(sgame, playerIndex, abilities, abilityIndex, starget, ActionTarget.Type.Graveyard, out ability, out targetPlayerIndex)) {
                return false;
            }
            if (!ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard)) {
                return false;
            }
            var targetPlayer = sgame.GetPlayer(targetPlayerIndex);
            if (targetPlayer == null || !targetPlayer.Graveyard.Cards.Any()) {
                return false;
            }
            if (sactor == null) {
                return true;
            }
            foreach (var card in targetPlayer.Graveyard.Cards) {
                var context = new SActivationContext(sgame, sactor, Trigger.Activate, card, null);
                if (ability.IsTriggeredOnTarget(context)) {
                    return true;
                }
            }
            return false;
        }

        static bool zoneTargetCommon(SGame sgame, int playerIndex, SCardAbility[] abilities, int abilityIndex, ISEntity starget,
            ActionTarget.Type zoneType, out SCardAbility ability, out int targetPlayerIndex)
        {
            ability = null;
            targetPlayerIndex = -1;
            if (sgame == null || starget == null || abilities == null || !abilities.IsValidIdx(abilityIndex)) {
                return false;
            }
            ability = abilities[abilityIndex];
            if (ability == null || ability.Data == null) {
                return false;
            }
            if (starget.ActionTargetType != ActionTarget.Type.Player && starget.ActionTargetType != zoneType) {
                return false;
            }
            targetPlayerIndex = starget.GetPlayerIdx(sgame);
            if (targetPlayerIndex < 0) {
                return false;
            }
            return ability.Data.targetFlags.CanTargetRelation(sgame.GetRelation(playerIndex, targetPlayerIndex));
        }
    }
}
