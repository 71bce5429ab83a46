/*
 * Expression nodes that read properties of a game entity produced by a subexpression: player
 * level, lane index and lane entities, the opposing or controlling player, path and power, card
 * data fields, stealth state, zone, and a per-entity key/value store. Each node evaluates its
 * child against the shared SActivationContext, whose sgame resolves teams and players, and maps
 * the result to a long, string, entity or sequence. TriggerFlags names the game events after which
 * the value may change, and TargetFlags the target kinds it depends on; most nodes pass the
 * child's TargetFlags through. Missing or wrongly typed input falls back to a sentinel (0, -1,
 * empty string, null or NullSEntity.Instance), usually after an XDebug check.
 * EvalStoreEntityValueStoreLong is the one node that writes, into the same value store that
 * EvalLoadEntityValueStoreLong reads.
 */
using BrisaTec;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
    [Preserve]
    class EvalPropertyLevel : EvalUnaryBase<ISEntity, long>
    {
        /// <summary>
        /// Re-evaluation is requested on PropertyChanged, because the level belongs to the player's
        /// setup data rather than to board movement.
        /// </summary>
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            // Depends on the same targets as the child expression; this node adds none of its own.
            get { return Subexpression.TargetFlags; }
        }

        /// <summary>
        /// Passes a null subexpression to the base. Evaluate calls Subexpression.Evaluate with no
        /// check, so a subexpression must be present before evaluation.
        /// </summary>
        EvalPropertyLevel() : base(null) { }
        public EvalPropertyLevel(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            // The as-cast turns any non-player entity, and null, into 0 with no warning, unlike
            // the lane reader below, which reports a null entity.
            SPlayer splayer = Subexpression.Evaluate(ref context) as SPlayer;
            return splayer != null ? splayer.SetupData.Level : 0L;
        }
    }

    [Preserve]
    class EvalPropertyLane : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyLane() : base(null) { }
        public EvalPropertyLane(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            ISEntity entity = Subexpression.Evaluate(ref context);
            // XDebug.Verify is used as the branch condition: it reports a failed check and returns
            // the condition, so a null entity falls through to the 0 sentinel.
            if (XDebug.Verify( entity != null ))
                return entity.Lane;

            return 0L; // error
        }
    }
    
    [Preserve]
    class EvalPropertyGetLane : EvalBinOpBase<ISEntity, long, ISEntity> {
        public override TriggerSet TriggerFlags
        {
          get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
          // Only A, the entity whose team is searched, contributes target flags; the lane index
          // from B does not.
          get { return A.TargetFlags; }
        }

        EvalPropertyGetLane() : base(null, null) {}
        public EvalPropertyGetLane( IEval<ISEntity> subexpression0, IEval<long> subexpression1 ) : base( subexpression0, subexpression1 ) { }

        /// <summary>
        /// Resolves the team of A's entity, then returns that team's lane entity at the index from
        /// B. Example: an entity on team 1 and B evaluating to 2 return team 1's lane entity 2,
        /// provided lanes.IsValidIdx(2) holds.
        /// </summary>
        public override ISEntity Evaluate( ref SActivationContext context ) {
            ISEntity sentity = A.Evaluate( ref context );
            if( XDebug.Verify( sentity != null ) ) {
                int teamIndex = sentity.GetTeamIndex( context.sgame );
                STeam steam = context.sgame.GetTeam( teamIndex );
                // B is evaluated only after A yields an entity, and its long is narrowed to int
                // before the range check.
                int lane = (int) B.Evaluate( ref context );
                if( XDebug.Verify( steam != null ) ) {
                    if( XDebug.Verify( steam.lanes.IsValidIdx( lane ) ) ) {
                        return steam.GetLaneEntity(lane);
                    }
                }
            }
            // Every failed check ends here with the shared null-object entity rather than null.
            return NullSEntity.Instance;
        }
    }

    [Preserve]
    class EvalPropertyLaneIid : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            // No triggers and no target flags, so this value is not tied to any event or target
            // kind.
            get { return TriggerSet.None; }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return TargetFlagPreset.None; }
        }

        EvalPropertyLaneIid() : base(null) { }
        public EvalPropertyLaneIid(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Finds the lane entity that sits at the entity's own Lane in its team and returns that
        /// lane entity's Iid value. Four nested checks each fall through to the 0 sentinel.
        /// </summary>
        public override long Evaluate( ref SActivationContext context )
        {
            ISEntity sentity = Subexpression.Evaluate( ref context );
            if( XDebug.Verify( sentity != null ) ) {
                int teamIndex = sentity.GetTeamIndex( context.sgame );
                STeam steam = context.sgame.GetTeam( teamIndex );
                if( XDebug.Verify( steam != null ) ) {
                    if( XDebug.Verify( steam.lanes.IsValidIdx( sentity.Lane ) ) ) {
                        SLaneEntity lane = steam.GetLaneEntity( sentity.Lane );
                        if( XDebug.Verify( lane != null ) ) {
                            return lane.Iid.value;
                        }
                    }
                }
            }

            return 0L; // error
        }
    }

    [Preserve]
    class EvalPropertyOpposingPlayer : EvalUnaryBase<ISEntity, ISEntity>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyOpposingPlayer() : base(null) { }
        public EvalPropertyOpposingPlayer(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override ISEntity Evaluate(ref SActivationContext context)
        {
            ISEntity entity = Subexpression.Evaluate(ref context);
            if (XDebug.Verify(entity != null))
            {
                // Converts the entity to its owning player's index, asks the game for the index
                // opposite it, then fetches that player. Unlike the lane lookups, a null input
                // gives null, not NullSEntity.Instance.
                int oppositePlayerIndex = context.sgame.GetOppositePlayerIndex(entity.GetPlayerIdx(context.sgame));
                return context.sgame.GetPlayer(oppositePlayerIndex);
            }
            return null;
        }
    }

    [Preserve]
    class EvalPropertyHasCreatureInLane : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            // Creature occupancy of a lane changes when creatures move, enter or leave play, so
            // these triggers are listed alongside PropertyChanged.
            get { return new TriggerSet(Trigger.PropertyChanged, Trigger.Move, Trigger.EnterPlay, Trigger.LeavePlay); }
        }
        public override TargetFlagSet TargetFlags
        {
            // Adds the Creature flag to the child's flags, since the result depends on creatures
            // that are not the child's own targets.
            get { return Subexpression.TargetFlags | new TargetFlagSet(TargetFlag.Creature); }
        }

        EvalPropertyHasCreatureInLane() : base(null) { }
        public EvalPropertyHasCreatureInLane(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Answers 1 or 0: whether a creature stands in the lane named by a lane enchantment or a
        /// lane entity.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            ISEntity subexpr = Subexpression.Evaluate(ref context);

            SLaneEnchantment ench;
            // Lane enchantments are tested first, so an entity matching both casts takes this
            // branch. The team comes from the enchantment's owning player, not from a stored team
            // index.
            if( (ench = subexpr as SLaneEnchantment) != null ) {
                SPlayer player = context.sgame.GetPlayer( ench.GetPlayerIdx( context.sgame ) );
                return player.Team.GetCreatureFromLane( ench.Lane ) != null ? 1 : 0;
            }
            else {
                SLaneEntity lane;
                if( (lane = subexpr as SLaneEntity) != null ) {
                    // A lane entity carries its own TeamIndex, so the team is fetched directly.
                    STeam steam = context.sgame.GetTeam( lane.TeamIndex );
                    return steam.GetCreatureFromLane( lane.Lane ) != null ? 1 : 0;
                }
            }
            // The check asserts subexpr == null, so it reports only a non-null entity that is
            // neither lane type; a null child result reaches the 0 return without a report.
            XDebug.Verify(subexpr == null, "Failed to get creature in lane of {0}", subexpr);  // can be null in no_deck_scenario
            return 0; // error
        }
    }
  
    [Preserve]
    class EvalPropertyHasLaneEnchantment : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            // ChangeController is listed because a creature's lane enchantment is looked up
            // through its controlling player's team, which changes when control does.
            get { return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move, Trigger.ChangeController); }
        }
        public override TargetFlagSet TargetFlags
        {
            // Adds LaneEnchantment to the child's target flags, since the answer depends on
            // enchantments that are not the child's own targets.
            get { return Subexpression.TargetFlags | TargetFlag.LaneEnchantment; }
        }

        EvalPropertyHasLaneEnchantment() : base(null) { }
        public EvalPropertyHasLaneEnchantment(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns 1 or 0. A creature is checked against its owner's team at its lane, a lane
        /// enchantment counts as having one, and a lane entity is checked against its own team. Any
        /// other type, or null, gives 0 with no report.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            ISEntity subexpr = Subexpression.Evaluate(ref context);

            SCreature creature;
            if( (creature = subexpr as SCreature) != null ) {
                SPlayer player = context.sgame.GetPlayer( creature.GetPlayerIdx( context.sgame ) );
                return player.Team.GetEnchantmentFromLane( creature.Lane ) != null ? 1 : 0;
            }
            else if( subexpr is SLaneEnchantment ) {
                // A lane enchantment answers 1 without a lookup.
                return 1;
            }
            else {
                SLaneEntity lane;
                if( (lane = subexpr as SLaneEntity) != null ) {
                    STeam steam = context.sgame.GetTeam( lane.TeamIndex );
                    return steam.GetEnchantmentFromLane( lane.Lane ) != null ? 1 : 0;
                }
            }
            return 0; // error
        }
    }

    [Preserve]
    class EvalPropertyLanes : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyLanes() : base(null) { }
        public EvalPropertyLanes(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Non-player input is reported and gives an empty array, so callers can always enumerate
        /// the result.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            SPlayer sPlayer = Subexpression.Evaluate(ref context) as SPlayer;
            if (XDebug.Verify(sPlayer != null))
                return Evaluate(sPlayer);

            return new ISEntity[0]; // error
        }

        /// <summary>
        /// Yields the lane entities between the player's min and max lane indexes, both inclusive.
        /// Example: minLane 2 and maxLane 3 yield lanes 2 and 3. The body runs lazily, so the
        /// indexes and lanes are read when the caller enumerates, not when Evaluate returns.
        /// </summary>
        IEnumerable<ISEntity> Evaluate(SPlayer splayer)
        {
            int minLane, maxLane;
            splayer.GetLaneIndexes(out minLane, out maxLane);
            var team = splayer.Team;
            for (int iLane = minLane; iLane <= maxLane; ++iLane)
                yield return team.lanes.GetLaneEntity(iLane);
        }
    }
    
    [Preserve]
    class EvalPropertyTeamLanes : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyTeamLanes() : base(null) { }
        public EvalPropertyTeamLanes(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            SPlayer sPlayer = Subexpression.Evaluate(ref context) as SPlayer;
            if (XDebug.Verify(sPlayer != null))
                return Evaluate(sPlayer);

            return new ISEntity[0]; // error
        }

        /// <summary>
        /// Unlike the per-player version above, this yields every lane of the team, from 0 to
        /// lanes.Count - 1, read lazily at enumeration time.
        /// </summary>
        IEnumerable<ISEntity> Evaluate(SPlayer splayer)
        {
            var team = splayer.Team;
            SLanes lanes = team.lanes;
            for (int iLane = 0; iLane < lanes.Count; ++iLane)
                yield return lanes.GetLaneEntity(iLane);
        }
    }

    [Preserve]
    class EvalPropertyLaneEnchantment : EvalUnaryBase<ISEntity, ISEntity>
    {
        public override TriggerSet TriggerFlags
        {
            // No triggers and no target flags, so nothing marks this value for re-evaluation when
            // enchantments enter or leave.
            get { return TriggerSet.None; }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return TargetFlagPreset.None; }
        }

        EvalPropertyLaneEnchantment() : base(null) { }
        public EvalPropertyLaneEnchantment(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Maps the child to a lane enchantment. A creature uses its owner's team at the creature's
        /// lane, a lane enchantment returns itself, and a lane entity uses its team at
        /// lane.ISEntity.Lane. The lookups can return null when the lane has no enchantment.
        /// </summary>
        public override ISEntity Evaluate(ref SActivationContext context)
        {
            ISEntity subexpr = Subexpression.Evaluate(ref context);

            SCreature creature;
            if( (creature = subexpr as SCreature) != null ) {
                return context.sgame.GetPlayer( creature.GetPlayerIdx( context.sgame ) ).Team.GetEnchantmentFromLane( creature.Lane );
            }
            else {
                SLaneEnchantment lenchant;
                if( (lenchant = subexpr as SLaneEnchantment) != null ) {
                    return lenchant;
                }
                else {
                    SLaneEntity lane;
                    if( (lane = subexpr as SLaneEntity) != null ) {
                        return context.sgame.GetTeam( lane.TeamIndex ).GetEnchantmentFromLane( lane.ISEntity.Lane );
                    }
                }
            }

            // Reports only a non-null entity of an unhandled type; a null child result returns
            // null without a report.
            XDebug.Verify( subexpr == null, "Failed to get lane enchantment of {0}", subexpr );  // can be null in no_deck_scenario
            return null; // error
        }
    }

    [Preserve]
    class EvalPropertyController : EvalUnaryBase<ISEntity, ISEntity>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyController() : base(null) { }
        public EvalPropertyController(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// A player is its own controller. Any other entity is resolved through its player index.
        /// </summary>
        public override ISEntity Evaluate(ref SActivationContext context)
        {
            ISEntity subexpr = Subexpression.Evaluate(ref context);

            SPlayer splayer;
            if( (splayer = subexpr as SPlayer) != null ) {
                return splayer;
            } else {
                int playerIndex = subexpr.GetPlayerIdx( context.sgame );
                return context.sgame.GetPlayer( playerIndex );
            }
        }
    }

    [Preserve]
    class EvalPropertyOpponent : EvalUnaryBase<ISEntity, ISEntity>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyOpponent() : base(null) { }
        public EvalPropertyOpponent(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// GetOppositePlayer takes the owning player's index directly, where
        /// EvalPropertyOpposingPlayer above goes through GetOppositePlayerIndex and GetPlayer.
        /// </summary>
        public override ISEntity Evaluate(ref SActivationContext context)
        {
            ISEntity subexpr = Subexpression.Evaluate(ref context);
            if (XDebug.Verify(subexpr != null))
                return context.sgame.GetOppositePlayer(subexpr.GetPlayerIdx(context.sgame));

            return null; // error
        }
    }

    [Preserve]
    class EvalPropertyPath : EvalUnaryBase<ISEntity, ISEntity> {
        public override TriggerSet TriggerFlags
        {
            get { return TriggerSet.None; }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyPath() : base(null) { }
        public EvalPropertyPath(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// A player input is used as is; any other entity is replaced by its owning player. If no
        /// player is found, the shared null-object entity is returned in place of the path.
        /// </summary>
        public override ISEntity Evaluate(ref SActivationContext context)
        {
            ISEntity entity = Subexpression.Evaluate(ref context);
            SPlayer player = entity as SPlayer;
            if( player == null )
                player = context.sgame.GetPlayer( entity.GetPlayerIdx( context.sgame ));

            if( player == null )
                return NullSEntity.Instance; // error 

            return player.Path;
        }
    }

    [Preserve]
    class EvalPropertyPower : EvalUnaryBase<ISEntity, ISEntity>
    {
        public override TriggerSet TriggerFlags
        {
            get { return TriggerSet.None; }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyPower() : base(null) { }
        public EvalPropertyPower(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Same player resolution as the path node, returning the player's Power entity instead.
        /// </summary>
        public override ISEntity Evaluate(ref SActivationContext context)
        {
            ISEntity entity = Subexpression.Evaluate(ref context);

            SPlayer player = entity as SPlayer;
            if (player == null)
                player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));

            if (player == null)
                return NullSEntity.Instance; // error 

            return player.Power;
        }
    }
   
    [Preserve]
    class EvalPropertyPlayerIndex : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyPlayerIndex() : base(null) { }
        public EvalPropertyPlayerIndex(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns the owning player's index. A null entity logs a warning and gives 0.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            ISEntity entity = Subexpression.Evaluate(ref context);
            if( entity != null )
                return entity.GetPlayerIdx( context.sgame );

            XDebug.LogWarning( "sentity is null" );

            return 0; // error 
        }
    }
    [Preserve]
    class EvalIsPlayer : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalIsPlayer() : base(null) { }
        public EvalIsPlayer(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// The is test is false for null, so a missing entity reads as 0, not a player.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) {
            return Subexpression.Evaluate( ref context ) is SPlayer ? 1 : 0;
        }
    }

    [Preserve]
    class EvalPropertyCardArt : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            get { return TriggerSet.None; }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyCardArt() : base(null) { }
        public EvalPropertyCardArt(IEval<ISEntity> subexpression ) : base(subexpression) { }

        
        /// <summary>
        /// Card art, display name, guid and equiv readers share one pattern: a null entity or
        /// missing CardData gives the sentinel, otherwise the field is returned, converted to long
        /// where numeric.
        /// </summary>
        public override long Evaluate( ref SActivationContext context ) {
            ISEntity sentity = Subexpression.Evaluate( ref context );

            if( sentity != null ) {
                var cardData = sentity.CardData;
                if( cardData != null ) {
                    return (long)cardData.art.value;
                }
            }

            return 0L; // error
        }
    }
  
    [Preserve]
    class EvalPropertyDisplayName : EvalUnaryBase<ISEntity, string>
    {
    public override TriggerSet TriggerFlags
    {
      get { return TriggerSet.None; }
    }
    public override TargetFlagSet TargetFlags
    {
      get { return Subexpression.TargetFlags; }
    }

    EvalPropertyDisplayName() : base(null) {}
    public EvalPropertyDisplayName( IEval<ISEntity> subexpression ) : base( subexpression ) {}
    
    public override string Evaluate( ref SActivationContext context ) {
      ISEntity sentity = Subexpression.Evaluate( ref context );
      
      if( sentity != null ) {
        var cardData = sentity.CardData;
        if( cardData != null ) {
          return cardData.name;
        }
      }

      // The empty string is the failure value of this string-valued reader.
      return string.Empty; // error
    }
  }

    [Preserve]
    class EvalPropertyGuid : EvalUnaryBase<ISEntity, long>
    {
    public override TriggerSet TriggerFlags
    {
      get { return TriggerSet.None; }
    }
    public override TargetFlagSet TargetFlags
    {
      get { return Subexpression.TargetFlags; }
    }

    EvalPropertyGuid() : base(null) {}
    public EvalPropertyGuid( IEval<ISEntity> subexpression ) : base( subexpression ) {}
    
    public override long Evaluate( ref SActivationContext context ) {
      ISEntity sentity = Subexpression.Evaluate( ref context );
      
      if( sentity != null ) {
        var cardData = sentity.CardData;
        if( cardData != null ) {
          return (long)cardData.guid.value;
        }
      }

      return 0L; // error
    }
  }

    /// <summary>
    /// Filters an entity sequence down to the entities whose card data equiv equals the serialized
    /// Guid.
    /// </summary>
    [Preserve]
    class EvalIsEquivGuid : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
    {
        // Must be serialized like this, because the above class is preserved in WebGL build
        [SerializeToJson] private readonly GUID Guid;

        EvalIsEquivGuid() : base(null) { }
        public EvalIsEquivGuid(IEval<IEnumerable<ISEntity>> subexpression, GUID guid) : base(subexpression) { Guid = guid; }

        /// <summary>
        /// The child sequence is produced at once here, but filtering happens only as the caller
        /// enumerates. Each entity's CardData is read at that point.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(Subexpression.Evaluate(ref context));
        }
        private IEnumerable<ISEntity> InternalEvaluate(IEnumerable<ISEntity> entities)
        {
            foreach (var e in entities)
                if (Guid == e.CardData.equiv)
                    yield return e;
        }
    }

    [Preserve]
    class EvalPropertyEquivGuid : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            get { return TriggerSet.None; }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyEquivGuid() : base(null) { }
        public EvalPropertyEquivGuid(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            ISEntity sentity = Subexpression.Evaluate(ref context);

            if (sentity != null)
            {
                var cardData = sentity.CardData;
                if (cardData != null)
                {
                    return (long)cardData.equiv.value;
                }
            }

            return 0L; // error
        }
    }

    [Preserve]
    class EvalPropertyHasBrokenStealth : EvalUnaryBase<ISEntity, long>
    {
        /// <summary>
        /// BreakStealth is the only trigger, so the value is re-evaluated when stealth is broken
        /// rather than on property changes.
        /// </summary>
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.BreakStealth); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyHasBrokenStealth() : base(null) { }
        public EvalPropertyHasBrokenStealth(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            ISEntity sentity = Subexpression.Evaluate(ref context);
            if (sentity != null)
            {
                // Only creatures carry the broken-stealth flag; any other entity type is logged
                // and gives 0.
                switch (sentity)
                {
                    case SCreature creature:
                        return creature.HasBrokenStealth ? 1 : 0;
                    default:
                        XDebug.LogWarning($"EvalPropertyHasBrokenStealth - Unhandled entity: {sentity}");
                        break;
                }
            }

            return 0L; // error
        }
    }

    [Preserve]
    class EvalPropertyCardType : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyCardType() : base(null) { }
        public EvalPropertyCardType(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            ISEntity sentity = Subexpression.Evaluate(ref context);

            if (sentity != null)
            {
                var cardData = sentity.CardData;
                if (cardData != null)
                {
                    return (long)cardData.type;
                }
            }

            // Failure yields -1 rather than 0, so it cannot be confused with a card type whose
            // value is 0.
            return -1L; // error
        }
    }

    [Preserve]
    class EvalPropertyTargetZone : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalPropertyTargetZone() : base(null) { }
        public EvalPropertyTargetZone(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            ISEntity entity = Subexpression.Evaluate(ref context);
            if (entity != null)
                return (long)entity.Zone;

            return 0L; // error
        }
    }

    [Preserve]
    class EvalLoadEntityValueStoreLong : EvalUnaryBase<ISEntity, long>
    {
        /// <summary>
        /// Key is serialized with the node and names the value store entry to read.
        /// </summary>
        [SerializeToJson] string Key;
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return Subexpression.TargetFlags; }
        }

        EvalLoadEntityValueStoreLong() : base(null) { }
        public EvalLoadEntityValueStoreLong(IEval<ISEntity> subexpression, string key) : base(subexpression)
            { Key = key; }

        /// <summary>
        /// Reads Key from the entity's read-only store view and converts the stored object with
        /// EvalLoadLong.ConvertToLong. A missing key gives 0, the same as a null entity or one
        /// without a store, so callers cannot tell these cases apart.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            if (entity != null)
            {
                if(XDebug.Verify(entity.ImplementsValuesStore, "EvalLoadEntityValueStoreLong() entity doesn't implement value store"))
                {
                    object value;

                    if (!entity.ValueStoreImmutable.TryGetValue(Key, out value))
                        return 0L; // provide 0L if missing entry

                    return EvalLoadLong.ConvertToLong(value);
                }
            }

            return 0L; // error
        }
    }

    [Preserve]
    class EvalStoreEntityValueStoreLong : EvalBinOpBase<ISEntity, long, long>
    {
        /// <summary>
        /// Key is serialized with the node and names the entry that is written. An empty or null
        /// key makes Evaluate refuse to store.
        /// </summary>
        [SerializeToJson] string Key;
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }
        public override TargetFlagSet TargetFlags
        {
            get { return A.TargetFlags; }
        }

        EvalStoreEntityValueStoreLong() : base(null, null) { }
        public EvalStoreEntityValueStoreLong(IEval<ISEntity> subexpression, string key, IEval<long> b) : base(subexpression, b)
            { Key = key; }

        /// <summary>
        /// Writes B's value under Key in A's mutable value store and returns the written value, so
        /// the node can feed a larger expression. Example: B evaluating to 5 stores 5 under Key and
        /// returns 5, and a later load of the same key yields 5.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            // Missing terms or an empty key are rejected before anything is evaluated, so neither
            // A nor B runs.
            if (A == null || B == null || string.IsNullOrEmpty(Key))
            {
                XDebug.LogWarning("EvalStoreEntityValueStoreLong() invalid terms");
                return 0L; // error
            }
            var entity = A.Evaluate(ref context);
            if (entity != null)
            {
                if(XDebug.Verify(entity.ImplementsValuesStore, "EvalStoreEntityValueStoreLong() entity doesn't implement value store"))
                {
                    SValueStore values = entity.ValueStoreMutable;
                    // B is evaluated only after the entity is confirmed to have a store, so B's
                    // side effects do not occur when nothing can be written.
                    long b = B.Evaluate(ref context);
                    values[Key] = b;
                    return b;
                }
            }

            return 0L; // error
        }
    }

}
