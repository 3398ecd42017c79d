/*
 * Lists purchasable products, tracks the selected one and starts a purchase through the backend.
 * On opening, it rebuilds the product list from the product data asset and hides entries according
 * to which base, support and upgrade products the session already owns. Selecting a product
 * updates the typed description and the purchase button. The purchase button opens a modal, and
 * either payment route starts a coroutine that posts the selection and session id and then opens
 * the URL the backend returns. A busy flag blocks a second purchase until that coroutine ends.
 */
using System.Collections.Generic;
using System.Collections;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.UI;
using Michsky.MUIP;
using System.Text;
using UnityEngine.Networking;

namespace UI
{
    public class StorePanel : MonoBehaviour, IMainUIPanel
    {
		[SerializeField] private ProductItem productItemPrefab;
		[SerializeField] private Transform productHolder;
		[SerializeField] private ToggleGroup toggleGroup;
		[SerializeField] private ProductDataAsset productDataAsset;
		[SerializeField] private TypewriterEffect productDescription;
		[SerializeField] private ButtonManager purchaseButton;
		[SerializeField] private SessionInformationAsset sessionAsset;
		[SerializeField] private MainInterfaceErrorHandler errorHandler;
		[SerializeField] private MainInterface mainInterface;
		[SerializeField] private ModalWindowManager purchaseModeSelectionModal;

		/// <summary>
		/// An empty value means no selection; SyncPurchaseButton treats an empty proxy id as no
		/// proxy.
		/// </summary>
		private string selectedProductId = string.Empty;
		private string selectedProxyProductId = string.Empty;
		/// <summary>
		/// Cached on open. OnSelectProduct indexes into it with an index taken from the product
		/// data asset, so the two must share the same order.
		/// </summary>
		private ReadOnlyCollection<ProductData> products;
		private bool busy = false;

		public void OnPanelOpened()
        {
			selectedProductId = string.Empty;
			selectedProxyProductId = string.Empty;
			// Clears the toggles without firing their callbacks, matching the cleared selection.
			toggleGroup.SetAllTogglesOff(false);
			productDescription.SyncText("Select a product!");
			products = productDataAsset.Products;

			// Old items are destroyed so that reopening does not duplicate the list.
			foreach (Transform child in productHolder)
				Destroy(child.gameObject);

			// Ownership decides what is offered. With nothing owned, base and support show, but
			// upgrade and the voice packs are hidden. Owning only base shows base, upgrade and the
			// voice packs and hides support.
			bool hasBase = sessionAsset.ProductOwnedIds.Contains("batc_base");
			bool hasSupport = sessionAsset.ProductOwnedIds.Contains("batc_support");
			bool hasUpgrade = sessionAsset.ProductOwnedIds.Contains("batc_upgrade");
			
			foreach (var product in products)
			{
				if (product.productId == "batc_base" && (hasSupport || (hasBase && hasUpgrade)))
					continue;
				if (product.productId == "batc_support" && (hasBase && !hasUpgrade))
					continue;
				// Upgrade is offered only when base is owned and neither support nor upgrade is.
				if (product.productId == "batc_upgrade" && (hasSupport || hasUpgrade || !(hasBase || hasSupport)))
					continue;
				if ((product.productId == "voicepack_medium" || product.productId == "voicepack_large") && !(hasBase || hasSupport))
					continue;
				ProductItem productInstance = Instantiate(productItemPrefab, productHolder);
				// Each item is given this panel so it can report a selection back through
				// OnSelectProduct.
				productInstance.SyncProduct(this, product, toggleGroup);
			}

			SyncPurchaseButton();
        }

		public void OnSelectProduct(ProductData product)
        {
			int productIndex = productDataAsset.ReturnProductIndexFromProductId(product.productId);
			// An id missing from the data asset leaves the previous selection and button state
			// unchanged.
			if (productIndex == -1)
            {
				EventLogger.LogError($"Product: {product.productId} cannot be found!");
				return;
            }

			string description = products[productIndex].description;
			productDescription.SyncText(description);
			selectedProductId = product.productId;
			selectedProxyProductId = product.ownedProxyProductId;
			SyncPurchaseButton();
        }

		public void OnPurchaseButton()
        {
			purchaseModeSelectionModal.Open();
        }

		public void OnClosePurchaseSelectionModeModal()
        {
			purchaseModeSelectionModal.Close();
        }

		public void OnPurchaseWithPayPal()
        {
			// Prevents a second purchase from starting while one is still in flight.
			if (busy)
				return;
			mainInterface.OpenWindow("WaitingForPurchase");
			StartCoroutine(PayPalPurchaseAsync());
			Singleton<RemoteServerConnectionManager>.main.StartProductChecking();
			busy = true;
			OnClosePurchaseSelectionModeModal();
        }

