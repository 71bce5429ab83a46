/*
 * Request and reply messages for loading a tournament, both tagged EMessage.TourneyLoad. The
 * request carries the tournament id and two sequence numbers, which match the Seq and ISeq of a
 * tournament digest.
 */
using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public class TournamentData_ClFe : NetMessage
    {
        public DBID TourneyId;
        public long Seq;
        public long ISeq;

        private TournamentData_ClFe() : base(EMessage.TourneyLoad)
        {
        }

        public TournamentData_ClFe(ulong token, DBID dbid, long seq, long iseq) : base(EMessage.TourneyLoad, token)
        {
            TourneyId = dbid;
            Seq = seq;
            ISeq = iseq;
        }
    }

    public class TournamentData_FeCl : NetMessage
    {
        public DBID TourneyId;

        private TournamentData_FeCl() : base(EMessage.TourneyLoad)
        {
        }

        /// <summary>
        /// Sets only the token, so TourneyId must be assigned separately.
        /// </summary>
        public TournamentData_FeCl(ulong token) : base(EMessage.TourneyLoad, token)
        {
        }
    }
}
