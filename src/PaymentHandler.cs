using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Lives under the ClientController with the provider components (BasePaymentHandler) as
    /// children. A real-money purchase is taken only when the client is logged in to a server and
    /// the server has named a provider present here; in stand-alone mode, or without a server,
    /// every purchase is answered as not paid. No local setting changes that.
    /// </summary>
    public class PaymentHandler : MonoBehaviour
    {
        private BasePaymentHandler active;

        /// <summary>The provider purchases go to, or null when payments are unavailable.</summary>
        public BasePaymentHandler ActiveHandler
        {
            get { return canPay() ? active : null; }
        }

        /// <summary>Picks the child provider matching PaymentConfig.Provider (none when the server named none).</summary>
        public void UpdatePaymentConfig()
        {
            BasePaymentHandler chosen = null;
            if (PaymentConfig.Provider != PaymentProvider.None)
            {
                foreach (BasePaymentHandler handler in GetComponentsInChildren<BasePaymentHandler>(true))
                {
                    if (handler != null && handler.GetPaymentProvider() == PaymentConfig.Provider)
                    {
                        chosen = handler;
                        break;
                    }
                }
            }
            if (active != null && active != chosen && active.IsPurchaseInProgress())
            {
                active.AbortPurchase("payment provider changed");
            }
            active = chosen;
        }

        public IEnumerable<string> GetPaymentEnabledErrors()
        {
            if (!canPay())
            {
                yield return "PaymentDisabledError";
                yield break;
            }
            if (active == null)
            {
                yield return "PaymentDisabledError";
                yield break;
            }
            foreach (string error in active.GetPaymentEnabledErrors())
            {
                yield return error;
            }
        }

        public bool IsPurchaseInProgress()
        {
            return active != null && active.IsPurchaseInProgress();
        }

        /// <summary>Buys a store item for real money; resultHandler always gets exactly one answer.</summary>
        public void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
        {
            if (!XDebug.Verify(resultHandler != null))
            {
                return;
            }
            if (!canPay())
            {
                resultHandler(PurchaseResult.Failed("PaymentDisabledError", false));
                return;
            }
            if (active == null)
            {
                UpdatePaymentConfig();
            }
            if (active == null)
            {
                resultHandler(PurchaseResult.Failed("PaymentDisabledError", false));
                return;
            }
            foreach (string error in active.GetPaymentEnabledErrors())
            {
                resultHandler(PurchaseResult.Failed(error, false));
                return;
            }
            if (active.IsPurchaseInProgress())
            {
                resultHandler(PurchaseResult.Failed("PaymentGenericError", false));
                return;
            }
            BasePaymentHandler handler = active;
            handler.PurchaseStoreItem(storeItemGuid, result =>
            {
                // A provider may answer after the connection was lost; that is not a payment.
                if (result.Resolution == PurchaseResult.ResolutionT.Succeeded && !canPay())
                {
                    result = PurchaseResult.Failed("PaymentGenericError", false);
                }
                resultHandler(result);
            });
        }

        public void AbortPurchase(string reason)
        {
            if (active != null && active.IsPurchaseInProgress())
            {
                active.AbortPurchase(reason);
            }
        }

        public void TryRestoreApplePurchases(Action<string> onComplete)
        {
            BasePaymentHandler handler = ActiveHandler;
            if (handler != null)
            {
                handler.TryRestoreApplePurchases(onComplete);
            }
            else if (onComplete != null)
            {
                onComplete("Settings_RestoreApplePurchasesRetry");
            }
        }

        private static bool canPay()
        {
            ClientController client = GlobalSingleton<ClientController>.Instance;
            return client != null && !client.IsStandAlone && client.IsLoggedIn;
        }
    }
}
