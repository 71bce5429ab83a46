/*
 * Drives one emote slot: a category dropdown plus an item dropdown that chooses which emote sits
 * at one position of the player's emote list. Picking a category runs onCategoryChanged, which
 * rebuilds the item list and passes it to InitItem. InitItem then runs onItemChanged, which stores
 * the pick and sends it to the server when it differs from the current setting. The current
 * setting comes from the player's list, or from the database defaults when the player's list has
 * no valid entry. Both init methods detach their change handler while they load options, then call
 * it once themselves and reattach it.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Each instance depends on Index being set through Init before InitCategory runs, because the
    /// category handler reads and writes the setting at that position.
    /// </summary>
    public class EmoteSlot : MonoBehaviour
    {
        public Text Label;
        public ProxyDropdown CategoryDropdown;
        public ProxyDropdownSelectable CategorySelectable;
        public ProxyDropdown ItemDropdown;
        public ProxyDropdownSelectable ItemSelectable;

        /// <summary>
        /// Zero-based position in PlayerData.Emotes; it is also the suffix of the option name sent
        /// to the server.
        /// </summary>
        public int Index
        {
            get;
            set;
        }


        public void Init(int index)
        {
            this.Index = index;

            // The label is one-based, so slot 0 shows "1".
            if (XDebug.Verify(this.Label != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 29))
                this.Label.text = (this.Index + 1).ToString();
        }

        public void InitCategory(List<Dropdown.OptionData> options, int selected)
        {
            if (XDebug.Verify(GlobalSingleton<ClientController>.IsInstantiated && this.CategoryDropdown != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 38))
            {
                // Detaching first means assigning Options and Value cannot reach onCategoryChanged
                // halfway through setup.
                this.CategoryDropdown.SetValueChanged(null);
                this.CategoryDropdown.Options = options;
                // GetCategoryIndex returns -1 when nothing matches, so a negative selection falls
                // back to the first category.
                this.CategoryDropdown.Value = selected < 0 ? 0 : selected;

                // The handler is run explicitly once, with the final value, so the item dropdown
                // is filled even while no listener is attached.
                this.onCategoryChanged(this.CategoryDropdown.Value);

                this.CategoryDropdown.SetValueChanged(this.onCategoryChanged);
            }
        }

        public void InitItem(List<Dropdown.OptionData> options, int selected)
        {
            if (XDebug.Verify(GlobalSingleton<ClientController>.IsInstantiated && this.ItemDropdown != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 51))
            {
                this.ItemDropdown.SetValueChanged(null);
                this.ItemDropdown.Options = options;
                this.ItemDropdown.Value = selected < 0 ? 0 : selected;

                this.onItemChanged(this.ItemDropdown.Value);

                this.ItemDropdown.SetValueChanged(this.onItemChanged);

                // Only an XDropdown exposes the click hook and the per-row toggles that
                // onItemDropdownClick refreshes.
                if (XDebug.Verify(this.ItemDropdown.Instance is XDropdown, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 59) && this.ItemDropdown.Instance is XDropdown xDropdown)
                {
                    xDropdown.OnPointerClickAction = this.onItemDropdownClick;
                }
            }
        }

        public void SetNavigation(Selectable prev, Selectable next)
        {
            if (XDebug.Verify(this.CategoryDropdown != null && this.ItemDropdown != null && this.CategorySelectable != null && this.ItemSelectable != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 69))
            {
                this.CategoryDropdown.NavigationPrevious = prev;
                this.CategoryDropdown.NavigationNext = this.ItemSelectable;
                this.ItemDropdown.NavigationPrevious = this.CategorySelectable;
                this.ItemDropdown.NavigationNext = next;
            }
        }

        public static GUID GetCurrentSetting(int index)
        {
            EmotesDatabase emotes = WorldDatabase.Instance.GetEmotes();
            List<GUID> guids = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.PlayerData != null ? GlobalSingleton<ClientController>.Instance.PlayerData.Emotes : null;
            List<GUID> defaults = emotes.Defaults;
            // A player entry counts only if the list is long enough. For example, with index 3 and
            // two stored emotes the result starts as GUID.Invalid.
            GUID result = guids != null && guids.Count > index ? guids[index] : GUID.Invalid;

            // An Invalid entry, whether missing or stored, falls back to the default at the same
            // index. If neither source has one, Invalid is returned.
            if (result == GUID.Invalid && defaults != null && defaults.Count > index)
            {
                result = defaults[index];
            }

            return result;
        }

        public static int GetCategoryIndex(GUID guid)
        {
            EmotesDatabase emotes = WorldDatabase.Instance.GetEmotes();

            if (!XDebug.Verify(emotes != null && emotes.Categories != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 96))
                return -1;

            EmoteData emote = emotes.Get(guid);

            if (emote == null)
                return -1;

            // Returns the position of the emote's category in the database order, or -1 when there
            // is no match. A compare result of zero means the names are equal.
            return emotes.Categories.FindIndex(cc => string.Compare(cc, emote.Category) == 0);
        }

        private void onCategoryChanged(int item)
        {
            EmotesDatabase emotes = WorldDatabase.Instance.GetEmotes();
            if (!XDebug.Verify(this.CategoryDropdown != null && this.CategoryDropdown.Options != null && this.ItemDropdown != null && emotes != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 108))
                return;
            // Out-of-range indices are ignored, so an empty category list produces no item
            // rebuild.
            if (item < 0 || item >= this.CategoryDropdown.Options.Count)
                return;

            GUID current = GetCurrentSetting(this.Index);

            List<GUID> defaults = emotes.Defaults;
            HashSet<GUID> inventory = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.PlayerData.Inventory != null ? GlobalSingleton<ClientController>.Instance.PlayerData.Inventory.Emotes : null;
            string category = ((EmoteCategory)this.CategoryDropdown.Options[item]).Category;

            int lastIndex = -1;

            List<Dropdown.OptionData> items = new List<Dropdown.OptionData>();

            if (emotes.Data != null)
            {
                foreach (EmoteData emote in emotes.Data)
                {
                    if (XDebug.Verify(emote != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 125))
                    {
                        // The filter applies only when both category names are non-null. An emote
                        // with no category therefore appears under every category.
                        if (category != null && emote.Category != null && string.Compare(category, emote.Category) != 0)
                            continue;

                        // An emote is selectable if it is a default or is in the player's
                        // inventory.
                        bool interactable = (defaults?.Contains(emote.Guid) ?? false) || (inventory?.Contains(emote.Guid) ?? false);

                        // Hidden emotes are listed only once the player can use them. Visible ones
                        // the player cannot use still appear, greyed out.
                        if (!interactable && emote.Hidden)
                            continue;

                        items.Add(new EmoteItem(emote, interactable));
                    }
                }
            }
            
            // Items are sorted alphabetically by display text, so the current emote's position has
            // to be found after sorting.
            items.Sort((a, b) => string.Compare(a.text, b.text));
            
            for (int i = 0; i < items.Count; i++)
            {
                if (XDebug.Verify(items[i] is EmoteItem, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 141) && items[i] is EmoteItem emoteItem)
                {
                    // If the current emote is not in this category, lastIndex stays -1. InitItem
                    // then selects item 0, and onItemChanged stores that first item as the slot's
                    // emote.
                    if (emoteItem.Guid == current)
                        lastIndex = i;
                }
            }

            this.InitItem(items, lastIndex);
        }

        private void onItemDropdownClick(PointerEventData eventData)
        {
            EmotesDatabase emotes = WorldDatabase.Instance.GetEmotes();

            if (!XDebug.Verify(this.ItemDropdown != null && emotes != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 153))
                return;

            if (!XDebug.Verify(this.ItemDropdown.Instance is XDropdown, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 158) || !(this.ItemDropdown.Instance is XDropdown xDropdown))
                return;

            List<GUID> defaults = emotes.Defaults;
            HashSet<GUID> inventory = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.PlayerData.Inventory != null ? GlobalSingleton<ClientController>.Instance.PlayerData.Inventory.Emotes : null;

            // Rows are matched to Options by position, so the two arrays must have the same
            // length.
            XDropdown.Item[] items = xDropdown.Items;

            if (XDebug.Verify(items != null && items.Length == this.ItemDropdown.Options.Count, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 166))
            {
                for (int i = 0; i < items.Length; i++)
                {
                    XDropdown.Item item = items[i];

                    if (XDebug.Verify(item != null && this.ItemDropdown.Options[i] is EmoteItem && item.toggle != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 172) && this.ItemDropdown.Options[i] is EmoteItem emoteItem)
                    {
                        // Ownership is recomputed on every click, so emotes gained since the list
                        // was built become selectable without rebuilding it.
                        bool interactable = (defaults?.Contains(emoteItem.Guid) ?? false) || (inventory?.Contains(emoteItem.Guid) ?? false);

                        // Both the visible toggle and the cached flag on the option are updated
                        // together.
                        item.toggle.interactable = emoteItem.Interactable = interactable;
                    }
                }
            }
        }

        private void onItemChanged(int item)
        {
            EmotesDatabase emotes = WorldDatabase.Instance.GetEmotes();
            if (!XDebug.Verify(this.ItemDropdown != null && this.ItemDropdown.Options != null && emotes != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 186))
                return;
            if (item < 0 || item >= this.ItemDropdown.Options.Count)
                return;

            GUID current = GetCurrentSetting(this.Index);

            GUID guid = ((EmoteItem)this.ItemDropdown.Options[item]).Guid;

            // Re-selecting the current emote, for example during InitItem's explicit call, sends
            // nothing and saves nothing.
            if (guid != current)
            {
                PersistenceTableAsFlags flags = PersistenceTableAsFlags.None;
                // SetEmotes returns the updated list and reports through flags which persistence
                // tables changed.
                GlobalSingleton<ClientController>.Instance.PlayerData.Emotes = PlayerData.SetEmotes(GlobalSingleton<ClientController>.Instance.PlayerData.Emotes, GlobalSingleton<ClientController>.Instance.Inventory, this.Index, guid, ref flags);

                // A local save happens only in stand-alone mode, and only when the player table
                // was marked as changed.
                if ((flags & PersistenceTableAsFlags.Player) != PersistenceTableAsFlags.None && GlobalSingleton<ClientController>.Instance.IsStandAlone)
                    GlobalSingleton<ClientController>.Instance.SaveLocal(false, true);

                // The option name carries the slot index; slot 2 sends "emote2" with the emote's
                // GUID value as a long.
                ClientController.SendEx(new SetOptionMessage($"emote{this.Index}", (long)guid.value));
            }
        }
    }

    /// <summary>
    /// A category option keeps the raw category name for matching, while its text is the localized
    /// label.
    /// </summary>
    public class EmoteCategory : Dropdown.OptionData
    {
        public string Category;

        public EmoteCategory(string category)
        {
            this.Category = category;
            // The localization key is the category name with the "EmoteCat_" prefix.
            this.text = Localization.Get("EmoteCat_" + category);
        }
    }

    public class EmoteItem : Dropdown.OptionData
    {
        public GUID Guid;
        public bool Interactable;

        public EmoteItem(EmoteData data, bool interactable)
        {
            this.Guid = data.Guid;
            this.Interactable = interactable;

            // Display text comes from the emote's own text key when one exists. Otherwise it uses
            // LocalizedKey, but only when both Key and Anim are set; if neither applies, the text
            // is left unset.
            if (!string.IsNullOrEmpty(data.Text))
            {
                this.text = Localization.Get(data.Text);
            }
            else if (XDebug.Verify(!string.IsNullOrEmpty(data.Key) && !string.IsNullOrEmpty(data.Anim), new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\EmoteSlot.cs", 235))
            {
                this.text = data.LocalizedKey;
            }
        }
    }
}
