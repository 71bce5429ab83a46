/*
 * A static holder for sorting-layer constants, such as AboveOverlay.
 */
namespace BrisaTec.Ccg
{
	public static class SortingLayers
	{
		public const int AboveOverlay = 1;
	}
}
