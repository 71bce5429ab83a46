/*
 * Event payload holding a replaced value and its replacement, fixed at construction.
 */
namespace BrisaTec.Ccg
{
	public class ItemReplaced<T> : System.EventArgs
	{
		public readonly T Old;
		public readonly T New;

		public ItemReplaced(T old, T _new) {
			Old = old;
			New = _new;
		}
	}
}
