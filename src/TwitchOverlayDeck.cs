/*
 * Holds a deck's name, its art, path and power GUIDs and its card entries; the cards list starts
 * empty under either constructor, including the private parameterless one.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    class TwitchOverlayDeck
    {
        public string name;
        public GUID art;
        public GUID path;
        public GUID power;
        public List<TwitchOverlayDeckEntry> cards = new List<TwitchOverlayDeckEntry>();

        private TwitchOverlayDeck() { }
        public TwitchOverlayDeck(string name, GUID art, GUID path, GUID power)
        {
            this.name = name;
            this.art = art;
            this.path = path;
            this.power = power;
        }
    }
}
