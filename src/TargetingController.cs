/*
 * Runs at most one targeting session at a time: either an entity session, ended by a click or a
 * drag release, or a zone session over library, graveyard or hand cards. Starting either kind
 * cancels whatever is running. Enabled TargetableObjects sit in a static list. After every change
 * of session or hovered entity, refreshTargetStates recomputes each object's state from
 * IsValidTarget and the hovered entity, then tells every creature to update itself. An entity
 * session sets the Targeting modal state when it starts and clears it when it ends, before its
 * onEnd callback runs. Casting arrows are kept per source IID, apart from sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Runs one targeting session at a time: an entity (card, creature, power, artifact ...) asks
    /// a player to pick a target among the entities a filter accepts. Targetable board objects are
    /// told their state while the session runs; the session ends with the chosen target, or with
    /// none when cancelled or passed. Also keeps the casting arrows shown for actions in progress,
    /// and zone targeting (cards in a library, graveyard or hand).
    /// </summary>
    public class TargetingController : SceneSingleton<TargetingController>
    {
        /// <summary>
        /// Target is null both after a pass and after a cancel; cancelled tells the two apart.
        /// </summary>
        public class TargetingEndParams
        {
            public IEntity target;
            public bool isLocalUIAction;
            public bool cancelled;
            public TargetingStyle style;
            public IEntity source;
        }

        /// <summary>
        /// pressed becomes true once the left button goes down during the session, so in a click
        /// session a release counts only after a press of its own.
        /// </summary>
        class Session
        {
            public int playerIndex;
            public IEntity source;
            public TargetingStyle style;
            public bool ignoreEntityPositioning;
            public bool isDrag;
            public Func<IEntity, bool> isValidTarget;
            public Action<TargetingEndParams> onEnd;
            public Action<IEntity> targetSelectedPostAction;
            public Action<IEntity> targetCancelledPostAction;
            public TriggeredTargetedAbilityEffect.TargetingParams targetingParams;
            public bool pressed;
        }

        /// <summary>
        /// Library targeting fills libraryCandidates and onEndLibrary, while graveyard and hand
        /// targeting fill candidates and onEndEntities; endZone calls whichever callback is set.
        /// </summary>
        class ZoneSession
        {
            public ActionTarget.Type zone;
            public int playerIndex;
            public IEntity source;
            public SCardAbility ability;
            public int abilityIndex;
            public Player targetPlayer;
            public List<IEntity> candidates;
            public List<ActionTarget> libraryCandidates;
            public Action<SCardAbility, int, List<IEntity>, Action<string>> onEndEntities;
            public Action<SCardAbility, int, List<ActionTarget>, Action<string>> onEndLibrary;
        }

        /// <summary>
        /// Being static, the list takes registrations even when no controller instance exists;
        /// entries for destroyed objects are pruned in refreshTargetStates.
        /// </summary>
        static readonly List<TargetableObject> targetables = new List<TargetableObject>();

        // The actors' states of a board session: like Targeting, they leave the board's selection
        // and clicks to the session rather than to the full-screen overlay.
        static readonly ModalState[] boardTargetingStates = {
            ModalState.Targeting, ModalState.TriggeredActivateTargeting, ModalState.CreatureActivateAbilityTargeting,
            ModalState.PlayerModifierActivateTargeting, ModalState.PowerActivateTargeting,
        };

        /// <summary>
        /// After begin or beginZone only one of these is set, because each of them cancels any
        /// running session first.
        /// </summary>
        Session session;
        ZoneSession zoneSession;
        /// <summary>
        /// Set only by EnterTarget, and only to a valid target of the running entity session; every
        /// session end clears it.
        /// </summary>
        IEntity hoveredTarget;
        /// <summary>
        /// castingArrows keeps target IIDs per source even when no arrow objects could be made;
        /// castingArrowObjects holds the instantiated arrows so that CancelCastingArrows can
        /// destroy them.
        /// </summary>
        readonly Dictionary<IID, List<IID>> castingArrows = new Dictionary<IID, List<IID>>();
        readonly Dictionary<IID, List<TargetingArrowBase>> castingArrowObjects = new Dictionary<IID, List<TargetingArrowBase>>();

        #region Registration of targetable objects
        public static void Register(TargetableObject targetable)
        {
            if (targetable != null && !targetables.Contains(targetable)) {
                targetables.Add(targetable);
                // An object enabled during a session gets its state at once; the IsInstantiated
                // check lets registration run when no controller exists.
                if (IsInstantiated && Instance.IsTargeting) {
                    Instance.refreshTargetStates();
                }
            }
        }

        /// <summary>
        /// Nothing resets the state of the object removed here, so it keeps the last state it was
        /// given.
        /// </summary>
        public static void Unregister(TargetableObject targetable)
        {
            targetables.Remove(targetable);
        }
        #endregion

        #region Queries
        public bool IsTargeting { get { return session != null || zoneSession != null; } }
        public bool IsDragTargeting { get { return session != null && session.isDrag; } }
        /// <summary>
        /// In these queries an entity session takes precedence over a zone session; with neither
        /// running, Source is null and TargetingPlayerIndex is -1.
        /// </summary>
        public IEntity Source { get { return session != null ? session.source : (zoneSession != null ? zoneSession.source : null); } }
        public int TargetingPlayerIndex { get { return session != null ? session.playerIndex : (zoneSession != null ? zoneSession.playerIndex : -1); } }
        /// <summary>
        /// A zone session always reports Default style.
        /// </summary>
        public TargetingStyle Style { get { return session != null ? session.style : TargetingStyle.Default; } }
        public bool IgnoreEntityPositioning { get { return session != null && session.ignoreEntityPositioning; } }
        public IEntity HoveredTarget { get { return hoveredTarget; } }
        public TriggeredTargetedAbilityEffect.TargetingParams TargetingParams { get { return session != null ? session.targetingParams : null; } }

        public bool IsValidTarget(IEntity target)
        {
            if (target == null) {
                return false;
            }
            if (session != null) {
                // A session without a filter accepts every non-null entity.
                return session.isValidTarget == null || session.isValidTarget(target);
            }
            // A zone session accepts only its entity candidates; a library zone session has no
            // such list, so no board entity is valid during it.
            if (zoneSession != null && zoneSession.candidates != null) {
                return zoneSession.candidates.Contains(target);
            }
            return false;
        }

        public IEnumerable<IID> GetCastingArrowTargets(IID sourceIid)
        {
            List<IID> targets;
            // An unknown source gives an empty sequence rather than null; a known one returns the
            // stored list itself.
            return castingArrows.TryGetValue(sourceIid, out targets) ? targets : Enumerable.Empty<IID>();
        }
        #endregion

        #region Entity targeting
        /// <summary>
        /// Click session: ends on a left release that follows a press made during the session, or
        /// on a right release.
        /// </summary>
        public void StartTargeting(int playerIndex, IEntity source, TargetingStyle style, bool ignoreEntityPositioning,
            Func<IEntity, bool> isValidTarget, Action<TargetingEndParams> onEnd,
            Action<IEntity> targetSelectedPostAction = null, Action<IEntity> targetCancelledPostAction = null,
            TriggeredTargetedAbilityEffect.TargetingParams targetingParams = null)
        {
            begin(playerIndex, source, style, ignoreEntityPositioning, isValidTarget, onEnd, targetSelectedPostAction, targetCancelledPostAction, targetingParams, false);
        }

        /// <summary>
        /// Drag session: any left release ends it, and so does EndDragTargeting.
        /// </summary>
        public void StartDragTargeting(int playerIndex, IEntity source, TargetingStyle style, bool ignoreEntityPositioning,
            Func<IEntity, bool> isValidTarget, Action<TargetingEndParams> onEnd,
            Action<IEntity> targetSelectedPostAction = null, Action<IEntity> targetCancelledPostAction = null,
            TriggeredTargetedAbilityEffect.TargetingParams targetingParams = null)
        {
            begin(playerIndex, source, style, ignoreEntityPositioning, isValidTarget, onEnd, targetSelectedPostAction, targetCancelledPostAction, targetingParams, true);
        }

        void begin(int playerIndex, IEntity source, TargetingStyle style, bool ignoreEntityPositioning,
            Func<IEntity, bool> isValidTarget, Action<TargetingEndParams> onEnd,
            Action<IEntity> targetSelectedPostAction, Action<IEntity> targetCancelledPostAction,
            TriggeredTargetedAbilityEffect.TargetingParams targetingParams, bool isDrag)
        {
            if (IsTargeting) {
                // A new request replaces the running one, which ends without a target.
                CancelTargeting();
            }
            session = new Session {
                playerIndex = playerIndex,
                source = source,
                style = style,
                ignoreEntityPositioning = ignoreEntityPositioning,
                isDrag = isDrag,
                isValidTarget = isValidTarget,
                onEnd = onEnd,
                targetSelectedPostAction = targetSelectedPostAction,
                targetCancelledPostAction = targetCancelledPostAction,
                targetingParams = targetingParams,
            };
            // The new session starts with nothing hovered, so no old Targeted state carries into
            // the refresh below.
            hoveredTarget = null;
            // This controller is the owner of the Targeting state, and end clears it with the same
            // owner.
            ModalStates.Instance.Set(ModalState.Targeting, this);
            // Only the states active at this moment are switched; a state set later keeps its own
            // click setting.
            foreach (var state in boardTargetingStates) {
                if (ModalStates.Instance.IsActive(state)) {
                    ModalStates.Instance.SetConsumesClicks(state, false);
                }
            }
            // Every registered object now gets Targetable, Untargetable or None under the new
            // filter.
            refreshTargetStates();
        }

        /// <summary>
        /// The entity a board object selected by the pointer stands for as a target: a portrait
        /// its player; a graveyard that is no target itself its owner, an artifact its slot.
        /// </summary>
        public static IEntity TargetOf(ISelectableObject selected)
        {
            // A portrait stands for its player whether or not the player is valid; SelectTarget
            // checks validity afterwards.
            var portrait = selected as Portrait;
            if (portrait != null) {
                return portrait.Player;
            }
            var entity = selected as IEntity;
            // The redirect applies only while a controller exists and the pile or artifact is not
            // a valid target itself. For example, a graveyard clicked while only players are valid
            // yields its owner, which SelectTarget then tests.
            if (entity != null && IsInstantiated && !Instance.IsValidTarget(entity)) {
                var graveyard = selected as Graveyard;
                var artifact = selected as PlayerModifier;
                if (graveyard != null || artifact != null) {
                    // Any other selection is returned as an IEntity, which is null for an object
                    // that is not an entity.
                    return graveyard != null ? (IEntity)graveyard.Owner : artifact.Slot;
                }
            }
            return entity;
        }

        /// <summary>
        /// A click (a press and release during a click session) or the release of a drag session:
        /// the session ends on the target the front player's pointer selects, or is cancelled when
        /// that is no valid target. A right click cancels. A target the ability requires is not
        /// cancelled.
        /// </summary>
        void Update()
        {
            // The input is read every frame, whether or not a session runs.
            bool pressed = Input.GetMouseButtonDown(0), released = Input.GetMouseButtonUp(0), rightReleased = Input.GetMouseButtonUp(1);
            if (session == null) {
                return;
            }
            // A press made before the session began is not counted, so releasing the click that
            // started a click session does not end the session.
            session.pressed |= pressed;
            // A right release takes priority over a left release in the same frame.
            if (rightReleased) {
                cancelIfCancellable();
            } else if (released && (session.isDrag || session.pressed)) {
                release();
            }
        }

        /// <summary>The drag of a drag session ended (its source's OnEndDrag).</summary>
        public void EndDragTargeting()
        {
            if (IsDragTargeting) {
                release();
            }
        }

        void release()
        {
            var selection = SelectionController.FrontPlayer;
            // A missing selection or a selection that is not an entity gives null, which
            // IsValidTarget rejects, so such a release cancels.
            if (!SelectTarget(selection != null ? TargetOf(selection.SelectedObject) : null)) {
                // Resetting pressed means that when a required target keeps the session running,
                // the next release counts only after a new press.
                session.pressed = false;
                cancelIfCancellable();
            }
        }

        void cancelIfCancellable()
        {
            // An ActivateTargetedAbility session ignores right clicks and invalid releases; it
            // ends only through SelectTarget, PassTargeting, CancelTargeting or a new session.
            if (session.style != TargetingStyle.ActivateTargetedAbility) {
                CancelTargeting();
            }
        }

        /// <summary>
        /// The pointer moved onto a target: it is shown as targeted and the session's enter action
        /// runs. Invalid targets are ignored.
        /// </summary>
        public void EnterTarget(IEntity target)
        {
            // Entering the entity that is already hovered does nothing, so its enter action is not
            // repeated.
            if (session == null || target == null || ReferenceEquals(target, hoveredTarget)) {
                return;
            }
            // The previous hover is exited, running its exit action, before validity is checked,
            // so moving onto an invalid target leaves nothing hovered.
            if (hoveredTarget != null) {
                ExitTarget(hoveredTarget);
            }
            if (!IsValidTarget(target)) {
                return;
            }
            hoveredTarget = target;
            refreshTargetStates();
            // The enter action runs after the refresh, so it already sees the object marked
            // Targeted.
            if (session.targetSelectedPostAction != null) {
                session.targetSelectedPostAction(target);
            }
        }

        public void ExitTarget(IEntity target)
        {
            // Only the hovered entity can be exited, so an exit for an older entity that arrives
            // after a newer enter leaves the newer hover in place.
            if (session == null || target == null || !ReferenceEquals(target, hoveredTarget)) {
                return;
            }
            hoveredTarget = null;
            refreshTargetStates();
            if (session.targetCancelledPostAction != null) {
                session.targetCancelledPostAction(target);
            }
        }

        /// <summary>
        /// Ends the session with the target if it is valid. Returns whether it was taken.
        /// </summary>
        public bool SelectTarget(IEntity target, bool isLocalUIAction = true)
        {
            // A null or invalid target leaves the session running and returns false; release uses
            // that false to decide whether to cancel.
            if (session == null || !IsValidTarget(target)) {
                return false;
            }
            end(target, isLocalUIAction, false);
            return true;
        }

        /// <summary>
        /// Ends the session with no target (the player passed on a declinable choice, or let go of
        /// a drag over nothing).
        /// </summary>
        public void PassTargeting(bool isLocalUIAction = true)
        {
            if (session != null) {
                // Same null target as a cancel, but reported with cancelled false.
                end(null, isLocalUIAction, false);
            }
        }

        /// <summary>
        /// Ends both kinds of session; a zone session gets endZone(null), whose callback receives
        /// null targets.
        /// </summary>
        public void CancelTargeting()
        {
            if (session != null) {
                end(null, true, true);
            }
            if (zoneSession != null) {
                endZone(null);
            }
        }

        void end(IEntity target, bool isLocalUIAction, bool cancelled)
        {
            // The session is cleared before any callback runs, so an onEnd that starts new
            // targeting keeps its new session.
            var ended = session;
            var hovered = hoveredTarget;
            session = null;
            hoveredTarget = null;
            ModalStates.Instance.Clear(ModalState.Targeting, this);
            // The states are refreshed before the callbacks, so every object already shows the
            // ended state.
            refreshTargetStates();
            // The hovered entity gets its exit action, which keeps enter and exit calls paired.
            if (hovered != null && ended.targetCancelledPostAction != null) {
                ended.targetCancelledPostAction(hovered);
            }
            if (ended.onEnd != null) {
                ended.onEnd(new TargetingEndParams {
                    target = target,
                    isLocalUIAction = isLocalUIAction,
                    cancelled = cancelled,
                    style = ended.style,
                    source = ended.source,
                });
            }
        }
        #endregion

        #region Zone targeting
        /// <summary>
        /// Returns false without starting anything when the ability or player is missing, the game
        /// is not valid, the source or player has no game-state counterpart, or no library card
        /// qualifies.
        /// </summary>
        public bool BeginLibraryTargeting(int playerIndex, IEntity source, SCardAbility ability, int abilityIndex, Player targetPlayer,
            Action<SCardAbility, int, List<ActionTarget>, Action<string>> onEnd)
        {
            if (!XDebug.Verify(ability != null && targetPlayer != null) || !GameController.IsGameValid) {
                return false;
            }
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            var ssource = source != null ? sgame.GetEntity(source.Iid) : null;
            var splayer = sgame.GetPlayer(targetPlayer.Index);
            if (ssource == null || splayer == null) {
                return false;
            }
            var candidates = new List<ActionTarget>();
            for (int i = 0; i < splayer.library.Count; ++i) {
                var libCard = splayer.library.GetLibCardEntity(i);
                if (libCard == null) {
                    continue;
                }
                // Each library card is tested with an Activate context of the source aimed at that
                // card; only cards the ability would trigger on are offered.
                var context = new SActivationContext(sgame, ssource, Trigger.Activate, libCard, null);
                if (ability.IsTriggeredOnTarget(context)) {
                    // Candidates keep library order, and ChooseZoneTargets indices refer to that
                    // order.
                    candidates.Add(libCard.BuildActionTarget());
                }
            }
            if (candidates.Count == 0) {
                return false;
            }
            beginZone(new ZoneSession {
                zone = ActionTarget.Type.Library,
                playerIndex = playerIndex,
                source = source,
                ability = ability,
                abilityIndex = abilityIndex,
                targetPlayer = targetPlayer,
                libraryCandidates = candidates,
                onEndLibrary = onEnd,
            });
            return true;
        }

        public bool BeginGraveyardTargeting(int playerIndex, IEntity source, SCardAbility ability, int abilityIndex, Player targetPlayer,
            Action<SCardAbility, int, List<IEntity>, Action<string>> onEnd)
        {
            // A player without a graveyard is refused before any other check.
            if (!XDebug.Verify(targetPlayer != null) || targetPlayer.Graveyard == null) {
                return false;
            }
            return beginEntityZone(ActionTarget.Type.Graveyard, playerIndex, source, ability, abilityIndex, targetPlayer,
                targetPlayer.Graveyard.Cards.Cast<IEntity>(), onEnd);
        }

        public bool BeginHandTargeting(int playerIndex, IEntity source, SCardAbility ability, int abilityIndex, Player targetPlayer,
            Action<SCardAbility, int, List<IEntity>, Action<string>> onEnd)
        {
            if (!XDebug.Verify(targetPlayer != null)) {
                return false;
            }
            // Only active Card objects owned by the target player and in hand are considered, in
            // the order FindObjectsOfType returns them.
            var handCards = FindObjectsOfType<Card>().Where(c => c != null && c.Owner == targetPlayer && c.IsInHand).Cast<IEntity>();
            return beginEntityZone(ActionTarget.Type.Card, playerIndex, source, ability, abilityIndex, targetPlayer, handCards, onEnd);
        }

        /// <summary>
        /// Shared by graveyard and hand targeting: each board card is mapped to its game-state
        /// entity, cards without one are skipped, and the board entity is kept when the ability
        /// triggers on it.
        /// </summary>
        bool beginEntityZone(ActionTarget.Type zone, int playerIndex, IEntity source, SCardAbility ability, int abilityIndex, Player targetPlayer,
            IEnumerable<IEntity> cards, Action<SCardAbility, int, List<IEntity>, Action<string>> onEnd)
        {
            if (!XDebug.Verify(ability != null) || !GameController.IsGameValid) {
                return false;
            }
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            var ssource = source != null ? sgame.GetEntity(source.Iid) : null;
            if (ssource == null) {
                return false;
            }
            var candidates = new List<IEntity>();
            foreach (var card in cards) {
                var scard = sgame.GetEntity(card.Iid);
                if (scard == null) {
                    continue;
                }
                var context = new SActivationContext(sgame, ssource, Trigger.Activate, scard, null);
                if (ability.IsTriggeredOnTarget(context)) {
                    candidates.Add(card);
                }
            }
            // With nothing to choose, no session starts and the caller gets false.
            if (candidates.Count == 0) {
                return false;
            }
            beginZone(new ZoneSession {
                zone = zone,
                playerIndex = playerIndex,
                source = source,
                ability = ability,
                abilityIndex = abilityIndex,
                targetPlayer = targetPlayer,
                candidates = candidates,
                onEndEntities = onEnd,
            });
            return true;
        }

        void beginZone(ZoneSession zone)
        {
            // A running zone session cancelled here has its callback called with null targets.
            if (IsTargeting) {
                CancelTargeting();
            }
            zoneSession = zone;
            // Targetables now show which board entities are zone candidates.
            refreshTargetStates();
        }

        /// <summary>
        /// Both are null without a zone session, and any zone session sets only one of them.
        /// </summary>
        public IList<IEntity> ZoneCandidates { get { return zoneSession != null ? zoneSession.candidates : null; } }
        public IList<ActionTarget> LibraryCandidates { get { return zoneSession != null ? zoneSession.libraryCandidates : null; } }

        /// <summary>
        /// Completes zone targeting with the chosen candidates (indices into ZoneCandidates or
        /// LibraryCandidates). Invalid indices are dropped.
        /// </summary>
        public bool ChooseZoneTargets(IEnumerable<int> indices)
        {
            // Null indices leave the session running. An empty list ends it with an empty target
            // list, unlike CancelTargeting, which passes null.
            if (zoneSession == null || indices == null) {
                return false;
            }
            endZone(indices.ToList());
            return true;
        }

        void endZone(List<int> chosen)
        {
            var zone = zoneSession;
            // Cleared before the callback, so the callback can start new targeting.
            zoneSession = null;
            refreshTargetStates();
            // The failure handler only logs a warning that names the source.
            Action<string> onFail = error => XDebug.LogWarning("Zone targeting by {0} failed: {1}", zone.source != null ? zone.source.Desc : "?", error);
            if (zone.onEndLibrary != null) {
                // Indices failing IsValidIdx are dropped, and order and duplicates are kept: with
                // candidates A, B, C and indices {2, 2, 0}, the targets are C, C, A.
                List<ActionTarget> targets = chosen == null ? null :
                    chosen.Where(i => zone.libraryCandidates.IsValidIdx(i)).Select(i => zone.libraryCandidates[i]).ToList();
                zone.onEndLibrary(zone.ability, zone.abilityIndex, targets, onFail);
            } else if (zone.onEndEntities != null) {
                List<IEntity> targets = chosen == null ? null :
                    chosen.Where(i => zone.candidates.IsValidIdx(i)).Select(i => zone.candidates[i]).ToList();
                zone.onEndEntities(zone.ability, zone.abilityIndex, targets, onFail);
            }
        }
        #endregion

        #region Artifact slots
        /// <summary>
        /// Asks the player to pick one of his artifact slots for an artifact; the action runs with
        /// the chosen slot. Cancelling picks nothing.
        /// </summary>
        public void GetArtifactCastTarget(Player player, IEntity source, CardData cardData, bool isDrag, Action<PlayerModifierSlot> onTarget)
        {
            if (!XDebug.Verify(player != null)) {
                return;
            }
            // Only slots belonging to this player are valid; every other entity is rejected.
            Func<IEntity, bool> isSlot = entity => {
                var slot = entity as PlayerModifierSlot;
                return slot != null && slot.PlayerIdx == player.Index;
            };
            // A pass or cancel ends with a null target, so onTarget is not called at all.
            Action<TargetingEndParams> onEnd = args => {
                var slot = args.target as PlayerModifierSlot;
                if (slot != null && onTarget != null) {
                    onTarget(slot);
                }
            };
            // Runs as an ordinary Summon-style session, so it replaces any running session, and a
            // right click or an invalid release cancels it.
            begin(player.Index, source, TargetingStyle.Summon, false, isSlot, onEnd, null, null, null, isDrag);
        }
        #endregion

        #region Casting arrows
        /// <summary>
        /// Records (and shows, when the arrow prefab exists) arrows from the source to each target.
        /// </summary>
        public void ShowCastingArrows(IEntity source, Player player, IEnumerable<ISEntity> targets)
        {
            if (source == null || targets == null) {
                return;
            }
            // Earlier arrows and targets of the same source are removed first, even when the new
            // target list turns out empty.
            CancelCastingArrows(source.Iid);
            var list = new List<IID>();
            foreach (var target in targets) {
                // Targets without an IID are skipped; if none remain, nothing is recorded for the
                // source.
                if (target != null && target.Iid != IID.Invalid) {
                    list.Add(target.Iid);
                }
            }
            if (list.Count == 0) {
                return;
            }
            // The targets are recorded even when no arrow objects can be made below, so
            // GetCastingArrowTargets still reports them.
            castingArrows[source.Iid] = list;

            var prefab = GlobalSingleton<GameDatabase>.IsInstantiated ? GlobalSingleton<GameDatabase>.Instance.prefabs.TargetingArrow : null;
            if (prefab == null || source.Transform == null || !GameController.IsGameValid) {
                return;
            }
            var color = GlobalSingleton<GameDatabase>.Instance.uiData.StandardActionTargetingArrowColor;
            var arrows = new List<TargetingArrowBase>();
            // Targets without a board Entity object get no arrow, but their IIDs stay recorded.
            foreach (var iid in list) {
                var target = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(iid);
                if (target == null) {
                    continue;
                }
                // Each arrow is a child of the controller, so it goes away with the controller's
                // object.
                var arrow = Instantiate(prefab, transform);
                arrow.Begin(color, source.Transform, target.transform);
                arrows.Add(arrow);
            }
            // The stored list may be empty when no target had a board object.
            castingArrowObjects[source.Iid] = arrows;
        }

        public void CancelCastingArrows(IID sourceIid)
        {
            // Removing an IID that was never recorded does nothing.
            castingArrows.Remove(sourceIid);
            List<TargetingArrowBase> arrows;
            if (castingArrowObjects.TryGetValue(sourceIid, out arrows)) {
                foreach (var arrow in arrows) {
                    if (arrow != null) {
                        Destroy(arrow.gameObject);
                    }
                }
                castingArrowObjects.Remove(sourceIid);
            }
        }
        #endregion

        void refreshTargetStates()
        {
            // Iterating backwards lets RemoveAt prune destroyed entries, which Unity's null check
            // catches, without skipping the entry that follows.
            for (int i = targetables.Count - 1; i >= 0; --i) {
                var targetable = targetables[i];
                if (targetable == null) {
                    targetables.RemoveAt(i);
                    continue;
                }
                var state = TargetableObject.TargetStateT.None;
                var entity = targetable.Entity;
                // With no session running, every object gets None.
                if (IsTargeting && entity != null) {
                    if (ReferenceEquals(entity, hoveredTarget)) {
                        state = TargetableObject.TargetStateT.Targeted;
                    } else {
                        // Only a player's portrait is dimmed by Untargetable; piles and artifacts know no such state.
                        state = IsValidTarget(entity) ? TargetableObject.TargetStateT.Targetable
                            : entity is Player ? TargetableObject.TargetStateT.Untargetable : TargetableObject.TargetStateT.None;
                    }
                }
                targetable.SetTargetState(state);
            }
            // A creature shows its own state.
            if (SceneSingleton<GameController>.IsInstantiated) {
                foreach (var creature in SceneSingleton<GameController>.Instance.Entities.OfType<Creature>()) {
                    creature.UpdateTargetableIfTargeting();
                }
            }
        }

        public override void OnDestroy()
        {
            // Targeting is cleared only while ModalStates still exists, and a session dropped here
            // gets no onEnd call.
            if (session != null && ModalStates.IsInstantiated) {
                ModalStates.Instance.Clear(ModalState.Targeting, this);
            }
            session = null;
            zoneSession = null;
            base.OnDestroy();
        }
    }
}
