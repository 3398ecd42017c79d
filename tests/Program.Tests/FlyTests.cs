using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using Xunit;

// Fly and leave, behind the base-product gate (set here as a successful login would).
public class FlyTests
{
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    /// <summary>Points SIM_STATE at a new file holding text (none when null: no simulator running).</summary>
    public static string SimState(string text)
    {
        string path = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N") + ".state");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (text != null) File.WriteAllText(path, text);
        // The native simulator library reads the process environment, which .NET does not write.
        setenv("SIM_STATE", path, 1);
        Environment.SetEnvironmentVariable("SIM_STATE", path);
        return path;
    }

    /// <summary>Runs frames in step with the clock until the condition holds (the helper server runs in real time).</summary>
    public static bool RunUntil(Func<bool> condition, float seconds = 30f)
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!condition() && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(10);
            double now = clock.Elapsed.TotalSeconds;
            PlayerLoop.RunFrame((float)(now - last));
            last = now;
        }
        return condition();
    }

    /// <summary>Logs in with the base product, types a SimBrief id and presses Fly (traffic off). The SimBrief
    /// plan (services stand-in) departs KPAO, which the simulator has in SIM_SCENERY; the player is parked there.</summary>
    public static Scene Fly(string state = "latitude=37.458384 longitude=-122.108459 altitude=7 heading=233 com1=125.000 on_ground=1 groundaltitude=7")
    {
        _ = ServicesFixture.Url;
        Environment.SetEnvironmentVariable("SIM_SCENERY", Path.Combine(AppContext.BaseDirectory, "Editor/StreamingAirports/GeneratedAirports"));
        SimState(state);
        Scene scene = TestScene.Build();
        scene.Asset<SessionInformationAsset>().SetUnitsRemaining(50000);
        scene.SignIn("batc_base");
        scene.Ui("MainInterface.idInput = 123456");
        scene.Ui("runTrafficInjection SetOff");
        Assert.True(StartProgram.UiEvent(scene, "MainInterface OnStartProgramButton"));
        return scene;
    }

    public static bool Ready(Scene scene) => RunUntil(() => scene.Asset<BoolValue>("applicationReady").Value);

    static string Error(Scene scene) =>
        ((Michsky.MUIP.ModalWindowManager)SceneBuilder.FieldValue(scene.Get<UI.MainInterfaceErrorHandler>(), "fatalErrorModal")).windowDescription.text;

    [Fact]
    public void FlyLoadsTheDepartureAirportOpensTheAtcWindowAndQuittingStopsTheToolbarServer()
    {
        Scene scene = Fly();
        Assert.True(Ready(scene), scene.Window());
        Assert.Equal("ATCInterface", scene.Window());
        Assert.Equal(37.458384, scene.Asset<PlayerData>().playerLatitude, 6);
        Assert.True(RunUntil(() => scene.Asset<AirportData>().ReturnHasAirportLoaded("KPAO"), 10f));
        Assert.True(scene.Get<ToolbarServer>().IsToolbarServerRunning);
        Assert.True(scene.Get<ServerUtilitiesCommunicator>().IsConnected);

        scene.Asset<VoidEvent>("onEscapeKey").Invoke();
        Assert.True(((Michsky.MUIP.ModalWindowManager)SceneBuilder.FieldValue(scene.Get<UI.MainInterface>(), "exitFlightModal")).isOn);
        scene.Ui("MainInterface OnQuitToMainMenu");
        Assert.Equal("MainMenu", scene.Window());
        Assert.False(scene.Get<ToolbarServer>().IsToolbarServerRunning);

        // The helper server is kept: flying again reuses it.
        scene.Ui("runTrafficInjection SetOff");
        Assert.True(StartProgram.UiEvent(scene, "MainInterface OnStartProgramButton"));
        Assert.True(RunUntil(() => scene.Window() == "ATCInterface"));
        Assert.True(scene.Get<ToolbarServer>().IsToolbarServerRunning);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<PlayerAircraft>()); // one player aircraft per flight

        // Logged in elsewhere: back to login; signed in again, closing the options returns to the main menu.
        scene.Asset<VoidEvent>("onDisplayLoginError").Invoke();
        scene.SignIn("batc_base");
        scene.Ui("MainInterface OpenWindow Options");
        scene.Ui("MainInterface CloseOptionsButton");
        Assert.Equal("MainMenu", scene.Window());
    }

    [Fact]
    public void NoSimulatorShowsNoResponse()
    {
        Scene scene = Fly(null);
        Assert.True(RunUntil(() => scene.Get<SimConnectServerCommunicator>().IsConnected));
        PlayerLoop.RunSeconds(21f);
        Assert.Equal("No response from simulator. Aborting.", Error(scene));
        Assert.Equal("MainMenu", scene.Window());
    }

    [Fact]
    public void WithoutTheBaseProductFlyIsRefusedAndWithItAnEmptySimbriefIdIs()
    {
        Environment.SetEnvironmentVariable("UNITY_EDITOR", "1"); // nor does the editor's inspector pass the gate
        Scene scene = TestScene.Build();
        string window = scene.Window();
        scene.Ui("MainInterface.idInput = 123456");
        foreach (string fly in new[] { "flyButton.isInteractable = True", "MainInterface OnStartProgramButton", "MainInterface StartProgram" })
            Assert.False(StartProgram.UiEvent(scene, fly));
        Environment.SetEnvironmentVariable("UNITY_EDITOR", null);
        PlayerLoop.RunSeconds(1f);
        Assert.Equal(window, scene.Window());
        Assert.False(scene.Get<SimConnectServerCommunicator>().IsConnected);

        scene.Asset<SessionInformationAsset>().SetUnitsRemaining(50000);
        scene.SignIn("batc_base");
        scene.Ui("MainInterface.idInput = ");
        scene.Ui("MainInterface OnStartProgramButton");
        Assert.Equal("Must input a valid Simbrief ID!", Error(scene));
        Assert.False(scene.Get<SimConnectServerCommunicator>().IsConnected);
        Assert.NotEqual("WaitSimConnection", scene.Window());
    }
}
