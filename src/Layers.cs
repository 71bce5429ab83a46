/*
 * Unity layer numbers by name, for assigning GameObject.layer without bare integers.
 */
namespace BrisaTec.Ccg
{
	public static class Layers
	{
		public const int Default = 0;
		public const int IgnoreRaycast = 2;
		public const int AboveOverlay = 8;
	}
}
