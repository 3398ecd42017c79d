/*
 * Walks the first-run agreement windows in order and checks the decline path, with the updater's
 * store lookup pointed at an unreachable address.
 */
using UnityEngine;
using Xunit;

// Legal onboarding (disclaimer → terms → privacy → login; decline quits).
public class OnboardingTests : System.IDisposable
{
    // The updater stays on its window when the store is out of reach, so the typed events alone move on.
    private readonly string redirect = System.Environment.GetEnvironmentVariable("UNITY_WEB_REDIRECT");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets the override here and has it
    /// undone in `Dispose`.
    /// </summary>
    public OnboardingTests() => System.Environment.SetEnvironmentVariable("UNITY_WEB_REDIRECT", "http://127.0.0.1:9");

    /// <summary>
    /// Restores the value read before the override. A null value removes the variable again.
    /// </summary>
    public void Dispose() => System.Environment.SetEnvironmentVariable("UNITY_WEB_REDIRECT", redirect);

    [Fact]
    public void FirstRunGoesThroughEveryAgreementToLogin()
    {
        Scene scene = TestScene.Build();
        PlayerLoop.RunSeconds(0.5f);
        // The first window after half a simulated second is the updater.
        Assert.Equal("Updater", scene.Window());
        scene.Ui("MainInterface TryContinueFromUpdaterPanel");
        Assert.Equal("Disclaimer", scene.Window());
        scene.Ui("DisclaimerPanel OnAcceptButton");
        Assert.Equal("TermsOfUse", scene.Window());
        scene.Ui("MainInterface ContinueFromTermsOfUse");
        Assert.Equal("PrivacyPolicy", scene.Window());
        scene.Ui("MainInterface ContinueFromPrivacyPolicy");
        Assert.Equal("Login", scene.Window());
        // Leaving the privacy window stores 1 under `agreementsSeen`.
        Assert.Equal(1, PlayerPrefs.GetInt("agreementsSeen"));

        // With the flag stored, leaving the updater skips the agreements and goes straight to
        // Login.
        scene.Ui("MainInterface TryContinueFromUpdaterPanel");
        Assert.Equal("Login", scene.Window());
    }

    [Fact]
    public void DecliningTheDisclaimerQuitsAndForgetsTheAgreements()
    {
        Scene scene = TestScene.Build();
        // Sets the flag first, so the test can show that declining resets it to 0.
        PlayerPrefs.SetInt("agreementsSeen", 1);
        scene.Ui("DisclaimerPanel OnDeclineButton");
        Assert.True(PlayerLoop.QuitRequested);
        Assert.Equal(0, PlayerPrefs.GetInt("agreementsSeen"));
    }
}
