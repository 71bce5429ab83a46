/*
 * Event data that carries one collection change kind, fixed at construction.
 */
using System;

namespace BrisaTec.Ccg
{
    public class CollectionChangedArgs : EventArgs
    {
        /// <summary>
        /// Readonly, so handlers cannot change it.
        /// </summary>
        public readonly CollectionChangeType Type;

        public CollectionChangedArgs(CollectionChangeType changeType)
        {
            Type = changeType;
        }
    }
}
