/*
 * Displays one row of the store. SyncProduct fills in the name, a price with a dollar prefix, the
 * image and an owned check, and joins the row's toggle to the shared group. Selecting the toggle
 * then reports the product to the StorePanel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace UI
{
    public class ProductItem : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI productName;
        [SerializeField] private TextMeshProUGUI productPrice;
        [SerializeField] private Image productImage;
        [SerializeField] private GameObject ownedCheck;

        [SerializeField] private SessionInformationAsset sessionAsset;

        [Space]
        [SerializeField] private Toggle selectionToggle;
        
        private bool initialized;
        private StorePanel storePanel;
        private ProductData thisProduct;
        
        public void SyncProduct(StorePanel storePanel, ProductData productData, ToggleGroup toggleGroup)
        {
            this.storePanel = storePanel;
            thisProduct = productData;
            selectionToggle.group = toggleGroup;
            productName.text = productData.name;
            productPrice.text = $"${productData.price}";
            productImage.sprite = productData.image;
            initialized = true;
            // The product counts as owned if the session owns it directly or, when a proxy id is
            // set, owns that proxy id. An empty proxy id is never looked up, so "4.99" with no
            // proxy shows "$4.99" and depends only on productId.
            var owned = sessionAsset.ReturnProductOwned(productData.productId) ||
                        (!string.IsNullOrEmpty(productData.ownedProxyProductId) && sessionAsset.ReturnProductOwned(productData.ownedProxyProductId));
            ownedCheck.SetActive(owned);
        }

        /// <summary>
        /// Deselection is ignored, and so are toggle events that fire before SyncProduct, since
        /// storePanel and thisProduct are unset until then.
        /// </summary>
        public void OnProductSelected(bool selected)
        {
            if (!selected)
                return;
            
            if (!initialized)
                return;
            
            storePanel.OnSelectProduct(thisProduct);
        }
    }
}
