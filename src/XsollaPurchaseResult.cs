/*
 * Wraps a single XsollaPurchaseResultT value in a mutable State field.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	internal class XsollaPurchaseResult
	{
		public XsollaPurchaseResultT State;
	}
}
