// Stand-in for Unity IAP (UnityEngine.Purchasing): store listener/controller, purchasing modules, configuration and initialisation.
// There is no billing service: products are known only by id, and every purchase is declined.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public interface IStoreListener
    {
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs purchaseEvent);
        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IStoreExtension
    {
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>() where T : IStoreExtension;
    }

    public interface IPurchasingModule
    {
    }

    public abstract class AbstractPurchasingModule : IPurchasingModule
    {
    }

    public class StandardPurchasingModule : AbstractPurchasingModule
    {
        private static StandardPurchasingModule instance;

        private StandardPurchasingModule(AppStore store)
        {
            appStore = store;
        }

        public AppStore appStore { get; private set; }
        /// <summary>
        /// Setting this has no effect here, because no store is contacted, while in Unity it makes
        /// purchasing use its fake store on every platform.
        /// </summary>
        public bool useFakeStoreAlways { get; set; }

        public static StandardPurchasingModule Instance()
        {
            return Instance(AppStore.NotSpecified);
        }

        public static StandardPurchasingModule Instance(AppStore androidStore)
        {
            if (instance == null)
            {
                instance = new StandardPurchasingModule(androidStore);
            }
            return instance;
        }
    }

    public class ConfigurationBuilder
    {
        private readonly List<ProductDefinition> definitions = new List<ProductDefinition>();

        private ConfigurationBuilder(IPurchasingModule module)
        {
            this.module = module;
        }

        internal IPurchasingModule module { get; private set; }

        public HashSet<ProductDefinition> products => new HashSet<ProductDefinition>(definitions);

        internal List<ProductDefinition> Definitions => definitions;

        public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest)
        {
            // Only the first module is kept; the modules in rest are ignored here, while Unity
            // configures purchasing with every module it is given.
            return new ConfigurationBuilder(first);
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            // A second definition with the same id replaces nothing: the first one is kept.
            if (!definitions.Any(d => d.id == id))
            {
                definitions.Add(new ProductDefinition(id, id, type));
            }
            return this;
        }
    }

    public static class UnityPurchasing
    {
        private static StoreController current;

        /// <summary>
        /// Initialises at once with the products the builder holds. The products carry no store
        /// metadata, since no store is contacted.
        /// </summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            if (listener == null)
            {
                throw new ArgumentNullException(nameof(listener));
            }
            if (builder == null || builder.Definitions.Count == 0)
            {
                listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
                return;
            }

            var store = builder.module as StandardPurchasingModule;
            var products = builder.Definitions
                .Select(d => new Product(d, new ProductMetadata(string.Empty, string.Empty, string.Empty, string.Empty, 0m)))
                .ToArray();
            current = new StoreController(listener, new ProductCollection(products), store != null ? store.appStore : AppStore.NotSpecified);
            listener.OnInitialized(current, current);
        }

        /// <summary>
        /// Test hook: completes a purchase of productId as if the store had been paid, handing it
        /// to the listener's ProcessPurchase. Returns null when the store is not initialised or the
        /// product is unknown.
        /// </summary>
        public static PurchaseProcessingResult? TestCompletePurchase(string productId)
        {
            return current != null ? current.CompletePurchase(productId) : (PurchaseProcessingResult?)null;
        }

        private sealed class StoreController : IStoreController, IExtensionProvider
        {
            private readonly IStoreListener listener;
            private readonly AppStore appStore;
            private readonly HashSet<string> pendingTransactions = new HashSet<string>();

            public StoreController(IStoreListener listener, ProductCollection products, AppStore appStore)
            {
                this.listener = listener;
                this.products = products;
                this.appStore = appStore;
            }

            public ProductCollection products { get; private set; }

            public void InitiatePurchase(Product product)
            {
                if (product == null)
                {
                    return;
                }
                if (products.WithID(product.definition.id) == null || !product.availableToPurchase)
                {
                    listener.OnPurchaseFailed(product, PurchaseFailureReason.ProductUnavailable);
                    return;
                }
                // No payment can be taken: the store answers that the payment was declined.
                listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
            }

            public void ConfirmPendingPurchase(Product product)
            {
                if (product != null && product.transactionID != null)
                {
                    pendingTransactions.Remove(product.transactionID);
                }
            }

            public T GetExtension<T>() where T : IStoreExtension
            {
                // Gives default(T), which is null for the extension interfaces, for every type
                // asked for, while Unity hands back the current store's extension of that type.
                return default(T);
            }

            public PurchaseProcessingResult? CompletePurchase(string productId)
            {
                var product = products.WithID(productId);
                if (product == null)
                {
                    return null;
                }
                product.transactionID = Guid.NewGuid().ToString("N");
                product.receipt = "{\"Store\":\"" + appStore + "\",\"TransactionID\":\"" + product.transactionID + "\",\"Payload\":\"\"}";
                pendingTransactions.Add(product.transactionID);
                var result = listener.ProcessPurchase(new PurchaseEventArgs(product));
                if (result == PurchaseProcessingResult.Complete)
                {
                    pendingTransactions.Remove(product.transactionID);
                }
                return result;
            }
        }
    }
}
