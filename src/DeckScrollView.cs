/*
 * Specializes the generic slug scroll view for DeckSlug items and adds nothing of its own.
 */
namespace BrisaTec.Ccg
{
	public class DeckScrollView : SlugScrollView<DeckSlug>
	{
	}
}
