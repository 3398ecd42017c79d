using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class TrafficTests
{
    readonly ITestOutputHelper output;
    public TrafficTests(ITestOutputHelper output) { this.output = output; }

    /// <summary>The simulator's settings (XDG_CONFIG_HOME/.../UserCfg.opt, built into the output) name stubs/Sim, whose community/ folder the scan reads.</summary>
    public static void SimConfig() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(AppContext.BaseDirectory, "SimConfig"));

    [Fact]
    public void LiveryMatchesByRegistrationThenAirlineAndTypeThenFallbackTypeThenBlank()
    {
        SimConfig();
        Scene scene = TestScene.Build();
        var models = scene.Get<TrafficAI.TrafficModelManager>();
        var commonData = scene.Asset<CommonData>();
        models.MatchingInitialize(true, false);
        string Match(string airline, string type, string reg) => models.MatchLiveries(airline, type, reg, "", false, commonData)?.title;
        Assert.Equal((1, 1, 1), (models.CountLiveriesOfType(TrafficAI.ModelAuthor.FSLTL) / 3, models.CountLiveriesOfType(TrafficAI.ModelAuthor.AIG) / 2, models.CountLiveriesOfType(TrafficAI.ModelAuthor.JF)));
        Assert.Equal("FSLTL B738 Southwest N8642E", Match("SWA", "B738", "N8642E"));
        Assert.Equal("FSLTL B738 Southwest", Match("SWA", "B738", "N8700A"));
        Assert.Equal("FSLTL B738 White", Match("UAL", "B738", "N1"));
        Assert.StartsWith("FSLTL B738 Southwest", Match("SWA", "A320", "N1"));
        Assert.Null(Match("UAL", "B77W", "N2"));
        var livery = models.MatchLiveries("SWA", "B738", "N8642E", "", false, commonData);
        Assert.Equal((19.5f, 6.2f, -0.5f), (livery.parkingX, livery.staticCG, livery.staticPitch));
    }

    [Fact]
    public void Scratch()
    {
        _ = ServicesFixture.Url;
        Environment.SetEnvironmentVariable("SIM_SCENERY", Path.Combine(AppContext.BaseDirectory, "Editor/StreamingAirports/GeneratedAirports"));
        SimConfig();
        string state = "latitude=37.458384 longitude=-122.108459 altitude=7 heading=233 com1=125.000 on_ground=1 groundaltitude=7 day_of_week=1 absolute_time=";
        double t0 = 63763200000 + double.Parse(Environment.GetEnvironmentVariable("I9_T0") ?? "63500");
        string path = FlyTests.SimState(state + t0);
        Scene scene = TestScene.Build();
        var session = scene.Asset<SessionInformationAsset>();
        session.SetSessionId("session", false);
        session.SetProductOwnedIds(new System.Collections.Generic.List<string> { "batc_base" });
        scene.Ui("MainInterface OpenWindow MainMenu");
        scene.Ui("MainInterface.idInput = 123456");
        scene.Ui("runTrafficInjection SetOn");
        scene.Asset<VoiceQualityValue>("controllerVoiceQuality").speechVoiceQuality = SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Basic;
        Assert.True(StartProgram.UiEvent(scene, "MainInterface OnStartProgramButton"));
        Assert.True(FlyTests.Ready(scene), scene.Window());
        var mgr = scene.Get<TrafficAI.AIAircraftManager>();
        float start = Time.time;
        for (int i = 0; i < int.Parse(Environment.GetEnvironmentVariable("I9_N") ?? "120"); i++)
        {
            for (int k = 0; k < 5; k++) { File.WriteAllText(path, state + (t0 + Time.time - start)); PlayerLoop.RunSeconds(1f, 0.1f); }
            output.WriteLine($"t={Time.time:F0} " + string.Join(" | ", mgr.ActiveAircraft.Select(a => $"{a.name} {a.AILogicController.CurrentFlightState}/{a.AILogicController.Substate} insim={a.AircraftData.InSim} id={a.AircraftData.SimObjectId} {a.WorldPosition.worldCoord.latitude:F5},{a.WorldPosition.worldCoord.longitude:F5} alt={a.AircraftData.Altitude:F0} kt={a.AircraftData.AirSpeedKnots:F0} T={a.AILogicController.FlightSpline.SplineT:F3} L={(a.AILogicController.FlightSpline.IsEmpty ? 0 : a.AILogicController.FlightSpline.SplineLength):F0} y={a.transform.position.y:F2} pos={a.transform.position} atc={(a.TunedControllerAI ? a.TunedControllerAI.name + "/" + (a.TunedControllerAI.Airport == null ? "noairport" : a.TunedControllerAI.Airport.icaoId) : "-")}")));
            var arr = mgr.ActiveAircraft.FirstOrDefault(a => a.name.StartsWith("PA28"));
            if (arr != null) { var f = arr.AircraftStateFlags; output.WriteLine($"  ARR done={arr.AILogicController.FlightSpline.IsDone} clear={f.clearOfRunwayLanding} taxi={f.hasTaxiInstructions} destroy={f.destroyAtRunwayTurnoff} ground={arr.AircraftData.IsOnGround} gate={f.assignedGate?.GateNameNumberInternal} sub={arr.AILogicController.Substate} atc={(arr.TunedControllerAI ? arr.TunedControllerAI.name : "-")}"); }
            if (arr != null && i % 40 == 0) output.WriteLine("  path " + string.Join(" ", arr.FlightPlan.ReturnCompletePath().Waypoints.Select(w => $"{w.nameId}[{(w.isStar ? "S" : "")}{(w.isApproach ? "A" : "")}{(w.isGoAround ? "G" : "")}{(w.isFinal ? "F" : "")}{(w.excludeFromAITrafficSpline ? "X" : "")}{w.plannedAlt}]")) + " || ga " + string.Join(" ", arr.FlightPlan.goAround.Waypoints.Select(w => w.nameId)));
            if (arr != null && i % 10 == 0 && !arr.AILogicController.FlightSpline.IsEmpty) output.WriteLine("  knots " + string.Join(" ", arr.AILogicController.FlightSpline.Spline.Knots.Select(k => $"({k.Position.x:F0},{k.Position.y:F1},{k.Position.z:F0})")));
        }
    }
}
