/*
 * Runs a test-only purchase flow through an on-screen form instead of a real store.
 * PurchaseStoreItem fills in the form and shows it. A button press sends a test buy request
 * carrying delays and error/refund flags. The purchase then ends on whichever comes first: the
 * direct response, a FulfillExternalTxn message for the same item, or a timeout. endPurchase tears
 * down the form, the coroutine and both message registrations before calling the caller's handler.
 * The form state doubles as the in-progress flag, so every path must return it to Hidden.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class TestPaymentHandler : BasePaymentHandler
	{
		public Canvas PaymentCanvas;
		public Text SkuText;
		public Text ResultText;
	
		public Button PaySuccessButton;
		public Button PayErrorButton;
		public Button PayRefundButton;
		public Button CancelButton;
		
		public InputField PayDelayInputField;
		public InputField RefundDelayInputField;
		
		private GUID storeItemGuid;
		private Action<PurchaseResult> resultHandler;
		private Coroutine timeoutCoroutine;
		/// <summary>
		/// Token of the registered response handler; it is zero when no request is outstanding and
		/// is reset in endPurchase.
		/// </summary>
		private ulong purchaseToken;

		private enum FormStateT
		{
			Hidden,
			Ready,
			Waiting,
		}

		private enum PurchaseRequestT
		{
			PaySuccess,
			PayError,
			PayRefund
		}

		/// <summary>
		/// Both Ready and Waiting count as a purchase in progress.
		/// </summary>
		private FormStateT formState;

		public override PaymentProvider GetPaymentProvider()
		{
			return PaymentProvider.Test;
		}

		public void Awake()
		{
			updateFormState(FormStateT.Hidden);
		}

		public override IEnumerable<string> GetPaymentEnabledErrors()
		{
			yield break;
		}

		/// <summary>
		/// True from PurchaseStoreItem until endPurchase or Cancel hides the form.
		/// </summary>
		public override bool IsPurchaseInProgress()
		{
			return formState != FormStateT.Hidden;
		}

		public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
		{
			var skuData = MTSingleton<StoreSkuDatabase>.Instance.Get(storeItemGuid);
			// For an unknown sku the method returns without changing state or calling
			// resultHandler, so the caller never receives a result.
			if (!XDebug.Verify(skuData != null))
			{
				return;
			}

			this.storeItemGuid = storeItemGuid;
			this.resultHandler = resultHandler;
			// Shows the localized description and the USD price, formatted as currency for the
			// current culture.
			SkuText.text = $"{Localization.Get(skuData.Description)} - {skuData.PriceUsd:C}";
			updateFormState(FormStateT.Ready);
		}

		public override void AbortPurchase(string reason)
		{
			if (IsPurchaseInProgress())
			{
				ClientController.LogToServer(LogLevel.Error, "TestPaymentHandler.AbortPurchase: {0}", reason);
				endPurchase(PurchaseResult.Failed("PaymentGenericError", false));
			}
		}

		private void endPurchase(PurchaseResult result)
		{
			// State is reset and listeners are removed before resultHandler runs. The handler
			// therefore sees no purchase in progress, and a late response or fulfilment message is
			// no longer delivered here.
			updateFormState(FormStateT.Hidden);
			MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
			GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
			GlobalSingleton<ClientController>.Instance.UnregisterMessageHandler(purchaseToken);
			purchaseToken = 0;
			resultHandler(result);
		}

		public void OnPressPaySuccess()
		{
			updateFormState(FormStateT.Waiting);
			sendPurchaseRequest(PurchaseRequestT.PaySuccess);
		}

		public void OnPressPayError()
		{
			updateFormState(FormStateT.Waiting);
			sendPurchaseRequest(PurchaseRequestT.PayError);
		}

		public void OnPressPayRefund()
		{
			updateFormState(FormStateT.Waiting);
			sendPurchaseRequest(PurchaseRequestT.PayRefund);
		}

		/// <summary>
		/// Only reachable in Ready, because Waiting disables Cancel; no request or listener exists
		/// yet, so hiding the form is enough.
		/// </summary>
		public void OnPressCancel()
		{
			updateFormState(FormStateT.Hidden);
			resultHandler(PurchaseResult.Canceled);
		}

		private void updateFormState(FormStateT formState)
		{
			PaymentCanvas.gameObject.SetActive(formState != FormStateT.Hidden);
			ResultText.text = formState == FormStateT.Waiting ? "Payment in progress..." : "";
			// Every button, Cancel included, is interactable only in Ready. Once a request is sent
			// the user must wait for a response, a fulfilment or the timeout.
			bool enabled = formState == FormStateT.Ready;
			PaySuccessButton.interactable = enabled;
			PayErrorButton.interactable = enabled;
			PayRefundButton.interactable = enabled;
			CancelButton.interactable = enabled;
			this.formState = formState;
		}

		private void sendPurchaseRequest(PurchaseRequestT purchaseRequest)
		{
			// TryParse sets the value to 0 on failure, so an empty or invalid field sends a delay
			// of 0.
			float.TryParse(PayDelayInputField.text, out float payDelay);
			bool payError = purchaseRequest == PurchaseRequestT.PayError;
			bool payRefund = purchaseRequest == PurchaseRequestT.PayRefund;
			float.TryParse(RefundDelayInputField.text, out float refundDelay);
			
			purchaseToken = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, handlePurchaseResponse);
			GlobalSingleton<ClientController>.Instance.Send(new BuyStoreItemWithTestPayment_ClFe(purchaseToken, storeItemGuid, payDelay, payError, payRefund, refundDelay));
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
			Action onTimeout = () => { AbortPurchase("purchase timeout"); };
			// The int cast drops the fraction, e.g. 90.7 seconds becomes 90.
			timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, (int) Globals.PaymentLongTimeout.TotalSeconds, onTimeout);
		}

		private void handlePurchaseResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
		{
			BuyStoreItemPurchaseResponse_FeCl response = untypedResponse as BuyStoreItemPurchaseResponse_FeCl;
			if (XDebug.Verify(response != null))
			{
				// A Retry resolution leaves the purchase open until a later response, the
				// fulfilment message or the timeout.
				if (response.Result.Resolution != PurchaseResult.ResolutionT.Retry)
				{
					endPurchase(response.Result);			
				}		
			}
			else
			{
				endPurchase(PurchaseResult.Failed(Localization.Get("PaymentGenericError"), true));			
			}
		}

		private void handleExternalTxnFulfilled(NetMessage untypedMessage)
		{
			ExternalTxnFulfilledMessage_FeCl message = untypedMessage as ExternalTxnFulfilledMessage_FeCl;
			// Only a non-refund fulfilment for the item being bought ends the purchase, so refund
			// messages produced by a PayRefund request are ignored here.
			if (XDebug.Verify(message != null) && message.Sku == storeItemGuid && !message.IsRefund)
			{
				XDebug.Log("TestPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid);			
				PurchaseResult result = new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, message.Rewards);
				endPurchase(result);
			}
		}
	}
}
