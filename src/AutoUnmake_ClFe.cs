using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 80)]
    public class AutoUnmake_ClFe : NetMessage
    {
        /// <summary>true: only report what would be unmade (AutoUnmakePanel's preview); false: unmake the cards.</summary>
        public bool Charge;

        private AutoUnmake_ClFe() : base(EMessage.AutoUnmake) { }
        public AutoUnmake_ClFe(ulong token, bool charge) : base(EMessage.AutoUnmake, token) { Charge = charge; }
    }
}
