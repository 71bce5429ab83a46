/*
 * A network message of kind AutoUnmake that carries a card count, an essence total and one GUID
 * and essence pair per card. The public constructor also takes a token, while the private
 * parameterless one sets only the message kind.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class AutoUnmake_FeCl : NetMessage
    {
        /// <summary>
        /// One card in the message: its GUID and the essence given for it.
        /// </summary>
        public class Info
        {
            public GUID guid;
            public int essence;

            public Info() { }
            public Info(GUID guid, int essence) { this.guid = guid; this.essence = essence; }
        }

        public int Count;
        public int Essence;
        public List<Info> Cards;

        private AutoUnmake_FeCl() : base(EMessage.AutoUnmake) { }
        public AutoUnmake_FeCl(ulong token, int count, int essence, List<Info> cards) : base(EMessage.AutoUnmake, token)
        {
            Count = count;
            Essence = essence;
            Cards = cards;
        }
    }
}
