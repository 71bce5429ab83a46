/*
 * A deck list exposes one settable DBID, the deck it marks as Equipped.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public interface IDeckList
    {
        BrisaTec.DBID Equipped { get; set; }
    }
}
