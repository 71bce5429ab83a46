using System;

namespace BrisaTec
{
    /// <summary>
    /// A serialized message ready to be sent (INetSocket.SendPreserialized) and, for reliable
    /// messages, kept by the reliable buffer until the server acknowledges it. Seq 0 marks a
    /// message outside the reliable ordering.
    /// </summary>
    public class NetMessageNode
    {
        public readonly EMessage EMessage;
        public readonly string SerializedMessage;
        public readonly LogLevel LogLevel;
        /// <summary>Called once the server acknowledges the message (reliable messages only); may be null.</summary>
        public readonly Action OnAcknowledged;
        public readonly ulong Seq;

        public NetMessageNode(EMessage emessage, string serializedMessage, LogLevel logLevel, Action onAcknowledged, ulong seq)
        {
            EMessage = emessage;
            SerializedMessage = serializedMessage;
            LogLevel = logLevel;
            OnAcknowledged = onAcknowledged;
            Seq = seq;
        }

        public override string ToString()
        {
            return string.Format("{0} seq:{1}", EMessage, Seq);
        }
    }
}
