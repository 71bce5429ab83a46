/*
 * Holds a player's owned items, emotes and portrait flairs, plus a sequence number that
 * persistence reads through ISequencedPersistenceData. Items are looked up by their type GUID.
 * Emotes and flairs are first checked against the WorldDatabase singleton, so IDs unknown there
 * are neither added nor reported as owned. After a JSON load, a missing Items list is replaced
 * with an empty one.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class Inventory : IJsonSerializeReceiver, ISequencedPersistenceData
    {
        public long PersistenceSequenceNumber;

        public void Add(Item item)
        {
            this.Items.Add(item);
        }

        public Item GetByTypeGuid(GUID itemTypeGuid)
        {
            int index = this.IndexOfTypeGuid(itemTypeGuid);
            return index >= 0 ? this.Items[index] : null;
        }

        /// <summary>
        /// Returns the index of the first match, or -1 when there is none; GetByTypeGuid relies on
        /// that -1.
        /// </summary>
        public int IndexOfTypeGuid(GUID itemTypeGuid)
        {
            for (int itemIdx = 0; itemIdx < this.Items.Count; itemIdx++)
            {
                if (this.Items[itemIdx].ItemTypeGuid == itemTypeGuid)
                {
                    return itemIdx;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sums Quantity over every matching entry: two entries of one type with quantities 3 and 2
        /// count as 5, while GetByTypeGuid would return only the first.
        /// </summary>
        public int CountOfTypeGuid(GUID itemTypeGuid)
        {
            int count = 0;
            for (int itemIdx = 0; itemIdx < this.Items.Count; itemIdx++)
            {
                Item item = this.Items[itemIdx];
                if (item.ItemTypeGuid == itemTypeGuid)
                {
                    count += item.Quantity;
                }
            }
            return count;
        }

        public bool AddPortraitFlair(GUID portraitFlair)
        {
            if (!XDebug.Verify(MTSingleton<WorldDatabase>.Instance.GetPortraitFlair(portraitFlair) != null))
            {
                return false;
            }
            // Returns false when the flair is already owned, because HashSet.Add reports no
            // change; the field is passed by ref so the helper can assign it.
            return XHashSet.GetOrCreate(ref this.PortraitFlairs).Add(portraitFlair);
        }

        public bool HasPortraitFlair(GUID portraitFlair)
        {
            if (!XDebug.Verify(MTSingleton<WorldDatabase>.Instance.GetPortraitFlair(portraitFlair) != null))
            {
                return false;
            }
            return this.PortraitFlairs != null && this.PortraitFlairs.Contains(portraitFlair);
        }

        public bool AddEmote(GUID emote)
        {
            EmoteData emoteData = MTSingleton<WorldDatabase>.Instance.GetEmote(emote);
            // Default emotes are refused here, and HasEmote treats them as owned anyway, so they
            // are never stored.
            if (!XDebug.Verify(emoteData != null) || emoteData.Default)
            {
                return false;
            }
            return XHashSet.GetOrCreate(ref this.Emotes).Add(emote);
        }

        public bool HasEmote(GUID emote)
        {
            EmoteData emoteData = MTSingleton<WorldDatabase>.Instance.GetEmote(emote);
            if (!XDebug.Verify(emoteData != null))
            {
                return false;
            }
            return emoteData.Default || (this.Emotes != null && this.Emotes.Contains(emote));
        }

        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
        }

        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            // Only Items is restored; Emotes and PortraitFlairs may stay null, which both Has
            // methods check for.
            if (this.Items == null)
            {
                this.Items = new List<Item>();
            }
        }

        public int Count { get { return this.Items == null ? 0 : this.Items.Count; } }

        /// <summary>
        /// This explicit implementation reads and writes the public field, so both views share one
        /// value.
        /// </summary>
        long ISequencedPersistenceData.PersistenceSequenceNumber { get { return this.PersistenceSequenceNumber; } set { this.PersistenceSequenceNumber = value; } }

        // Exposed fields
        public List<Item> Items = new List<Item>();
        public HashSet<GUID> Emotes = new HashSet<GUID>();
        public HashSet<GUID> PortraitFlairs = new HashSet<GUID>();
    }
}
