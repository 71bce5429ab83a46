/*
 * Sets up the pack-opening scene. On Start it initializes the client, configures the top bar and
 * finds the altar if none is assigned. It then builds one stack per booster type in the inventory.
 * CleanupEmptyStacks removes stacks that have run out. The Back button and Escape key leave the
 * scene unless a pack is being opened.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class PackOpeningController : SceneSingleton<PackOpeningController>
    {
        [Header("Timing")]
        public float PackToSocketTimeDragDrop = 0.35f;
        public float PackCardDelayBeforeDeal = 0.4f;
        public float PackCardDelayBetweenDealtCards = 0.15f;
        public float PackCardDealCardSoundOffset = 0.05f;
        /// <summary>Units per second a dealt card travels from the pack to its slot.</summary>
        public float PackCardsTravelSpeed = 1500f;
        public float PackOpenCardScaleStart = 0.2f;
        public float DestroyPackAfterOpenDelay = 1f;
        public float HideDelayBetweenCards = 0.05f;
        public float NextPackDelay = 0.25f;
        /// <summary>Extra wait before the opened cards are handed over (for testing slow replies).</summary>
        public float DebugCardFetchDelay = 0f;

        [Header("Scene")]
        public PackOpenAltar Altar;
        public PackOpeningStack StackPrefab;
        public Transform StacksParent;

        /// <summary>The stack the last pack was taken from; "Next Pack" opens another from it.</summary>
        public PackOpeningStack LastPackOpeningStack { get; set; }

        /// <summary>
        /// Stacks in creation order. Entries may turn null once Unity destroys their objects, and
        /// CleanupEmptyStacks drops those.
        /// </summary>
        private readonly List<PackOpeningStack> stacks = new List<PackOpeningStack>();

        private void Start()
        {
            ClientController.ApplicationInitialize();
            if (TopBar.IsInstantiated)
            {
                TopBar.Init("Title_PackOpening", true, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);
            }
            if (Altar == null)
            {
                Altar = FindObjectOfType<PackOpenAltar>();
            }
            buildStacks();
        }

        private void buildStacks()
        {
            // quantities sums all items of one type, and order keeps the position where each type
            // first appeared, so stacks follow inventory order. Example: items A×2, B×1, A×3 give
            // order [A, B] with A = 5 and B = 1, so two stacks.
            var quantities = new Dictionary<GUID, int>();
            var order = new List<GUID>();
            Inventory inventory = GlobalSingleton<ClientController>.Instance.Inventory;
            if (inventory != null && inventory.Items != null)
            {
                foreach (Item item in inventory.Items)
                {
                    // Null items, non-boosters and items with no quantity left add nothing.
                    if (item == null || !Item.IsBooster(item.ItemTypeGuid) || item.Quantity <= 0)
                    {
                        continue;
                    }
                    int count;
                    if (!quantities.TryGetValue(item.ItemTypeGuid, out count))
                    {
                        order.Add(item.ItemTypeGuid);
                    }
                    // count is 0 for a new type, since TryGetValue sets its out value to the
                    // default on a miss.
                    quantities[item.ItemTypeGuid] = count + item.Quantity;
                }
            }
            // Without StacksParent, the stacks are placed under this object.
            Transform parent = StacksParent != null ? StacksParent : transform;
            foreach (GUID itemType in order)
            {
                PackOpeningStack stack;
                if (StackPrefab != null)
                {
                    stack = Instantiate(StackPrefab, parent, false);
                }
                else
                {
                    GameObject go = new GameObject("PackOpeningStack", typeof(RectTransform));
                    go.transform.SetParent(parent, false);
                    stack = go.AddComponent<PackOpeningStack>();
                }
                stack.Initialize(this, Altar, itemType, quantities[itemType]);
                stacks.Add(stack);
            }
        }

        /// <summary>Removes the stacks whose last pack has been opened.</summary>
        public void CleanupEmptyStacks()
        {
            // Walking backwards lets RemoveAt drop an entry without skipping the next one.
            for (int i = stacks.Count - 1; i >= 0; i--)
            {
                PackOpeningStack stack = stacks[i];
                if (stack == null)
                {
                    stacks.RemoveAt(i);
                    continue;
                }
                // A stack at zero that is still dragging its pack is kept until the drag ends.
                // LastPackOpeningStack is cleared so nothing later reaches for the destroyed
                // stack.
                if (stack.Quantity <= 0 && stack.DraggingPack == null)
                {
                    if (LastPackOpeningStack == stack)
                    {
                        LastPackOpeningStack = null;
                    }
                    stacks.RemoveAt(i);
                    Destroy(stack.gameObject);
                }
            }
        }

        public void OnBackButtonPressed()
        {
            // Leaving mid-open would lose the reveal; the cards are already in the collection.
            if (ModalStates.Instance.IsActive(ModalState.PackOpening))
            {
                return;
            }
            // The reveal and zoom states are cleared before the previous scene is loaded.
            ModalStates.Instance.Clear(ModalState.PackOpenRevealCards);
            ModalStates.Instance.Clear(ModalState.CardZoom);
            GlobalSingleton<ClientController>.Instance.LoadLastScene();
        }

        public void EscapeKeyHandler()
        {
            // Escape goes to ModalStates.TryEscape first. It acts as Back only when TryEscape
            // handles nothing.
            if (ModalStates.TryEscape())
            {
                return;
            }
            OnBackButtonPressed();
        }
    }
}
