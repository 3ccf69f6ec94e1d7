// Stand-in for Unity IAP (UnityEngine.Purchasing) and the app store behind it: the store prices the added products
// from the catalog in Resources/ProductCatalog.json, fails to initialize when it can't read it, and answers every
// purchase unpaid.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace UnityEngine.Purchasing {

    public enum ProductType { Consumable, NonConsumable }

    public enum InitializationFailureReason { PurchasingUnavailable }

    public enum PurchaseFailureReason { PaymentDeclined }

    public enum PurchaseProcessingResult { Complete }

    public class ProductCatalogItem {
        public string id;
        public ProductType type;
        internal decimal price;
        internal string currency;
    }

    public class ProductCatalog {
        public List<ProductCatalogItem> allProducts = new List<ProductCatalogItem>();

        public static ProductCatalog LoadDefaultCatalog() {
            return Read() ?? new ProductCatalog();
        }

        /// <summary>Null when the catalog can't be read.</summary>
        internal static ProductCatalog Read() {
            var file = Resources.Load<TextAsset>( "ProductCatalog" );
            if( file == null ) {
                return null;
            }
            var catalog = new ProductCatalog();
            using( var json = JsonDocument.Parse( file.text ) ) {
                foreach( var p in json.RootElement.EnumerateArray() ) {
                    catalog.allProducts.Add( new ProductCatalogItem {
                        id = p.GetProperty( "id" ).GetString(),
                        type = System.Enum.Parse<ProductType>( p.GetProperty( "type" ).GetString() ),
                        price = p.GetProperty( "price" ).GetDecimal(),
                        currency = p.GetProperty( "currency" ).GetString()
                    } );
                }
            }
            return catalog;
        }
    }

    public class ProductDefinition {
        public string id { get; internal set; }
    }

    public class ProductMetadata {
        public string localizedPriceString { get; internal set; }
        public decimal localizedPrice { get; internal set; }
        public string isoCurrencyCode { get; internal set; }
    }

    public class Product {
        public ProductDefinition definition { get; internal set; }
        public ProductMetadata metadata { get; internal set; }
    }

    public class ProductCollection {
        public Product[] all { get; internal set; }
    }

    public class PurchaseEventArgs {
        public Product purchasedProduct { get; internal set; }
    }

    public interface IExtensionProvider {
    }

    public interface IStoreController {
        ProductCollection products { get; }
        void InitiatePurchase( Product product );
    }

    public interface IStoreListener {
        void OnInitialized( IStoreController controller, IExtensionProvider extensions );
        void OnInitializeFailed( InitializationFailureReason error );
        PurchaseProcessingResult ProcessPurchase( PurchaseEventArgs e );
        void OnPurchaseFailed( Product product, PurchaseFailureReason reason );
    }

    public class StandardPurchasingModule {
        public static StandardPurchasingModule Instance() {
            return new StandardPurchasingModule();
        }
    }

    public class ConfigurationBuilder {
        internal readonly List<string> productIds = new List<string>();

        /// <summary>
        /// The module argument is ignored, whereas Unity IAP takes the store implementation from
        /// it.
        /// </summary>
        public static ConfigurationBuilder Instance( StandardPurchasingModule module ) {
            return new ConfigurationBuilder();
        }

        public ConfigurationBuilder AddProduct( string id, ProductType type ) {
            productIds.Add( id );
            return this;
        }
    }

    public static class UnityPurchasing {
        /// <summary>The app store answers at once: the added products that its catalog prices, or a failure.</summary>
        public static void Initialize( IStoreListener listener, ConfigurationBuilder builder ) {
            var catalog = ProductCatalog.Read();
            if( catalog == null ) {
                listener.OnInitializeFailed( InitializationFailureReason.PurchasingUnavailable );
                return;
            }
            // Only added ids that the catalog lists become products, in catalog order. Unity IAP
            // instead keeps each added product in products.all and marks the unavailable ones
            // through availableToPurchase.
            var products = catalog.allProducts.Where( p => builder.productIds.Contains( p.id ) ).Select( MakeProduct ).ToArray();
            var store = new StandInAppStore( listener, products );
            listener.OnInitialized( store, store );
        }

        static Product MakeProduct( ProductCatalogItem item ) {
            // The price string is made here rather than by a store. The first culture whose region
            // uses the item's currency formats the price with the "C" format, and cultures whose
            // names start with en are tried first. A currency that no specific culture uses makes
            // First throw.
            var culture = CultureInfo.GetCultures( CultureTypes.SpecificCultures )
                .OrderBy( c => !c.Name.StartsWith( "en" ) )
                .First( c => new RegionInfo( c.Name ).ISOCurrencySymbol == item.currency );
            return new Product {
                definition = new ProductDefinition { id = item.id },
                metadata = new ProductMetadata { localizedPrice = item.price, isoCurrencyCode = item.currency, localizedPriceString = item.price.ToString( "C", culture ) }
            };
        }
    }

    /// <summary>The app store's side: every purchase is refused unpaid unless a test has asked for paid answers.</summary>
    public class StandInAppStore : IStoreController, IExtensionProvider {
        readonly IStoreListener listener;
        bool answerPaid;

        internal StandInAppStore( IStoreListener listener, Product[] products ) {
            this.listener = listener;
            this.products = new ProductCollection { all = products };
        }

        public ProductCollection products { get; private set; }

        /// <summary>For tests only: from now on purchases are answered paid.</summary>
        public void AnswerPaidForTest() {
            answerPaid = true;
        }

        public void InitiatePurchase( Product product ) {
            if( answerPaid ) {
                listener.ProcessPurchase( new PurchaseEventArgs { purchasedProduct = product } );
            }
            else {
                listener.OnPurchaseFailed( product, PurchaseFailureReason.PaymentDeclined );
            }
        }
    }
}
