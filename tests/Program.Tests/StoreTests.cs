using System.Linq;
using Michsky.MUIP;
using UnityEngine;
using Xunit;

// Store: the store stand-in keeps every order unpaid; only the test's own call sets a product owned.
public class StoreTests
{
    [Fact]
    public void PurchaseStaysUnpaidUntilTheProductIsOwned()
    {
        Scene scene = AccountTests.SignedIn("store-session");
        var session = scene.Asset<SessionInformationAsset>();
        scene.Ui("MainInterface OpenWindow Store");
        var store = scene.Get<UI.StorePanel>();
        var rows = ((Transform)SceneBuilder.FieldValue(store, "productHolder")).GetComponentsInChildren<UI.ProductItem>();
        Assert.Equal(new[] { "Base program", "Support pack" }, rows.Select(r => ((TMPro.TextMeshProUGUI)SceneBuilder.FieldValue(r, "productName")).text));
        ((UnityEngine.UI.Toggle)SceneBuilder.FieldValue(rows[0], "selectionToggle")).isOn = true;
        Assert.True(((ButtonManager)SceneBuilder.FieldValue(store, "purchaseButton")).isInteractable);

        // Only log text written after this offset counts, so entries left in the shared log by
        // earlier tests can't satisfy the waits below.
        int from = ServicesFixture.Log.Length;
        scene.Ui("StorePanel OnPurchaseButton");
        scene.Ui("StorePanel OnPurchaseWithCreditCard");
        Assert.Equal("WaitingForPurchase", scene.Window());
        Assert.True(ServicesFixture.RunUntil(() => ServicesFixture.Log.Substring(from).Contains("create_batc_checkout -> 200")));
        Assert.True(ServicesFixture.RunUntil(() => ServicesFixture.Log.Substring(from).Contains("products_owned -> 200")));
        // Checkout and the ownership poll both answered 200, yet nothing is owned yet, so the
        // session's flag must still be false.
        Assert.False(session.HasBatcProduct);

        ServicesFixture.Call("POST", "/_test/owned?user=store-session&product=batc_base&confirm=true");
        Assert.True(ServicesFixture.RunUntil(() => session.HasBatcProduct, 10f));
        Assert.Equal(new[] { "batc_base" }, session.ProductConfirmations);
    }
}
