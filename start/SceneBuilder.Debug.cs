using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class SceneBuilder
{
    // The developer's tools as the editor's scene held them (each on its own object; its inspector
    // buttons and fields are UI events), the clock and the FPS display that check the editor and the
    // option themselves, and the main menu's donut button with its snow and ornaments.
    static partial void ConfigureDebug(Scene scene)
    {
        var tools = new List<Type> { typeof(DebugTimeManager), typeof(Debugging.FpsDisplay) };
        if (Application.isEditor)
            tools.AddRange(new[] { typeof(DebugNumberConverter), typeof(DebugAirportGenerator), typeof(DebugRunwayTurnoff),
                typeof(DebugRunwayIntersection), typeof(DebugTaxiPathIndexTester), typeof(DebugPushbackPoints), typeof(DebugPushbackPath),
                typeof(DebugPlaneSpawner), typeof(DebugTaxiSpawner), typeof(DebugVectorPathVisualizer),
                typeof(Debugging.DebugTextMicrohphoneTester), typeof(Debugging.DebugActionStackUI), typeof(SpeechEngine.DebugSpeechOutputter),
                typeof(InformationRegionExperiment) });
        Aircraft aircraft = null;
        foreach (Type type in tools)
        {
            AddSceneComponent(type, new GameObject(type.Name));
            Component tool = scene.Get(type);
            // Unity serializes an unset text as empty; the aircraft the tools measure is a traffic aircraft in the scene.
            foreach (var f in SerializedFields(type))
                if (f.FieldType == typeof(string) && f.GetValue(tool) == null) f.SetValue(tool, "");
                else if (f.FieldType == typeof(Aircraft)) f.SetValue(tool, aircraft ??= Object.Instantiate((Aircraft)FieldValue(scene.Get<TrafficAI.AIAircraftManager>(), "aiAircraftPrefab"), scene.Root.transform));
                else if (f.FieldType == typeof(TMPro.TMP_Text)) f.SetValue(tool, Child(tool.gameObject, f.Name).gameObject.AddComponent<TMPro.TextMeshProUGUI>());
            Wire(tool, tool.gameObject, false);
        }
        // The donut button (shown with the support pack) drops donuts; the snow and an ornament sit on it.
        var windows = (Michsky.MUIP.WindowManager)FieldValue(scene.Get<UI.MainInterface>(), "windowManger");
        var donutButton = new GameObject("DonutButton");
        donutButton.transform.SetParent(windows.windows.Find(w => w.windowName == UI.MainInterface.windowNameMainMenu).windowObject.transform, false);
        var spawner = donutButton.AddComponent<UI.DonutSpawner>();
        Wire(spawner, donutButton, false);
        UnityEditor.Events.UnityEventTools.AddPersistentListener(donutButton.AddComponent<Michsky.MUIP.ButtonManager>().onClick, spawner.OnSpawnDonut);
        ((AudioSource)FieldValue(spawner, "chompSfx")).clip = AudioClip.Create("chomp", 4410, 1, 44100, false);
        ((List<GameObject>)FieldValue(scene.Get<UI.MainInterface>(), "donutButtons")).Add(donutButton);
        List<Sprite> Sprites(string name) => new List<Sprite> { new Sprite { name = name + 0 }, new Sprite { name = name + 1 }, new Sprite { name = name + 2 } };
        foreach (var type in new[] { EasterEggs.DonutDataAsset.DonutType.Glazed, EasterEggs.DonutDataAsset.DonutType.Sprinkles, EasterEggs.DonutDataAsset.DonutType.Chocolate })
            scene.Asset<EasterEggs.DonutDataAsset>().DonutDataEntires.Add(new EasterEggs.DonutDataAsset.DonutData { donutType = type, donutSprites = Sprites(type.ToString()) });
        foreach (var (host, type) in new[] { (((Component)FieldValue(spawner, "donutPrefab")).gameObject, (Type)null),
            (Child(donutButton, "Snow").gameObject, typeof(EasterEggs.SnowController)), (Child(donutButton, "ChristmasOrnament").gameObject, typeof(EasterEggs.ChristmasOrnamentController)) })
        {
            Component egg = type == null ? host.GetComponent<EasterEggs.PhysicsObjectBase>() : host.AddComponent(type);
            if (egg is EasterEggs.PhysicsObjectBase) { SetField(egg, "rect", host.AddComponent<RectTransform>()); SetField(egg, "rb", host.AddComponent<Rigidbody2D>()); }
            if (egg is EasterEggs.ChristmasOrnamentController) SetField(egg, "ornamentSprites", Sprites("ornament"));
            Wire(egg, host, type == null);
        }

        if (!Application.isEditor) return;
        SetField(scene.Get<DebugAirportGenerator>(), "invokeOnStart", false);
        SetField(scene.Get<DebugPushbackPoints>(), "invokeOnStart", false);
        SetField(scene.Get<DebugPushbackPoints>(), "gateTypes", new List<GateDetails.GateType> { GateDetails.GateType.Gate, GateDetails.GateType.Ramp });
        var points = (Transform[])FieldValue(scene.Get<DebugRunwayIntersection>(), "startEndPoints");
        for (int i = 0; i < points.Length; i++) points[i] = Child(scene.Get<DebugRunwayIntersection>().gameObject, "startEndPoints" + i);
        // The information regions drawn (FIRs) on the lookups' sphere, and the point CheckPoint selects: KPAO.
        SetField(scene.Get<InformationRegionExperiment>(), "types", new[] { InformationRegion.RegionType.FIR, InformationRegion.RegionType.Both });
        SetField(scene.Get<InformationRegionExperiment>(), "radius", 11132f);
        SetField(scene.Get<InformationRegionExperiment>(), "testPoint", new WorldCoordinate(37.461111, -122.115));
    }
}
