/*
 * Arena action message carrying a whole deck: cards, player modifiers, name, art and cardback. It
 * shares the plain arena action's message type, so Action tells which step it is, and its declared
 * maximum length is far larger, to fit the card list.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 5000)]
    public class ArenaActionSendDeck_ClFe : NetMessage
    {
        public ArenaState.EAction Action;
        public CardList Cards;
        public List<GUID> PlayerModifiers;
        public string Name;
        public GUID Art;
        public DeckCardback Cardback;

        private ArenaActionSendDeck_ClFe() : base(EMessage.ArenaAction) { }
        public ArenaActionSendDeck_ClFe(ulong token, ArenaState.EAction action, CardList cards, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback) : base(EMessage.ArenaAction, token)
        {
            Action = action;
            Cards = cards;
            PlayerModifiers = playerModifiers;
            Name = name;
            Art = art;
            Cardback = cardback;
        }
    }
}
