/*
 * Specialises SlugScrollView for CardbackSlug items, adding no members.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public class CardbackScrollView : SlugScrollView<CardbackSlug> {
}

} // namespace BrisaTec.Ccg
