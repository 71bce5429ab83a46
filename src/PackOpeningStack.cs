/*
 * Shows one pile of unopened packs of a single booster type: a count text and one CardPack on top,
 * spawned while packs remain. The top pack's drag and click events are hooked to this stack. A
 * pack leaves through takeTopPack, which unhooks it, lowers Quantity and spawns the next. A drag
 * holds the CardPackDragging modal state from begin to end, which makes every stack refuse to
 * start another. The altar is told when a drag begins and ends.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class PackOpeningStack : MonoBehaviour
    {
        /// <summary>Where the top pack rests.</summary>
        public Transform PackParent;
        public Text QuantityText;

        public GUID ItemTypeGuid { get; private set; }
        /// <summary>Unopened packs left, the one on top included.</summary>
        public int Quantity { get; private set; }
        /// <summary>The pack being dragged towards the altar, while a drag lasts.</summary>
        public CardPack DraggingPack { get; private set; }

        private PackOpeningController controller;
        private PackOpenAltar altar;
        private CardPack topPack;

        public void Initialize(PackOpeningController controller, PackOpenAltar altar, GUID itemTypeGuid, int quantity)
        {
            this.controller = controller;
            this.altar = altar;
            ItemTypeGuid = itemTypeGuid;
            // A negative quantity counts as empty, so no pack is spawned.
            Quantity = Math.Max(0, quantity);
            refresh();
        }

        /// <summary>Sends the top pack to the altar as if it had been dragged and dropped there.</summary>
        public void AutoDragAndOpenPack()
        {
            // While a pack is being opened or its cards are shown, a click or auto-open is
            // ignored.
            if (ModalStates.Instance.IsActive(ModalState.PackOpening) || ModalStates.Instance.IsActive(ModalState.PackOpenRevealCards))
            {
                return;
            }
            CardPack pack = takeTopPack();
            if (pack != null && XDebug.Verify(altar != null))
            {
                altar.AnimatePackToSocketAndOpen(pack, true);
            }
        }

        private CardPack takeTopPack()
        {
            if (Quantity <= 0 || topPack == null)
            {
                return null;
            }
            CardPack pack = topPack;
            // The pack is unhooked first, so its later events no longer drive this stack.
            unhook(pack);
            topPack = null;
            Quantity--;
            if (controller != null)
            {
                // Marks this stack as the source for "Next Pack".
                controller.LastPackOpeningStack = this;
            }
            // Example: with Quantity 3, the taken pack leaves 2 and refresh spawns a new top pack.
            // With Quantity 1 it leaves 0, no pack spawns, and the stack waits for
            // CleanupEmptyStacks.
            refresh();
            return pack;
        }

        private void refresh()
        {
            if (QuantityText != null)
            {
                QuantityText.text = Quantity.ToString();
            }
            // A pack is spawned only when the top is empty, so refresh can run after any change
            // without duplicating packs.
            if (Quantity > 0 && topPack == null)
            {
                topPack = spawnPack();
            }
        }

        private CardPack spawnPack()
        {
            Transform parent = PackParent != null ? PackParent : transform;
            CardPack prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.CardPack;
            CardPack pack;
            if (prefab != null)
            {
                pack = Instantiate(prefab, parent, false);
            }
            else
            {
                // Fallback when the database has no pack prefab: a bare object with an Animator,
                // using its own transform as the card spawn point.
                GameObject go = new GameObject("CardPack", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                go.AddComponent<Animator>();
                pack = go.AddComponent<CardPack>();
                pack.Animator = go.GetComponent<Animator>();
                pack.CardSpawnTarget = go.transform;
            }
            pack.Initialize(ItemTypeGuid);
            pack.OnBeginDragEvent += onBeginDrag;
            pack.OnDragEvent += onDrag;
            pack.OnEndDragEvent += onEndDrag;
            pack.OnPointerClickEvent += onClick;
            return pack;
        }

        private void unhook(CardPack pack)
        {
            pack.OnBeginDragEvent -= onBeginDrag;
            pack.OnDragEvent -= onDrag;
            pack.OnEndDragEvent -= onEndDrag;
            pack.OnPointerClickEvent -= onClick;
        }

        private bool isBusy()
        {
            return ModalStates.Instance.IsActive(ModalState.PackOpening)
                || ModalStates.Instance.IsActive(ModalState.PackOpenRevealCards)
                || ModalStates.Instance.IsActive(ModalState.CardPackDragging);
        }

        private void onBeginDrag(object sender, PointerEventArgs args)
        {
            CardPack pack = sender as CardPack;
            // Only the top pack can be dragged, and only while no other drag, opening or reveal is
            // under way.
            if (pack == null || pack != topPack || isBusy())
            {
                return;
            }
            DraggingPack = pack;
            pack.AnimateDragging(true);
            // ModalStates is shared, so holding this state makes isBusy true for every stack until
            // the drag ends.
            ModalStates.Instance.Set(ModalState.CardPackDragging, this);
            GlobalSingleton<AudioData>.Instance.PackOpeningClickPack?.Play2D();
            if (altar != null)
            {
                altar.OnPackDragBegin();
            }
        }

        private void onDrag(object sender, PointerEventArgs args)
        {
            CardPack pack = sender as CardPack;
            if (pack == null || pack != DraggingPack || args.Data == null)
            {
                return;
            }
            RectTransform parentRect = pack.transform.parent as RectTransform;
            Vector3 world;
            // The pointer's screen position is projected onto the plane of the pack's parent
            // rectangle using the press camera. If the projection fails, the pack stays where it
            // was.
            if (parentRect != null && RectTransformUtility.ScreenPointToWorldPointInRectangle(parentRect, args.Data.position, args.Data.pressEventCamera, out world))
            {
                pack.transform.position = world;
            }
        }

        /// <summary>
        /// The altar's drop handler runs before this; a pack it accepted is marked opened and
        /// leaves the stack, any other goes back on top.
        /// </summary>
        private void onEndDrag(object sender, PointerEventArgs args)
        {
            CardPack pack = sender as CardPack;
            if (pack == null || pack != DraggingPack)
            {
                return;
            }
            DraggingPack = null;
            ModalStates.Instance.Clear(ModalState.CardPackDragging, this);
            if (altar != null)
            {
                altar.OnPackDragEnd();
            }
            if (pack.Opened)
            {
                // A pack that is opened but no longer on top was already taken, so it is not taken
                // twice.
                if (pack == topPack)
                {
                    takeTopPack();
                }
            }
            else
            {
                pack.AnimateDragging(false);
                pack.ThreatenOpen(false);
                // The pack returns to rest at the top of the stack, with no offset or rotation
                // under its parent.
                pack.transform.localPosition = Vector3.zero;
                pack.transform.localRotation = Quaternion.identity;
            }
        }

        private void onClick(object sender, PointerEventArgs args)
        {
            CardPack pack = sender as CardPack;
            // A click during a drag, or one that ends a drag, does not open the pack.
            if (pack == null || pack != topPack || DraggingPack != null || (args.Data != null && args.Data.dragging))
            {
                return;
            }
            AutoDragAndOpenPack();
        }

        private void OnDestroy()
        {
            if (topPack != null)
            {
                unhook(topPack);
            }
            // A stack destroyed mid-drag releases the drag state, which would otherwise keep every
            // stack busy. The IsInstantiated check avoids reaching for ModalStates once it is
            // gone.
            if (DraggingPack != null && ModalStates.IsInstantiated)
            {
                ModalStates.Instance.Clear(ModalState.CardPackDragging, this);
            }
        }
    }
}
