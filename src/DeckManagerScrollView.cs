/*
 * A scroll view whose entries are DeckSlug items; it adds no members of its own.
 */
using BrisaTec.Util;
using static BrisaTec.Util.MonoBehaviourUtil;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class DeckManagerScrollView : SlugScrollView<DeckSlug>
    {
    } // !DeckManagerScrollView
} // !BrisaTec.Ccg
