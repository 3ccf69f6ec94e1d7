/*
 * Connects the game to Unity IAP. Initialize registers each product of the default catalog and
 * starts UnityPurchasing with this object as the listener. OnInitialized then stores the
 * controller and indexes its products by id. Until that happens, IsInitialized is false and
 * Products is null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

namespace Brinonor.AlnoLin.Store {

    /// <summary>
    /// The app's side of the store: the catalog's products by id, and purchases asked of the app store.
    /// </summary>
    public class StoreManager : IStoreListener {

        IStoreController controller;

        public bool IsInitialized { get { return controller != null; } }
        public Dictionary<string, Product> Products { get; protected set; }

        public void Initialize() {
            var builder = ConfigurationBuilder.Instance( StandardPurchasingModule.Instance() );
            foreach( var item in ProductCatalog.LoadDefaultCatalog().allProducts ) {
                builder.AddProduct( item.id, item.type );
            }
            UnityPurchasing.Initialize( this, builder );
        }

        public void OnInitialized( IStoreController controller, IExtensionProvider extensions ) {
            this.controller = controller;
            Products = new Dictionary<string, Product>();
            foreach( var product in controller.products.all ) {
                // A repeated product id overwrites the earlier entry.
                Products[ product.definition.id ] = product;
            }
        }

        public void OnInitializeFailed( InitializationFailureReason error ) {
            Debug.Log( "Store initialization failed: " + error );
        }

        public void InitiatePurchase( Product product ) {
            Debug.Log( "Purchase of " + product.definition.id + " asked" );
            // This uses the stored controller, so IsInitialized must be true first.
            controller.InitiatePurchase( product );
        }

        public PurchaseProcessingResult ProcessPurchase( PurchaseEventArgs e ) {
            Debug.Log( "Purchase complete: " + e.purchasedProduct.definition.id );
            // Returning Complete tells Unity IAP the purchase is finished; nothing else is
            // recorded here.
            return PurchaseProcessingResult.Complete;
        }

        public void OnPurchaseFailed( Product product, PurchaseFailureReason reason ) {
            Debug.Log( "Purchase failed: " + product.definition.id + ", " + reason );
        }
    }
}
