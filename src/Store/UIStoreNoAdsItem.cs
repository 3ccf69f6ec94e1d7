/*
 * Shows a store product's price on a label and starts its purchase. Start calls SetProduct, which
 * looks the product up by productId once the store is initialized and caches it in product.
 * HandlePurchase uses that cached product, so it does nothing until a SetProduct call has found
 * one.
 */
using UnityEngine;
using UnityEngine.UI;
using Brinonor.AlnoLin.Store;
using TMPro;

namespace Brinonor.OilHunt2.Store
{
	public class UIStoreNoAdsItem : MonoBehaviour
	{
		[SerializeField]
		protected string productId;

		[SerializeField]
		protected TextMeshProUGUI labelPrice;

		[SerializeField]
		protected Button buttonPurchase;

		protected UnityEngine.Purchasing.Product product;

		void Start ()
		{
			SetProduct();
		}

		public void SetProduct() 
		{
			buttonPurchase.interactable = true;
			var app = AppManager.Instance;
			// With no AppManager the button stays interactable and the label is left untouched.
			if ( app != null )
			{
				var store = app.Store;
				// An uninitialized store disables the button and leaves product as it was, so
				// calling SetProduct again later is needed.
				if ( ! store.IsInitialized )
				{
					buttonPurchase.interactable = false;
					return;
				}
				product = store.Products[ productId ];
				var metadata = product.metadata;
				var priceString = metadata.localizedPriceString;
				// Falls back to a culture-formatted price when the label's font lacks a character
				// used in the store's localized string.
				if ( ! labelPrice.font.HasCharacters( priceString ) )
				{
					priceString = UnityToolbag.TextSource.TextSource.Instance.GetCultureFormattedPrice( metadata.localizedPrice ,metadata.isoCurrencyCode );
				}
				labelPrice.text = priceString;
			}
		}

		public void HandlePurchase()
		{
			if ( product == null )
			{
				return;
			}
			AppManager.Instance.Store.InitiatePurchase( product );
		}
	}
}
