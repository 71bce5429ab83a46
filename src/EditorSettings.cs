using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class EditorSettings
    {
        [Flags]
        public enum EFlags
        {
            None = 0,
            /// <summary>The collection shown is the player's own; making and unmaking cards is offered.</summary>
            PlayerCollection = 1 << 0,
            Readonly = 1 << 1,
            DraftFilter = 1 << 2,
            DisallowDeckNaming = 1 << 3,
            DisallowRelicSelection = 1 << 4,
            DisallowImport = 1 << 5,
            DisallowExport = 1 << 6,
            /// <summary>Forbids more copies of a card than the collection holds.</summary>
            DisallowOverInclude = 1 << 7,
            SkipDeckValidation = 1 << 8,
            ForceVerticalEditor = 1 << 9,
            ForceHorizontalEditor = 1 << 10
        }

        public const string DefaultTitle = "Title_DeckEdit";

        public string Title;
        public HashSet<GUID> Relics;
        public ICardCollection Collection;
        public Deck Deck;
        public EFlags Flags;
        public uint MinDeckSize;
        /// <summary>Run by the editor's back button instead of its default exit; null keeps the default.</summary>
        public Action<DeckEditorUi> BackAction;

        public EditorSettings()
        {
            Title = DefaultTitle;
        }

        public EditorSettings(string title, HashSet<GUID> relics, ICardCollection collection, Deck deck, EFlags flags, uint minDeckSize, Action<DeckEditorUi> backAction)
        {
            Title = title;
            Relics = relics;
            Collection = collection;
            Deck = deck;
            Flags = flags;
            MinDeckSize = minDeckSize;
            BackAction = backAction;
        }

        public bool IsPlayerCollection
        {
            get { return (Flags & EFlags.PlayerCollection) != 0; }
        }

        /// <summary>Editing of the player's own decks: the player's collection and relics, the level's minimum deck size, no deck yet.</summary>
        public void ResetToDefault()
        {
            ClientController client = ClientController.Instance;
            Title = DefaultTitle;
            Relics = client != null ? client.UnlockedRelics : null;
            Collection = client != null ? client.Collection : null;
            Deck = null;
            Flags = EFlags.PlayerCollection;
            MinDeckSize = client != null ? (uint)Math.Max(0, client.MinDeckSize) : 0u;
            BackAction = null;
        }
    }
}
