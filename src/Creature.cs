/*
 * Init links the creature to its card as the card's container, registers it with GameController
 * and shows its stats. Remove and OnDestroy undo that registration. Every rules question is
 * forwarded to the SCreature found by iid in the current SGame, so each answers false when there
 * is no valid game or rules entity. Stat setters all funnel into SetupAttackHealthText, which
 * writes the token texts and the card alike. OnBeginDrag gates the drag and disables colliders,
 * and OnDrag follows the pointer. OnEndDrag restores colliders and turns the drop into a
 * GameAction sent through GamePerformer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A creature standing in a lane: the view of an SCreature. Holds the stats, actions and flags
    /// the rules last presented, its card, and its place on the board; moves, attacks and defends
    /// by going to the poses the animation paths end at. The user's creature dragged onto an
    /// enemy attacks it, onto another own lane moves there; clicked, it opens its action menu.
    /// </summary>
    public class Creature : Entity, IEntity, ICardContainer, ISelectableObject, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Bit flags combined with OR. UpdateActionIndicators treats any set bit as able to act,
        /// while CanAttack and CanMove each test a single bit.
        /// </summary>
        [Flags]
        public enum PresentationFlag
        {
            None = 0,
            CanAttack = 1 << 0,
            CanMove = 1 << 1,
            CanActivateAbility = 1 << 2,
        }

        /// <summary>
        /// Only SetState changes the state, with no transition rules. IsValid treats Dying as gone,
        /// and the Dragging, Targeting and IdleInPlay properties gate input.
        /// </summary>
        public enum State
        {
            None,
            Summoning,
            IdleInPlay,
            Dragging,
            Targeting,
            Moving,
            Attacking,
            Defending,
            ActivatingAbility,
            Dying,
        }

        /// <summary>
        /// The child moved by attack and defend paths, and the parent of the card's visual. Init
        /// falls back to the creature's own transform when none is assigned.
        /// </summary>
        public Transform AnimationRoot;
        public Transform PowerTextAnchor;
        public Transform HealthTextAnchor;
        public TextMeshPro attackText;
        public TextMeshPro healthText;
        [Tooltip("Distance from the creature's centre to the front of its token, used to place attackers.")]
        public float TokenNose = 0.5f;

        /// <summary>
        /// Changed through SetCard so that the card's container link stays in step;
        /// FinalizeRemoveCard clears it without releasing the card.
        /// </summary>
        [NonSerialized]
        public Card card;

        /// <summary>
        /// How long the reveal of a stealthed creature is shown.
        /// </summary>
        public static float StealthRevealSeconds = 0.5f;
        /// <summary>
        /// Set by SetLane, MoveToLane, ChangeTeam and PlayRootMotionToLane. While it is null,
        /// position updates, dragging and persistent effects do nothing.
        /// </summary>
        [NonSerialized]
        public Lane lane;

        /// <summary>
        /// IID.Invalid until Init. While invalid, IsValid is false and Remove and OnDestroy skip
        /// unregistering.
        /// </summary>
        IID iid = IID.Invalid;
        /// <summary>
        /// -1 until Init, which makes Team null.
        /// </summary>
        int teamIndex = -1;
        /// <summary>
        /// The slot within the lane passed to Lane.GetCreaturePosition.
        /// </summary>
        int laneLine;
        State state = State.None;
        int attack;
        int curHealth;
        int maxHealth;
        /// <summary>
        /// While attackBuffed is set, the shown attack is attackBuff instead of attack.
        /// </summary>
        int attackBuff;
        bool attackBuffed;
        bool isPendingAttack;
        /// <summary>
        /// Reveal masks kept as the rules sent them and passed on to the card.
        /// </summary>
        uint revealed;
        uint revealedStealth;
        GameObject actionTarget;
        /// <summary>
        /// Effects kept on the creature while its abilities last. refreshPersistentFx rebuilds
        /// them, and Remove and OnDestroy destroy them.
        /// </summary>
        List<FxRoot> persistentFxs;
        /// <summary>
        /// Taken from the same GameObject in Init; every highlight step does nothing when it is
        /// missing.
        /// </summary>
        HighlightSelector highlightSelector;
        /// <summary>Its colliders switched off while it is dragged, so that the pointer reaches what lies under it.</summary>
        Collider[] draggedColliders = new Collider[0];

        #region Creation
        /// <summary>
        /// Clones the creature prefab that GameDatabase holds; the copy has no iid or card until
        /// Init.
        /// </summary>
        public static Creature Instantiate()
        {
            return UnityEngine.Object.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.Creature);
        }

        public static bool IsValid(Creature creature)
        {
            // Unity's overloaded null test also treats a destroyed object as null, so a destroyed
            // creature is invalid too.
            return creature != null && creature.iid.IsValid && creature.state != State.Dying;
        }

        /// <summary>
        /// Stats are stored first, then AnimationRoot is defaulted and the card set, and only then
        /// is the creature registered and named. ToString reads the card's name and the iid, and
        /// SetupAttackHealthText writes the stored stats onto both the token and the card.
        /// </summary>
        public void Init(IID iid, Card card, int teamIndex, ushort standardActions, ushort moveActions, SCreature.CreatureFlags flags,
            PresentationFlag presentationFlags, int attack, int curHealth, int maxHealth)
        {
            this.iid = iid;
            this.teamIndex = teamIndex;
            StandardActions = standardActions;
            MoveActions = moveActions;
            Flags = flags;
            PresentationFlags = presentationFlags;
            this.attack = attack;
            this.curHealth = curHealth;
            this.maxHealth = maxHealth;
            if (AnimationRoot == null) {
                AnimationRoot = transform;
            }
            highlightSelector = GetComponent<HighlightSelector>();
            SetCard(card);
            base.Init();
            GameController.AddEntity(this);
            gameObject.name = ToString();
            SetupAttackHealthText();
        }

        public void SetCard(Card newCard)
        {
            // The old card is released only while it still names this creature as its logical
            // container, so a card already moved elsewhere is not pulled out of its new container.
            if (card != null && card != newCard && card.LogicalContainer == (ICardContainer)this) {
                card.SetContainer(null, 0);
            }
            card = newCard;
            if (card != null) {
                card.SetContainer(this, 0);
            }
            // Persistent effects come from the card's abilities, so they are rebuilt for the new
            // card once there is a lane.
            refreshPersistentFx();
        }

        /// <summary>
        /// The creature's card went elsewhere (reanimated, bounced): drop the link and leave.
        /// </summary>
        public void FinalizeRemoveCard()
        {
            card = null;
            Remove();
        }

        /// <summary>
        /// Effects, selection and the lane slot are freed while the creature is still registered.
        /// It is then unregistered and marked Dying, so IsValid turns false at once, before Unity
        /// destroys the object at the end of the frame.
        /// </summary>
        public void Remove()
        {
            FxUtil.RemoveAllFxs(ref persistentFxs);
            SelectionController.AllPlayersUnselect(this);
            // Controller resolves through PlayerIdx, so the slot is freed by whichever player
            // controls the creature now.
            if (Controller != null && lane != null) {
                Controller.RemoveCreatureFromLane(this);
            }
            if (iid.IsValid && SceneSingleton<GameController>.IsInstantiated) {
                GameController.RemoveEntity(iid);
            }
            SetState(State.Dying);
            Destroy(gameObject);
        }
        #endregion

        #region ICardContainer
        // The creature holds its card, as an artifact does: a zoom of the card is put away through here.
        void ICardContainer.AddLogical(BaseCard card) { }
        void ICardContainer.RemoveLogical(BaseCard card) { }
        /// <summary>
        /// The card keeps its world pose when reparented, and from then on it moves with the token
        /// that attack and defend paths move.
        /// </summary>
        void ICardContainer.AddVisual(BaseCard card, int index) { card.transform.SetParent(AnimationRoot != null ? AnimationRoot : transform, true); }
        void ICardContainer.RemoveVisual(BaseCard card) { card.transform.SetParent(null, true); }
        /// <summary>
        /// Holds at most one card, at index 0; any other card answers -1.
        /// </summary>
        int ICardContainer.LogicalIndex(BaseCard card) => this.card == card ? 0 : -1;
        int ICardContainer.VisualIndex(BaseCard card) => this.card == card ? 0 : -1;
        void ICardContainer.Select(BaseCard card, SelectionController selector) { }
        void ICardContainer.Unselect(BaseCard card, SelectionController selector) { }
        bool ICardContainer.SelectNext(int dir) => false;
        /// <summary>
        /// The target pose is the animation root's position and rotation, but the card's own
        /// current scale, so the card is not rescaled.
        /// </summary>
        void ICardContainer.GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            Transform root = AnimationRoot != null ? AnimationRoot : transform;
            pos = root.position;
            rot = root.rotation;
            sca = card.transform.localScale;
        }
        void ICardContainer.GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            ((ICardContainer)this).GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }
        Transform ICardContainer.PlaceholderParent => transform;

        /// <summary>The zoomed card goes back to the creature, where it rests in play (hidden, as after its summon).</summary>
        public void Unzoom(BaseCard card)
        {
            card.Unzoom(Layers.Default, false, () => card.GoIdleInPlay());
        }
        #endregion

        #region IEntity
        public IID Iid { get { return iid; } }
        public string Desc { get { return string.Format("{0}[{1}]", Name, iid); } }
        /// <summary>
        /// The rules' creature is asked first because control can change. The card's owner is used
        /// only when there is no valid game or rules entity, and -1 when there is also no card.
        /// </summary>
        public int PlayerIdx
        {
            get
            {
                if (GameController.IsGameValid) {
                    var screature = SceneSingleton<GameController>.Instance.SGame.GetEntity<SCreature>(iid);
                    if (screature != null) {
                        return screature.GetPlayerIdx(SceneSingleton<GameController>.Instance.SGame);
                    }
                }
                return card != null ? card.OwnerIndex : -1;
            }
        }
        public bool HasCard { get { return card != null; } }
        public BaseCard Card { get { return card; } }
        public GUID CardGuid { get { return card != null ? card.CardGuid : GUID.Invalid; } }
        public CardData CardData { get { return card != null ? card.CardData : null; } }
        public CardData CardDataOrStealthCardData { get { return card != null ? card.CardDataOrStealthCardData : null; } }
        public int Lane { get { return lane != null ? lane.Index : -1; } }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Creature; } }
        public ActionTarget BuildActionTarget()
        {
            // Reads PlayerIdx, so the target names whoever controls the creature when it is built.
            return new ActionTarget(ActionTarget.Type.Creature, PlayerIdx, TeamIndex, Lane, iid);
        }
        public SAbilities Abilities { get { return card != null ? card.Abilities : default(SAbilities); } }
        public MonoBehaviour ToMonoBehaviour() { return this; }
        public Transform Transform { get { return transform; } }
        public override IEntity IEntity { get { return this; } }
        #endregion

        #region Properties
        public string Name { get { return card != null ? card.Name : string.Empty; } }
        public int TeamIndex { get { return teamIndex; } }
        public Team Team { get { return teamIndex >= 0 ? GameController.GetTeam(teamIndex) : null; } }
        /// <summary>
        /// Re-resolved through PlayerIdx on every read, so it follows changes of control.
        /// </summary>
        public Player Controller { get { return GameController.GetPlayer(PlayerIdx); } }
        public int Attack
        {
            get { return attack; }
            // Setting the attack redraws the texts at once.
            set { attack = value; SetupAttackHealthText(); }
        }
        public int CurHealth { get { return curHealth; } }
        public int MaxHealth { get { return maxHealth; } }
        public int Energy { get { return card != null ? card.Energy : 0; } }
        /// <summary>
        /// Set from the rules in Init; CanActivateAnyAbilities reads StandardActions.
        /// </summary>
        public ushort StandardActions { get; set; }
        public ushort MoveActions { get; set; }
        public SCreature.CreatureFlags Flags { get; set; }
        public PresentationFlag PresentationFlags { get; set; }
        public int PendingDefendCount { get; set; }
        public bool IsPendingAttack { get { return isPendingAttack; } }
        public int AttackBuff { get { return attackBuff; } }
        public GameObject ActionTargetObject { get { return actionTarget; } }
        public State CurrentState { get { return state; } }
        public bool Dragging { get { return state == State.Dragging; } }
        public bool Targeting { get { return state == State.Targeting; } }
        public bool IdleInPlay { get { return state == State.IdleInPlay; } }
        public bool IsZoomed { get { return card != null && card.IsZoomed; } }

        /// <summary>
        /// Read from the flags the rules last presented, with no query to the rules; CanAttackLane
        /// asks the rules instead.
        /// </summary>
        public bool CanAttack { get { return (PresentationFlags & PresentationFlag.CanAttack) != 0; } }
        public bool CanMove { get { return (PresentationFlags & PresentationFlag.CanMove) != 0; } }

        public int GetCachedValue(CardEffect.EffectCache cacheIndex)
        {
            return card != null ? card.GetCachedValue(cacheIndex) : 0;
        }

        public int GetLaneLine()
        {
            return laneLine;
        }
        #endregion

        #region Rules queries (answered by the rules' creature)
        /// <summary>
        /// Both outputs are null without a valid game. The lookup is by iid, so the result is also
        /// null once the rules removed the creature, and every query below then answers false.
        /// </summary>
        SCreature getSCreature(out SGame sgame)
        {
            sgame = GameController.IsGameValid ? SceneSingleton<GameController>.Instance.SGame : null;
            return sgame != null ? sgame.GetEntity<SCreature>(iid) : null;
        }

        public bool CanAttackLane(Lane target)
        {
            SGame sgame;
            var screature = getSCreature(out sgame);
            // The general attack check runs before the lane-specific one, and both must pass.
            return screature != null && target != null && screature.CanAttack(sgame) && screature.CanAttackLane(sgame, target.TeamIndex, target.Index);
        }

        public bool CanAttackPlayerThroughLane(int playerIndex, int laneIndex)
        {
            SGame sgame;
            var screature = getSCreature(out sgame);
            if (screature == null) {
                return false;
            }
            // The rules want a team index, so the player index is converted first.
            return screature.CanAttack(sgame) && screature.CanAttackPlayerThroughLane(sgame, sgame.GetTeamIndex(playerIndex), laneIndex);
        }

        public bool CanMoveToLane(Lane target)
        {
            SGame sgame;
            var screature = getSCreature(out sgame);
            // Besides the rules' move check, the lane test is made here: the lane must be empty
            // and belong to the creature's own team.
            return screature != null && target != null && screature.CanMove(sgame) && target.CreatureInLane == null && target.TeamIndex == teamIndex;
        }

        public bool CanBeControlledBy(Player player)
        {
            SGame sgame;
            var screature = getSCreature(out sgame);
            return player != null && screature != null && screature.CanBeControlledBy(sgame, player.Index);
        }

        public bool CanActivateAnyAbilities(bool ignoreActions, bool ignoreCosts = false)
        {
            SGame sgame;
            var screature = getSCreature(out sgame);
            if (screature == null) {
                return false;
            }
            // Unless ignoreActions is set, the search stops only when the presented ability flag
            // is clear and no standard action remains; either one keeps it going.
            if (!ignoreActions && (PresentationFlags & PresentationFlag.CanActivateAbility) == 0 && StandardActions == 0) {
                return false;
            }
            var abilities = screature.Abilities.GetAbilities(screature.CardData);
            if (abilities == null) {
                return false;
            }
            for (int i = 0; i < abilities.Length; ++i) {
                // Abilities that are null, no longer alive or not triggered by activation are
                // skipped.
                if (abilities[i] == null || !abilities[i].IsAlive || !abilities[i].IsTriggered(Trigger.Activate)) {
                    continue;
                }
                // With ignoreCosts, the first live activated ability is enough. Otherwise the
                // rules check it for the controlling player, with its index i. OnPointerClick
                // passes (false, true), so the menu opens even when nothing is affordable.
                if (ignoreCosts || screature.CanActivateAbility(sgame, sgame.GetPlayer(screature.GetPlayerIdx(sgame)), abilities[i], i)) {
                    return true;
                }
            }
            return false;
        }

        public bool CanBeZoomed()
        {
            return card != null && card.CanBeZoomed();
        }

        public bool CanBeUnzoomed()
        {
            return card != null && card.CanBeUnzoomed();
        }

        public void Zoom()
        {
            if (card != null && CanBeZoomed()) {
                card.Zoom();
            }
        }

        /// <summary>
        /// Zooms the creature's card; as a hint card when hintZoom is set.
        /// </summary>
        public void Zoom(bool hintZoom, bool allowTooltips = true)
        {
            if (card != null && CanBeZoomed()) {
                card.Zoom(hintZoom, allowTooltips);
            }
        }

        public void Unzoom()
        {
            if (card != null) {
                card.Unzoom();
            }
        }
        #endregion

        #region Presentation
        /// <summary>
        /// Nothing else happens on a change: highlights and input read the state later.
        /// </summary>
        public void SetState(State newState)
        {
            state = newState;
        }

        public void SetHealth(int curHealth, int maxHealth)
        {
            this.curHealth = curHealth;
            this.maxHealth = maxHealth;
            SetupAttackHealthText();
        }

        /// <summary>
        /// Max health only grows. With max 5, healing to 7 makes max 7, while damage down to 3
        /// leaves max 5.
        /// </summary>
        public void ModifyHealth(int newHealth, float animLength)
        {
            curHealth = newHealth;
            maxHealth = Mathf.Max(maxHealth, newHealth);
            SetupAttackHealthText();
        }

        public void SetAttackBuff(int attackPower, bool buffed)
        {
            attackBuff = attackPower;
            attackBuffed = buffed;
            SetupAttackHealthText();
        }

        public void SetupAttackHealthText()
        {
            // Example: with attack 3 and a pending attack buffed to 5, the token and the card both
            // show 5.
            int shownAttack = attackBuffed ? attackBuff : attack;
            if (attackText != null) {
                attackText.text = shownAttack.ToString();
            }
            if (healthText != null) {
                healthText.text = curHealth.ToString();
            }
            // The card gets the same values, so it shows what the token shows.
            if (card != null) {
                card.SetAttackText(shownAttack.ToString());
                card.SetHealth(curHealth, maxHealth);
            }
        }

        public void SetIsPendingAttack(bool pending)
        {
            isPendingAttack = pending;
            // Leaving the pending state drops the buff flag; the stored buff value stays until the
            // next SetAttackBuff.
            if (!pending) {
                attackBuffed = false;
            }
        }

        public void SetActionTarget(GameObject target)
        {
            actionTarget = target;
        }

        public void SetReveal(uint revealed, uint revealedStealth, bool showRevealIcon)
        {
            this.revealed = revealed;
            this.revealedStealth = revealedStealth;
            if (card != null) {
                card.SetReveal(revealed, revealedStealth, showRevealIcon);
            }
        }

        /// <summary>
        /// Persistent effects follow the abilities, so they are rebuilt after the overwrite.
        /// </summary>
        public void OverwriteAbilities(SAbilities abilities)
        {
            if (card != null) {
                card.OverwriteAbilities(abilities);
            }
            refreshPersistentFx();
        }

        /// <summary>
        /// Takes the creature's place on its lane line again (after a lane or size change).
        /// </summary>
        public void UpdateLaneLine()
        {
            if (lane == null) {
                return;
            }
            Vector3 pos;
            Quaternion rot;
            Vector3 scale;
            lane.GetCreaturePosition(out pos, out rot, out scale, laneLine);
            AnimPath.Cancel(gameObject);
            // The attack and defend paths move the animation root (the token and its texts): it rests at the creature's origin, unturned.
            AnimationRoot.localPosition = Vector3.zero;
            AnimationRoot.localRotation = Quaternion.identity;
            // The lane sets position, rotation and scale of the whole creature. Zeroing the root's
            // local pose above makes the token sit exactly there.
            transform.position = pos;
            transform.rotation = rot;
            transform.localScale = scale;
        }

        /// <summary>
        /// Placed in a lane by its player (Player.AddCreatureToLane).
        /// </summary>
        public void SetLane(Lane lane, int laneLine)
        {
            this.lane = lane;
            this.laneLine = laneLine;
            UpdateLaneLine();
            // Persistent effects wait for a lane, so they are refreshed once one is set.
            refreshPersistentFx();
        }

        /// <summary>
        /// With a controller and a destination, the player places the creature in toLane; otherwise
        /// the fields are set directly. Either way laneLine ends as requested and the pose snaps
        /// there with no tween. The state passes through Moving and ends IdleInPlay in the same
        /// call.
        /// </summary>
        public void MoveToLane(Lane fromLane, Lane toLane, int laneLine, float animLength, FxRoot fxPrefab)
        {
            var player = Controller;
            SetState(State.Moving);
            if (fxPrefab != null) {
                PlayFxFromPrefab(fxPrefab, this, 0);
            }
            if (player != null && toLane != null) {
                player.AddCreatureToLane(this, toLane, laneLine, false);
            } else {
                this.lane = toLane;
                this.laneLine = laneLine;
            }
            this.laneLine = laneLine;
            UpdateLaneLine();
            SetState(State.IdleInPlay);
        }

        /// <summary>
        /// Runs the attack path; the creature ends back at its lane pose. Returns the path length.
        /// </summary>
        public float BeginAttackAnimation(AnimPath.Node[] nodes)
        {
            return runPath(nodes, State.Attacking);
        }

        public void DefendAnimation(AnimPath.Node[] nodes, int animationAttackPower)
        {
            runPath(nodes, State.Defending);
        }

        float runPath(AnimPath.Node[] nodes, State during)
        {
            // The length is the largest node time, not the last one: nodes at 0.2, 0.5 and 0.4
            // give 0.5. Null or empty input gives 0.
            float length = 0;
            if (nodes != null) {
                foreach (var node in nodes) {
                    length = Mathf.Max(length, node.time);
                }
            }
            SetState(during);
            var target = AnimationRoot != null ? AnimationRoot.gameObject : gameObject;
            // Without nodes, or while the GameObject is inactive, no path runs: the creature snaps
            // to its lane pose and idles at once.
            if (nodes != null && nodes.Length > 0 && gameObject.activeInHierarchy) {
                AnimPath.Animate(target, nodes, () => {
                    UpdateLaneLine();
                    // A state set while the path ran, such as Dying or Moving, is kept; only a
                    // creature still in the path's state goes idle.
                    if (state == during) {
                        SetState(State.IdleInPlay);
                    }
                }, AnimPath.PathFlags.Default);
            } else {
                UpdateLaneLine();
                SetState(State.IdleInPlay);
            }
            return length;
        }

        public FxRoot PlayFxFromPrefab(FxRoot fxPrefab, Entity target, int intensity)
        {
            if (fxPrefab == null) {
                return null;
            }
            // The creature is the source and target the receiver; returns null without a prefab.
            return FxRoot.PlayFromPrefab(fxPrefab, new FxParams(this, target, intensity));
        }

        /// <summary>
        /// Casting lines are drawn only for actions not started by the local UI, when the game
        /// shows casting arrows and the card asks for a targeting line.
        /// </summary>
        public void BeginActivateAbility(CardAbilityData abilityData, IEnumerable<ISEntity> targets = null, bool isLocalUIAction = false)
        {
            SetState(State.ActivatingAbility);
            if (highlightSelector != null) {
                highlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            }
            if (!isLocalUIAction && SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.ShowCastingArrows
                && CardData != null && CardData.TargetingLine) {
                ShowTargetingLines(Controller, targets);
            }
        }

        /// <summary>
        /// Undoes both BeginActivateAbility and BeginActivateAbilityTargeting: clears the casting
        /// highlight and this iid's casting arrows, then idles.
        /// </summary>
        public void EndActivateAbility(float animLength)
        {
            if (highlightSelector != null) {
                highlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
            }
            if (SceneSingleton<TargetingController>.IsInstantiated) {
                SceneSingleton<TargetingController>.Instance.CancelCastingArrows(iid);
            }
            SetState(State.IdleInPlay);
        }

        public void BeginActivateAbilityTargeting()
        {
            SetState(State.Targeting);
            if (highlightSelector != null) {
                highlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            }
        }

        /// <summary>
        /// With cancelTargeting set, the targeting session itself is ended as well.
        /// </summary>
        public void CancelActivateAbilityTargeting(bool cancelTargeting)
        {
            if (cancelTargeting && SceneSingleton<TargetingController>.IsInstantiated) {
                SceneSingleton<TargetingController>.Instance.CancelTargeting();
            }
            EndActivateAbility(0);
        }

        /// <summary>
        /// Shows the creature as targetable/untargetable when a targeting session is running.
        /// </summary>
        public void UpdateTargetableIfTargeting()
        {
            if (highlightSelector == null) {
                return;
            }
            bool targeting = SceneSingleton<TargetingController>.IsInstantiated && SceneSingleton<TargetingController>.Instance.IsTargeting;
            // Marked targetable only during a session that accepts this creature; outside a
            // session the flag is cleared.
            bool valid = targeting && SceneSingleton<TargetingController>.Instance.IsValidTarget(this);
            highlightSelector.EnableFlags(HighlightStyleFlags.Targetable, valid);
        }

        /// <summary>
        /// Presents the reveal of a stealthed creature; returns the time it takes.
        /// </summary>
        public static float PresentStealthCreatureReveal(SGame sgame, SCreature screature, Presentation presentation)
        {
            // Nothing is scheduled, and 0 is returned, when any argument is missing or the
            // presentation is inactive.
            if (sgame == null || screature == null || presentation == null || !presentation.IsActive) {
                return 0;
            }
            // The iid and reveal masks are copied now, while the rules state is current. The
            // callback runs later in the sequence and looks the creature up again, since it may be
            // gone by then.
            IID creatureIid = screature.Iid;
            uint revealed = screature.SCard != null ? screature.SCard.revealed : 0;
            uint revealedStealth = screature.SCard != null ? screature.SCard.revealedStealth : 0;
            float length = StealthRevealSeconds;
            presentation.Sequence(creatureIid, PresentationChannel.Property, 0f, length, () => {
                var creature = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(creatureIid);
                if (creature != null) {
                    creature.SetReveal(revealed, revealedStealth, true);
                }
            });
            return length;
        }
        #endregion

        /// <summary>
        /// Shows whether the creature can still act this turn (attack, move or use an ability).
        /// </summary>
        public void UpdateActionIndicators()
        {
            if (highlightSelector == null) {
                return;
            }
            var controller = Controller;
            // Any presented flag counts, but only during the controller's turn.
            bool canAct = controller != null && controller.IsCurrentTurn && PresentationFlags != PresentationFlag.None;
            highlightSelector.EnableFlags(HighlightStyleFlags.Actionable, canAct);
        }

        public void ChangedShadowQuality()
        {
            if (card != null) {
                // The card casts shadows unless shadows are disabled in the quality settings.
                card.SetCastsShadows(QualitySettings.shadows != ShadowQuality.Disable);
            }
        }

        /// <summary>
        /// Only stores the slot; the creature stays where it is until UpdateLaneLine or SetLane
        /// runs.
        /// </summary>
        public void SetLaneLine(int laneLine)
        {
            this.laneLine = laneLine;
        }

        /// <summary>
        /// Goes over to another lane (a change of control): ends at that lane's pose.
        /// </summary>
        public void PlayRootMotionToLane(Lane newLane, float animTime)
        {
            if (newLane == null) {
                return;
            }
            // Only the lane field changes: the slot is kept and neither lane's CreatureInLane is
            // touched.
            SetState(State.Moving);
            lane = newLane;
            UpdateLaneLine();
            SetState(State.IdleInPlay);
        }

        public void ChangeTeam(int newTeamIndex, Lane newLane)
        {
            teamIndex = newTeamIndex;
            if (newLane != null) {
                // The old lane is cleared only while it still holds this creature, so a creature
                // placed there since is not evicted.
                if (lane != null && lane != newLane && lane.CreatureInLane == this) {
                    lane.CreatureInLane = null;
                }
                newLane.CreatureInLane = this;
                lane = newLane;
                UpdateLaneLine();
            }
            refreshPersistentFx();
        }

        void refreshPersistentFx()
        {
            // Skipped until there are a card and a lane in a valid game. SetCard, SetLane,
            // ChangeTeam and OverwriteAbilities call it again, so it catches up once the last of
            // these arrives.
            if (card == null || lane == null || !GameController.IsGameValid) {
                return;
            }
            FxUtil.UpdatePersistentFx(this, card.Abilities, ref persistentFxs);
        }

        #region Selection and pointer
        public bool IsSelectable(SelectionController controller)
        {
            return controller != null && SelectionController.IsSelectableEntity(this);
        }

        public void OnSelected(SelectionController controller)
        {
            // Only the front player's selection shows a highlight; other selection controllers
            // select without one.
            if (highlightSelector != null && controller == SelectionController.FrontPlayer) {
                highlightSelector.EnableFlags(HighlightStyleFlags.Selected, true);
            }
        }

        public void OnUnselected(SelectionController controller)
        {
            if (highlightSelector != null && controller == SelectionController.FrontPlayer) {
                highlightSelector.EnableFlags(HighlightStyleFlags.Selected, false);
            }
        }

        // Its selection is the target the pointer hovers while a session runs (SelectionController tells the targeting).
        public void OnPointerEnter(PointerEventData eventData)
        {
            SelectionController.PointerEntered(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SelectionController.PointerExited(this);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // While a targeting session runs, any button picks this creature as the target.
            // Otherwise a right click zooms, and any other button may toggle the action menu.
            if (!GameController.IsGameValid) {
                return;
            }
            var targeting = SceneSingleton<TargetingController>.IsInstantiated ? SceneSingleton<TargetingController>.Instance : null;
            if (targeting != null && targeting.IsTargeting) {
                targeting.SelectTarget(this);
            } else if (eventData.button == PointerEventData.InputButton.Right) {
                Zoom();
            } else if (userMayAct() && TutorialController.CanActivateAbilities(this) && CanActivateAnyAbilities(false, true)
                && SceneSingleton<GameController>.Instance.CreatureActionMenu != null) {
                // Its menu opens, or closes when it is open.
                var menu = SceneSingleton<GameController>.Instance.CreatureActionMenu;
                if (menu.Creature == this) {
                    menu.Hide();
                } else {
                    menu.Show(this);
                }
            }
        }

        /// <summary>The creature stands idle and the user, its controller, may act on his turn.</summary>
        bool userMayAct()
        {
            var player = Controller;
            return GameController.IsGameValid && IdleInPlay && player != null && player.IsUiEnabled && GameController.CanPerformNormalTurnActions(player.Index);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // A drag needs the left button, a creature the user may act with, and no running
            // targeting session.
            if (eventData.button != PointerEventData.InputButton.Left || !userMayAct()
                || (SceneSingleton<TargetingController>.IsInstantiated && SceneSingleton<TargetingController>.Instance.IsTargeting)) {
                // No drag for the event system: OnDrag and OnEndDrag are not called.
                eventData.pointerDrag = null;
                return;
            }
            SetState(State.Dragging);
            // The game controller learns which creature is dragged; OnEndDrag sets it back to
            // null.
            SceneSingleton<GameController>.Instance.SetDraggingCreature(this);
            // Only colliders enabled now are recorded and switched off, so OnEndDrag re-enables
            // exactly these and leaves those that were already off.
            draggedColliders = Array.FindAll(GetComponentsInChildren<Collider>(), collider => collider.enabled);
            Array.ForEach(draggedColliders, collider => collider.enabled = false);
        }

        /// <summary>
        /// The dragged creature follows the pointer, on the plane facing the camera through its lane pose.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            var camera = Camera.main;
            if (!Dragging || camera == null || lane == null) {
                return;
            }
            var ray = camera.ScreenPointToRay(eventData.position);
            float distance;
            // The plane passes through the slot's resting position and faces the camera, so the
            // creature slides at its resting depth. When the ray misses the plane, it stays where
            // it is.
            if (new Plane(-camera.transform.forward, lane.GetCreaturePosition(laneLine)).Raycast(ray, out distance)) {
                transform.position = ray.GetPoint(distance);
            }
        }

        /// <summary>
        /// Released over the action menu's hovered ability, it is activated; over an enemy it may
        /// attack (the creature or the player through the lane), it attacks; over another own lane,
        /// it moves there (swapping with an own creature there). Elsewhere it goes back.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            // Colliders come back before anything else, even when the drag already ended, so the
            // creature cannot stay unclickable.
            Array.ForEach(draggedColliders, collider => collider.enabled = true);
            if (!Dragging) {
                return;
            }
            // The creature snaps back to its slot before any action is sent.
            SetState(State.IdleInPlay);
            SceneSingleton<GameController>.Instance.SetDraggingCreature(null);
            UpdateLaneLine();
            var menu = SceneSingleton<GameController>.Instance.CreatureActionMenu;
            // A release over a hovered entry of this creature's own menu chooses that entry, and
            // no attack or move is tried.
            if (menu != null && menu.Creature == this && menu.HoveredTarget != null) {
                menu.OnPointerClick();
                return;
            }
            var selected = SelectionController.FrontPlayer != null ? SelectionController.FrontPlayer.SelectedObject : null;
            // A selected creature stands for its lane and a selected lane for itself; anything
            // else leaves targetLane null and ends the drag.
            var targetLane = selected is Creature ? ((Creature)selected).lane : selected as Lane;
            SGame sgame;
            var screature = getSCreature(out sgame);
            if (targetLane == null || targetLane == lane || screature == null) {
                return;
            }
            GameAction action;
            // A lane of another team means an attack. The tutorial must allow attacking in general
            // and this lane in particular, then the rules must allow it.
            if (targetLane.TeamIndex != teamIndex) {
                if (!TutorialController.CanAttack(this) || !TutorialController.CanAttackLane(this, targetLane.Index) || !CanAttackLane(targetLane)) {
                    return;
                }
                action = GameAction.BuildAttack(screature, SGame.GetAttackTarget(sgame.GetPlayer(targetLane.PlayerIdx), targetLane.Index));
            } else {
                // A move needs tutorial permission, the rules' move check, and the lane's index
                // among the rules' move destinations.
                if (!TutorialController.CanMove(this) || !TutorialController.CanMoveToLane(this, targetLane) || !screature.CanMove(sgame)
                    || Array.IndexOf(screature.GetMoveDestinations(sgame), targetLane.Index) < 0) {
                    return;
                }
                var other = targetLane.CreatureInLane != null ? sgame.GetEntity<SCreature>(targetLane.CreatureInLane.Iid) : null;
                // An own creature in the target lane turns the move into a swap with it; an empty
                // lane gives a plain move.
                action = other != null ? GameAction.BuildSwapMove(screature, other) : GameAction.BuildMove(screature, targetLane.TeamIndex, targetLane.Index);
            }
            // Performed for Controller, the player whose enabled UI userMayAct checked when the
            // drag began.
            GamePerformer.Instance.Perform(Controller, action, true, true);
        }
        #endregion

        /// <summary>
        /// Also runs for destructions that bypass Remove, such as a scene unload; unregistering is
        /// skipped when no GameController instance exists.
        /// </summary>
        public void OnDestroy()
        {
            FxUtil.RemoveAllFxs(ref persistentFxs);
            if (iid.IsValid && SceneSingleton<GameController>.IsInstantiated) {
                GameController.RemoveEntity(iid);
            }
        }

        /// <summary>
        /// Gives names such as Creature(Name[iid]), which Init uses for the GameObject.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Creature({0})", Desc);
        }
    }
}