        public void OnPurchaseWithCreditCard()
        {
            if (busy)
                return;

			mainInterface.OpenWindow("WaitingForPurchase");
			StartCoroutine(CreatePurchaseIntentAsync());
			Singleton<RemoteServerConnectionManager>.main.StartProductChecking();
			busy = true;
			OnClosePurchaseSelectionModeModal();
		}

		private IEnumerator CreatePurchaseIntentAsync()
        {
			// The request body is built by hand as JSON: the product id, the session id and a
			// fixed USD currency code.
			StringBuilder productInfo = new StringBuilder("{\"product_id\":\"");
			productInfo.Append(selectedProductId + "\",\"session_id\":\"");
			productInfo.Append(sessionAsset.SessionId + "\",\"currency_code\":\"USD\"}");

			string url = "https://lm.store-backend.example/cc/api/v1/create_batc_intent";
			UnityWebRequest webRequest = UnityWebRequest.Post(url, productInfo.ToString(), "application/json");
			yield return webRequest.SendWebRequest();
			while (!webRequest.isDone)
				yield return null;
			// Any failure returns to the Store window with an error and clears busy so another
			// attempt can start.
			if (webRequest.result != UnityWebRequest.Result.Success)
            {
				mainInterface.OpenWindow("Store");
				errorHandler.DisplayError("Purchase error, please try again.", false, false);
				busy = false;
				yield break;
			}
			byte[] purchaseData = webRequest.downloadHandler.data;
			string purchaseResponse = Encoding.Default.GetString(purchaseData);

			// The intent response body is forwarded unchanged as the body of the checkout request.
			url = "https://lm.store-backend.example/cc/api/v1/create_batc_checkout";
			UnityWebRequest webRequestCo = UnityWebRequest.Post(url, purchaseResponse, "application/json");
			webRequestCo.SendWebRequest();
			while (!webRequestCo.isDone)
				yield return null;
			if (webRequestCo.result != UnityWebRequest.Result.Success)
			{
				mainInterface.OpenWindow("Store");
				errorHandler.DisplayError("Purchase error, please try again.", false, false);
				busy = false;
				yield break;
			}
			byte[] coData = webRequestCo.downloadHandler.data;
			string purchaseCoResponse = Encoding.Default.GetString(coData);
			// The checkout response body is treated as a URL and opened outside the app.
			Application.OpenURL(purchaseCoResponse);

			busy = false;
		}

		private void SyncPurchaseButton()
        {
			bool anyToggleOn = toggleGroup.AnyTogglesOn();
			// Ownership counts through the product itself or through its proxy id. For example, a
			// selected item whose proxy id the session owns keeps the button off.
			bool hasProduct = sessionAsset.ReturnProductOwned(selectedProductId) || (!string.IsNullOrEmpty(selectedProxyProductId) && sessionAsset.ReturnProductOwned(selectedProxyProductId));

			// The button is usable only when some item is toggled on and neither that item nor its
			// proxy is owned.
			if (!anyToggleOn || hasProduct)
            {
				purchaseButton.isInteractable = false;
				purchaseButton.UpdateUI();
				return;
			}
			purchaseButton.isInteractable = true;
			purchaseButton.UpdateUI();
		}

		private IEnumerator PayPalPurchaseAsync()
        {
			EventLogger.Log("*** Starting PayPal purchase, productId is: " + selectedProductId, false);
			StringBuilder productInfo = new StringBuilder("{\"product_id\":\"");
			productInfo.Append(selectedProductId + "\",\"session_id\":\"");
			productInfo.Append(sessionAsset.SessionId + "\",\"currency_code\":\"USD\"}");

			string url = "https://lm.store-backend.example/cc/api/v1/ppp";
			UnityWebRequest webRequest = UnityWebRequest.Post(url, productInfo.ToString(), "application/json");
			yield return webRequest.SendWebRequest();
			while (!webRequest.isDone)
				yield return null;
			if (webRequest.result != UnityWebRequest.Result.Success)
			{
				mainInterface.OpenWindow("Store");
				errorHandler.DisplayError("Purchase error, please try again.", false, false);
				busy = false;
				yield break;
			}
			byte[] purchaseData = webRequest.downloadHandler.data;
			string paypalResponse = Encoding.Default.GetString(purchaseData);
			// Here the single response body is the page to open, unlike the two-step card flow.
			Application.OpenURL(paypalResponse);
			busy = false;
		}
	}

}
