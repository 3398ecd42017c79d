/*
 * Fills the purchase confirmation modal for a product id, taking the image and the name from the
 * product asset.
 */
using Michsky.MUIP;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class PuchaseConfirmationModal : MonoBehaviour
    {
        [SerializeField] private ModalWindowManager modalWindow;
        [SerializeField] private ProductDataAsset productData;
        [SerializeField] private Image productImage;
        [SerializeField] private TextMeshProUGUI puchaseDescription;

        public void OnOpenModal(string productId)
        {
            var data = productData.ReturnProductDataFromId(productId);
            // An id that is not in the asset closes the modal instead of showing empty content.
            if (data == null)
            {
                modalWindow.Close();
                return;
            }

            productImage.sprite = data.image;
            // Resizes the image to the sprite's own pixel size before the modal layout is
            // refreshed.
            productImage.SetNativeSize();
            modalWindow.UpdateUI();

            puchaseDescription.text = $"You've purchased {data.name}!";
        }
    }
}
