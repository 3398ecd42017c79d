/*
 * Wires the account, store and updater panels of the built scene through reflection and persistent
 * listeners. Every form input first gets a text component if it lacks one, because Form then
 * attaches to each input's inputText events. The updater gets one step entry per panel type, and
 * the store asset gets its product list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Michsky.MUIP;
using UI;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;

public static partial class SceneBuilder
{
    // The account, store and updater windows as the inspector set them: the text boxes, each form's
    // commit, cancel and typing events, the updater's step panels, the products on sale and the
    // store rows' selection toggle.
    static partial void ConfigureServices(Scene scene)
    {
        var register = scene.Get<RegisterPanel>();
        var account = scene.Get<AccountManagementPanel>();
        // Inactive children are included, so inputs on hidden modals are covered too. ??= adds a
        // TMP_InputField only where inputText is null.
        foreach (Component panel in new Component[] { scene.Get<LoginPanel>(), register, account })
            foreach (CustomInputField field in panel.GetComponentsInChildren<CustomInputField>(true))
                field.inputText ??= field.gameObject.AddComponent<TMPro.TMP_InputField>();

        var registerPassword = (PasswordValidator)FieldValue(register, "passwordValidator");
        var accountPassword = (PasswordValidator)FieldValue(account, "passwordValidator");
        var accountEmail = (EmailValidator)FieldValue(account, "emailValidator");
        // The account panel's two validator objects are given distinct names.
        accountPassword.gameObject.name = "accountPasswordValidator";
        accountEmail.gameObject.name = "accountEmailValidator";
        // The register and change-password forms watch both password fields; the e-mail form
        // watches one field.
        Form(registerPassword, register.OnRegisterButton, register.OnCancelRegistrationButton, registerPassword.OnPasswordValueChanged, "passwordBase", "passwordConfirm");
        Form(accountPassword, account.OnChangePasswordButton, account.OnCloseChangePasswordModal, accountPassword.OnPasswordValueChanged, "passwordBase", "passwordConfirm");
        Form(accountEmail, account.OnSubmitUpdateEmail, account.OnCloseUpdateEmailModal, accountEmail.OnEmailValueChanged, "emailInput");

        var updater = scene.Get<UpdaterPanel>();
        var steps = (IList)FieldValue(updater, "updaterPanels");
        // The step type is read from the list's generic argument, so the code never names it.
        Type step = steps.GetType().GetGenericArguments()[0];
        // One step is made for each panelType value, in the order Enum.GetValues returns them.
        // Each step points at the updater's child named after that value.
        foreach (object type in Enum.GetValues(step.GetField("panelType").FieldType))
        {
            // The true argument allows a non-public parameterless constructor.
            object panel = Activator.CreateInstance(step, true);
            step.GetField("panelType").SetValue(panel, type);
            step.GetField("target").SetValue(panel, Child(updater.gameObject, type.ToString()).gameObject);
            steps.Add(panel);
        }

        var products = (List<ProductData>)FieldValue(scene.Asset<ProductDataAsset>(), "products");
        products.Add(new ProductData { productId = "batc_base", name = "Base program", price = "49.99", ownedProxyProductId = "batc_support", description = "Air traffic control for your flights." });
        products.Add(new ProductData { productId = "batc_support", name = "Support pack", price = "9.99", description = "The base program and a thank-you for supporting it." });
        products.Add(new ProductData { productId = "batc_upgrade", name = "Upgrade", price = "19.99", description = "Upgrades the base program to the support pack." });
        var row = (ProductItem)FieldValue(scene.Get<StorePanel>(), "productItemPrefab");
        UnityEventTools.AddPersistentListener(((UnityEngine.UI.Toggle)FieldValue(row, "selectionToggle")).onValueChanged, row.OnProductSelected);
    }

    /// <summary>
    /// Hooks a form's commit event to a string handler and its cancel event to a parameterless one.
    /// It then calls typed on every change of each named input; typed is a void listener, so it
    /// never receives the text.
    /// </summary>
    private static void Form(MonoBehaviour form, UnityAction<string> commit, UnityAction cancel, UnityAction typed, params string[] inputs)
    {
        UnityEventTools.AddPersistentListener((UnityEvent<string>)FieldValue(form, "onCommitEvent"), commit);
        UnityEventTools.AddPersistentListener((UnityEvent)FieldValue(form, "onCancelEvent"), cancel);
        foreach (string input in inputs)
            UnityEventTools.AddVoidPersistentListener(((CustomInputField)FieldValue(form, input)).inputText.onValueChanged, typed);
    }
}
