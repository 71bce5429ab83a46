/*
 * Enums for effect presentation: the format of a history entry and which lane an effect is
 * constrained to.
 */
using System.Collections.Immutable;

using UnityEngine;
using BrisaTec;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Member names are lower case with underscores, so their text form differs from the other
    /// enums' style.
    /// </summary>
    public enum HistoryFormat
    {
        none,
        cast_avo,
        cast_av,
        act_avo,
        act_av,
        act_ao,
        act_ult,
        local_act_avo,
        local_act_av,
        local_act_ao,
        local_act_ult,
        discard_voa
    }

    public enum FxLaneConstraintType
    {
        /// <summary>
        /// Left, Middle and Right are 0, 1 and 2.
        /// </summary>
        Left,
        Middle,
        Right
    }
}
