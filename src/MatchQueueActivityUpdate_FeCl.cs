/*
 * Reports which match queues have activity as a bit set, one bit per queue type.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class MatchQueueActivityUpdate_FeCl : NetMessage
    {
        public uint Flags;

        private MatchQueueActivityUpdate_FeCl() : base(EMessage.MatchQueueActivityUpdate) { }
        public MatchQueueActivityUpdate_FeCl(uint flags) : this() { Flags = flags; }

        public static uint GetFlag(MatchQueueType queueType)
        {
            // Queue type 3 gives 1 << 3 = 8. C# masks a uint shift count to five bits, so only
            // types 0 to 31 get their own bit.
            return 1u << (int)queueType;
        }

        public static bool HasFlag(uint flags, MatchQueueType queueType)
        {
            return (flags & GetFlag(queueType)) != 0;
        }
    }
}
