/*
 * Checks the options window: saved settings survive a restart, the voice sample rotation, the
 * audio reset, and push-to-talk rebinding. Rebinding writes the shared server config file and
 * reaches a real helper process over a local socket. Tests that touch that file save its text
 * first and write it back afterwards.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Michsky.MUIP;
using UI;
using UnityEngine;
using Xunit;

// Options and key rebinding (the rows of the options window).
public class OptionsTests
{
    /// <summary>
    /// Reads a private field of the scene's options window manager.
    /// </summary>
    static T Widget<T>(Scene scene, string field) => (T)SceneBuilder.FieldValue(scene.Get<OptionsWindowManager>(), field);

    /// <summary>A new run of the program on the same data folder.</summary>
    static Scene Restart()
    {
        // Resets the loop and reloads PlayerPrefs from storage, so the new scene sees only what
        // the previous run saved.
        PlayerLoop.Reset();
        PlayerPrefs.Reload();
        // Built with `SceneBuilder` directly, and half a second is run so the saved options load
        // into the widgets.
        Scene scene = SceneBuilder.Build();
        PlayerLoop.RunSeconds(0.5f);
        return scene;
    }

    [Fact]
    public void SavedOptionsAreLoadedIntoTheWidgetsAndSettingsAfterARestart()
    {
        Scene scene = TestScene.Build();
        scene.Ui("MainInterface OpenWindow Options");
        scene.Ui("OptionsWindowManager.parkedDensitySlider = 8");
        // Animating the switch flips UI sounds from on to off.
        scene.Ui("uiSoundsSwitch AnimateSwitch");
        scene.Ui("autoRespondDropdown ChangeDropdownInfo 1");
        // Quality index 2 is later read back as Premium traffic voice quality.
        scene.Ui("OptionsWindowManager OnTrafficQualityChanged 2");
        // The down arrow moves the first service down one place, so the saved order becomes {1, 0,
        // 2}.
        scene.Ui("modelMatchingPriorityGroup0 OnDownArrowClick");
        // Closing the options window is the step before the restart.
        scene.Ui("MainInterface CloseOptionsButton");

        scene = Restart();
        Assert.Equal(8f, Widget<UnityEngine.UI.Slider>(scene, "parkedDensitySlider").value);
        Assert.Equal("8", Widget<TMPro.TextMeshProUGUI>(scene, "trafficParkedDensityValue").text);
        // The traffic feeder reads the restored density of 8 too, not only the slider.
        Assert.Equal(8, ((IntValue)SceneBuilder.FieldValue(scene.Get<TrafficAI.TrafficDataFeeder>(), "activeTrafficGroundDensitySetting")).Value);
        Assert.False(Widget<SwitchManager>(scene, "uiSoundsSwitch").isOn);
        Assert.Equal(1, Widget<CustomDropdown>(scene, "autoRespondDropdown").selectedItemIndex);
        var voices = scene.Asset<ControllerVoices.AutoRespondCharacterSet>();
        Assert.Same(voices.AutoRespondCharacters[1], voices.CurrentAutoRespondCharacterData);
        Assert.Equal(SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Premium, scene.Asset<VoiceQualityValue>("trafficVoiceQuality").speechVoiceQuality);
        Assert.Equal(new[] { 1, 0, 2 }, ((ModelPriorityValue)SceneBuilder.FieldValue(scene.Get<TrafficAI.TrafficModelManager>(), "modelPriorityValue")).ModelPriorities);
        Assert.Equal("AIG", ((TMPro.TextMeshProUGUI)SceneBuilder.FieldValue(Widget<System.Collections.Generic.List<ModelMatchingPriorityGroup>>(scene, "modelMatchingPriorityGroups")[0], "serviceTitle")).text);
    }

    [Fact]
    public void VoiceSampleButtonPlaysEachSampleOfTheChosenQualityOnceBeforeRepeating()
    {
        Scene scene = TestScene.Build();
        PlayerLoop.RunSeconds(0.5f);
        scene.Ui("OptionsWindowManager OnControllerQualityChanged 1");
        var source = (AudioSource)SceneBuilder.FieldValue(Widget<VoiceSamplePool>(scene, "voiceTestBasic"), "audioSource");
        // Two presses with two samples in the pool. The play order may vary, but each sample plays
        // once before any repeats, so the sorted names are exactly both samples.
        var played = Enumerable.Range(0, 2).Select(_ => { scene.Ui("OptionsWindowManager OnControllerVoiceSampleButton"); return source.clip.name; }).ToList();
        Assert.Equal(new[] { "voiceTestBasic1", "voiceTestBasic2" }, played.OrderBy(n => n));
    }

    [Fact]
    public void RestoringAudioDefaultsSetsFullVolumeAndUiSoundsOn()
    {
        Scene scene = TestScene.Build();
        PlayerLoop.RunSeconds(0.5f);
        // The slider runs 0 to 100 and is stored as a fraction: 40 becomes 0.4, checked to 3
        // decimal places.
        scene.Ui("OptionsWindowManager.voiceVolumeSlider = 40");
        scene.Ui("uiSoundsSwitch SetOff");
        Assert.Equal(0.4f, PlayerPrefs.GetFloat("VoiceVolume"), 3);
        // The reset sets the stored volume back to 1 and turns UI sounds on again.
        scene.Ui("OptionsWindowManager ResetAudioDefaults");
        Assert.Equal(1f, PlayerPrefs.GetFloat("VoiceVolume"));
        Assert.True(Widget<SwitchManager>(scene, "uiSoundsSwitch").isOn);
    }

    [Fact]
    public void RebindingPushToTalkWritesTheKeysCodeForTheHelperAndAnUnsupportedKeyIsRefused()
    {
        string config = File.ReadAllText(Constants.serverConfigFilePath);
        Scene scene = TestScene.Build();
        // Port 0 lets the system pick a free port. It is read and released, then written to the
        // config for the helper to listen on.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        KeyBindingMapper.UpdatePortInConfigFile(port);
        var helper = new Process { StartInfo = new ProcessStartInfo(Application.streamingAssetsPath + "/simconnect_ws")
            { WorkingDirectory = Application.streamingAssetsPath, RedirectStandardError = true, UseShellExecute = false } };
        var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // A null line marks the end of the stream and is skipped.
        helper.ErrorDataReceived += (_, e) => { if (e.Data != null) log.Enqueue(e.Data); };
        try
        {
            helper.Start();
            // Asynchronous reading can begin only after the process has started.
            helper.BeginErrorReadLine();
            // The helper is ready once it logs that it is listening.
            Assert.True(FlyTests.RunUntil(() => log.Any(l => l.Contains("listening"))));
            scene.Ui("ServerUtilitiesCommunicator ConnectToFrequencyConnectWS");
            Assert.True(FlyTests.RunUntil(() => ServerUtilitiesCommunicator.main.IsConnected));
            scene.Ui("MainInterface OpenWindow Options");
            scene.Ui("PushToTalkRebind StartRebinding");
            scene.Ui("press <Keyboard>/f");
            scene.Ui("release <Keyboard>/f");
            // The F key is stored as 70 in slot 1 of `key_bindings`, and the helper logs the
            // updated five-slot array.
            Assert.Equal(70, KeyBindingMapper.ReadConfigFromFile().key_bindings[1]);
            Assert.True(FlyTests.RunUntil(() => log.Any(l => l.Contains("key_bindings [0, 70, 0, 0, 0]"))));
            Assert.Equal("F", ((TMPro.TMP_Text)SceneBuilder.FieldValue(scene.Find("PushToTalkRebind").GetComponent<KeyRebindElement>(), "bindingDisplayNameText")).text);

            scene.Ui("DoActionOneRebind StartRebinding");
            // F13 is refused: the fatal error modal names the key and the stored bindings stay
            // unchanged.
            scene.Ui("press <Keyboard>/f13");
            var fatal = (ModalWindowManager)SceneBuilder.FieldValue(scene.Get<MainInterfaceErrorHandler>(), "fatalErrorModal");
            Assert.Equal("The key f13 is not supported. Please select another.", fatal.windowDescription.text);
            Assert.Equal(new[] { 0, 70, 0, 0, 0 }, KeyBindingMapper.ReadConfigFromFile().key_bindings);
        }
        finally
        {
            // Runs even when an assertion fails: it stops the helper and restores the config text.
            if (!helper.HasExited) helper.Kill();
            File.WriteAllText(Constants.serverConfigFilePath, config);
        }
    }
}
