using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Per-card display data of an editor card. Count is what the card shows; CountInDeck and
    /// CountInCollection are the two sources the filters compare (HideZero).
    /// </summary>
    [Serializable]
    public class EditorCardInfo
    {
        public GUID cardguid;
        public int index = -1;
        public uint Count;
        public uint CountInDeck;
        public uint CountInCollection;
        public bool isNew;
        public bool isOwned;
        public bool allowGallery;
        public bool phantom;

        [NonSerialized] private CardData data;

        /// <summary>
        /// No card yet: the info a card prefab holds until its view gives it one.
        /// </summary>
        public EditorCardInfo()
        {
        }

        /// <summary>
        /// interactable is the gallery access of the card (allowGallery).
        /// </summary>
        public EditorCardInfo(GUID cardguid, uint count, bool owned, bool interactable = true, bool phantom = false)
        {
            this.cardguid = cardguid;
            this.Count = count;
            this.isOwned = owned;
            this.allowGallery = interactable;
            this.phantom = phantom;
        }

        public CardData Data
        {
            get
            {
                // Looked up once; the card id of an info never changes after construction.
                if (data == null || data.guid != cardguid)
                    data = cardguid.IsValid ? MTSingleton<CardDatabase>.Instance.GetCardData(cardguid) : null;
                return data;
            }
        }

        public bool IsFullArt
        {
            get
            {
                CardData cardData = Data;
                return cardData != null && cardData.IsFullArt;
            }
        }

        public override string ToString()
        {
            return string.Format("EditorCardInfo({0} x{1})", cardguid, Count);
        }
    }
}
