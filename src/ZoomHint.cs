/*
 * Shows a sequence of tutorial-style hints while a card is zoomed, picking hint stages by card
 * type and card state and skipping hints already set in the game's hint system or already shown
 * this session. The ICardContainer members only parent and place the single zoomed card. OnZoom
 * builds the ordering and fades in the first stage. A click on the full-screen overlay or a
 * throttled scroll fades the current stage out, and onNext either shows the next stage or ends the
 * session by clearing the CardZoom modal state and calling the end callback. Disable fades out
 * early and releases the card. The stage table is static and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class ZoomHint : MonoBehaviour, ICardContainer {
        public Transform CardParent;
        public LerpToggleBase MinionHint;
        public LerpToggleBase EnchantmentHint;
        public LerpToggleBase SpellHint;
        public LerpToggleBase ArtifactHint;
        public LerpToggleBase NoBurnHint;
        public LerpToggleBase EphemeralHint;

        /// <summary>
        /// Called once, when the last stage closes through onNext, then cleared.
        /// </summary>
        private Action endFn;
        private BaseCard card;
        /// <summary>
        /// Index into ordering of the stage now on screen; OnZoom resets it to 0.
        /// </summary>
        private int current;
        private float lastScrollWheelTime;
        /// <summary>
        /// Static, so every ZoomHint shares one table; each Awake rebuilds it with that instance's
        /// lerp objects.
        /// </summary>
        private static List<Stage> stages;

        public void AddLogical(BaseCard card) {}

        public void RemoveLogical(BaseCard card) {}

        /// <summary>
        /// Parents the card under CardParent, or under this object when CardParent is missing, and
        /// remembers it as the zoomed card.
        /// </summary>
        public void AddVisual(BaseCard card, int index) {
            gameObject.SetActive(true);
            var cardParent = XDebug.Verify(CardParent != null) ? CardParent : transform;
            card.transform.SetParent(cardParent);

            this.card = card;
        }

        /// <summary>
        /// Detaches the card and turns off its burn threat for Card instances.
        /// </summary>
        public void RemoveVisual(BaseCard baseCard) {
            baseCard.transform.SetParent(null);
            var card = baseCard as Card;
            if (card != null) {
                card.ThreatenBurn(false);
            }
            this.card = null;
        }

        public void Select(BaseCard card, SelectionController selector) {}

        public void Unselect(BaseCard card, SelectionController selector) {}

        public bool SelectNext(int dir) => false;

        public int LogicalIndex(BaseCard card) => -1;

        public int VisualIndex(BaseCard card) => 0;

        public void Unzoom(BaseCard card) {
            XDebug.LogError("Unzoom() not implemented for ZoomHint");
        }

        Transform ICardContainer.transform => transform;

        public Transform PlaceholderParent => transform;

        /// <summary>
        /// Keeps the card's own scale and takes position and rotation from CardParent, or from this
        /// object when CardParent is missing.
        /// </summary>
        public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
            sca = card.transform.localScale;
            if (!XDebug.Verify(CardParent != null)) {
                pos = transform.position;
                rot = transform.rotation;
                return;
            }

            pos = CardParent.position;
            rot = CardParent.rotation;
        }

        public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
            // Reports a failed verification on every call, then answers for the placeholder's
            // card.
            XDebug.Verify(false);
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }

        public void SetEndFn(Action endFn) {
            this.endFn = endFn;
        }


        /// <summary>
        /// One hint step. Group ties stages together in initOrdering; Hints are the hint flags that
        /// make it eligible while any one of them is unset; SetHint is recorded when the stage is
        /// shown; DoFn, if present, runs after the fade-in completes.
        /// </summary>
        private class Stage {
            public int Group;
            public List<Hint> Hints;
            public Hint SetHint;
            public LerpToggleBase Lerp;
            public Func<BaseCard, bool> ValidateFn;
            public Action<BaseCard> DoFn;

            public Stage(int group, IEnumerable<Hint> hints, Hint setHint, Func<BaseCard, bool> validateFn,
                LerpToggleBase lerp, Action<BaseCard> doFn = null) {
                Group = group;
                this.Hints = new List<Hint>(hints);
                SetHint = setHint;
                ValidateFn = validateFn;
                Lerp = lerp;
                DoFn = doFn;
            }
        }

        /// <summary>
        /// Starts each lerp hidden (alpha 0, inactive, snapped to 0) so that no stage is visible
        /// until the code turns it on; a null lerp skips this.
        /// </summary>
        private static void addStage(int group, IEnumerable<Hint> hints, Hint setHint, Func<BaseCard, bool> validateFn,
            LerpToggleBase lerp, Action<BaseCard> doFn = null) {
            if (lerp != null) {
                var cg = lerp.GetComponent<CanvasGroup>();
                if (XDebug.Verify(cg != null)) {
                    cg.alpha = 0f;
                }

                lerp.gameObject.SetActive(false);
                lerp.SnapTo(0);
            }

            stages.Add(new Stage(group, hints, setHint, validateFn, lerp, doFn));
        }

        private static bool validateZoomMinion(BaseCard card) =>
            card != null && card.CardData.type == CardType.Creature;
        
        private static bool validateZoomEnchant(BaseCard card) =>
            card != null && card.CardData.type == CardType.LaneEnchantment;
        
        private static bool validateZoomSpell(BaseCard card) =>
            card != null && card.CardData.type == CardType.Spell;
        
        private static bool validateZoomArtifact(BaseCard card) =>
            card != null && card.CardData.type == CardType.Artifact;
        
        private static bool validateSpentGem(BaseCard baseCard) {
            var card = baseCard as Card;
            return card != null && card.BurnState == BurnState.Burned;
        }

        private static bool validateEphemeral(BaseCard baseCard) {
            var card = baseCard as Card;
            return card != null && card.IsEphemeral;
        }

        /// <summary>
        /// Called with an instance, it always clears and rebuilds the table with that instance's
        /// lerps. Called with null, it keeps an existing table and builds one with null lerps only
        /// when the table is empty.
        /// </summary>
        private static void initStageList(ZoomHint zoomHint) {
            if (stages == null) {
                stages = new List<Stage>();
            }
            if (zoomHint != null) {
                stages.Clear();
            }
            if (stages.Count > 0) {
                return;
            }

            // Each of the six stages has its own group number, so initOrdering can place at most
            // one of them in an ordering.
            addStage(1, new[] { Hint.ZoomMinion }, Hint.ZoomMinion, validateZoomMinion,
                zoomHint != null ? zoomHint.MinionHint : null);
            addStage(2, new[] { Hint.ZoomEnchant }, Hint.ZoomEnchant, validateZoomEnchant,
                zoomHint != null ? zoomHint.EnchantmentHint : null);
            addStage(3, new[] { Hint.ZoomSpell }, Hint.ZoomSpell, validateZoomSpell,
                zoomHint != null ? zoomHint.SpellHint : null);
            addStage(4, new[] { Hint.ZoomArtifact }, Hint.ZoomArtifact, validateZoomArtifact,
                zoomHint != null ? zoomHint.ArtifactHint : null);
            addStage(5, new[] { Hint.SpentGem }, Hint.SpentGem, validateSpentGem,
                zoomHint != null ? zoomHint.NoBurnHint : null);
            addStage(6, new[] { Hint.EphemeralZ }, Hint.EphemeralZ, validateEphemeral,
                zoomHint != null ? zoomHint.EphemeralHint : null);
        }

        private void Awake() {
            initStageList(this);
        }

        /// <summary>
        /// Indexes into the static stages list for stages already shown this session; while an
        /// index is here, initOrdering passes over that stage even if its global hint is unset.
        /// </summary>
        private HashSet<int> sessionLocalTracker = new HashSet<int>();
        private List<Stage> ordering = new List<Stage>();

        public void Clear()
        {
            sessionLocalTracker.Clear();
        }

        /// <summary>
        /// Records the stage as shown both for this session and, through SetHint, in the game's
        /// hint system; the IsSet check keeps the hint from being added twice.
        /// </summary>
        private void track(Stage stage) {
            if (XDebug.Verify(stage != null)) {
                sessionLocalTracker.Add(stages.FindIndex(ii => ii == stage));

                if (stage.SetHint != Hint.None && !SceneSingleton<GameController>.Instance.Hints.IsSet(stage.SetHint)) {
                    SceneSingleton<GameController>.Instance.Hints.Add(stage.SetHint);
                }
            }
        }

        /// <summary>
        /// Runs when the current stage has faded out. With more stages left it hides the old stage
        /// and fades in the next one. Otherwise it closes the session. With one stage, for example,
        /// current 0 is not below Count - 1 = 0, so the end branch runs at once.
        /// </summary>
        private void onNext(object sender, LerpCompleteArgs args) {
            Stage stage;
            if (current < ordering.Count - 1) {
                stage = ordering[current];
                track(stage);
                stage.Lerp.ClearOnLerpComplete();
                stage.Lerp.gameObject.SetActive(false);

                ++current;
                var stg = ordering[current];
                stg.Lerp.gameObject.SetActive(true);
                stg.Lerp.ClearOnLerpComplete();
                if (stg.DoFn != null) {
                    stg.Lerp.SetIsOnWithComplete(true, onShow);
                }
                else {
                    stg.Lerp.SetIsOnWithComplete(true);
                }
            }
            else {
                stage = ordering[current];
                track(stage);
                stage.Lerp.ClearOnLerpComplete();
                stage.Lerp.gameObject.SetActive(false);
                // Unhooks the click and scroll inputs before the ordering is cleared, because
                // OnClick indexes ordering and would fail on an empty list.
                FullScreenOverlay.Instance.OnPointerClickEvent -= OnClick;
                GameController.Instance.OnScrollWheel = null;
                ordering.Clear();
                ModalStates.Instance.Clear(ModalState.CardZoom);
                if (endFn != null) {
                    endFn();
                    endFn = null;
                }
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs DoFn on the zoomed card once the stage's fade-in completes; the complete callback
        /// is cleared first so it fires only once.
        /// </summary>
        private void onShow(object sender, LerpCompleteArgs args) {
            var stage = ordering[current];
            stage.Lerp.ClearOnLerpComplete();
            if (XDebug.Verify(stage.DoFn != null)) {
                stage.DoFn(card);
            }
        }

        /// <summary>
        /// Fades the current stage out; onNext then moves on or ends the session.
        /// </summary>
        public void OnClick(object sender, EventArgs args) {
            var stage = ordering[current];
            stage.Lerp.ClearOnLerpComplete();
            stage.Lerp.SetIsOnWithComplete(false, onNext);
        }

        /// <summary>
        /// Completion of the fade-out started by Disable: hands the card back out of this container
        /// and unhooks input.
        /// </summary>
        private void onDisable(object sender, LerpCompleteArgs args) {
            if (card != null) {
                card.SetVisualContainer(null, 0);
                card = null;
            }
            ordering.Clear();
            FullScreenOverlay.Instance.OnPointerClickEvent -= OnClick;
            GameController.Instance.OnScrollWheel = null;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// A stage is on screen only while current is below Count; after the session has ended the
        /// ordering is empty, so the else branch just releases the card and hides this object.
        /// </summary>
        public void Disable() {
            if (XDebug.Verify(ordering != null)) {
                if (current < ordering.Count) {
                    var stage = ordering[current];
                    track(stage);
                    stage.Lerp.ClearOnLerpComplete();
                    stage.Lerp.SetIsOnWithComplete(false, onDisable);
                }
                else {
                    if (card != null) {
                        XDebug.Log("Set card visual container");
                        card.SetVisualContainer(null, 0);
                        card = null;
                    }
                    gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// With stagelist null, it only answers whether any stage applies and returns at the first
        /// match. Otherwise it collects the matching stages. The first valid stage fixes the group,
        /// and later stages of other groups are skipped. For a burned creature card with no hints
        /// set, the creature stage (group 1) matches first, and the burn stage (group 5) is then
        /// skipped. It returns true when a group was chosen.
        /// </summary>
        private static bool initOrdering(List<Stage> stagelist, BaseCard card, HashSet<int> sessionLocalTracker = null) {
            if (!XDebug.Verify(GameController.IsInstantiated)) {
                return false;
            }

            initStageList(null);

            var hintSystem = GameController.Instance.Hints;
            var group = -1;
            for (var indx = 0; indx < stages.Count; ++indx) {
                var stage = stages[indx];
                if (group >= 0 && stage.Group != group) {
                    continue;
                }

                // A stage with hints counts as new only if some hint is unset globally and its
                // index is not in the session tracker; a null tracker ignores the session.
                if (stage.Hints != null) {
                    var exists = false;
                    foreach (var hint in stage.Hints) {
                        if (!hintSystem.IsSet(hint)) {
                            if (sessionLocalTracker == null || !sessionLocalTracker.Contains(indx)) {
                                exists = true;
                                break;
                            }
                        }
                    }

                    if (!exists) {
                        continue;
                    }
                }

                if (stage.ValidateFn(card)) {
                    group = stage.Group;
                    if (stagelist == null) {
                        return true;
                    }
                    stagelist.Add(stage);
                }
            }
            return group >= 0;
        }

        /// <summary>
        /// Lets every stage of the group show again, by forgetting it for this session and clearing
        /// its hints in the hint system.
        /// </summary>
        public void ClearGroup(int group) {
            initStageList(null);
            if (stages == null || sessionLocalTracker == null) {
                return;
            }
            var hintSystem = GameController.Instance.Hints;
            for (var indx = 0; indx < stages.Count; ++indx) {
                if (stages[indx].Group == group) {
                    sessionLocalTracker.Remove(indx);
                    if (stages[indx].Hints != null) {
                        foreach (var hint in stages[indx].Hints) {
                            hintSystem.Clear(hint);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses no session tracker, so stages already shown this session still count.
        /// </summary>
        public static bool HasZoomHint(BaseCard card) {
            return initOrdering(null, card);
        }

        public static bool AllowZoomHint() {
            return GameRecorder.IsLive && SceneSingleton<GameController>.Instance.Hints.Enabled && TutorialController.AllowHints;
        }

        /// <summary>
        /// Runs only while hints are allowed and the CardZoom modal state is active. Click-to-clear
        /// is turned off for that modal state so that an overlay click advances the hints instead
        /// of closing the zoom.
        /// </summary>
        public void OnZoom() {
            if (!AllowZoomHint()) {
                return;
            }

            if (!ModalStates.Instance.IsActive(ModalState.CardZoom)) {
                return;
            }

            ordering.Clear();
            current = 0;
            if (initOrdering(ordering, card, sessionLocalTracker) && ordering.Count > 0) {
                var stage = ordering[0];
                stage.Lerp.gameObject.SetActive(true);
                stage.Lerp.ClearOnLerpComplete();
                if (stage.DoFn != null) {
                    stage.Lerp.SetIsOnWithComplete(true, onShow);
                }
                else {
                    stage.Lerp.SetIsOnWithComplete(true);
                }

                ModalStates.Instance.DisableClickToClear(ModalState.CardZoom);
                FullScreenOverlay.Instance.OnPointerClickEvent += OnClick;
                GameController.Instance.Hints.OnZoomed();
                GameController.Instance.OnScrollWheel = scrollWheelHandler;
                // A zero time makes the first scroll count once game time has reached the 0.5
                // second threshold.
                lastScrollWheelTime = 0f;
            }
        }

        private static float scrollWheelThreshold = 0.5f;

        /// <summary>
        /// A non-zero scroll advances one stage at most once per 0.5 seconds. A scroll at 3.2 s
        /// followed by one at 3.5 s, for example, advances only once.
        /// </summary>
        private void scrollWheelHandler(float value) {
            if (value != 0f && lastScrollWheelTime + scrollWheelThreshold <= Time.time) {
                lastScrollWheelTime = Time.time;
                OnClick(this, null);
            }
        }

        /// <summary>
        /// Moves the card to the front player's mana bar in one node at 1.1, keeping its scale, and
        /// marks it as threatened to burn when the path completes.
        /// </summary>
        private static void animateBurn(BaseCard baseCard) {
            var card = baseCard as Card;

            if (!XDebug.Verify(card != null && GameController.IsInstantiated)) {
                return;
            }
            var player = GameController.Instance.FrontPlayer;
            if (!XDebug.Verify(player != null && player.ManaBar != null)) {
                return;
            }

            var pos = player.ManaBar.transform.position;
            var rot = player.ManaBar.transform.rotation;
            var sca = card.transform.localScale;
            var nodes = new[] {
                new AnimPath.Node(pos, rot, sca, 1.1f)
            };
            AnimPath.Animate(card.gameObject, nodes, () => card.ThreatenBurn(true), AnimPath.PathFlags.Default);
        }

        /// <summary>
        /// Adds a node above the creature slot of the next lane, raised by 0.5, and advances t by
        /// delta. When that node is reached it runs fn, clears the threaten flag on the previous
        /// lane and sets it on the next. A lane index outside the player's range gives a null lane,
        /// which the setters ignore, and no node is added when the next lane is out of range.
        /// </summary>
        private static void addSummonAnimationNode(List<AnimPath.Node> nodes, Player player, int prev, int next, ref float t, float delta, Action<Lane, bool> setThreaten, Action fn = null) {
            Vector3 p, s;
            Quaternion r;
            player.GetLaneIndexes(out var l, out var r1);
            var prevLane = prev >= l ? player.Team.GetLaneByIndex(prev) : null;
            var nextLane = next <= r1 ? player.Team.GetLaneByIndex(next) : null;
            if (nextLane != null) {
                nextLane.GetCreaturePosition(out p, out r, out s, 1);
                p += Vector3.up * 0.5f;
                t += delta;
                nodes.Add(new AnimPath.Node(p, r, () => {
                    if (fn != null) {
                        fn();
                    }
                    setThreaten(prevLane, false);
                    setThreaten(nextLane, true);
                }, t));
            }
        }

        private static void setSummonTargeting(Lane lane, bool value) {
            if (lane != null) {
                lane.SummonTargeting = value;
            }
        }

        private static void setSummonThreaten(Lane lane, bool value) {
            if (lane != null) {
                lane.SummonThreaten = value;
            }
        }

        /// <summary>
        /// Skips lanes that already hold an enchantment, so only open lanes are flagged.
        /// </summary>
        private static void setEnchantTargeting(Lane lane, bool value) {
            if (lane != null && lane.Enchantment == null) {
                lane.EnchantTargeting = value;
            }
        }

        private static void setEnchantThreaten(Lane lane, bool value) {
            if (lane != null && lane.Enchantment == null) {
                lane.EnchantThreaten = value;
            }
        }

        /// <summary>
        /// Flags every lane of the front player as a target, then sweeps the card across the lanes
        /// and back. With lanes 0 to 2, for example, nodes fall at t = 1, 1.1666, 1.3332 (in), then
        /// 1.4998 and 1.6664 (back out). The placeholder is destroyed at the last of these times,
        /// and a final node at float.MaxValue keeps the card in place.
        /// </summary>
        private static void animateCast(BaseCard baseCard, CardType cardType) {
            var card = baseCard as Card;

            if (!XDebug.Verify(card != null && card.CardData.type == cardType && GameController.IsInstantiated)) {
                return;
            }
            var player = GameController.Instance.FrontPlayer;
            if (!XDebug.Verify(player != null)) {
                return;
            }

            Action<Lane, bool> setTargeting = null;
            Action<Lane, bool> setThreaten = null;
            switch (cardType) {
                case CardType.Creature:
                    setTargeting = setSummonTargeting;
                    setThreaten = setSummonThreaten;
                    break;
                case CardType.LaneEnchantment:
                    setTargeting = setEnchantTargeting;
                    setThreaten = setEnchantThreaten;
                    break;
                default:
                    XDebug.LogError("Unexpected card type");
                    return;
            }

            player.GetLaneIndexes(out var l, out var r);
            for (var i = l; i <= r; ++i) {
                var lane = player.Team.GetLaneByIndex(i);
                setTargeting(lane, true);
            }
            
            var nodes = new List<AnimPath.Node>();
            float t = 0f;
            // summon signal
            addSummonAnimationNode(nodes, player, -1, 0, ref t, 1f, setThreaten, ()=>card.ThreatenCast(true));

            // spool in
            for (var i = l + 1; i <= r; ++i) {
                addSummonAnimationNode(nodes, player, i - 1, i, ref t, 0.1666f, setThreaten);
            }

            //spool out
            for (var i = r - 1; i >= l; --i) {
                addSummonAnimationNode(nodes, player, i + 1, i, ref t, 0.1666f, setThreaten);
            }

            var end = nodes[nodes.Count - 1];
            nodes.Add(new AnimPath.Node(end.position, end.rotation, () => card.DestroyPlaceholder(), t));

            // far off into the sunset.
            nodes.Add(new AnimPath.Node(end.position, end.rotation, float.MaxValue));

            // Cleanup on completion, skipped when the game controller is no longer active: clears
            // the cast threat and both lane flags on every lane of the player.
            AnimPath.Animate(card.gameObject, nodes, () => {
                if (!GameController.IsActive) {
                    return;
                }
                card.ThreatenCast(false);
                foreach (var lane in player.Lanes) {
                    setTargeting(lane, false);
                    setThreaten(lane, false);
                }
            }, AnimPath.PathFlags.Default);
        }
    }
}
