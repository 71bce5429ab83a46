/*
 * Carries the outcome of a store purchase: a resolution, a display message, a quantity and
 * optional rewards.
 */
namespace BrisaTec.Ccg
{
	public struct PurchaseResult
	{
		public enum ResolutionT
		{
			Succeeded,
			Failed,
			Canceled,
			Retry
		}

		public readonly ResolutionT Resolution;
		public readonly string LocalizedMessage;
		public readonly int Quantity;
		public readonly Rewards Rewards;

		public static PurchaseResult Succeeded = new PurchaseResult(ResolutionT.Succeeded);
		public static PurchaseResult Canceled = new PurchaseResult(ResolutionT.Canceled);
		public static PurchaseResult Failed(string message = null, bool isLocalized = false)
		{
			return new PurchaseResult(ResolutionT.Failed, message, isLocalized);
		}

		/// <summary>
		/// Quantity is 1 here and in the rewards constructor; only the quantity constructor sets
		/// another value.
		/// </summary>
		public PurchaseResult(ResolutionT resolution, string message = null, bool isLocalized = false)
		{
			Resolution = resolution;
			this.Quantity = 1;
			// A non-null message is treated as a localization key and looked up, unless
			// isLocalized marks it as display text already. A null message stays null.
			this.LocalizedMessage = !isLocalized && message != null ? Localization.Get(message) : message;
			this.Rewards = null;
		}

		public PurchaseResult(ResolutionT resolution, int quantity, string message = null, bool isLocalized = false)
		{
			Resolution = resolution;
			this.Quantity = quantity;
			this.LocalizedMessage = !isLocalized && message != null ? Localization.Get(message) : message;
			this.Rewards = null;
		}

		public PurchaseResult(ResolutionT resolution, Rewards rewards, string message = null, bool isLocalized = false)
		{
			Resolution = resolution;
			this.Quantity = 1;
			this.LocalizedMessage = !isLocalized && message != null ? Localization.Get(message) : message;
			this.Rewards = rewards;
		}
	}
}
