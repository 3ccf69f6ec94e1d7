// Stand-in for Unity IAP (UnityEngine.Purchasing) and the app store behind it: the products come from the
// catalog in Resources/ProductCatalog.json, and every purchase is answered unpaid.
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace UnityEngine.Purchasing {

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

    public class StandInAppStore {
        bool answerPaid;

        /// <summary>Null when there is no catalog, as when the store cannot be reached.</summary>
        public static StandInAppStore Connect() {
            var catalog = Resources.Load<TextAsset>( "ProductCatalog" );
            return catalog == null ? null : new StandInAppStore( catalog.text );
        }

        StandInAppStore( string catalog ) {
            using( var json = JsonDocument.Parse( catalog ) ) {
                Products = json.RootElement.EnumerateArray().Select( p => MakeProduct(
                    p.GetProperty( "id" ).GetString(), p.GetProperty( "price" ).GetDecimal(), p.GetProperty( "currency" ).GetString() ) ).ToArray();
            }
        }

        public Product[] Products { get; private set; }

        static Product MakeProduct( string id, decimal price, string currency ) {
            var culture = CultureInfo.GetCultures( CultureTypes.SpecificCultures )
                .OrderBy( c => !c.Name.StartsWith( "en" ) )
                .First( c => new RegionInfo( c.Name ).ISOCurrencySymbol == currency );
            return new Product {
                definition = new ProductDefinition { id = id },
                metadata = new ProductMetadata { localizedPrice = price, isoCurrencyCode = currency, localizedPriceString = price.ToString( "C", culture ) }
            };
        }

        /// <summary>For tests only: from now on purchases are answered paid.</summary>
        public void AnswerPaidForTest() {
            answerPaid = true;
        }

        public void Purchase( Product product, Action<Product, bool> onResult ) {
            onResult( product, answerPaid );
        }
    }
}
