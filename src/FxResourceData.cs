/*
 * Holds two string paths as public fields, with no logic of its own.
 */
using UnityEngine;

#region Namespace

namespace BrisaTec.Ccg
{
	public class FxResourceData
	{
		public string  FxPath;
		public string  MoonaPath;
	}
}
#endregion // Namespace
