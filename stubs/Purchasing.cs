// Stand-in for the Unity IAP store (not the store): it answers on later engine frames and logs each answer.
// Settings: STORE_DELAY=<seconds> before it answers the connection; STORE_FAIL=1 makes the connection fail.
// It answers every purchase unpaid unless a test's own code sets UnityPurchasing.pays.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable }
    public enum InitializationFailureReason { PurchasingUnavailable }
    public enum PurchaseFailureReason { PaymentDeclined }
    public enum PurchaseProcessingResult { Complete }

    public interface IExtensionProvider { }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
    }

    public class Product { public string id; }

    /// <summary>
    /// It carries no purchased product, unlike Unity IAP's PurchaseEventArgs, whose
    /// purchasedProduct tells what was bought.
    /// </summary>
    public class PurchaseEventArgs { }

    public class ProductCollection
    {
        internal readonly Dictionary<string, Product> byId = new();
        public Product WithID(string id) => byId.GetValueOrDefault(id);
    }

    public class StandardPurchasingModule
    {
        public static StandardPurchasingModule Instance() => new();
    }

    public class ConfigurationBuilder
    {
        internal readonly ProductCollection products = new();
        public static ConfigurationBuilder Instance(StandardPurchasingModule module) => new();
        public void AddProduct(string id, ProductType type) => products.byId[id] = new Product { id = id };
    }

    public static class UnityPurchasing
    {
        public static float answerDelay = float.Parse(Environment.GetEnvironmentVariable("STORE_DELAY") ?? "0");
        public static bool fails = Environment.GetEnvironmentVariable("STORE_FAIL") != null;
        public static bool pays;

        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            Engine.RunLater(answerDelay, () =>
            {
                if (fails)
                {
                    Console.WriteLine("[store] failed: " + InitializationFailureReason.PurchasingUnavailable);
                    listener.OnInitializeFailed(InitializationFailureReason.PurchasingUnavailable);
                    return;
                }
                Console.WriteLine("[store] connected");
                var store = new Store { listener = listener, products = builder.products };
                listener.OnInitialized(store, store);
            });
        }

        class Store : IStoreController, IExtensionProvider
        {
            public IStoreListener listener;
            public ProductCollection products { get; set; }

            public void InitiatePurchase(Product product) => Engine.RunLater(0, () =>
            {
                if (!pays)
                {
                    Console.WriteLine("[store] not paid for " + product.id + ": " + PurchaseFailureReason.PaymentDeclined);
                    listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                    return;
                }
                Console.WriteLine("[store] paid for " + product.id);
                // The result is dropped, whereas in Unity IAP a Pending result keeps the
                // transaction open.
                listener.ProcessPurchase(new PurchaseEventArgs());
            });
        }
    }
}
