using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace UI
{
    /// <summary>
    /// Keeps the signed-in session's products and speech units in step with the servers. Owned
    /// products and purchase confirmations are only ever taken from the store backend's answer.
    /// </summary>
    public class RemoteServerConnectionManager : Singleton<RemoteServerConnectionManager>
    {
        [SerializeField] private SessionInformationAsset sessionAsset;

        private const string productsOwnedUrl = "https://lm.store-backend.example/cc/api/v1/products_owned";
        private const string productViewedUrl = "https://lm.store-backend.example/cc/api/v1/product_viewed";
        private const string sessionUnitsUrl = "https://lm.license-server.example/lm/api/v1/session_units";

        // After a purchase or redemption the products are polled every 5 s for at most 10 minutes.
        private const float productCheckInterval = 5f;
        private const float productCheckDuration = 600f;
        private const float monitorInterval = 60f;

        /// <summary>
        /// Shape of the store backend's products reply; field names follow its keys.
        /// </summary>
        private class ProductsResponse
        {
            public string[] owned_products;
            public string[] product_confirmations;
        }

        private Coroutine productChecking;
        private Coroutine monitoring;

        /// <summary>
        /// A POST of the payload as JSON, with the 30 s timeout every request here uses.
        /// </summary>
        private static UnityWebRequest PostJson(string url, object payload)
        {
            var www = UnityWebRequest.Post(url, JsonConvert.SerializeObject(payload), "application/json");
            www.timeout = 30;
            return www;
        }

        /// <summary>
        /// Replaces the owned products and pending confirmations with the server's lists. A failed
        /// request leaves no product owned.
        /// </summary>
        public IEnumerator GetProductsAsync()
        {
            var www = PostJson(productsOwnedUrl, new { session_id = sessionAsset.SessionId });
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                EventLogger.LogError($"Unable to get the owned products: {www.error}");
                sessionAsset.SetProductOwnedIds(new List<string>());
                yield break;
            }

            var response = JsonConvert.DeserializeObject<ProductsResponse>(www.downloadHandler.text);
            sessionAsset.SetProductOwnedIds((response?.owned_products ?? new string[0]).ToList());
            sessionAsset.SetProductConfirmations((response?.product_confirmations ?? new string[0]).ToList());
        }

        /// <summary>
        /// Reports a purchase confirmation as seen. It is dropped locally whatever the answer, so
        /// the main menu does not reopen it at once; an unreported one returns with the next
        /// product refresh.
        /// </summary>
        public IEnumerator SetProductViewed(string productId)
        {
            var www = PostJson(productViewedUrl, new { session_id = sessionAsset.SessionId, product_id = productId });
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
                EventLogger.LogError($"Unable to mark product {productId} as viewed: {www.error}");

            sessionAsset.RemoveProductConfirmation(productId);
        }

        /// <summary>
        /// Polls the products until they change (a purchase completed or a code was redeemed) or
        /// the check times out. Starting again restarts the wait.
        /// </summary>
        public void StartProductChecking()
        {
            if (productChecking != null)
                StopCoroutine(productChecking);

            productChecking = StartCoroutine(ProductCheckingAsync());
        }

        public void OnStartMonitoring()
        {
            OnStopMonitoring();
            monitoring = StartCoroutine(MonitorSessionAsync());
        }

        public void OnStopMonitoring()
        {
            if (monitoring == null)
                return;

            StopCoroutine(monitoring);
            monitoring = null;
        }

        public void OnLogout()
        {
            StopAllCoroutines();
            productChecking = null;
            monitoring = null;
        }

        private IEnumerator ProductCheckingAsync()
        {
            var ownedBefore = new HashSet<string>(sessionAsset.ProductOwnedIds);
            var confirmationsBefore = new HashSet<string>(sessionAsset.ProductConfirmations);

            for (var waited = 0f; waited < productCheckDuration; waited += productCheckInterval)
            {
                yield return new WaitForSeconds(productCheckInterval);
                yield return GetProductsAsync();

                // A new confirmation is then shown by the main menu's modal queue.
                if (!ownedBefore.SetEquals(sessionAsset.ProductOwnedIds) || !confirmationsBefore.SetEquals(sessionAsset.ProductConfirmations))
                    break;
            }

            productChecking = null;
        }

        /// <summary>
        /// Refreshes the remaining speech units while signed in, which raises the low and no time
        /// warnings as they run down.
        /// </summary>
        private IEnumerator MonitorSessionAsync()
        {
            while (sessionAsset.IsLoggedIn)
            {
                yield return new WaitForSeconds(monitorInterval);

                var www = PostJson(sessionUnitsUrl, new { session_id = sessionAsset.SessionId });
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    EventLogger.LogError($"Unable to refresh the session units: {www.error}");
                    continue;
                }

                var response = JsonConvert.DeserializeObject<SessionResponse>(www.downloadHandler.text);
                sessionAsset.SetMaxUnits(response.max_units);
                sessionAsset.SetUnitsRemaining(response.units_remaining);
            }

            monitoring = null;
        }
    }
}
