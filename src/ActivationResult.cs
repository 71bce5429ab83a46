/*
 * Packs the outcome of an activation into one flags value plus an optional error string. Each
 * boolean property reads or writes a single bit of Type through HasFlag and SetFlag, so several
 * outcomes can hold at once. SetError swaps Success for Error in one step. Being a struct, setters
 * and SetError change only the copy they are called on.
 */
using System;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public struct ActivationResult
	{
		public ActivationResultType Type;
		public string Error;
		
		public ActivationResult(ActivationResultType type, string error = null)
		{
			Type = type;
			Error = error;
		}
		
		/// <summary>
		/// True when any bit of flag is present in Type, so a flag made of several bits counts if
		/// just one of them is set.
		/// </summary>
		private bool HasFlag(ActivationResultType flag)
		{
			return (Type & flag) != 0;
		}

		/// <summary>
		/// Other bits are left untouched: with Type = Success|Destroyed, SetFlag(Destroyed, false)
		/// leaves only Success.
		/// </summary>
		private void SetFlag(ActivationResultType flag, bool value)
		{
			if (value)
				Type |= flag;
			else
				Type &= ~flag;
		}
		
		public bool HadStealth
		{
			get { return HasFlag(ActivationResultType.HasStealth); }
			set { SetFlag(ActivationResultType.HasStealth, value); }
		}
		
		public bool NoTargets
		{
			get { return HasFlag(ActivationResultType.NoTargets); }
			set { SetFlag(ActivationResultType.NoTargets, value); }
		}
		
		public bool CantTarget
		{
			get { return HasFlag(ActivationResultType.CantTarget); }
			set { SetFlag(ActivationResultType.CantTarget, value); }
		}
		
		public bool Invulnerable
		{
			get { return HasFlag(ActivationResultType.Invulnerable); }
			set { SetFlag(ActivationResultType.Invulnerable, value); }
		}
		
		public bool Zero
		{
			get { return HasFlag(ActivationResultType.Zero); }
			set { SetFlag(ActivationResultType.Zero, value); }
		}

		public bool Warded
		{
			get { return HasFlag(ActivationResultType.Warded); }
			set { SetFlag(ActivationResultType.Warded, value); }
		}
		
		public bool Fizzled
		{
			get { return HasFlag(ActivationResultType.Fizzled); }
			set { SetFlag(ActivationResultType.Fizzled, value); }
		}

		public bool IsAbilityRevealedToLocalPlayer
		{
			get { return HasFlag(ActivationResultType.IsAbilityRevealedToLocalPlayer); }
			set { SetFlag(ActivationResultType.IsAbilityRevealedToLocalPlayer, value); }
		}

		public bool Success
		{
			get { return HasFlag(ActivationResultType.Success); }
			set { SetFlag(ActivationResultType.Success, value); }
		}
		
		public bool Destroyed
		{
			get { return HasFlag(ActivationResultType.Destroyed); }
			set { SetFlag(ActivationResultType.Destroyed, value); }
		}

		// Clear the success flag, set Error, and store the error string.
		public void SetError(string error)
		{
			// Success must be cleared here, otherwise a result could report both Success and Error
			// afterwards.
			Type &= ~ActivationResultType.Success;
			Type |= ActivationResultType.Error;
			Error = error;
		}
	}
}
