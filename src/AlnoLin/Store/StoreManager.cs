using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

namespace Brinonor.AlnoLin.Store {

    /// <summary>
    /// The app's side of the store: the products by id, and purchases asked of the app store.
    /// </summary>
    public class StoreManager {

        StandInAppStore appStore;

        public bool IsInitialized { get { return appStore != null; } }
        public Dictionary<string, Product> Products { get; protected set; }

        /// <summary>A null app store, one that cannot be reached, leaves the store uninitialized.</summary>
        public void Initialize( StandInAppStore store ) {
            appStore = store;
            Products = new Dictionary<string, Product>();
            if( store != null ) {
                foreach( var product in store.Products ) {
                    Products[ product.definition.id ] = product;
                }
            }
        }

        public void InitiatePurchase( Product product ) {
            Debug.Log( "Purchase of " + product.definition.id + " asked" );
            appStore.Purchase( product, HandlePurchaseResult );
        }

        void HandlePurchaseResult( Product product, bool paid ) {
            if( paid ) {
                Debug.Log( "Purchase complete: " + product.definition.id );
            }
            else {
                Debug.Log( "Purchase failed: " + product.definition.id + " was not paid" );
            }
        }
    }
}
