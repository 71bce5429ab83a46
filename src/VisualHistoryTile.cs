/*
 * Builds one tile in the visual history from a copy of the game state taken before an action,
 * along with the acting entity, the acting player and the action itself. Init stores that copy and
 * fills in the art, icon, text and bar. The caption, target and defender queries all read the
 * stored copy. Whenever the result of the action matters (stealth reveal, health change, names
 * after the action), they clone the copy again and replay the action through GameSimulator, so the
 * stored copy stays at its pre-action state. Pointer enter, exit and click events are passed on to
 * the VisualHistory that owns the tile. The static caption helpers take the game, player, action
 * and actor as arguments, so they also work without a tile.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    /// <summary>
    /// One tile per recorded action. Init must succeed before Caption, Actor or the target queries
    /// return anything useful, because each of them reads the game copy that Init stores.
    /// </summary>
    public class VisualHistoryTile : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {

        // game action for caption, target, etc.
        public GameAction          Action       { get; set; }

        // caption for tiles
        public string              Caption      { get { return generateCaption(); } }

        // game state associated with this tile
        public SGame               SGame        { get { return sgame; } private set { sgame = value; } }
        /// <summary>
        /// The entity given to Init. When it is non-null, Actor returns it instead of looking up
        /// the action's actor id.
        /// </summary>
        public ISEntity            SActor       { get; private set; }
        /// <summary>
        /// The player who took the action. It is passed to the simulator and used to find the
        /// opposing player and team.
        /// </summary>
        public int                 PlayerIdx    { get; private set; }
        public bool                HasTarget    { get { return Action.TargetCount > 0; } }
        /// <summary>
        /// When false, the stealth check reports the actor as revealed, and display names are
        /// judged against an unmodified clone.
        /// </summary>
        public bool                SimulateAction { get; private set; }    // whether or not to simulate the action before generating the visual history's captions

        // references
        public Image               Bar;
        public Image               Icon;
        public RawImage            Art;
        public Text                Text;

        /// <summary>
        /// Switched on at the end of a successful Init.
        /// </summary>
        public LerpToggleBase      Lerp;

        // private data
        [System.NonSerialized]
        SGame sgame;
        float width;                               // save off width, because it will be modified when the toggle expands
        VisualHistory visualHistory;               // the window that spawned this tile

        /// <summary>
        /// Caches the first nonzero rect width, with zero meaning "not yet read". A tile whose rect
        /// is still zero wide is measured again on each call until it has a width. Returns 0 when
        /// there is no RectTransform.
        /// </summary>
        public float Width {
            get {
                if (width != 0.0f) {
                    return width;
                }

                RectTransform rt = GetComponent<RectTransform>();
                if (rt != null) {
                    width = rt.rect.width;
                }

                return width;
            }
        }

        /// <summary>
        /// Prefers SActor; otherwise looks up the action's actor id in the stored copy. Returns
        /// null before Init has stored a game or when the action has no valid actor id. A failed
        /// lookup is flagged through Verify and still returns null.
        /// </summary>
        public ISEntity Actor {
            get {
                if (SActor != null) {
                    return SActor;
                }

                if (sgame == null || Action.actor.iid == IID.Invalid) {
                    return null;
                }

                ISEntity entity = sgame.GetEntity(Action.actor.iid);
                XDebug.Verify(entity != null);
                return entity;
            }
        }

        /// <summary>
        /// Resolves only the first target, by id, in the stored pre-action copy. Returns null when
        /// there is no game or the action has no target.
        /// </summary>
        public ISEntity Target {
            get {
                if (!XDebug.Verify(sgame != null && Action.TargetCount > 0)) {
                    return null;
                }

                ISEntity entity = sgame.GetEntity(Action.targets[0].iid);
                XDebug.Verify(entity != null);
                return entity;
            }
        }

        /// <summary>
        /// Evaluated on every read, so each use clones the game and replays the action.
        /// </summary>
        bool isSActorPostRevealedStealthToLocalPlayer {
            get { return getIsSActorPostRevealedStealthToLocalPlayer(SimulateAction, SGame, PlayerIdx, Action, Actor); }
        }

        /// <summary>
        /// Returns true without simulating when simulateAction is false. Otherwise it clones the
        /// game, takes the actor's entity from the clone, applies the action to that clone and
        /// checks the entity's revealed-stealth state afterwards, so a card revealed by its own
        /// action counts as revealed. Also returns true when the entity is absent from the clone or
        /// has no card. The actor must be non-null when simulating, because its Iid is read.
        /// </summary>
        private static bool getIsSActorPostRevealedStealthToLocalPlayer(bool simulateAction, SGame sgame, int playerIdx, GameAction action, ISEntity actor) {
            if (!simulateAction) {
                return true;
            }

            SGame sgameAfterAction = sgame.Clone(cloneLookupEntities: true);
            // Looked up before ApplyAction; the check below reads this same reference once the
            // action has been applied to the clone.
            ISEntity sactorPost = sgameAfterAction.GetEntity(actor.Iid);
            GameSimulator.ApplyAction(sgameAfterAction, playerIdx, action);
            return sactorPost == null || sactorPost.SCard == null || Player.IsRevealedToLocalPlayer(sactorPost.SCard.revealedStealth);
        }

        /// <summary>
        /// Returns false when there is no game, no actor can be found, or the card data or framing
        /// cannot be resolved. Fields set before the failing step keep their new values. The game
        /// copy has to be stored before Actor is read, since Actor looks ids up in it.
        /// </summary>
        public bool Init(VisualHistory visualHistory, SGame sgame, ISEntity sactor, int playerIdx, Sprite bar, Sprite icon, string text, GameAction action, bool simulateAction) {
            if (!XDebug.Verify(sgame != null)) {
                return false;
            }

            this.visualHistory = visualHistory;

            PlayerIdx = playerIdx;
            // Cloned as a simulation so later changes to the live game cannot alter what this tile
            // shows, and every replay below (cloned again before applying the action) presents nothing.
            SGame = sgame.Clone(true, cloneLookupEntities: true);
            SGame.IsPopulateOnReload = false;                                // prevent any actions or events from being populated when we reload this SGame on the visual history
            SActor = sactor;
            Action = action;
            SimulateAction = simulateAction;

            // Non-null whenever sactor was given, because Actor returns SActor first. Otherwise it
            // depends on the id lookup in the stored copy.
            ISEntity sactorVisual = Actor ?? sactor;
            if (sactorVisual == null) {
                return false;
            }

            if (Art != null) {
                // Uses the stealth placeholder card's art when the simulated action leaves the
                // actor hidden from the local player. Without simulation the real card's art is
                // used.
                CardData cd = isSActorPostRevealedStealthToLocalPlayer ? CardDatabase.Instance.GetCardData(sactorVisual.CardGuid) : CardDatabase.Instance.StealthCreatureCardData;
                if (!XDebug.Verify(cd != null)) {
                    return false;
                }

                // Prefers the mini framing and falls back to square; Init fails when neither is
                // valid.
                GUID framingGuid = cd.mini != GUID.Invalid ? cd.mini : cd.square;
                if (!XDebug.Verify(framingGuid.IsValid)) {
                    XDebug.LogWarning("Failed to find mini or square framing for {0}", cd);
                    return false;
                }

                Texture2D framing = CardUtil.LoadTexture(framingGuid);
                Art.texture = framing;
                // The UV rect comes from ArtDatabase for this framing and texture, so the raw
                // image shows the region chosen there rather than necessarily the whole texture.
                Art.uvRect = ArtDatabase.Instance.GetUVRect(framingGuid, framing);
            }
            
            // A null icon hides the Icon object instead of showing an empty sprite.
            if (Icon != null) {
                if (icon != null) {
                    MonoBehaviourUtil.SetGameObjectActive(Icon, true);
                    Icon.sprite = icon;
                }
                else {
                    MonoBehaviourUtil.SetGameObjectActive(Icon, false);
                }
            }
            
            // A null text leaves whatever the Text component already shows.
            if (Text != null && text != null) {
                Text.text = text;
            }

            // Bar and Lerp are expected on the tile; a missing one is flagged but does not make
            // Init fail.
            if (XDebug.Verify(Bar != null)) {
                Bar.sprite = bar;
            }

            if (XDebug.Verify(Lerp != null)) {
                Lerp.IsOn = true;
            }

            return true;
        }

        /// <summary>
        /// Moves the tile along the horizontal axis only; the vertical offset is reset to zero.
        /// </summary>
        public void SetPosition(float x) {
            RectTransform rt = GetComponent<RectTransform>();
            if (XDebug.Verify(rt != null)) {
                rt.anchoredPosition = new Vector3(x, 0, 0);
            }
        }

        /// <summary>
        /// Enter, exit and click are passed on to the VisualHistory given to Init. Before Init,
        /// each event only trips the Verify.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) {
            if (XDebug.Verify(visualHistory != null)) {
                visualHistory.OnPointerEnter(this);
            }
        }

        /// <summary>
        /// Unlike enter and click, exit is ignored once GameController reports no valid game.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) {
            if (!GameController.IsGameValid) {
                return;
            }

            if (XDebug.Verify(visualHistory != null)) {
                visualHistory.OnPointerExit(this);
            }
        }

        public void OnPointerClick(PointerEventData eventData) {
            if (XDebug.Verify(visualHistory != null)) {
                visualHistory.OnPointerClick(this);
            }
        }

        /// <summary>
        /// Only for cast, out-of-turn cast and pillage actions. Finds the card's first ability
        /// carrying its cast-spell or item trigger and returns the first target only when that
        /// ability's history format is cast_avo. Any other format, or no target, yields null. The
        /// target is looked up in the stored pre-action copy.
        /// </summary>
        public ISEntity GetSpellTarget() {
            if (!XDebug.Verify(sgame != null && (Action.type == GameAction.Type.CastSpell || Action.type == GameAction.Type.CastSpellOutOfTurn || Action.type == GameAction.Type.Pillage))) {
                return null;
            }

            SCard scard = sgame.GetEntity<SCard>(Action.actor.iid);
            if (!XDebug.Verify(scard != null && scard.HasCard)) {
                return null;
            }
            
            Trigger trigger;
            // A card without such a trigger returns null quietly, without a Verify.
            if (!scard.CardData.TryGetCastSpellOrItemTrigger(out trigger)) {
                return null;
            }

            CardAbilityData abilityData = SAbilities.GetFirstAbilityWithTrigger(scard, trigger);
            if (!XDebug.Verify(abilityData != null)) {
                return null;
            }

            if (abilityData.HistoryFormat != HistoryFormat.cast_avo || Action.TargetCount <= 0) {
                return null;
            }

            return sgame.GetEntity(Action.Target.iid);
        }

        /// <summary>
        /// Action.value0 selects the ability by its index in the actor's ability array.
        /// isEnergyAction is settled before the history-format check, so callers get it even when
        /// no target is returned. An early Verify failure leaves it false.
        /// </summary>
        public ISEntity GetActivateAbilityTarget(out bool isEnergyAction) {
            isEnergyAction = false;

            if (!XDebug.Verify(sgame != null && (Action.type == GameAction.Type.ActivateAbility || Action.type == GameAction.Type.ActivateTriggeredAbility))) {
                return null;
            }

            // Falls back to SActor when the actor id is not found in the stored copy.
            ISEntity entity = sgame.GetEntity(Action.actor.iid) ?? SActor;
            if (!XDebug.Verify(entity != null)) {
                return null;
            }

            SCardAbility[] abilities = entity.Abilities.GetAbilities(entity.CardData);
            if (!XDebug.Verify(abilities != null && Action.value0 < abilities.Length)) {
                return null;
            }

            SCardAbility sab = abilities[Action.value0];
            if (!XDebug.Verify(sab != null)) {
                return null;
            }

            CardAbilityData abilityData = abilities[Action.value0].Data;
            if (!XDebug.Verify(abilityData != null)) {
                return null;
            }

            SCardAbilityCost cost = sab.Cost;
            if (cost != null) {
                // Either an energy-action cost or a nonzero energy amount marks the action as an
                // energy action.
                if (cost.costEnergyAction || cost.costEnergy != 0) {
                    isEnergyAction = true;
                }
            }

            // Only act_avo and act_ao name a target here; local_ variants and every other format
            // return null.
            if (abilityData.HistoryFormat != HistoryFormat.act_avo && abilityData.HistoryFormat != HistoryFormat.act_ao) {
                return null;
            }

            if (Action.TargetCount <= 0) {
                return null;
            }

            // Only card, creature, lane enchantment, player, player modifier and brand targets are
            // returned; lanes, slots, library cards and other kinds give null.
            ISEntity target = sgame.GetEntity(Action.Target.iid);
            switch (target != null ? target.ActionTargetType : ActionTarget.Type.None) {
            case ActionTarget.Type.Card:
            case ActionTarget.Type.Creature:
            case ActionTarget.Type.LaneEnchantment:
            case ActionTarget.Type.Player:
            case ActionTarget.Type.PlayerModifier:
            case ActionTarget.Type.Brand:
                return target;
            default:
                return null;
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when nothing is found. A trident attacker collects the
        /// opposing creatures in its own lane and both neighbours: for Lane 2 the loop visits lanes
        /// 1, 2 and 3, and for Lane 0 it visits -1, 0 and 1, where -1 fails IsValidIdx. Otherwise
        /// the single target is listed. In both paths the opposing player is appended when the
        /// simulated attack changes their health, unless the single target already is a player.
        /// </summary>
        public List<ISEntity> GetAttackDefenders() {
            if (!XDebug.Verify(sgame != null && Action.type == GameAction.Type.Attack)) {
                return null;
            }

            SCreature screature = sgame.GetEntity<SCreature>(Action.actor.iid);
            if (!XDebug.Verify(screature != null && screature.HasCard)) {
                return null;
            }

            // Created lazily by XList.GetAndCreateIfNull, so it stays null until the first
            // defender is added.
            List<ISEntity> defenders = null;

            if (screature.HasEffectFlag(CardEffectFlag.TridentAttack)) {
                STeam opposingTeam = sgame.GetOpposingTeamFromPlayerIndex(PlayerIdx);
                if (!XDebug.Verify(opposingTeam != null)) {
                    return null;
                }

                for (int lane = screature.Lane - 1; lane < screature.Lane + 2; ++lane) {
                    if (opposingTeam.lanes.IsValidIdx(lane)) {
                        SCreature creatureInLane = opposingTeam.GetCreatureFromLane(lane);
                        if (creatureInLane != null) {
                            XList.GetAndCreateIfNull(ref defenders).Add(creatureInLane);
                        }
                    }
                }

                addDefendingPlayer(screature, ref defenders);
            }
            else {
                ISEntity target = sgame.GetEntity(Action.Target.iid);
                if (target != null) {
                    XList.GetAndCreateIfNull(ref defenders).Add(target);
                    if (target.ActionTargetType != ActionTarget.Type.Player) {
                        addDefendingPlayer(screature, ref defenders);
                    }
                }
            }

            if (defenders == null || defenders.Count <= 0) {
                return null;
            }

            return defenders;
        }

        /// <summary>
        /// Replays the action on a fresh clone and compares the opposite player's CurHealth before
        /// and after. A change in either direction adds the pre-action player object. A failed
        /// simulation makes GetResultingGame return null, so this method stops after the Verify and
        /// adds nothing.
        /// </summary>
        private void addDefendingPlayer(SCreature attacker, ref List<ISEntity> defenders) {
            SGame sgameBeforeAction = SGame;
            SGame sgameAfterAction = GetResultingGame();

            if (!XDebug.Verify(sgameBeforeAction != null && sgameAfterAction != null)) {
                return;
            }

            SPlayer oppositePlayerBeforeAction = sgameBeforeAction.GetOppositePlayer(PlayerIdx);
            SPlayer oppositePlayerAfterAction = sgameAfterAction.GetOppositePlayer(PlayerIdx);

            if (!XDebug.Verify(oppositePlayerBeforeAction != null && oppositePlayerAfterAction != null)) {
                return;
            }

            // For example, health 20 before and 17 after adds the player, while 20 and 20 adds
            // nothing.
            if (oppositePlayerBeforeAction.CurHealth != oppositePlayerAfterAction.CurHealth) {
                XList.GetAndCreateIfNull(ref defenders).Add(oppositePlayerBeforeAction);
            }
        }

        /// <summary>
        /// Each call clones the stored copy and applies the action to the clone, leaving the stored
        /// copy unchanged. Returns null when there is no game or the simulator returns an error
        /// string.
        /// </summary>
        public SGame GetResultingGame() {
            if (sgame == null) {
                return null;
            }

            SGame result = sgame.Clone(cloneLookupEntities: true);
            string error = GameSimulator.ApplyAction(result, PlayerIdx, Action);
            if (error != null) {
                return null;
            }

            return result;
        }

        string generateCaption() {
            return GenerateCaption(SimulateAction, sgame, PlayerIdx, Action, Actor);
        }

        /// <summary>
        /// Returns the empty string whenever a lookup fails or the action type has no case below,
        /// so callers get no caption rather than an exception. Each case picks a localization key
        /// and fills it with names. Names that may be stealthed come from getDisplayNames or the
        /// stealth check, which replay the action on clones when simulateAction is true.
        /// </summary>
        public static string GenerateCaption(bool simulateAction, SGame sgame, int playerIdx, GameAction action, ISEntity actor) {
            string caption = "";

            if (!XDebug.Verify(sgame != null)) {
                return caption;
            }

            SPlayer player = sgame.GetPlayer(playerIdx);
            if (!XDebug.Verify(player != null)) {
                return caption;
            }

            switch (action.type) {
                case GameAction.Type.Burn: {
                    // Burn names the card directly, without the stealth check that the play
                    // actions use.
                    SCard actor_card = player.GetCardFromIid(sgame, action.actor.iid);
                    if (!XDebug.Verify(actor_card != null && actor_card.HasCard)) {
                        return caption;
                    }

                    caption = Localization.GetFormatted("Burn_AV", player.Name, Localization.Get(actor_card.Name));
                    break; }
                case GameAction.Type.CastSpell:
                case GameAction.Type.CastSpellOutOfTurn: {
                    SCard sactor = player.GetCardFromIid(sgame, action.actor.iid);
                    if (!XDebug.Verify(sactor != null && sactor.HasCard)) {
                        return caption;
                    }

                    Trigger trigger;
                    if (!sactor.CardData.TryGetCastSpellOrItemTrigger(out trigger)) {
                        return caption;
                    }

                    CardAbilityData abilityData = SAbilities.GetFirstAbilityWithTrigger(sactor, trigger);
                    if (!XDebug.Verify(abilityData != null)) {
                        return caption;
                    }

                    string localizedName = Localization.Get(sactor.Name);
                    // Cast_AVO needs both the cast_avo format and a target. getDisplayNames is
                    // given only the target here, so index 0 holds its name.
                    if (abilityData.HistoryFormat == HistoryFormat.cast_avo && action.TargetCount > 0) {
                        string displayNameTarget = getDisplayNames(simulateAction, sgame, playerIdx, action, action.Target)[0];

                        caption = Localization.GetFormatted("Cast_AVO", player.Name, localizedName, displayNameTarget);
                    }
                    else {
                        caption = Localization.GetFormatted("Cast_AV", player.Name, localizedName);
                    }
                    break; }
                case GameAction.Type.CastArtifact:
                case GameAction.Type.Summon:
                case GameAction.Type.EnchantLane:
                case GameAction.Type.CastArtifactOutOfTurn:
                case GameAction.Type.SummonOutOfTurn:
                case GameAction.Type.EnchantLaneOutOfTurn: {
                    SCard sactor = player.GetCardFromIid(sgame, action.actor.iid);
                    if (!XDebug.Verify(sactor != null)) {
                        return caption;
                    }

                    string cardName = sactor.Name;
                    // The actor argument, not the card looked up above, goes to the stealth check.
                    if (!getIsSActorPostRevealedStealthToLocalPlayer(simulateAction, sgame, playerIdx, action, actor)) {
                        cardName = CardDatabase.Instance.StealthCreatureCardData.name;
                    }

                    caption = Localization.GetFormatted("Play_AV", player.Name, Localization.Get(cardName));
                    break; }
                case GameAction.Type.Attack: {
                    // Names come back in argument order: index 0 is the attacker and index 1 the
                    // target.
                    List<string> displayNames = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor, action.Target);
                    SCreature sactor = sgame.GetEntity<SCreature>(action.actor.iid);

                    // A null attacker name means a creature slot with no card, and the caption is
                    // left empty.
                    if (displayNames[0] == null || !XDebug.Verify(sactor != null && sactor.HasCard)) {
                        return caption;
                    }

                    // A trident attack hits several defenders, so only the attacker is named.
                    if (sactor.HasEffectFlag(CardEffectFlag.TridentAttack)) {
                        caption = Localization.GetFormatted("Attack_AV", displayNames[0]);
                    }
                    else {
                        caption = Localization.GetFormatted("Attack_AVO", displayNames[0], displayNames[1]);
                    }
                    break; }
                case GameAction.Type.ActivateAbility:
                case GameAction.Type.ActivateTriggeredAbility: {
                    ISEntity sactor = sgame.GetEntity(action.actor.iid);
                    if (sactor == null || !XDebug.Verify(sactor.HasCard)) {
                        return caption;
                    }

                    // An index past the end of the array leaves the format at none, which reaches
                    // the default case below.
                    SCardAbility[] abilities = sactor.Abilities.GetAbilities(sactor.CardData);
                    HistoryFormat historyformat = HistoryFormat.none;
                    if (action.value0 < abilities.Length) {
                        CardAbilityData abilityData = abilities[action.value0].Data;
                        if (XDebug.Verify(abilityData != null)) {
                            historyformat = abilityData.HistoryFormat;
                        }
                    }

                    switch (historyformat) {
                    case HistoryFormat.act_avo:
                    case HistoryFormat.act_av:
                    case HistoryFormat.act_ao:
                    case HistoryFormat.act_ult:
                    case HistoryFormat.discard_voa:
                        break;
                    // local_ formats show a caption only to a non-spectator who is watching a
                    // replay or is not hostile to the acting player; otherwise the empty caption
                    // is returned.
                    case HistoryFormat.local_act_avo:
                    case HistoryFormat.local_act_av:
                    case HistoryFormat.local_act_ao:
                    case HistoryFormat.local_act_ult:
                        int localPlayerIdx = GameController.Instance.LocalPlayer.Index;
                        Relation relation = GameController.Instance.GetRelation(localPlayerIdx, playerIdx);
                        if (!GameController.Instance.IsSpectator && (GameController.Instance.IsReplay || !relation.IsRelationHostile())) {
                            break;
                        }
                        return caption;
                    // An unexpected format only logs a warning and still produces a caption, using
                    // the Activate_AV key.
                    default:
                        XDebug.LogWarning("Invalid format type: {0}. Expected act_av, act_avo, act_ult, act_ao or local_* variants", historyformat);
                        break;
                    }


                    List<string> displayNames = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor, action.Target);
                    
                    // The AVO, AO and VOA keys each need the target name at index 1, while ULT
                    // does not. Without that name the caption falls back to Activate_AV. All three
                    // arguments are passed whichever key is chosen.
                    string prefix = "Activate_AV";
                    if ((historyformat == HistoryFormat.act_avo || historyformat == HistoryFormat.local_act_avo) && displayNames[1] != null) {
                        prefix = "Activate_AVO";
                    }
                    else if ((historyformat == HistoryFormat.act_ao || historyformat == HistoryFormat.local_act_ao) && displayNames[1] != null) {
                        prefix = "Activate_AO";
                    }
                    else if (historyformat == HistoryFormat.act_ult || historyformat == HistoryFormat.local_act_ult) {
                        prefix = "Activate_ULT";
                    }
                    else if (historyformat == HistoryFormat.discard_voa && displayNames[1] != null) {
                        prefix = "Discard_VOA";
                    }

                    caption = Localization.GetFormatted(prefix, player.Name, displayNames[0], displayNames[1]);
                    break; }
                case GameAction.Type.Move: {
                    SCreature sactor = sgame.GetEntity<SCreature>(action.actor.iid);
                    List<string> displayNames = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor);
                    if (!XDebug.Verify(sactor != null && sactor.HasCard && displayNames[0] != null)) {
                        return caption;
                    }

                    caption = Localization.GetFormatted("Move_AV", displayNames[0]);
                    break; }
                case GameAction.Type.SwapMove: {
                    SCreature sactor = sgame.GetEntity<SCreature>(action.actor.iid);
                    List<string> displayNames = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor, action.Target);
                    // A swap caption names both creatures, so exactly one target and both names
                    // are required.
                    if (!XDebug.Verify(sactor != null && sactor.HasCard && action.TargetCount == 1 && displayNames[0] != null && displayNames[1] != null)) {
                        return caption;
                    }

                    caption = Localization.GetFormatted("Swap_AVO", displayNames[0], displayNames[1]);
                    break; }
                case GameAction.Type.Event: {
                    // Only depletion events get a caption: the actor must be an SCard carrying the
                    // depletion card data, and the first value of its depletion ability is shown.
                    SCard card = actor as SCard;
                    if (!XDebug.Verify(card != null)) {
                        return caption;
                    }

                    if (!XDebug.Verify(card.HasCard && card.CardData == CardDatabase.Instance.DepletionCardData)) {
                        return caption;
                    }

                    SPlayer otherPlayer = sgame.GetPlayer(playerIdx);
                    if (!XDebug.Verify(otherPlayer != null)) {
                        return caption;
                    }
                    string playerName = otherPlayer.Name;

                    int iabl = card.abilities.GetFirstAbilityWithGuid(card.CardData, CardAbilityDatabase.Instance.Depletion.guid);
                    if (!XDebug.Verify(iabl >= 0)) {
                        return caption;
                    }

                    IReadOnlyList<SCardAbility> abls = card.GetAbilities();
                    if (!XDebug.Verify(abls != null && iabl < abls.Count)) {
                        return caption;
                    }

                    SCardAbility abl = abls[iabl];
                    if (!XDebug.Verify(abl != null && abl.Values != null)) {
                        return caption;
                    }

                    caption = Localization.GetFormatted("Depletion_AD", playerName, abl.Values[0].ToString());
                    break; }
                case GameAction.Type.EndTurn: {
                    // Names the primary player of the team opposing the action's actor. Two game
                    // turns map to one displayed turn: turn 0 gives (0+1)/2+1 = 1, turns 1 and 2
                    // give 2, and turns 3 and 4 give 3.
                    STeam scurrentTeam = sgame.GetOpposingTeamFromPlayerIndex(action.actor.PlayerIdx);
                    if (!XDebug.Verify(scurrentTeam != null)) {
                        return caption;
                    }
                    SPlayer scurrentPlayer = sgame.GetPlayer(scurrentTeam.PrimaryPlayerIndex);
                    if (!XDebug.Verify(scurrentPlayer != null)) {
                        return caption;
                    }

                    string currentPlayerName = scurrentPlayer.Name;
                    int turn = (sgame.turn + 1) / 2 + 1;
                    caption = Localization.GetFormatted("TurnCaption", currentPlayerName, turn);
                    break; }
                case GameAction.Type.Invalid: {
                    // Same turn caption, but it names the player at playerIdx rather than the
                    // opposing team's primary player.
                    SPlayer scurrentPlayer = sgame.GetPlayer(playerIdx);
                    if (!XDebug.Verify(scurrentPlayer != null)) {
                        return caption;
                    }

                    string currentPlayerName = scurrentPlayer.Name;
                    int turn = (sgame.turn + 1) / 2 + 1;
                    caption = Localization.GetFormatted("TurnCaption", currentPlayerName, turn);

                    break;
                }
            }

            return caption;
        }

        /// <summary>
        /// Maps a target descriptor to its entity in the given game. Lane and player-modifier-slot
        /// targets get a new wrapper object on each call. A library card missing from the library,
        /// None, UntypedSource and unknown types give null, and Path and Power give null when the
        /// player is missing.
        /// </summary>
        private static ISEntity getEntityFromActionTarget(SGame sgame, ActionTarget actionTarget) {
            switch (actionTarget.type) {
            case ActionTarget.Type.None:
                return null;
            case ActionTarget.Type.Card:
                return sgame.GetPlayer(actionTarget.PlayerIdx).GetCardFromIid(sgame, actionTarget.iid);
            case ActionTarget.Type.LibraryCard: {
                    var player = sgame.GetPlayer(actionTarget.PlayerIdx);
                    // Library entries are matched by iid, and the entity is built from the index
                    // found.
                    int index = player.library.FindIndex(ii => ii.iid == actionTarget.iid);
                    if (index < 0) {
                        return null;
                    }
                    return player.library.GetLibCardEntity(index);
                }
            case ActionTarget.Type.Creature:
                return sgame.GetPlayer(actionTarget.PlayerIdx).Team.GetCreatureFromLane(actionTarget.index);
            case ActionTarget.Type.LaneEnchantment:
                return sgame.GetPlayer(actionTarget.PlayerIdx).Team.GetEnchantmentFromLane(actionTarget.index);
            case ActionTarget.Type.Lane:
                return new SLaneEntity(sgame, actionTarget.TeamIdx, actionTarget.index);
            case ActionTarget.Type.Player:
                return sgame.GetPlayer(actionTarget.PlayerIdx);
            case ActionTarget.Type.PlayerModifier:
            case ActionTarget.Type.Brand:
                return sgame.GetPlayer(actionTarget.PlayerIdx).GetPlayerModifier(actionTarget.index);
            case ActionTarget.Type.PlayerModifierSlot:
                return new SPlayerModifierSlot(sgame, actionTarget.PlayerIdx, actionTarget.index);
            case ActionTarget.Type.Path:
                SPlayer playerPath = sgame.GetPlayer(actionTarget.PlayerIdx);
                return playerPath != null ? playerPath.Path : null;
            case ActionTarget.Type.Power:
                SPlayer playerPower = sgame.GetPlayer(actionTarget.PlayerIdx);
                return playerPower != null ? playerPower.Power : null;
            case ActionTarget.Type.UntypedSource:
                return null;
            default:
                return null;
            }
        }

        /// <summary>
        /// Returns one name per argument in argument order, so callers index the result by
        /// position. Each target is resolved in both the original game and a clone before the clone
        /// is simulated, so each pair holds the entity before the action and the clone's entity for
        /// the state after it. The post-action entity is used only for the stealth check. A
        /// simulator error is flagged, but the names are still built.
        /// </summary>
        private static List<string> getDisplayNames(bool simulateAction, SGame sgame, int playerIdx, GameAction action, params ActionTarget[] actionTargets) {
            List<string> results = new List<string>();

            List<STuple<ISEntity, ISEntity>> sentities = new List<STuple<ISEntity, ISEntity>>();

            // Targets are resolved in this clone before ApplyAction, so each post-action entity
            // belongs to the clone that is then advanced.
            SGame sgameAfterAction = sgame.Clone(cloneLookupEntities: true);

            foreach (ActionTarget actionTarget in actionTargets) {
                sentities.Add(STuple.Create(
                    getEntityFromActionTarget(sgame, actionTarget),
                    getEntityFromActionTarget(sgameAfterAction, actionTarget)
                ));
            }

            // Without simulation the clone stays as it was, so stealth is judged on the pre-action
            // state.
            if (simulateAction) {
                string error = GameSimulator.ApplyAction(sgameAfterAction, playerIdx, action);
                XDebug.Verify(error == null, "Failed to apply game action: " + error);
            }

            foreach (var sentPair in sentities) {
                results.Add(getDisplayName(sentPair.Item1, sentPair.Item2));
            }

            return results;
        }

        /// <summary>
        /// Returns three kinds of failure result. A null entity gives the empty string, which
        /// passes the callers' null checks. None, or a creature slot with no card, gives null,
        /// which callers treat as missing. A type mismatch gives "unknown". Card and creature names
        /// switch to the stealth placeholder when the post-action entity exists and its stealth is
        /// not revealed to the local player; with no post-action entity the real name is used.
        /// </summary>
        private static string getDisplayName(ISEntity sentity, ISEntity sentityPost) {
            if (sentity == null) {
                return "";
            }

            switch (sentity.ActionTargetType) {
            case ActionTarget.Type.None:
                return null;
            case ActionTarget.Type.Card: {
                    SCard sactor = sentity as SCard;
                    SCard sactorPost = sentityPost as SCard;
                    if (sactor == null) {
                        return "unknown";
                    }

                    string cardName = sactor.Name;
                    if (sactorPost != null && !Player.IsRevealedToLocalPlayer(sactorPost.revealedStealth)) {
                        cardName = CardDatabase.Instance.StealthCreatureCardData.name;
                    }

                    return Localization.Get(cardName);
                }
            case ActionTarget.Type.LibraryCard: {
                    SLibCardEntity sent = sentity as SLibCardEntity;
                    if (sent == null || sent.CardData == null) {
                        return "unknown";
                    }
                    return Localization.Get(sent.CardData.name);
                }
            case ActionTarget.Type.Creature: {
                    SCreature sactor = sentity as SCreature;
                    SCreature sactorPost = sentityPost as SCreature;
                    if (sactor == null) {
                        return "unknown";
                    }
                    else if (!sactor.HasCard) {
                        return null;
                    }

                    string cardName = sactor.Name;
                    if (sactorPost != null && !Player.IsRevealedToLocalPlayer(sactorPost.RevealedStealth)) {
                        cardName = CardDatabase.Instance.StealthCreatureCardData.name;
                    }

                    return Localization.Get(cardName);
                }
            case ActionTarget.Type.LaneEnchantment: {
                    SLaneEnchantment sentL = sentity as SLaneEnchantment;
                    if (sentL == null) {
                        return "unknown";
                    }
                    return Localization.Get(sentL.Name); }
            case ActionTarget.Type.Lane: {
                    SLaneEntity sent = sentity as SLaneEntity;
                    if (sent == null) {
                        return "unknown";
                    }
                    return Localization.GetFormatted("LaneNumber", sent.Lane);
                }
            case ActionTarget.Type.Player: {
                    SPlayer splayer = sentity as SPlayer;
                    if (splayer == null) {
                        return "unknown";
                    }
                    return splayer.Name;
                }
            case ActionTarget.Type.PlayerModifier:
            case ActionTarget.Type.Brand: {
                    SPlayerModifier sent = sentity as SPlayerModifier;
                    if (sent == null) {
                        return "unknown";
                    }
                    return Localization.Get(sent.CardData.name);
                }
            case ActionTarget.Type.PlayerModifierSlot: {
                    SPlayerModifierSlot sent = sentity as SPlayerModifierSlot;
                    if (sent == null) {
                        return "unknown";
                    }
                    // The slot number is read from the wrapper's Lane value.
                    return Localization.GetFormatted("SlotNumber", sent.Lane);
                }
            case ActionTarget.Type.Path:
            case ActionTarget.Type.Power:
                // Path and Power targets must be relics; their LocalizedName is returned directly
                // rather than passed through Localization.Get.
                SRelic relic = sentity as SRelic;
                if (relic == null) {
                    return "unknown";
                }

                return relic.LocalizedName;
            case ActionTarget.Type.UntypedSource:
                // A fixed literal, not a localized string.
                return "untyped source";
            default:
                return null;
            }
        }
    }
}
