/*
 * Holds a list of products set up in the editor and looks entries up by productId with a linear
 * scan. The first match is returned, so a later entry with the same id is never found.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using UnityEngine;

namespace UI
{
    [System.Serializable]
    public class ProductData
    {
        public string productId;
        [Space]
        public string name;
        public string price;
        public Sprite image;
        [Multiline(5)]
        public string description;
        [Space]
        public string ownedProxyProductId;
    }

    [CreateAssetMenu(menuName = "TorriLio/Product Data Asset")]
    public class ProductDataAsset : ScriptableObject
    {
        [SerializeField] private List<ProductData> products = new();
        /// <summary>
        /// Wraps the list in a read-only view on each access, so callers cannot add or remove
        /// entries.
        /// </summary>
        public ReadOnlyCollection<ProductData> Products => new(products);

        public int ReturnProductIndexFromProductId(string productId)
        {
            for (var i = 0; i < products.Count; i++)
            {
                if (products[i].productId != productId) continue;
                return i;
            }

            // -1 signals that no product has that id; the data lookup below returns null in the
            // same case.
            return -1;
        }

        public ProductData ReturnProductDataFromId(string productId)
        {
            for (var i = 0; i < products.Count; i++)
            {
                if (products[i].productId != productId) continue;
                return products[i];
            }

            return null;
        }
    }
}
