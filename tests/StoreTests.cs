/*
 * Opens the store from the start menu and checks the no-ads item. It covers the price label, the
 * purchase request and its logged answer, a purchase button disabled by a store that failed to
 * initialize, and an item built with no app behind it. Private fields are reached through
 * reflection to change the product id, replace the AppManager's store, wire an item by hand or
 * make the store's controller answer a purchase as paid.
 */
using Brinonor.OilHunt2;
using System.Reflection;
using Brinonor.AlnoLin.Store;
using Brinonor.OilHunt2.Store;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;

namespace Tests {

    public class StoreTests {

        /// <summary>
        /// Two seconds let the menu settle before the store button is clicked, and one more second
        /// lets the item set its product before the screen is read.
        /// </summary>
        static void OpenStore() {
            World.Run( "wait 2", "click BtnStore", "wait 1" );
        }

        [Fact]
        public void TheNoAdsItemShowsItsPriceAndATapAsksForAPurchaseThatIsAnsweredUnpaid() {
            World.Start( "StartMenu" );
            OpenStore();
            // The placeholder font has no pound sign, so the price comes culture-formatted with its code.
            Assert.Contains( "text: Price: 2.99 GBP", World.Screen );
            World.Run( "click BtnPurchase" );
            // With no change to the controller, a purchase is answered unpaid. It is logged first
            // as asked and then as failed with PaymentDeclined.
            Assert.True( World.Logged( "Purchase of no_ads asked" ) );
            Assert.True( World.Logged( "Purchase failed: no_ads, PaymentDeclined" ) );
        }

        [Fact]
        public void APriceTheFontCanShowIsShownAsTheStoreLocalisesIt() {
            World.Start( "StartMenu" );
            OpenStore();
            var item = Object.FindObjectsOfType<UIStoreNoAdsItem>()[ 0 ];
            // Writing coins_small into the private productId and calling SetProduct again makes
            // the label read a different price. That price is in dollars, a symbol the font can
            // draw, so it appears as the store localises it.
            typeof( UIStoreNoAdsItem ).GetField( "productId", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( item, "coins_small" );
            item.SetProduct();
            Assert.Contains( "text: Price: $0.99", World.Screen );
        }

        [Fact]
        public void AStoreThatIsNotInitializedDisablesThePurchase() {
            World.Start( "StartMenu" );
            // A new StoreManager is failed by hand and then set as AppManager.Instance.Store
            // before the store opens, so the item finds a store that never initialized.
            var store = new StoreManager();
            store.OnInitializeFailed( InitializationFailureReason.PurchasingUnavailable );
            Assert.True( World.Logged( "Store initialization failed: PurchasingUnavailable" ) );
            typeof( AppManager ).GetProperty( "Store" ).SetValue( AppManager.Instance, store );
            OpenStore();
            // Click returning false, with no log line containing "Purchase", is how the test sees
            // that the button is disabled.
            Assert.False( Example.Host.Click( "BtnPurchase" ) );
            Assert.False( World.Logged( "Purchase" ) );
        }

        [Fact]
        public void WithNoAppTheButtonStaysEnabledAndATapDoesNothing() {
            // After Engine.Reset no scene is loaded, so no AppManager exists. The item's private
            // button and price label are set through reflection, and its HandlePurchase is wired
            // to the button by hand.
            Engine.Reset();
            Button button = null;
            Engine.Build( () => {
                var item = new GameObject( "NoAdsItem" ).AddComponent<UIStoreNoAdsItem>();
                button = item.gameObject.AddComponent<Button>();
                var fields = BindingFlags.Instance | BindingFlags.NonPublic;
                typeof( UIStoreNoAdsItem ).GetField( "buttonPurchase", fields ).SetValue( item, button );
                typeof( UIStoreNoAdsItem ).GetField( "labelPrice", fields ).SetValue( item, item.gameObject.AddComponent<TextMeshProUGUI>() );
                button.onClick.AddListener( item.HandlePurchase );
            } );
            // The log is cleared after the build, so only output from the frame and the tap counts
            // toward the empty-log check.
            World.Log.Clear();
            Engine.Frame();
            Assert.True( button.interactable );
            button.onClick.Invoke();
            Assert.Empty( World.Log );
        }

        [Fact]
        public void OnlyATestsOwnCallMakesThePurchaseAnsweredPaid() {
            World.Start( "StartMenu" );
            // The private controller of the running store is set to answer paid before the store
            // opens. Only with that call does the same tap log a completed purchase.
            var controller = typeof( StoreManager ).GetField( "controller", BindingFlags.Instance | BindingFlags.NonPublic );
            ( (StandInAppStore)controller.GetValue( AppManager.Instance.Store ) ).AnswerPaidForTest();
            OpenStore();
            World.Run( "click BtnPurchase" );
            Assert.True( World.Logged( "Purchase complete: no_ads" ) );
        }
    }
}
