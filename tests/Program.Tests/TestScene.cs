using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Builds the start's scene on a fresh data folder, as a new run of the program would.</summary>
public static class TestScene
{
    public static Scene Build()
    {
        PlayerLoop.Reset();
        string data = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("UNITY_DATA", data);
        PlayerPrefs.Reload();
        return SceneBuilder.Build();
    }

    /// <summary>Types one UI event line, then runs a second of frames.</summary>
    public static void Ui(this Scene scene, string line)
    {
        // `press PATH [VALUE]` / `release PATH`: a key or button of an input device (not a UI event).
        string[] words = line.Split(' ');
        if (words[0] is "press" or "release")
            new UnityEngine.InputSystem.InputAction(binding: words[1]).Simulate(words[0] == "press",
                words.Length > 2 ? (object)float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture) : null);
        else
            Xunit.Assert.True(StartProgram.UiEvent(scene, line), line);
        PlayerLoop.RunSeconds(1f);
    }

    /// <summary>Signs in owning these products (set here as a successful login would) and opens the main menu.</summary>
    public static void SignIn(this Scene scene, params string[] products)
    {
        var session = scene.Asset<SessionInformationAsset>();
        session.SetSessionId("session", false);
        session.SetProductOwnedIds(new List<string>(products));
        scene.Ui("MainInterface OpenWindow MainMenu");
    }

    public static string Window(this Scene scene)
    {
        var windows = (Michsky.MUIP.WindowManager)SceneBuilder.FieldValue(scene.Get<UI.MainInterface>(), "windowManger");
        return windows.windows[windows.currentWindowIndex].windowName;
    }
}
