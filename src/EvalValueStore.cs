using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Makes the key/value stores that expressions and effects read and write while an ability
	/// activates (SActivationContext.ValueStore).
	/// </summary>
	public static class EvalValueStore
	{
		public static IDictionary<string, object> Create()
		{
			return new Dictionary<string, object>();
		}

		/// <summary>
		/// A new store holding a copy of the entries of source; later writes to either store do
		/// not show in the other. A null source gives an empty store.
		/// </summary>
		public static IDictionary<string, object> Create(IDictionary<string, object> source)
		{
			return source != null ? new Dictionary<string, object>(source) : new Dictionary<string, object>();
		}
	}
}
