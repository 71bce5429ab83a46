// The server's verdict on a platform purchase; Retry asks the client to keep the purchase pending and send it again later.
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
