/*
 * A reply of type UnityIapProcessPurchase carrying the token, a transaction id, an error string
 * and a Retry flag, all set by the public constructor; the private one leaves them null and false.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class UnityIapProcessPurchaseResponse_FeCl : NetMessage
    {
        public string TransactionId;
        public string Error;
        public bool Retry;

        private UnityIapProcessPurchaseResponse_FeCl() : base(EMessage.UnityIapProcessPurchase) { }
        public UnityIapProcessPurchaseResponse_FeCl(ulong token, string transactionId, string error, bool retry) : base(EMessage.UnityIapProcessPurchase, token)
        {
            TransactionId = transactionId;
            Error = error;
            Retry = retry;
        }
    }
}
