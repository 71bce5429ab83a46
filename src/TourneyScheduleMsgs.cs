/*
 * Request and reply messages for a tournament schedule, both tagged EMessage.TourneySchedule. The
 * request names a schedule index, a sequence number, a filter and two tracks. The reply returns
 * the schedule for an index along with its sequence number.
 */
using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public class TournamentSchedule_ClFe : NetMessage
    {
        public int Index;
        public long Seq;
        public int TrackA, TrackB;
        public TournamentFilter Filter;
         
        /// <summary>
        /// Sets only the message kind and leaves every field at its default.
        /// </summary>
        private TournamentSchedule_ClFe() : base(EMessage.TourneySchedule)
        {
        }
        
        /// <summary>
        /// trackA and trackB default to 0 when the caller leaves them out.
        /// </summary>
        public TournamentSchedule_ClFe(ulong token, int index, long seq, TournamentFilter filter,
            int trackA = 0, int trackB = 0) : base(EMessage.TourneySchedule, token)
        {
            Index = index;
            Seq = seq;
            Filter = filter;
            TrackA = trackA;
            TrackB = trackB;
        }
    }


    public class TournamentSchedule_FeCl : NetMessage
    {
        public int Index;
        public TournamentSchedule Schedule;
        public long Seq;

        private TournamentSchedule_FeCl() : base(EMessage.TourneySchedule)
        {
        }

        public TournamentSchedule_FeCl(ulong token, int index, TournamentSchedule schedule, long seq) : base(
            EMessage.TourneySchedule, token)
        {
            Index = index;
            Schedule = schedule;
            Seq = seq;
        }
    }
}
