using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public abstract class BasePaymentHandler : MonoBehaviour
    {
        public abstract PaymentProvider GetPaymentProvider();

        /// <summary>Reasons the provider cannot take a payment now (localization keys); empty when it can.</summary>
        public abstract IEnumerable<string> GetPaymentEnabledErrors();

        public abstract bool IsPurchaseInProgress();

        /// <summary>Starts a purchase; resultHandler is called once with its outcome.</summary>
        public abstract void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler);

        /// <summary>Ends a purchase in progress as failed.</summary>
        public abstract void AbortPurchase(string reason);

        /// <summary>Restores earlier App Store purchases; onComplete gets the message key to show.</summary>
        public virtual void TryRestoreApplePurchases(Action<string> onComplete)
        {
            if (onComplete != null)
            {
                onComplete("Settings_RestoreApplePurchasesNone");
            }
        }
    }
}
