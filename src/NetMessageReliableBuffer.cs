using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Outgoing: every reliable message gets the next sequence number and stays buffered until the
    /// server acknowledges it (SeqAck), so it can be sent again after a reconnect. Incoming: the
    /// server numbers its reliable messages the same way; they must arrive in order, and every
    /// Globals.NetworkSeqAckMessageFrequency of them are acknowledged to the server.
    /// </summary>
    public class NetMessageReliableBuffer
    {
        private readonly LinkedList<NetMessageNode> unacknowledged = new LinkedList<NetMessageNode>();
        private ulong lastSentSeq;
        private int receivedSinceAck;

        /// <summary>Sequence number of the last reliable message received in order.</summary>
        public ulong LastRecvSeq { get; private set; }

        /// <summary>Sequence number of the last message the server acknowledged.</summary>
        public ulong LastAckedSeq { get; private set; }

        public int Count { get { return unacknowledged.Count; } }

        /// <summary>
        /// Buffers an already serialized message under the next sequence number (returned in seq).
        /// Fails when Globals.NetworkMaxBufferedReliableMessages messages are waiting for an
        /// acknowledgement.
        /// </summary>
        public bool EnqueueReliableMessage(EMessage emessage, string serializedMessage, LogLevel logLevel, Action onAcknowledged, out ulong seq)
        {
            if (unacknowledged.Count >= Globals.NetworkMaxBufferedReliableMessages)
            {
                XDebug.LogWarning("NetMessageReliableBuffer full ({0} unacknowledged), {1} not queued", unacknowledged.Count, emessage);
                seq = 0;
                return false;
            }
            seq = ++lastSentSeq;
            unacknowledged.AddLast(new NetMessageNode(emessage, serializedMessage, logLevel, onAcknowledged, seq));
            return true;
        }

        /// <summary>
        /// Records the sequence number of a received message (0 = unreliable, not counted) and
        /// acknowledges received messages to the server through connection every
        /// NetworkSeqAckMessageFrequency messages. Returns false when a message was lost (a gap).
        /// </summary>
        public bool ProcessReceivedMessageSeq(ClientServerConnection connection, ulong seq)
        {
            if (seq == 0)
            {
                return true;
            }
            if (seq <= LastRecvSeq)
            {
                XDebug.LogWarning("NetMessageReliableBuffer: message seq {0} received again (last {1})", seq, LastRecvSeq);
                return true;
            }
            if (seq != LastRecvSeq + 1)
            {
                XDebug.LogWarning("NetMessageReliableBuffer: message seq {0} received after {1}, messages were lost", seq, LastRecvSeq);
                return false;
            }
            LastRecvSeq = seq;
            if (++receivedSinceAck >= Globals.NetworkSeqAckMessageFrequency)
            {
                SendAck(connection);
            }
            return true;
        }

        /// <summary>Acknowledges every message received so far.</summary>
        public void SendAck(ClientServerConnection connection)
        {
            receivedSinceAck = 0;
            if (connection != null && connection.IsConnected)
            {
                connection.SendUnreliable(new SeqAckMessage(LastRecvSeq));
            }
        }

        /// <summary>The server has received every message up to seq: they are dropped from the buffer.</summary>
        public void ProcessSeqAck(ulong seq)
        {
            if (seq > lastSentSeq)
            {
                XDebug.LogWarning("NetMessageReliableBuffer: ack of seq {0} beyond the last sent {1}", seq, lastSentSeq);
                seq = lastSentSeq;
            }
            if (seq > LastAckedSeq)
            {
                LastAckedSeq = seq;
            }
            while (unacknowledged.Count > 0 && unacknowledged.First.Value.Seq <= seq)
            {
                NetMessageNode node = unacknowledged.First.Value;
                unacknowledged.RemoveFirst();
                if (node.OnAcknowledged != null)
                {
                    node.OnAcknowledged();
                }
            }
        }

        /// <summary>
        /// After a reconnect: drops what the server got (up to lastSeqReceivedByServer) and sends
        /// the rest again, in order. Returns the number of messages sent.
        /// </summary>
        public int ResendUnacknowledged(ClientServerConnection connection, ulong lastSeqReceivedByServer)
        {
            ProcessSeqAck(lastSeqReceivedByServer);
            int count = 0;
            foreach (NetMessageNode node in unacknowledged)
            {
                connection.SendPreserialized(node);
                ++count;
            }
            return count;
        }
    }
}
