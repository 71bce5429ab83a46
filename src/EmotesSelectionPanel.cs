/*
 * Builds a fixed row of eight emote slots from a prefab, the first time Init is called. Each slot
 * receives its index, then a category list shared by all slots, preselected to the category of
 * that slot's current emote. After that, keyboard and controller navigation is linked into a ring
 * that runs through every slot's two dropdowns.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class EmotesSelectionPanel : MonoBehaviour
    {
        public RectTransform Layout;
        public EmoteSlot SlotPrefab;

        public List<EmoteSlot> Slots
        {
            get;
            set;
        }

        public void Init()
        {
            EmotesDatabase emotes = WorldDatabase.Instance.GetEmotes();

            // Slots are created only once; later Init calls do nothing.
            if (this.Slots == null)
            {
                if (XDebug.Verify(emotes != null && emotes.Defaults != null && emotes.Categories != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmotesSelectionPanel.cs", 27))
                {
                    List<Dropdown.OptionData> categories = new List<Dropdown.OptionData>();

                    foreach (string category in emotes.Categories)
                    {
                        categories.Add(new EmoteCategory(category));
                    }

                    this.Slots = new List<EmoteSlot>();

                    if (XDebug.Verify(this.Layout != null && this.SlotPrefab != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmotesSelectionPanel.cs", 38))
                    {
                        // The number of emote slots is fixed at eight.
                        for (int i = 0; i < 8; i++)
                        {
                            EmoteSlot slot = Instantiate(this.SlotPrefab, this.Layout);

                            if (XDebug.Verify(slot != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmotesSelectionPanel.cs", 43))
                            {
                                // Init must come before InitCategory, because the category handler
                                // looks up the setting by the slot's Index.
                                slot.Init(i);

                                // An unknown or unset emote gives -1 here, which InitCategory
                                // turns into the first category.
                                int categoryIndex = EmoteSlot.GetCategoryIndex(EmoteSlot.GetCurrentSetting(i));
                                slot.InitCategory(categories, categoryIndex);

                                this.Slots.Add(slot);
                            }
                        }

                        for(int i = 0; i < this.Slots.Count; i++) 
                        {
                            // Navigation wraps around the ring. With 8 slots, slot 0's previous is
                            // slot 7's item dropdown, and slot 7's next is slot 0's category
                            // dropdown. Using Count keeps the ring closed even if a slot failed to
                            // instantiate.
                            this.Slots[i].SetNavigation(this.Slots[(i + this.Slots.Count - 1) % this.Slots.Count].ItemSelectable, this.Slots[(i + 1) % this.Slots.Count].CategorySelectable);
                        }
                    }
                }
            }
        }
    }
}
