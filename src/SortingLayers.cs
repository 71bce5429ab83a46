// The sorting layer ids the client uses for canvases drawn above the overlay.
namespace BrisaTec.Ccg
{
	public static class SortingLayers
	{
		public const int AboveOverlay = 1;
	}
}
