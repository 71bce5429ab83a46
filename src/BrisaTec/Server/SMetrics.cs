/*
 * Provides one shared SMetrics object, created on first access, whose generic BeginWrite accepts
 * any value and returns true.
 */
using UnityEngine;

namespace BrisaTec.Server
{
	public class SMetrics
	{
		private static SMetrics instance;
		public static SMetrics Instance {
			get {
				if (instance == null) {
					instance = new SMetrics ();
				}
				return instance;
			}
		}

		public bool BeginWrite<T>(T values)
		{	 
			return true;
		}
	}
}
