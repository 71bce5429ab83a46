/*
 * Places a card beside a world-space target and works out where its tooltip panel should go, in
 * the local coordinates of the tooltip manager's canvas content rect. PositionCard tries the card
 * on the target's right and then on its left, projecting card corners into canvas space each time.
 * It then falls back to arrangements that put the tooltip between the card and the target, above
 * or below the target, or aligned to the target's edge. The IPosition passed in is moved as a side
 * effect, so whichever branch returns must leave it at the matching side. The tooltip manager
 * scene singleton and the main camera must exist.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Determines where a card and its tooltip gets placed in relation to a world-based creature.
    /// </summary>
    public static class CardPositioning
    {
        public static CardTooltipPosition PositionCard( 
            GameObject go, 
            CardData carddata, 
            SAbilities abilities, 
            int energy, 
            int owner, 
            bool isEditor, 
            bool fullZoom, 
            Vector3 target, 
            Vector3 targetSizeHalf,
            IPosition cardPosition,
            Vector2 cardSize,
            Func<CardTooltipCollection, bool> customTooltipFunc,
            CardPositioningParams posParams = null
            )
        {
            // A null argument falls back to a fresh default parameter set, so callers such as
            // PositionCreatureActionMenuCardAndTooltipsNew can omit it.
            if(posParams == null) { posParams = new CardPositioningParams(); }
            var canvasTR = Vector2.zero;
            var canvasBL = Vector2.zero;
            // Returns null when the tooltip manager is not instantiated or cannot report canvas
            // bounds; canvasTR and canvasBL are the canvas corners in the same local space as the
            // projected card corners.
            if (!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated && 
                SceneSingleton<TooltipManager<UITooltip>>.Instance.GetCanvasCoordinates(out canvasTR, out canvasBL, out float canvasWidth, out float canvasHeight))) {
                return null;
            }
            Vector2 tooltipSize = Vector2.zero;
            // With no tooltips these defaults stay in force: zero tooltip size, no horizontal gap,
            // and card scale 1.
            float tooltipWidth = 0f, cardScale = 1f, tooltipDx = 0f;

            bool hasTooltips = CardTooltipCollection.HasTooltips(go, carddata, abilities, energy, isEditor, customTooltipFunc);
            if (hasTooltips) {
                CardTooltipCollection.ComputeExtents(carddata, abilities, energy, owner, isEditor, fullZoom, customTooltipFunc, out tooltipSize, out tooltipWidth, out cardScale, out tooltipDx);
            }
            var canvas = SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCanvas; 
            var canvasRect = SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCanvasContent;

            // theory:
            //  position the card
            //  this means that we now know the four corners of the card
            //  position the tooltip initially to the right, above, if too large, to the left, if too large, below.
            positionCard(target, targetSizeHalf, cardPosition, cardSize, 1f, posParams);
            getCardCorners(carddata, cardPosition.Transform, out Vector2 TR, out Vector2 BL);
            Vector3 originalPosition = cardPosition.Position;

            // Set when the card's top-right x lies past the canvas right edge, so the branch below
            // runs only when neither the card nor its tooltip crosses that edge.
            var rightFits = TR.x > canvasTR.x;
            var tooltipRightFits = false;
            if(hasTooltips)
            {
                // The tooltip sits to the card's right after a gap of tooltipDx, so its right edge
                // is TR.x + tooltipDx + tooltipSize.x.
                tooltipRightFits = TR.x + tooltipDx + tooltipSize.x > canvasTR.x;
            }

            // card and its tooltip are over to the right
            if(!rightFits && !tooltipRightFits)
            {
                // Tooltip centre x is the card's right edge plus the gap plus half the width, e.g.
                // TR.x 200, gap 10, width 300 gives 360.
                var tooltipPosX = TR.x + tooltipDx + tooltipSize.x / 2;
                var tooltipPosY = getPosY(TR, BL, canvasTR, canvasBL, tooltipSize.y);
                // Without tooltips the card keeps its right-hand placement and the result is null.
                if(!hasTooltips) {  return null; }
                return new CardTooltipPosition(new Vector2( tooltipPosX, tooltipPosY ), tooltipWidth, cardScale);
            }
            // otherwise, card is to the left

            positionCard(target, targetSizeHalf, cardPosition, cardSize, -1f, posParams);
            // The second positionCard call has moved the card to the target's left; TLeft and
            // BLeft are its new corners, and leftPosition stores the position for later branches.
            getCardCorners(carddata, cardPosition.Transform, out Vector2 TLeft, out Vector2 BLeft);
            Vector3 leftPosition = cardPosition.Position;

            // Set when the card's left edge lies past the canvas left edge, mirroring the
            // right-side check.
            var leftFits = BLeft.x < canvasBL.x;
            var tooltipLeftFits = false;
            if (hasTooltips) {
                tooltipLeftFits = BLeft.x - tooltipDx - tooltipSize.x  < canvasBL.x;
            }
            // card and tooltip are over to the left    
            if(!leftFits && !tooltipLeftFits) {
                // Tooltip centre x mirrors the right-side case: card left edge minus the gap minus
                // half the width.
                var tooltipPosX = BLeft.x - tooltipDx - tooltipSize.x / 2;
                var tooltipPosY = getPosY(TLeft, BLeft, canvasTR, canvasBL, tooltipSize.y);
                if (!hasTooltips) {  return null; }
                return new CardTooltipPosition(new Vector2(tooltipPosX, tooltipPosY), tooltipWidth, cardScale);
            }
            // this next hunk is about having the card on the outside, and the tooltip on the inside.
            if (!XDebug.Verify(!rightFits || !leftFits) && !XDebug.Verify(hasTooltips)) {
                // A case without tooltips reaches this point only when the card crosses both
                // edges, because every no-tooltip case with a free side has already returned; with
                // tooltips this check never returns.
                XDebug.LogWarning("CardPositioning: fits neither");
                return null;
            }

            // TTarget and BTarget bound the target box in canvas space; they keep the tooltip from
            // overlapping the target vertically.
            if (!getTargetCorners(target, targetSizeHalf, out Vector2 TTarget, out Vector2 BTarget)) { return null; }

            // Card card and tooltip fit on left or right
            if (!rightFits && TR.y - tooltipSize.y  - tooltipDx >= TTarget.y) {
                // Card on the right, tooltip on the card's inner side over the target. This is
                // allowed only if the tooltip's bottom (card top minus height minus tooltipDx, the
                // gap reused vertically) stays at or above the target's top. Restoring
                // originalPosition undoes the left move made by the second positionCard call.
                cardPosition.Position = originalPosition;
                var tooltipPosX = BL.x - tooltipDx - tooltipSize.x / 2;
                var tooltipPosY = getPosY(TR, BL, canvasTR, canvasBL, tooltipSize.y);
                return new CardTooltipPosition(new Vector2(tooltipPosX, tooltipPosY), tooltipWidth, cardScale);
            }
            if(!leftFits && TLeft.y - tooltipSize.y - tooltipDx >= TTarget.y) {
                XDebug.Log("CardPositioning: fits card left with tooltip right");
                // Mirror of the previous case: card on the left, tooltip on its inner side, with
                // the same vertical clearance test against the target top.
                cardPosition.Position = leftPosition;
                var tooltipPosX = TLeft.x + tooltipDx + tooltipSize.x / 2;
                var tooltipPosY =  getPosY(TLeft, BLeft, canvasTR, canvasBL, tooltipSize.y);
                return new CardTooltipPosition(new Vector2(tooltipPosX, tooltipPosY), tooltipWidth, cardScale);
            }

            // With vertical nudging enabled, the tooltip keeps the card's inner side but is moved
            // clear of the target box: above it if it fits under the canvas top, otherwise below
            // it.
            if(posParams.AllowNudgeY  && !rightFits)
            {
                // The tooltip bottom sits one gap above the target top, e.g. TTarget.y 50, gap 10,
                // height 200 gives centre y 160 and bottom 60.
                if (TTarget.y + tooltipDx + tooltipSize.y <= canvasTR.y) {
                    cardPosition.Position = originalPosition;
                    var tooltipPosX = BL.x - tooltipDx - tooltipSize.x / 2;
                    var tooltipPosY = TTarget.y + tooltipDx + tooltipSize.y / 2;
                    return new CardTooltipPosition(new Vector2(tooltipPosX, tooltipPosY), tooltipWidth, cardScale);
                }
                // The tooltip top sits one gap below the target bottom, provided its bottom stays
                // above the canvas bottom.
                if (BTarget.y - tooltipDx - tooltipSize.y >= canvasBL.y) {
                    cardPosition.Position = originalPosition;
                    var tooltipPosX = BL.x - tooltipDx - tooltipSize.x / 2;
                    var tooltipPosY = BTarget.y - tooltipDx - tooltipSize.y / 2;
                    return new CardTooltipPosition(new Vector2(tooltipPosX, tooltipPosY), tooltipWidth, cardScale);
                }
            } else if (posParams.AllowNudgeY) {
                if (TTarget.y + tooltipDx + tooltipSize.y <= canvasTR.y) {
                    // Reached when the right-side card crosses the canvas edge, so the card goes
                    // on the left and the tooltip goes on its right, above or below the target.
                    cardPosition.Position = leftPosition;
                    var tooltipPosX = TLeft.x + tooltipDx + tooltipSize.x / 2;
                    var tooltipPosY = TTarget.y + tooltipDx + tooltipSize.y / 2;
                    return new CardTooltipPosition(new Vector2(tooltipPosX, tooltipPosY), tooltipWidth, cardScale);
                }
                if (BTarget.y - tooltipDx - tooltipSize.y >= canvasBL.y) {
                    cardPosition.Position = leftPosition;
                    var tooltipPosX = TLeft.x + tooltipDx + tooltipSize.x / 2;
                    var tooltipPosY = BTarget.y - tooltipDx - tooltipSize.y / 2;
                    return new CardTooltipPosition(new Vector2(tooltipPosX, tooltipPosY), tooltipWidth, cardScale);
                }
            }
            // Having all else failed in the edges, go for the target-based positions.
            
            if(!rightFits)
            {
                // put the card to the right, and left-align the tooltip leftside with the target.
                if (BTarget.x - tooltipDx - tooltipSize.x >= canvasBL.x)
                {
                    // The tooltip's right edge is aligned one gap left of the target's left edge,
                    // with vertical placement still taken from the right-side card.
                    cardPosition.Position = originalPosition;
                    var tooltipPosX = BTarget.x - tooltipDx - tooltipSize.x / 2;
                    var tooltipPosY = getPosY(TR, BL, canvasTR, canvasBL, tooltipSize.y);
                    return new CardTooltipPosition(new Vector2(tooltipPosX, tooltipPosY), tooltipWidth, cardScale);
                }
            }
            else if(TTarget.x + tooltipDx + tooltipSize.x <= canvasTR.x)
            {
                // Card on the left, tooltip placed one gap right of the target's right edge, when
                // that keeps it inside the canvas right edge.
                cardPosition.Position = leftPosition;
                var tooltipPosX = TTarget.x + tooltipDx + tooltipSize.x / 2;
                var tooltipPosY = getPosY(TLeft, BLeft, canvasTR, canvasBL, tooltipSize.y);
                return new CardTooltipPosition(new Vector2(tooltipPosX, tooltipPosY), tooltipWidth, cardScale);
            }
            // The card is left wherever the last positionCard call or branch put it, and no
            // tooltip position is produced.
            XDebug.LogWarning("CardPositioning: unhandled so far");
            return null;
        }

        public static bool PositionCreatureActionMenuCardAndTooltipsNew(Creature creature, Vector3 creaturePadding)
        {
            // Returns false without moving anything when the creature or its card is missing.
            if (!XDebug.Verify(creature != null  &&  creature.card != null))
            {
                return false;
            }

            var cam = Camera.main;
            if (cam == null)
            {
                return false;
            }

            var card = creature.card;
            var creaturePos = creature.transform.position;
            var zOffset = CardTooltipController.CameraZOffset;

            // Scale is reset before positioning because positionCard and GetCardCorners read
            // lossyScale to size the card.
            card.transform.localScale = Vector3.one;
            card.transform.rotation = cam.transform.rotation;

            // The creature and its padding box are projected onto a plane at the camera z offset,
            // so the target is in the same space as the card.
            var tgtPos = cam.ProjectToCameraPlane(creaturePos, zOffset);

            var paddingHalf = creaturePadding * 0.5f;
            var paddingT = cam.ProjectToCameraPlane(creaturePos + paddingHalf, zOffset);
            var paddingB = cam.ProjectToCameraPlane(creaturePos - paddingHalf, zOffset);
            // Half the projected padding extent gives the target half-size; x is raised to at
            // least CardTooltipController.Offset.x so the card clears a narrow creature.
            var tgtHalfSize = (paddingT - paddingB) * 0.5f;
            tgtHalfSize.x = XMath.Max(CardTooltipController.Offset.x, tgtHalfSize.x);

            // The result may be null (no tooltips, or no arrangement found), and it is stored
            // as-is; the method still returns true.
            card.TooltipPosition = PositionCard(
                card.gameObject,
                card.CardData,
                creature.Abilities,
                creature.Energy,
                card.PlayerIdx,
                false, /* isEditor */
                false, /* fullZoom */
                tgtPos,
                tgtHalfSize,
                new CardPosition(card),
                card.Collider.size,
                card.HasOrAddCustomTooltips);

            return true;
        }

        // calculates by subtracting half the tooltip height from the card top.
        // checks for hanging off the bottom
        // then checks for hanging off the top.  top priority is full tooltip works.
        static float getPosY(Vector2 cardTR, Vector2 cardBL, Vector2 canvasTR, Vector2 canvasBL, float tooltipHeight)
        {
            // Clamps a tooltip that would hang below the canvas bottom, e.g. card top 100, height
            // 300, canvas bottom -150: 100 - 300 < -150, so the centre is -150 + 150 = 0.
            if(cardTR.y - tooltipHeight < canvasBL.y) { return canvasBL.y + tooltipHeight/2; }
            // Only the card top is compared with the canvas top; when it is above, the tooltip's
            // top edge is pinned to the canvas top.
            if(cardTR.y > canvasTR.y) { return canvasTR.y - tooltipHeight/2 ; }
            return cardTR.y  -  tooltipHeight / 2;
        }

        /// <summary>
        /// Projects two opposite corners of the target box and rebuilds them with per-axis min and
        /// max, because projection can swap which corner ends up top-right. Returns false, leaving
        /// both at zero, if the manager or a projection is unavailable.
        /// </summary>
        static bool getTargetCorners(Vector3 center, Vector3 halfsize, out Vector2 TR, out Vector2 BL)
        {
            TR = Vector2.zero;
            BL = Vector2.zero;
            if (!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated)) { return false; }
            var camera = SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCamera;
            var canvasRect = SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCanvasContent;

            var worldTR = center + new Vector3(halfsize.x, halfsize.y, halfsize.z);
            var worldBL = center - new Vector3(halfsize.x, halfsize.y, halfsize.z);
            if(!worldToRect(camera, canvasRect, worldTR, out Vector2 resultTR)) { return false; }
            if (!worldToRect(camera, canvasRect, worldBL, out Vector2 resultBL)) { return false; }
            TR = new Vector2(
                      XMath.Max(resultTR.x, resultBL.x),
                      XMath.Max(resultTR.y, resultBL.y)
                );
            BL = new Vector2(
                     XMath.Min(resultTR.x, resultBL.x),
                     XMath.Min(resultTR.y, resultBL.y)
                );

            return true;
        }
        /// <summary>
        /// Returns false if the manager is missing or a projection fails; TR and BL are left at
        /// zero in the first case.
        /// </summary>
        static bool getCardCorners(CardData carddata, Transform cardtransform, out Vector2 TR, out Vector2 BL)
        {
            TR = Vector2.zero;
            BL = Vector2.zero;
            GetCardCorners(
                carddata, 
                cardtransform.position, 
                cardtransform.rotation, 
                cardtransform.lossyScale, 
                out Vector3 worldBL, 
                out Vector3 worldTR);

            if (!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated)) { return false; }
            var camera = SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCamera;
            var canvasRect = SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCanvasContent;
           
            return worldToRect(camera, canvasRect, worldTR, out TR) && worldToRect(camera, canvasRect, worldBL, out BL);
        }
        // canvas rect transform coordinates are centered, and relative to canvas rect transform
        static bool worldToRect(Camera camera, RectTransform parent, Vector3 worldpos, out Vector2 rectpos)
        {
            if(!XDebug.Verify(camera != null && parent != null)) {
                rectpos = Vector2.zero;
                return false;
            }
            var screenpos = camera.WorldToScreenPoint(worldpos);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                screenpos,
                camera,
                out rectpos);
            return true;
        }
        /// <summary>
        /// The camera is only checked for null; the conversion uses the parent's TransformPoint
        /// alone.
        /// </summary>
        static bool rectToWorld(Camera camera, RectTransform parent, Vector2 canvaspos, out Vector3 worldpos)
        {
            if (!XDebug.Verify(camera != null && parent != null)) {
                worldpos = Vector2.zero;
                return false;
            }

            worldpos = parent.TransformPoint(canvaspos);
            return true;
        }

        static void positionCard(
            Vector3 target, 
            Vector3 targetSizeHalf, 
            IPosition cardPosition, 
            Vector2 cardSize, 
            float dxMultiplier, 
            CardPositioningParams posParams)
        {
            // Without a main camera or parameters the card is left where it was.
            var cam = Camera.main;
            if (cam == null) { return; }
            if (!XDebug.Verify(posParams != null)) { return;}
            var dest = target;
            // dxMultiplier picks the side: +1 moves to the target's right edge, -1 to its left,
            // e.g. target x 2, half 0.5, multiplier -1 gives 1.5.
            dest.x += targetSizeHalf.x * (dxMultiplier);
            var v = cam.WorldToViewportPoint(dest);

            // shift the position
            var offset = posParams.TooltipOffset;
            // The offset is applied in viewport space with its x mirrored, so the left placement
            // is a reflection of the right one.
            offset.x *= dxMultiplier;
            var pos = v + offset;

            pos = cam.ViewportToWorldPoint(pos);

            // compute card width offset
            var adjustment = new Vector3(cardSize.x * cardPosition.Transform.lossyScale.x, 0f);
            adjustment *= 0.5f;
            adjustment.x *= dxMultiplier;

            // compute final card position

            var finalPosition = pos + adjustment + new Vector3(0f, 0f, posParams.CardZOffset);
            cardPosition.Position = finalPosition;
            // Clamping runs after the position is assigned, so callers reading Position afterwards
            // get the clamped value.
            ViewportClamp.Vertical(cardPosition, cardSize.y, posParams.ViewportPaddingY);
        }
        public static void GetCardCorners(
            CardData cardData,
            Vector3 cardPos,
            Quaternion cardRot,
            Vector3 cardLossyScale,
            out Vector3 BL,
            out Vector3 UR
            )
        {
            // The corner comes from the game database UI data, with a separate value for path
            // cards; a null cardData uses the regular corner.
            UR =
                (cardData != null && cardData.UsePathCard)
                ? GlobalSingleton<GameDatabase>.Instance.uiData.TooltipPathCardCorner
                : GlobalSingleton<GameDatabase>.Instance.uiData.TooltipCardCorner;

            // BL mirrors UR in x and y but keeps z; both are then scaled, rotated and offset to
            // world space, e.g. UR (1, 1.5, 0) with scale (2, 2, 1) gives local BL (-2, -3, 0).
            BL = new Vector3(UR.x * -1f, UR.y * -1f, UR.z);
            BL.Scale(cardLossyScale);
            BL = cardPos + cardRot * BL;
            UR.Scale(cardLossyScale);
            UR = cardPos + cardRot * UR;
        }
        public static void CreateGameObjectMarker(string name, Vector3 position)
        {
            // Creates a small cube named with an increasing counter so successive markers can be
            // told apart in the scene.
            var obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obj.transform.position = position;
            obj.transform.localScale = Vector3.one * 0.1f;                
            obj.name = string.Format("{0}:{1}", name, MarkerId++);
        }

        public static void CreateGameObjectMarkerScreen(string name, Vector3 position)
        {
            // The screen position's z becomes a depth just beyond the main camera's near clip
            // plane, so ScreenToWorldPoint places the marker right in front of the camera.
            position.z = Camera.main.nearClipPlane + 0.2f;
            CreateGameObjectMarker(name, Camera.main.ScreenToWorldPoint(position));
        }

        /// <summary>
        /// A shared counter for every marker created by either method; it is never reset.
        /// </summary>
        private static int MarkerId;
    }
}
