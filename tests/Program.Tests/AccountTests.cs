/*
 * Drives the login, registration, password reset and account windows by typing UI event lines into
 * a built scene, while a services fixture logs each call as "call -> status". Error reads the
 * fatal modal's description through reflection. Refused polls until that text is non-empty and the
 * log shows the refused call, so each test waits for both the server round trip and the shown
 * message before comparing wording.
 */
using Michsky.MUIP;
using UnityEngine;
using Xunit;

// Login, register, forgot password, account: the licence server stand-in refuses every call.
public class AccountTests
{
    public static Scene Build()
    {
        // The value is discarded: reading Url only touches the services fixture before the scene
        // is built, as the traffic-load test in AirportTests also does.
        ServicesFixture.Url.ToString();
        return TestScene.Build();
    }

    /// <summary>The text of the error dialog (MainInterfaceErrorHandler's fatal modal).</summary>
    public static string Error(Scene scene) =>
        ((ModalWindowManager)SceneBuilder.FieldValue(scene.Get<UI.MainInterfaceErrorHandler>(), "fatalErrorModal")).windowDescription.text;

    /// <summary>
    /// Waiting on both conditions ties the shown error to the server's refusal of that call rather
    /// than to a form rule. The result is whatever RunUntil returns, which the tests assert true.
    /// </summary>
    private static bool Refused(Scene scene, string call) =>
        ServicesFixture.RunUntil(() => Error(scene) != "" && ServicesFixture.Log.Contains(call + " -> 401"));

    [Fact]
    public void LoginIsRefusedAndShown()
    {
        Scene scene = Build();
        scene.Ui("MainInterface OpenWindow Login");
        scene.Ui("LoginPanel.loginNameInput = pilotname");
        scene.Ui("LoginPanel OnLoginButton");
        // With the password still empty, pressing login must leave the description empty; only the
        // second press reaches the server.
        Assert.Equal("", Error(scene));
        scene.Ui("LoginPanel.loginPasswordInput = secret123");
        scene.Ui("LoginPanel OnLoginButton");
        Assert.True(Refused(scene, "login_1"));
        Assert.Equal("User name or password is incorrect. Please try again.", Error(scene));
        Assert.False(scene.Asset<SessionInformationAsset>().IsLoggedIn);
    }

    [Fact]
    public void SavedSessionIsRefusedAndForgotten()
    {
        Scene scene = Build();
        // These are set before the login window opens, so opening it tries the saved session. That
        // attempt is refused, and the test checks that sessionId is gone from PlayerPrefs.
        PlayerPrefs.SetInt("rememberMe", 1);
        PlayerPrefs.SetString("sessionId", "saved-session");
        scene.Ui("MainInterface OpenWindow Login");
        Assert.True(Refused(scene, "restore_session_1"));
        Assert.Equal("Login unsuccessful! Please try again.", Error(scene));
        Assert.False(PlayerPrefs.HasKey("sessionId"));
    }

    /// <summary>Fills the registration form (password secret123, confirmed as given) and submits it.</summary>
    static Scene Register(string name, string email, string confirm)
    {
        Scene scene = Build();
        scene.Ui("MainInterface OpenWindow Register");
        scene.Ui("RegisterPanel.registerNameInput = " + name);
        scene.Ui("RegisterPanel.emailInput = " + email);
        // The base password is always secret123 and only the confirmation varies, so any other
        // confirm value trips the match rule.
        scene.Ui("passwordValidator.passwordBase = secret123");
        scene.Ui("passwordValidator.passwordConfirm = " + confirm);
        scene.Ui("passwordValidator OnEnterButton");
        return scene;
    }

    [Fact]
    public void RegistrationIsRefusedWithTheServersAnswer()
    {
        Scene scene = Register("newpilot1", "Pilot@Example.com", "secret123");
        Assert.True(Refused(scene, "register_user"));
        // StartsWith is used because the message goes on after this part; the quoted name is the
        // one typed into the form.
        Assert.StartsWith("Refused: register_user for 'newpilot1'.", Error(scene));
    }

    [Theory]
    [InlineData("short", "pilot@example.com", "secret123", "User name must be at least 8 characters!")]
    [InlineData("newpilot1", "pilot@example", "secret123", "Must enter a valid email address!")]
    [InlineData("newpilot1", "pilot@example.com", "secret12", "Passwords do not match!")]
    public void RegistrationFormRulesStopBeforeTheServer(string name, string email, string confirm, string error)
    {
        // Each row breaks one rule: a five-letter name, an address with no dot after the @, or a
        // confirmation missing its last character. The window staying on Register shows the form
        // did not move on.
        Scene scene = Register(name, email, confirm);
        Assert.Equal(error, Error(scene));
        Assert.Equal("Register", scene.Window());
    }

    [Fact]
    public void ForgotPasswordLinkIsRefused()
    {
        Scene scene = Build();
        scene.Ui("MainInterface OpenWindow Login");
        scene.Ui("LoginPanel OnForgotPasswordButton");
        scene.Ui("LoginPanel.passwordResetEmailInput = Pilot@Example.com");
        scene.Ui("LoginPanel SubmitForgotPasswordButton");
        Assert.True(Refused(scene, "gen_link"));
        Assert.StartsWith("Unable to generate a Password Link", Error(scene));
    }

    /// <summary>The account window behind the login gate: the session set here as a login would.</summary>
    public static Scene SignedIn(string session)
    {
        Scene scene = Build();
        var asset = scene.Asset<SessionInformationAsset>();
        // The session, name and email are written straight into the session asset, so the account
        // window opens without the refused login.
        asset.SetSessionId(session, false);
        asset.SetUserName("pilotname");
        asset.SetUserEmail("pilot@example.com");
        return scene;
    }

    [Fact]
    public void AccountCallsAreRefusedAndLogoutReturnsToLogin()
    {
        Scene scene = SignedIn("account-session");
        scene.Ui("MainInterface OpenWindow Account");
        var versions = (CustomDropdown)SceneBuilder.FieldValue(scene.Get<UI.AccountManagementPanel>(), "versionDropdown");
        // The version list still fills with one entry although calls are refused; RunUntil waits
        // for exactly one item.
        Assert.True(ServicesFixture.RunUntil(() => versions.items.Count == 1));
        Assert.Equal("EarlyAccess", versions.items[0].itemName);

        scene.Ui("Account OnOpenChangePasswordModal");
        scene.Ui("accountPasswordValidator.passwordBase = newsecret1");
        scene.Ui("accountPasswordValidator.passwordConfirm = newsecret1");
        scene.Ui("accountPasswordValidator OnEnterButton");
        Assert.True(Refused(scene, "update_password"));
        Assert.Equal("Password change failed! Your password has NOT been updated!", Error(scene));

        scene.Ui("Account OnLogoutButton");
        Assert.Equal("Login", scene.Window());
        Assert.False(scene.Asset<SessionInformationAsset>().IsLoggedIn);
    }

    [Fact]
    public void EmailUpdateStopsAtTheRefusedCheck()
    {
        Scene scene = SignedIn("email-session");
        scene.Ui("MainInterface OpenWindow Account");
        scene.Ui("Account OnOpenUpdateEmailModal");
        scene.Ui("accountEmailValidator.emailInput = New@Example.com");
        scene.Ui("accountEmailValidator OnEnterButton");
        Assert.True(Refused(scene, "email_check"));
        Assert.Equal("An error occurred contacting the TorriLio servers.", Error(scene));
        // The refused email_check ends the flow, so no update_email call is logged.
        Assert.DoesNotContain("update_email", ServicesFixture.Log);
    }
}
