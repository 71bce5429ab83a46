/*
 * Request and reply messages for setting up a tournament and for signing up to one. The setup
 * request carries a tournament id and a TournamentSetup, and its reply returns a digest, a
 * CurTourneyState and an error string. The signup pair is tagged EMessage.TourneySignup, and its
 * reply holds only an error string.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class TournamentSetup_ClFe : NetMessage
    {
        public DBID Dbid;
        public TournamentSetup Setup;

        /// <summary>
        /// The private parameterless constructors set only the message kind and leave every field
        /// at its default.
        /// </summary>
        private TournamentSetup_ClFe() : base(EMessage.TourneySetup)
        {
        }

        public TournamentSetup_ClFe(ulong token, DBID dbid, TournamentSetup setup) : base(EMessage.TourneySetup, token)
        {
            Dbid = dbid;
            Setup = setup;
        }
    }


    public class TournamentSetup_FeCl : NetMessage
    {
        public TournamentDigest Digest;
        public CurTourneyState State;
        public string Error;

        private TournamentSetup_FeCl() : base(EMessage.TourneySetup)
        {
        }

        public TournamentSetup_FeCl(ulong token, TournamentDigest digest, CurTourneyState state, string error) :
            base(EMessage.TourneySetup, token)
        {
            Digest = digest;
            State = state;
            Error = error;
        }
    }


    public class TournamentSignup_ClFe : NetMessage
    {
        public DBID TourneyId;

        private TournamentSignup_ClFe() : base(EMessage.TourneySignup)
        {
        }

        public TournamentSignup_ClFe(ulong token, DBID tourneyid) : base(EMessage.TourneySignup, token)
        {
            TourneyId = tourneyid;
        }
    }


    public class TournamentSignup_FeCl : NetMessage
    {
        public string Error;

        private TournamentSignup_FeCl() : base(EMessage.TourneySignup)
        {
        }

        public TournamentSignup_FeCl(ulong token, string error) : base(EMessage.TourneySignup, token)
        {
            Error = error;
        }
    }
}
