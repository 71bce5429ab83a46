/*
 * A reply of type UnityIapCheckPurchase carrying the token and an Error string; the private
 * constructor sets only the message type.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class UnityIapCheckPurchaseResponse_FeCl : NetMessage
    {
        public string Error;

        private UnityIapCheckPurchaseResponse_FeCl() : base(EMessage.UnityIapCheckPurchase) { }
        public UnityIapCheckPurchaseResponse_FeCl(ulong token, string error) : base(EMessage.UnityIapCheckPurchase, token) { Error = error; }
    }
}
