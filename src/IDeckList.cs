using UnityEngine;
using BrisaTec;
using BrisaTec.Debugging;
using BrisaTec.Serialization;

namespace BrisaTec.Ccg
{
    public interface IDeckList
    {
        BrisaTec.DBID Equipped { get; set; }
    }
}
