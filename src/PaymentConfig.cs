namespace BrisaTec.Ccg
{
    public static class PaymentConfig
    {
        /// <summary>The provider that takes real-money payments; None until the server names one.</summary>
        public static PaymentProvider Provider = PaymentProvider.None;

        /// <summary>Appended (after a '.') to platform product ids; empty for none.</summary>
        public static string ProductIdSuffix = string.Empty;

        /// <summary>Back to no provider, e.g. when the connection to the server is lost.</summary>
        public static void Reset()
        {
            Provider = PaymentProvider.None;
            ProductIdSuffix = string.Empty;
        }
    }
}
