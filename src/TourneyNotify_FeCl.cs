/*
 * A tournament notification message tagged EMessage.TourneyNotify, carrying a notification type,
 * the tournament id, a picture id and text.
 */
using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public class TourneyNotify_FeCl : NetMessage
    {
        public SocialNotify Type;
        public DBID TourneyId;
        public GUID Pic;
        public string Text;

        private TourneyNotify_FeCl() : base(EMessage.TourneyNotify)
        {
        }

        /// <summary>
        /// Unlike the other message constructors here, this one passes no token to the base.
        /// </summary>
        public TourneyNotify_FeCl(SocialNotify type, DBID tourneyId, GUID pic, string text) : base(
            EMessage.TourneyNotify)
        {
            Type = type;
            TourneyId = tourneyId;
            Pic = pic;
            Text = text;
        }
    }
}
