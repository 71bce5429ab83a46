/*
 * Buys store items through Unity IAP, with the game server checking and finalizing each step.
 * PurchaseStoreItem first asks the server whether the item may be bought; on approval the platform
 * purchase starts, and the store reports back through ProcessPurchase or OnPurchaseFailed.
 * ProcessPurchase keeps each transaction pending in the store and sends its receipt to the server.
 * The transaction is confirmed only once the server answers without a retryable error, and success
 * itself arrives as a FulfillExternalTxn message. Store state is static and shared by all
 * instances, while a valid storeItemGuid marks a purchase in progress until endPurchase clears it.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Purchasing;

namespace BrisaTec.Ccg
{
	public class UnityIapPaymentHandler : BasePaymentHandler, IStoreListener
	{
		/// <summary>
		/// Static, so initialization runs once per process; Start skips initializePurchasing while
		/// this is set.
		/// </summary>
		private static IStoreController storeController;
		private static IExtensionProvider extensionProvider;
		private static StandardPurchasingModule purchasingModule;
		/// <summary>
		/// Store products keyed by transaction id that await server confirmation. Entries are
		/// removed only in handleProcessPurchaseResponse and are resent on every reconnect.
		/// </summary>
		private readonly Dictionary<string, Product> pendingPurchaseProducts = new Dictionary<string, Product>();
		
		/// <summary>
		/// Zeroed when the check response is handled, so a duplicate of that response is ignored.
		/// </summary>
		private ulong purchaseToken;
		private Action<PurchaseResult> resultHandler;
		private GUID storeItemGuid;
		private Coroutine timeoutCoroutine;

		public static PaymentProvider GetPaymentProviderStatic()
		{
			// This value picks the AppStore in initializePurchasing; with None the mapping falls
			// through to AppStore.NotSpecified.
			return PaymentProvider.None;
		}

		public override PaymentProvider GetPaymentProvider()
		{
			return GetPaymentProviderStatic();
		}

		public override IEnumerable<string> GetPaymentEnabledErrors()
		{
			// Keeps yielding until OnInitialized stores both the controller and the extensions; a
			// failed initialization leaves it yielding.
			if (!isInitialized())
			{
				yield return "ErrorPaymentUnityIapInitializing";
			}
		}

		public override bool IsPurchaseInProgress()
		{
			return storeItemGuid != GUID.Invalid;
		}

		public void Start()
		{
			if (storeController == null)
			{
				initializePurchasing();
			}

			// Registered on every Start whether or not the store is ready, so server messages
			// reach this instance before initialization completes.
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.UnityIapProcessPurchase, handleProcessPurchaseResponse);
			GlobalSingleton<ClientController>.Instance.ConnectionStateChangedEvent += onConnectionStateChanged;
		}

		public void OnDestroy()
		{
			var instance = GlobalSingleton<ClientController>.Instance;
			// The null check covers teardown after the client controller is already gone.
			if (instance != null)
			{
				instance.ConnectionStateChangedEvent -= onConnectionStateChanged;
				instance.MessageHandler.Unregister(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
				instance.MessageHandler.Unregister(EMessage.UnityIapProcessPurchase, handleProcessPurchaseResponse);
			}
		}

		public override void TryRestoreApplePurchases(Action<string> onComplete)
		{
			// Always reports the "none" key; the local function skips a null onComplete.
			response($"Settings_RestoreApplePurchasesNone");
			
			void response(string message)
			{
				if (onComplete != null)
				{
					onComplete(message);
				}
			}
		}
		
		private bool isInitialized()
		{
			return storeController != null && extensionProvider != null;
		}

		private void initializePurchasing() 
		{
			if (isInitialized()) 
			{
				return;
			}

			PaymentProvider paymentProvider = GetPaymentProviderStatic();
			// Maps UnityIapFake to fake, Apple to AppleAppStore, Google to GooglePlay, and
			// anything else to NotSpecified.
			AppStore store = paymentProvider == PaymentProvider.UnityIapFake
				? AppStore.fake
				: (paymentProvider == PaymentProvider.Apple ? AppStore.AppleAppStore
				: (paymentProvider == PaymentProvider.Google ? AppStore.GooglePlay : AppStore.NotSpecified));

			purchasingModule = StandardPurchasingModule.Instance(store);

			XDebug.Log("UnityIapPaymentHandler.initializePurchasing: ProductIdSuffix {0}", PaymentConfig.ProductIdSuffix);
			var builder = ConfigurationBuilder.Instance(purchasingModule);
			foreach (var entry in MTSingleton<StoreDisplayDatabase>.Instance.Entries)
			{
				// Only entries linked to an item priced above zero become products, each
				// registered as consumable under its suffixed platform id.
				if (entry != null && entry.ItemLink != null && entry.ItemLink.PriceUsd > 0m)
				{
					string productId = getPlatformProductId(entry.ItemLink.Guid);
					builder.AddProduct(productId, ProductType.Consumable);
				}
			}
			
			UnityPurchasing.Initialize(this, builder);
		}

		public void OnInitialized(IStoreController controller, IExtensionProvider extensions) 
		{
			XDebug.Log("UnityIapPaymentHandler initialized.");
			storeController = controller;
			extensionProvider = extensions;
		}

		public void OnInitializeFailed(InitializationFailureReason error) 
		{
			// Only logs. The statics stay null, so purchases fail as uninitialized, and the next
			// Start tries initialization again.
			ClientController.LogToServer(LogLevel.Error, "UnityIapPaymentHandler intialization failed: {0}.", error);
		}

		private void onConnectionStateChanged(ConnectionState newConnectionState, ConnectionState oldConnectionState)
		{
			// Reattempt pending purchases in the event of a reconnect.
			if (newConnectionState == ConnectionState.LoggedIn && pendingPurchaseProducts.Count > 0)
			{
				foreach (var product in pendingPurchaseProducts.Values)
				{
					processPurchaseOnServer(product);
				}
			}
		}

		public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
		{
			// Each rejection calls resultHandler at once and leaves state unchanged, so a purchase
			// already in progress is not disturbed.
			if (IsPurchaseInProgress() || !GlobalSingleton<ClientController>.Instance.IsLoggedIn || storeItemGuid == GUID.Invalid)
			{
				resultHandler(PurchaseResult.Failed("PaymentGenericError", false));
				return;
			}

			if (!isInitialized())
			{
				XDebug.LogError("UnityIapPaymentHandler is not initialized");
				resultHandler(PurchaseResult.Failed("PaymentGenericError", false));
				return;
			}

			if (MTSingleton<ClientSettings>.Instance.IsTestFlight && GetPaymentProvider() == PaymentProvider.Apple)
			{
				XDebug.LogWarning("Payment is disabled for TestFlight build.");
				resultHandler(PurchaseResult.Failed("PaymentDisabledError", false));
				return;				
			}

			this.storeItemGuid = storeItemGuid;
			this.resultHandler = resultHandler;

			// Drops the previous token's handler before registering a new one; on the first
			// purchase the token is 0.
			GlobalSingleton<ClientController>.Instance.UnregisterMessageHandler(purchaseToken);
			purchaseToken = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, handleUnityIapCheckPurchaseResponse);
			
			var request = new UnityIapCheckPurchase_ClFe(purchaseToken, GetPaymentProvider(), storeItemGuid);
			GlobalSingleton<ClientController>.Instance.Send(request);

			Action onTimeout = () => { AbortPurchase("initiate purchase timeout"); };
			// This timeout covers only the server check. It is stopped when the check response
			// arrives, and a new one starts when the receipt is sent.
			timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentTimeout, onTimeout);
		}

		private void handleUnityIapCheckPurchaseResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
		{
			// If unityIAP is not initialized, an error response can arrive after the purchase times out.
			if (!IsPurchaseInProgress() || untypedResponse.Token != purchaseToken)
			{
				return;
			}

			// Clearing the token makes any repeat of this response fail the token test above.
			purchaseToken = 0;
			MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
			var response = untypedResponse as UnityIapCheckPurchaseResponse_FeCl;
			if (response == null || !string.IsNullOrEmpty(response.Error))
			{
				string error = (response != null ? response.Error : Localization.Get("PaymentGenericError"));
				endPurchase(PurchaseResult.Failed(error));
				return;
			}

			var product = storeController.products.WithID(getPlatformProductId(storeItemGuid));
			if (product == null || !product.availableToPurchase)
			{
				ClientController.LogToServer(LogLevel.Error, "UnityIapPaymentHandler {0} sku {1} is not available for purchase. The platform store may be misconfigured. We're losing money here!", purchasingModule.appStore, storeItemGuid);
				endPurchase(PurchaseResult.Failed("PaymentGenericError", false));
				return;
			}

			XDebug.Log("UnityIapPaymentHandler.PurchaseStoreItem: {0}", storeItemGuid);
			// The outcome now arrives through ProcessPurchase or OnPurchaseFailed; no timeout runs
			// while the store dialog is open.
			storeController.InitiatePurchase(product);
		}

		/// <summary>
		/// Example: suffix S gives "&lt;guid&gt;.S", and an empty suffix leaves the guid string
		/// unchanged. processPurchaseOnServer strips the same suffix.
		/// </summary>
		private string getPlatformProductId(GUID productId)
		{
			string productIdString = productId.ToString();
			if (!string.IsNullOrEmpty(PaymentConfig.ProductIdSuffix))
			{
				// Apple requires the use of a version specific suffix in their product IDs.
				productIdString = productIdString + "." + PaymentConfig.ProductIdSuffix;
			}
			return productIdString;
		}

		public override void AbortPurchase(string reason)
		{
			if (IsPurchaseInProgress())
			{
				ClientController.LogToServer(LogLevel.Error, "UnityIapPaymentHandler.AbortPurchase ({0}): {1}", GetPaymentProvider(), reason);
				endPurchase(PurchaseResult.Failed("PaymentGenericError", false));
			}
		}

		private void endPurchase(PurchaseResult result)
		{
			// The guard makes repeated calls do nothing, e.g. a timeout that fires after a
			// fulfilment has already ended the purchase.
			if (!IsPurchaseInProgress())
			{
				return;
			}

			if (resultHandler != null)
			{
				resultHandler(result);
				resultHandler = null;
			}

			// Close animation depends on the resultHandler being called first. For Google products we need to clear the item guid after calling the resultHandler.
			// We cannot keep this value after because of how we start the purchase animation anticipation.
			storeItemGuid = GUID.Invalid;

			MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
		}

		public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs purchaseEventArgs)
		{
			Product product = purchaseEventArgs.purchasedProduct;
			XDebug.Log("UnityIapPaymentHandler.ProcessPurchase: {0}", product.transactionID);

			// If already pending, do not process purchase again.
			if (pendingPurchaseProducts.ContainsKey(product.transactionID))
			{
				return PurchaseProcessingResult.Pending;
			}

			// Track product.
			pendingPurchaseProducts[product.transactionID] = product;	
			if (GlobalSingleton<ClientController>.Instance.IsLoggedIn)
			{
				processPurchaseOnServer(product);
			}

			// Returning Pending keeps the transaction open in the store until
			// ConfirmPendingPurchase. A transaction that arrives while logged out is sent by
			// onConnectionStateChanged after login.
			return PurchaseProcessingResult.Pending;
		}

		public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
		{
			PurchaseResult result = PurchaseResult.Canceled;
			// A user cancel gives Canceled with no server log; any other reason is logged and
			// shown with the reason name.
			if (failureReason != PurchaseFailureReason.UserCancelled)
			{
				ClientController.LogToServer(LogLevel.Error, "UnityIapPaymentHandler.OnPurchaseFailed ({0}): {1} {2}", GetPaymentProvider(), product, failureReason);
				result = PurchaseResult.Failed(Localization.GetFormatted("PaymentExternalError", failureReason.ToString()));
			}

			endPurchase(result);
		}

		private void processPurchaseOnServer(Product product)
		{
			string productId = product.definition.id;

			// Strip the current version suffix from product ids if any.
			if (!string.IsNullOrEmpty(PaymentConfig.ProductIdSuffix))
			{
				// Example: suffix "S2" has length 2, so 3 characters (".S2") are cut from the end.
				// This assumes the id carries the current suffix.
				int versionIndex = PaymentConfig.ProductIdSuffix.Length + 1; // +1 is for separator
				productId = productId.Substring(0, productId.Length - versionIndex); 
			}

			if (!GUID.TryParse(productId, out GUID storeItemGuid))
			{
				ClientController.LogToServer(LogLevel.Error, "UnityIapPaymentHandler.processPurchaseOnServer ({0}): cannot parse sku {1} for product {2}", GetPaymentProvider(), productId, product);
				// The product stays in pendingPurchaseProducts and is sent again on the next
				// login.
				return;
			}
			
			var request = new UnityIapProcessPurchase_ClFe(GetPaymentProvider(), product.transactionID, storeItemGuid, product.metadata.isoCurrencyCode, product.metadata.localizedPrice, product.receipt);
			GlobalSingleton<ClientController>.Instance.Send(request);

			Action onTimeout = () => { AbortPurchase("server process purchase timeout"); };
			// If no purchase is in progress, as with a transaction resent after reconnect,
			// AbortPurchase does nothing when this fires.
			timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentLongTimeout, onTimeout);
		}

		private void handleProcessPurchaseResponse(NetMessage untypedResponse)
		{
			var response = untypedResponse as UnityIapProcessPurchaseResponse_FeCl;

			if (!XDebug.Verify(response != null))
			{
				endPurchase(PurchaseResult.Failed("PaymentGenericError", false));
				return;
			}
			
			// Confirms on success or on an error without Retry. An error with Retry keeps the
			// transaction pending for the next login. Any error still ends the current purchase
			// below.
			if (string.IsNullOrEmpty(response.Error) || !response.Retry)
			{
				if (pendingPurchaseProducts.TryGetValue(response.TransactionId, out Product product))
				{
					XDebug.Log("UnityIapPaymentHandler.ConfirmPendingPurchase: {0}", response.TransactionId);
					storeController.ConfirmPendingPurchase(product);
					pendingPurchaseProducts.Remove(response.TransactionId);
				}
			}
	        
			// With no error the purchase stays open until handleExternalTxnFulfilled reports
			// success.
			if (!string.IsNullOrEmpty(response.Error))
			{
				endPurchase(PurchaseResult.Failed(response.Error));
				return;
			}
		}

		private void handleExternalTxnFulfilled(NetMessage untypedMessage)
		{
			var message = untypedMessage as ExternalTxnFulfilledMessage_FeCl;
			// Only a non-refund fulfilment for the item in progress ends the purchase with its
			// rewards.
			if (XDebug.Verify(message != null) && message.Sku == storeItemGuid && !message.IsRefund)
			{
				XDebug.Log("UnityIapPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid);
				PurchaseResult result = new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, message.Rewards);
				endPurchase(result);
			}
		}
	}
}
