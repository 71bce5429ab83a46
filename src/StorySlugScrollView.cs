/*
 * Scroll view that holds StorySlug items; it adds no members of its own.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StorySlugScrollView : SlugScrollView<StorySlug>
    {
    }
}
