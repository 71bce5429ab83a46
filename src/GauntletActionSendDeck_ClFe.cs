/*
 * A message sent under EMessage.GauntletAction that carries a whole deck along with the chosen
 * action: its card list, player modifier ids, name, art id and cardback.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 5000)]
    public class GauntletActionSendDeck_ClFe : NetMessage
    {
        public GauntletState.EAction Action;
        public CardList Cards;
        public List<GUID> PlayerModifiers;
        public string Name;
        public GUID Art;
        public DeckCardback Cardback;

        /// <summary>
        /// The parameterless constructor sets only the message kind; every deck field stays at its
        /// default.
        /// </summary>
        private GauntletActionSendDeck_ClFe() : base(EMessage.GauntletAction) { }
        public GauntletActionSendDeck_ClFe(ulong token, GauntletState.EAction action, CardList cards, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback) : base(EMessage.GauntletAction, token)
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
