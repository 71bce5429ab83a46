// Stand-in for the Unity IAP value types (UnityEngine.Purchasing): enums, product definitions, metadata and event args.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public enum AppStore
    {
        NotSpecified,
        GooglePlay,
        AmazonAppStore,
        MacAppStore,
        AppleAppStore,
        WinRT,
        fake
    }

    public enum ProductType
    {
        Consumable,
        NonConsumable,
        Subscription
    }

    public enum PurchaseFailureReason
    {
        PurchasingUnavailable,
        ExistingPurchasePending,
        ProductUnavailable,
        SignatureInvalid,
        UserCancelled,
        PaymentDeclined,
        DuplicateTransaction,
        Unknown
    }

    public enum PurchaseProcessingResult
    {
        Complete,
        Pending
    }

    public enum InitializationFailureReason
    {
        PurchasingUnavailable,
        NoProductsAvailable,
        AppNotKnown
    }

    public class ProductDefinition
    {
        public ProductDefinition(string id, string storeSpecificId, ProductType type)
        {
            this.id = id;
            this.storeSpecificId = storeSpecificId ?? id;
            this.type = type;
            enabled = true;
        }

        public ProductDefinition(string id, ProductType type) : this(id, null, type)
        {
        }

        public string id { get; private set; }
        public string storeSpecificId { get; private set; }
        public ProductType type { get; private set; }
        public bool enabled { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as ProductDefinition;
            return other != null && other.id == id;
        }

        public override int GetHashCode()
        {
            return id == null ? 0 : id.GetHashCode();
        }
    }

    public class ProductMetadata
    {
        public ProductMetadata(string priceString, string title, string description, string currencyCode, decimal localizedPrice)
        {
            localizedPriceString = priceString;
            localizedTitle = title;
            localizedDescription = description;
            isoCurrencyCode = currencyCode;
            this.localizedPrice = localizedPrice;
        }

        public ProductMetadata()
        {
        }

        public string localizedPriceString { get; internal set; }
        public string localizedTitle { get; internal set; }
        public string localizedDescription { get; internal set; }
        public string isoCurrencyCode { get; internal set; }
        public decimal localizedPrice { get; internal set; }
    }

    public class Product
    {
        internal Product(ProductDefinition definition, ProductMetadata metadata)
        {
            this.definition = definition;
            this.metadata = metadata;
            availableToPurchase = true;
        }

        public ProductDefinition definition { get; private set; }
        public ProductMetadata metadata { get; internal set; }
        public bool availableToPurchase { get; internal set; }
        public string transactionID { get; internal set; }
        public string receipt { get; internal set; }
        public bool hasReceipt => !string.IsNullOrEmpty(receipt);
    }

    public class ProductCollection
    {
        private readonly Product[] products;
        private readonly Dictionary<string, Product> byId = new Dictionary<string, Product>();
        private readonly Dictionary<string, Product> byStoreId = new Dictionary<string, Product>();

        internal ProductCollection(Product[] products)
        {
            this.products = products;
            foreach (var p in products)
            {
                byId[p.definition.id] = p;
                byStoreId[p.definition.storeSpecificId] = p;
            }
        }

        public HashSet<Product> set => new HashSet<Product>(products);
        public Product[] all => products;

        public Product WithID(string id)
        {
            Product p;
            return id != null && byId.TryGetValue(id, out p) ? p : null;
        }

        public Product WithStoreSpecificID(string id)
        {
            Product p;
            return id != null && byStoreId.TryGetValue(id, out p) ? p : null;
        }
    }

    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product purchasedProduct)
        {
            this.purchasedProduct = purchasedProduct;
        }

        public Product purchasedProduct { get; private set; }
    }
}
