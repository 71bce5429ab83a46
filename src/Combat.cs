/*
 * Builds the timed keyframe paths and effects for a creature attacking another creature or a
 * player, and for the defending creature's reaction. Timings come from an AttackAnimationSpec
 * picked by animation attack power from the game database's UI data, using a separate base spec
 * and list when the game is four-player. BeginAttackCreature gets stop and contact points from
 * CreatureAttackCreatureContact, passes keyframes to the attacker and queues contact and overrun
 * effects for the strike moment. BeginDefend turns the defender toward the attacker over the same
 * total time, so both animations end together. CombatSceneParameters is a global singleton holding
 * setup, replay and timer values for the combat scene.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A position with a rotation and a time stamp; both constructors start the rotation at
    /// identity.
    /// </summary>
    public class ContactNode
    {
        public Vector3 position;
        public Quaternion rotation;
        public float time;

        /// <summary>
        /// Time defaults to zero when only a position is given.
        /// </summary>
        public ContactNode(Vector3 position)
        {
            this.position = position;
            this.rotation = Quaternion.identity;
            this.time = 0f;
        }

        public ContactNode(Vector3 position, float time)
        {

            this.position = position;
            this.rotation = Quaternion.identity;
            this.time = time;
        }
    }

    /// <summary>
    /// Serializable so Unity can store and edit it as a nested value; each time below is a phase
    /// length, and callers add the phases up to get keyframe end times.
    /// </summary>
    [Serializable]
    public class AttackAnimationSpec
    {
        [Tooltip("Time to wind up prior to attack")]
        public float AttackWindUpTime = 0.16f;

        [Tooltip("Time to strike on attack")]
        public float AttackStrikeTime = 0.09f;

        [Tooltip("Time before playing unwind")]
        public float AttackReleaseTime = 0.02f;
        
        [Tooltip("Time settle back into being idle")]
        public float AttackUnwindTime = 0.5f;

        [Tooltip("Time to wind up prior to attack")]
        public float AttackPlayerWindUpTime = 0.26f;

        [Tooltip("Time to strike on attack")]
        public float AttackPlayerStrikeLaneTime = 0.04f;

        [Tooltip("Time to strike on attack")]
        public float AttackPlayerStrikeTime = 0.02f;

        [Tooltip("Time before playing unwind")]
        public float AttackPlayerReleaseTime = 0.04f;

        [Tooltip("Time settle back into being idle")]
        public float AttackPlayerUnwindTime = 0.5f;

        [Tooltip("Time to setup defending")]
        public float DefendWindUpTime = 0.15f;

        [Tooltip("Time handle the attack impact defending")]
        public float DefendHandleImpactTime = 0.5f;

        [Tooltip("Time to reset after handling an attack impact combat")]
        public float DefendHandleImpactUnwindTime = 0.5f;

        [Tooltip("How far to push back the defender.")]
        public float DefenderImpactDistance = 0.3f;

        /// <summary>
        /// Rotated by the attack facing and added to the start position to give the wind-up point,
        /// so the default pulls back 0.2 along that facing's local down axis.
        /// </summary>
        [Tooltip("How far to pull back before attacking")]
        public Vector3 PullbackVector = new Vector3(0.0f,-0.2f,0.0f);

        /// <summary>
        /// GetAttackAnimationSpec uses the spec with the highest threshold that the attack power
        /// still meets.
        /// </summary>
        [Tooltip("Minimum damage before displaying this animation spec")]
        public int MinDamageThreshold;

        [Tooltip("Time handle the attack impact defending")]
        public float DefendHandleImpactPauseTime;

        public FxRoot AttackCreatureFx;
        public FxRoot AttackCreatureUnwindFx;
        public FxRoot AttackCreatureContactFx;
        public FxRoot CreatureDefendFx;
        public FxRoot CreatureDefendUnwindFx;
        public FxRoot AttackPlayerFx;
        public FxRoot AttackPlayerUnwindFx;
        public FxRoot AttackPlayerContactFx;
        public FxRoot AttackCreatureOverrunFx;

        /// <summary>
        /// Same sum as GetAttackCreatureTime; with the defaults it is 0.16 + 0.09 + 0.02 = 0.27.
        /// </summary>
        public float TotalTime
        {
            get
            {
                return AttackWindUpTime + AttackStrikeTime + AttackReleaseTime;
            }
        }
    }

    public class Combat
    {
        #region Shared methods

        /// <summary>
        /// The three creature-attack phases summed give the end time of the last keyframe built in
        /// BeginAttackCreature, so this is the full attack duration.
        /// </summary>
        public static float GetAttackCreatureTime(int animationAttackPower)
        {
            var spec = Combat.GetAttackAnimationSpec(animationAttackPower);
            return spec.AttackWindUpTime + spec.AttackStrikeTime + spec.AttackReleaseTime;
        }

        /// <summary>
        /// The defender shares the attacker's duration; BeginDefend ends its last keyframe at
        /// exactly this time.
        /// </summary>
        public static float GetDefendCreatureTime(int animationAttackPower)
        {
            return Combat.GetAttackCreatureTime(animationAttackPower);
        }

        /// <summary>
        /// Sums the four player-attack phases; with the defaults 0.26 + 0.04 + 0.02 + 0.04 = 0.36.
        /// </summary>
        public static float GetAttackPlayerTime(int animationAttackPower)
        {
            var spec = Combat.GetAttackAnimationSpec(animationAttackPower);
            return spec.AttackPlayerWindUpTime + spec.AttackPlayerStrikeLaneTime + spec.AttackPlayerStrikeTime + spec.AttackPlayerReleaseTime;
        }

        #endregion // Shared

        #region Attack and Defend

        /// <summary>
        /// Starts from the base spec for the player count, then walks a copy of the spec list
        /// sorted by ascending threshold; every non-null spec whose threshold is at most the attack
        /// replaces the result, so the last match wins. With thresholds 0, 3 and 6 an attack of 5
        /// picks the 3 spec, and an attack below every threshold keeps the base spec.
        /// </summary>
        public static AttackAnimationSpec GetAttackAnimationSpec(int attack)
        {
            var uiData = GlobalSingleton<GameDatabase>.Instance.uiData;
            bool isFourPlayer = SceneSingleton<GameController>.Instance.IsFourPlayer;
            AttackAnimationSpec result = isFourPlayer ? uiData.CombatAnimationBase2v2 : uiData.CombatAnimationBase;
            XDebug.Verify(result != null);
            if (uiData.CombatAttackSpecs != null)
            {
                // Sorting a copy leaves the list stored in the database in its own order.
                List<AttackAnimationSpec> copyAttackSpecs = new List<AttackAnimationSpec>();
                copyAttackSpecs.AddRange(isFourPlayer ? uiData.CombatAttackSpecs2v2 : uiData.CombatAttackSpecs);
                // List.Sort is not stable, so among specs with equal thresholds which one ends up
                // last is not fixed.
                copyAttackSpecs.Sort((AttackAnimationSpec a, AttackAnimationSpec b) => a.MinDamageThreshold - b.MinDamageThreshold);
                foreach (AttackAnimationSpec spec in copyAttackSpecs)
                {
                    if (XDebug.Verify(spec != null))
                    {
                        if (attack >= spec.MinDamageThreshold)
                        {
                            result = spec;
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Orders two specs by ascending MinDamageThreshold, the same comparison as the lambda
        /// above.
        /// </summary>
        private static int AttackAnimationSpec(AttackAnimationSpec a, AttackAnimationSpec b)
        {
            return a.MinDamageThreshold - b.MinDamageThreshold;
        }

        #endregion // Attack and Defend


        /// <summary>
        /// Power is attack plus the cached Slayer value, plus the Focused value only when the
        /// creature sits in the attacked lane. Attack 4, Slayer 2, Focused 1 gives 7 in that lane
        /// and 6 elsewhere.
        /// </summary>
        static int GetAttackerAnimationPower(Creature creature, int attackedLane)
        {

            int focus = 0;
            if (creature.Lane == attackedLane)
            {
                focus = creature.GetCachedValue(CardEffect.EffectCache.Focused);
            }
            return creature.Attack + creature.GetCachedValue(CardEffect.EffectCache.Slayer) + focus;
        }

        /// <summary>
        /// Same calculation for SCreature; the result is what callers pass as animationAttackPower.
        /// </summary>
        static public int GetAttackerAnimationPower(SCreature creature, int attackedLane)
        {

            int focus = 0;
            if (creature.Lane == attackedLane)
            {
                focus = creature.GetCachedValue(CardEffect.EffectCache.Focused);
            }
            return creature.Attack + creature.GetCachedValue(CardEffect.EffectCache.Slayer) + focus;
        }

        /// <summary>
        /// Moves the attacker through four keyframes: pull back, pass the defending lane's creature
        /// slot, strike the player target, then hold there until release ends. Returns the time
        /// reported by the attacker, or, when the attacker is not valid or the defender is null,
        /// the wind-up plus lane-strike time without animating.
        /// </summary>
        static public float BeginAttackPlayer(Creature attacker, Player defender, int animationAttackPower, int lane)
        {

            float attackTime = 0f;

            var animSpec = Combat.GetAttackAnimationSpec(animationAttackPower);

            if (Creature.IsValid(attacker) && XDebug.Verify(defender != null))
            {
                attacker.SetIsPendingAttack(false);

                // Pull the creature into position
                attacker.lane.GetCreaturePosition(out Vector3 attackerStartPos, out Quaternion attackerStartRot, out Vector3 attackerScale, attacker.GetLaneLine());
                // Replaces the rotation returned above with the lane's own facing, which the
                // attack rotation is built on.
                attackerStartRot = Quaternion.LookRotation(attacker.lane.transform.forward, attacker.lane.transform.up);

                var playerTarget = defender.Team.Lanes.Get(lane);
                playerTarget.GetCreaturePosition(out Vector3 creatureStartPos, out Quaternion creatureStartRot, out Vector3 creatureScale, 1);

                Vector3 offsetAttackerStart = creatureStartPos - attackerStartPos;

                float windUpEnd = animSpec.AttackPlayerWindUpTime;
                // Turns toward that waypoint relative to the lane facing, and this rotation also
                // orients the pullback.
                Quaternion attackRotEnd = Quaternion.LookRotation(offsetAttackerStart, Vector3.up) * attackerStartRot;

                Vector3 attackWindupPos = attackerStartPos + attackRotEnd * animSpec.PullbackVector;

                float laneStrikeEnd = windUpEnd + animSpec.AttackPlayerStrikeLaneTime;
                float attackStrikeEnd = laneStrikeEnd + animSpec.AttackPlayerStrikeTime;

                Quaternion attackerLaneRot = playerTarget.PlayerAttackTarget.rotation;

                // The blend fraction is lane time over lane plus strike time; with the defaults
                // 0.04 / 0.06 ≈ 0.67, so the attacker has turned two thirds of the way to the
                // target rotation at the waypoint.
                Quaternion attackerLaneRotStrikeInterp = Quaternion.Slerp(attackRotEnd, attackerLaneRot, (laneStrikeEnd - windUpEnd) / (attackStrikeEnd - windUpEnd));

                float attackReleaseEnd = attackStrikeEnd + animSpec.AttackPlayerReleaseTime;

                // The last two nodes share a position, so the attacker stays at the target for the
                // release phase.
                AnimPath.Node[] nodes = new AnimPath.Node[]
                {
                    new AnimPath.Node(attackWindupPos, attackRotEnd, attackerScale, windUpEnd),
                    new AnimPath.Node(creatureStartPos, attackerLaneRotStrikeInterp, attackerScale, laneStrikeEnd),
                    new AnimPath.Node(playerTarget.PlayerAttackTarget.position, attackerLaneRot, attackerScale, attackStrikeEnd),
                    new AnimPath.Node(playerTarget.PlayerAttackTarget.position, attackerLaneRot, attackerScale, attackReleaseEnd)
                };

                {
                    // The returned duration comes from the creature, not from summing the spec.
                    float time = attacker.BeginAttackAnimation(nodes);
                    attackTime = time;

                    attacker.PlayFxFromPrefab(animSpec.AttackPlayerFx, defender, 0);

                    var fxImpact = animSpec.AttackPlayerContactFx;
                    if (fxImpact != null)
                    {
                        var attackFx = FxRoot.CreateFromPrefab(fxImpact, null);
                        var target = new FxEntity(defender.PlayerIdx, playerTarget.PlayerAttackTarget);
                        var fxParams = new FxParams(null, target);
                        // Queued with attackStrikeEnd, the end time of the keyframe that reaches
                        // the player target.
                        SceneSingleton<GameController>.Instance.EnqueueCombatFx(attackStrikeEnd, attackFx, fxParams);
                    }

                    TutorialController.OnAttack(attacker, defender);
                    SceneSingleton<GameController>.Instance.Hints.OnAttack(attacker, defender);

                }
            }
            else
            {
                // Without animating, only wind-up and lane-strike time is reported, not the full
                // player-attack time.
                attackTime += animSpec.AttackPlayerWindUpTime + animSpec.AttackPlayerStrikeLaneTime;
            }

            return attackTime;
        }

        /// <summary>
        /// Only null attacker and defender are rejected here, not invalid ones; either null returns
        /// 0 with nothing played.
        /// </summary>
        static public float BeginAttackCreature(Creature attacker, Creature defender, int attackerLaneIdx, int defenderLaneIdx, int animationAttackPower, bool isDealingOverrunDamage)
        {
            float attackTime = 0f;

            if (XDebug.Verify(attacker != null) && XDebug.Verify(defender != null))
            {
                attacker.SetIsPendingAttack(false);
                var contact = new Combat.CreatureAttackCreatureContact();
                // Works out wind-up, stop and contact positions before the spec's timings are
                // applied.
                contact.Calculate(attacker, defender, attackerLaneIdx, defenderLaneIdx, animationAttackPower); 

                // Pull the creature into position
                var animSpec = Combat.GetAttackAnimationSpec(animationAttackPower);

                float windUpEnd = animSpec.AttackWindUpTime;
                float attackStrikeEnd = windUpEnd + animSpec.AttackStrikeTime;
                float attackReleaseEnd = attackStrikeEnd + animSpec.AttackReleaseTime;

                // Wind up, move to the stop point by strike end, then hold there through release.
                AnimPath.Node[] nodes = new AnimPath.Node[]
                {
                        new AnimPath.Node(contact.AttackerWindUpPosition, contact.AttackerRotation, contact.AttackerScale, windUpEnd),
                        new AnimPath.Node(contact.AttackerPosition, contact.AttackerRotation, contact.AttackerScale, attackStrikeEnd),
                        new AnimPath.Node(contact.AttackerPosition, contact.AttackerRotation, contact.AttackerScale, attackReleaseEnd),
                };

                {
                    float time = attacker.BeginAttackAnimation(nodes);
                    attackTime = time;

                    attacker.PlayFxFromPrefab(animSpec.AttackCreatureFx, defender, 0);

                    var attackContactFx = animSpec.AttackCreatureContactFx;
                    if (attackContactFx != null)
                    {
                        var attackFx = FxRoot.CreateFromPrefab(attackContactFx, null);
                        var target = new FxEntity(defender.PlayerIdx, contact.ContactPoint, Vector3.zero, Vector3.one);

                        var fxParams = new FxParams(attacker as Entity, target);
                        // Queued for strike end so the contact effect lines up with the attacker
                        // reaching its stop point.
                        SceneSingleton<GameController>.Instance.EnqueueCombatFx(attackStrikeEnd, attackFx, fxParams);
                    }

                    // Overrun effects are added at the same contact point and time, only when
                    // overrun damage is dealt and a prefab is set.
                    if (isDealingOverrunDamage)
                    {
                        var overrunFx = animSpec.AttackCreatureOverrunFx;
                        if (overrunFx != null)
                        {
                            var overrunAttackFx = FxRoot.CreateFromPrefab(overrunFx, null);
                            var overrunTarget = new FxEntity(defender.PlayerIdx, contact.ContactPoint, Vector3.zero, Vector3.one);
                            var overrunParams = new FxParams(attacker as Entity, overrunTarget);
                            SceneSingleton<GameController>.Instance.EnqueueCombatFx(attackStrikeEnd, overrunAttackFx, overrunParams);
                        }
                    }

                    TutorialController.OnAttack(attacker, defender);
                    SceneSingleton<GameController>.Instance.Hints.OnAttack(attacker, defender);
                }
            }

            return attackTime;
        }

        /// <summary>
        /// Returns 0 without animating when either creature or its controller is null; otherwise
        /// returns the full creature-attack time.
        /// </summary>
        static public float BeginDefend(Creature defender, Creature attacker, int defenderLaneIdx, int attackerLaneIdx, int animationAttackPower)
        {
            if (XDebug.Verify(defender != null) == false ||
               XDebug.Verify(attacker != null) == false)
            {
                return 0;
            }

            if (XDebug.Verify(defender.Controller != null) == false ||
               XDebug.Verify(attacker.Controller != null) == false)
            {
                return 0;
            }

            var animSpec = Combat.GetAttackAnimationSpec(animationAttackPower);

            Lane attackerLane = attacker.Controller.GetLaneByIndex(attackerLaneIdx);
            Lane defenderLane = defender.Controller.GetLaneByIndex(defenderLaneIdx);
            Vector3 attackerCreaturePos = attackerLane.GetCreaturePosition(attacker.GetLaneLine());
            Vector3 defenderCreaturePos = defenderLane.GetCreaturePosition(defender.GetLaneLine());

            // Built from the attacker's lane facing, the same base Calculate uses, so attacker and
            // defender end up facing each other.
            Quaternion defenderRot = Quaternion.LookRotation(attackerLane.transform.forward, attackerLane.transform.up);
            Quaternion defendRotWindEnd = Quaternion.LookRotation(attackerCreaturePos - defenderCreaturePos, Vector3.up) * defenderRot;

            var creatureAttackTime = GetAttackCreatureTime(animationAttackPower);
            float windUpEnd = animSpec.DefendWindUpTime;

            // Limits the wind-up end to the total attack time so the keyframes stay in time order;
            // a total of 0.1 against a 0.15 wind-up puts both nodes at 0.1.
            if(creatureAttackTime < animSpec.DefendWindUpTime)
            {
                XDebug.LogWarning("GameDatabase.AttackAnimationSpec AttackWindUpTime: {0} {1} {2} total time {3} is less than the defender wind up time: {4}. Defender wind up time should be less.",
                    animSpec.AttackWindUpTime, animSpec.AttackStrikeTime, animSpec.AttackReleaseTime, creatureAttackTime, animSpec.DefendWindUpTime);

                windUpEnd = creatureAttackTime;
            }

            // The defender keeps its lane position and only turns, holding the turned rotation
            // until the attack ends.
            AnimPath.Node[] defendNodes = new AnimPath.Node[]
            {
                new AnimPath.Node(defenderCreaturePos,  defendRotWindEnd, windUpEnd),
                new AnimPath.Node(defenderCreaturePos,  defendRotWindEnd, creatureAttackTime),
            };

            defender.DefendAnimation(defendNodes, animationAttackPower);

            return creatureAttackTime;
        }

        /// <summary>
        /// If Calculate returns early, every field keeps its zero default, including an all-zero
        /// rotation.
        /// </summary>
        public struct CreatureAttackCreatureContact
        {
            public Vector3 AttackerWindUpPosition;
            public Vector3 AttackerPosition;
            public Quaternion AttackerRotation;
            public Vector3 AttackerScale;
            public Vector3 ContactPoint;
            public Vector3 DefenderPosition;

            public void Calculate(Creature attacker, Creature defender, int attackerLaneIdx, int defenderLaneIdx, int animationAttackPower)
            {
                if (XDebug.Verify(attacker != null) == false ||
                    XDebug.Verify(defender != null) == false)
                {
                    return;
                }
                if (XDebug.Verify(attacker.Controller != null) == false ||
                    XDebug.Verify(defender.Controller != null) == false)
                {
                    return;
                }
                // Pull the creature into position
                var animSpec = Combat.GetAttackAnimationSpec(animationAttackPower);

                Lane attackerLane = attacker.Controller.GetLaneByIndex(attackerLaneIdx);
                Lane defenderLane = defender.Controller.GetLaneByIndex(defenderLaneIdx);
                // AttackerScale is filled directly from the lane and used unchanged in all three
                // attack keyframes.
                attackerLane.GetCreaturePosition(out Vector3 attackerCreaturePos, out Quaternion attackerStartRot, out AttackerScale, attacker.GetLaneLine());
                Quaternion defenderRot = Quaternion.LookRotation(attackerLane.transform.forward, attackerLane.transform.up);
                defenderLane.GetCreaturePosition(out DefenderPosition, out Quaternion FightingRotStart, out Vector3 FightingRotScale, defender.GetLaneLine());

                var diffDefenderAttacker = attackerCreaturePos - DefenderPosition;
                var diffAttackerDefender = DefenderPosition - attackerCreaturePos;

                // A ray from the defender toward the attacker; Ray normalizes its direction, so
                // GetPoint distances are in world units.
                Ray rayAttacker = new Ray(DefenderPosition, diffDefenderAttacker);

                // The attacker stops at the sum of both TokenNose values from the defender: noses
                // of 0.5 and 0.4 stop it 0.9 away.
                AttackerPosition = rayAttacker.GetPoint(attacker.TokenNose + defender.TokenNose);

                AttackerRotation = Quaternion.LookRotation(diffAttackerDefender, Vector3.up) * defenderRot;

                // The wind-up point is offset from the attacker's lane position, not from the stop
                // point.
                AttackerWindUpPosition = attackerCreaturePos + AttackerRotation * animSpec.PullbackVector;

                // Contact sits at the defender's nose distance, 0.4 in the example, between
                // defender and stop point.
                ContactPoint = rayAttacker.GetPoint(defender.TokenNose);
            }
        }
    }

    /// <summary>
    /// Fields marked NonSerialized are skipped by serialization, so they hold only run-time values.
    /// </summary>
    public class CombatSceneParameters : GlobalSingleton<CombatSceneParameters>
    {
        public int PlayerIndex;

        private GameSetup gameSetup;

        [NonSerialized]
        private SGame sgame;

        [NonSerialized]
        private GameHistory history;

        [NonSerialized]
        public ReplayType ReplayType;

        [NonSerialized]
        public ReplaySpeed ReplaySpeed;

        [NonSerialized]
        public int TargetGameActionIndex;

        [NonSerialized]
        public int ReplayToTurn;

        [NonSerialized]
        public bool IgnoreChecksums;

        [NonSerialized]
        public float PlayerDisconnectedGracePeriodRemaining;

        [NonSerialized]
        public float PlayerEndTurnBonusTime;

        [NonSerialized]
        public long ResumeTurnTimeOffset;

        [NonSerialized]
        public TimeSpan ResumeDisconnectedEndTurnPauseTime;

        [NonSerialized]
        public TimeSpan ResumeEndTurnPauseTime;

        public GameSetup GameSetup
        {
            get
            {
                return gameSetup;
            }

            // A non-null setup gets Init called and its filename set on every assignment; null
            // just clears the field.
            set
            {
                gameSetup = value;
                if(gameSetup != null)
                {
                    gameSetup.Init();
                    gameSetup.filename = "GameSetup";
                }
            }
        }

        public SGame SGame
        {
            get { return sgame; }
            set { sgame = value; }
        }

        public GameHistory History
        {
            get { return history; }
            set { history = value; }
        }

        public string ReloadState
        {
            get;
            set;
        }

        public bool IsStoryModeMissionRetry;
    };
}
