/*
 * Drives the editor's debug tools through typed UI lines: a "Tool.field = value" line sets an
 * inspector field and a "Tool Method" line presses a button. Log swaps Console.Out to capture what
 * the tools print. Kpao prepares a scene with KPAO loaded by the airport generator, and Field
 * reads private tool state by reflection. Each test sets the UNITY_EDITOR variable in the
 * constructor and clears it in Dispose, so the editor-only tools exist when TestScene.Build runs.
 * Vec3 lets vector results match within a tolerance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Debug tools as the editor runs them (UNITY_EDITOR=1): each tool's inspector fields and buttons typed as UI events.
public class DebugToolTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so every test starts
    /// with the variable set and leaves it unset. It must be set before the scene is built.
    /// </summary>
    public DebugToolTests() => Environment.SetEnvironmentVariable("UNITY_EDITOR", "1");
    public void Dispose() => Environment.SetEnvironmentVariable("UNITY_EDITOR", null);

    /// <summary>Types the UI event lines (a second of frames after each) and returns what was logged.</summary>
    public static string Run(Scene scene, params string[] lines) => Log(() => { foreach (string line in lines) scene.Ui(line); });

    /// <summary>
    /// Console.Out is restored in the finally block even when run throws, such as a failing
    /// assertion inside it, so later output is not left going to a discarded writer. When Run is
    /// nested inside Log, the inner call restores the outer writer, so its output is missed by the
    /// outer capture; it only returns the text itself.
    /// </summary>
    public static string Log(Action run)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { run(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>KPAO loaded by the editor's airport generator (runway 31 active, the player at the field).</summary>
    static Scene Kpao()
    {
        // Both the departing and landing runway are set to 31 before LoadAirport reads them.
        Scene scene = TestScene.Build();
        Run(scene, "DebugAirportGenerator.airportToLoad = KPAO", "DebugAirportGenerator.departingRunway = 31",
            "DebugAirportGenerator.landingRunway = 31", "DebugAirportGenerator LoadAirport");
        return scene;
    }

    /// <summary>
    /// The cast throws InvalidCastException if T does not match the field's actual type.
    /// </summary>
    static T Field<T>(object tool, string name) => (T)SceneBuilder.FieldValue(tool, name);

    [Fact]
    public void NumberConverterAndParsersLogWhatTheyRead()
    {
        // Lines run in order, and each button reads fields that were set by the lines just before
        // it, so a field line must come before the button that uses it.
        string log = Run(TestScene.Build(),
            "DebugNumberConverter.testField = one two three", "DebugNumberConverter ConvertWordsToNumbers",
            "DebugNumberConverter.testField = one twenty one point five", "DebugNumberConverter ConvertWordsToNumbers",
            "DebugData.wordsToNumbers = one two three four", "DebugData TestWordsToNumbers",
            "DebugData.spokenRunwayRequest = runway three one left", "DebugData ExtractRunway",
            "DebugData.spokenRequestDirect = request direct shorl", "DebugData.waypointsRaw = PALOS, SHORL, MOSSY", "DebugData ParseStringForWaypoint",
            "DebugData.splitTaxiPath = A A1 B", "DebugData SplitTaxiPath", "DebugData TestTaxiPathCollation");
        Assert.Contains("1 2 3 \n", log);
        // The output keeps a trailing space after each number, so the expected strings include it.
        Assert.Contains("1 21 point 5 \n", log); // a unit after a tens word fills its zero
        Assert.Contains("Result: 1234 \n", log);
        // The spoken words "three one left" must come out as 31L on a line of their own.
        Assert.Contains("\n31L\n", log);
        Assert.Contains("\nSHORL\n", log);
        Assert.Contains("\nA, A1, B\n", log);
    }

    [Fact]
    public void RunwayTurnoffAndIntersectionOfRunway31()
    {
        Scene scene = Kpao();
        // Rolling out on 31 (world units of 10 m, the field at the origin) with the ramp to the right.
        string log = Run(scene, "DebugRunwayTurnoff.destinationIcao = KPAO", "DebugRunwayTurnoff.destinationRunway = 31",
            "DebugRunwayTurnoff.gatePos = 61.4,0,-35.17", "DebugRunwayTurnoff.position = 30,0,-40",
            "DebugRunwayTurnoff ReturnLeftRightOffRunway", "DebugRunwayTurnoff Generate",
            "DebugRunwayIntersection.airportIcao = KPAO", "DebugRunwayIntersection.targetRunwayId = 31",
            "DebugRunwayIntersection.startEndPoints = 40,0,0;-40,0,0", "DebugRunwayIntersection PrintIntersectionTest",
            "DebugRunwayIntersection.startEndPoints = 40,0,40;10,0,40", "DebugRunwayIntersection PrintIntersectionTest");
        // Of the spoken request, only the waypoint SHORL is expected to be picked out.
        Assert.Contains("ICAO: A1, LeftRight: Right", log);
        // The spline starts on the runway and ends at A1's hold-short line, past the exit near the end.
        var spline = scene.Get<DebugRunwayTurnoff>().GetComponentInChildren<UnityEngine.Splines.SplineContainer>().Spline;
        // The turnoff spline has exactly three knots.
        Assert.Equal(3, spline.Count);
        // Knot positions are taken as offsets from the turnoff position (30,0,-40), so adding it
        // back gives the world point. The expected end corresponds to a knot at (-73.3,0,107.7).
        Assert.Equal(new Vector3(-43.3f, 0, 67.7f), (Vector3)spline[2].Position + new Vector3(30, 0, -40), new Vec3(0.05f));
        // The first segment, from (40,0,0) to (-40,0,0), crosses runway 31 and the second, at z
        // 40, does not; the results are logged in print order.
        Assert.Equal(new[] { "RUNWAY INTERSECTION: True", "RUNWAY INTERSECTION: False" }, log.Split('\n').Where(l => l.StartsWith("RUNWAY")));
    }

    [Fact]
    public void TaxiPathIndexAndPushbackFromTheRamp()
    {
        Scene scene = Kpao();
        // The airport must be chosen with SetFirstAirportIcao before TestPathIndices runs. The
        // start point is the same ramp position used as gatePos in the turnoff test.
        string log = Run(scene, "DebugTaxiPathIndexTester SetFirstAirportIcao",
            "DebugTaxiPathIndexTester.startPos = 61.4,0,-35.17", "DebugTaxiPathIndexTester.endPos = 48,0,-64", "DebugTaxiPathIndexTester TestPathIndices",
            "DebugPushbackPath.position = 61.4,0,-35.17", "DebugPushbackPath DrawPusbackSpline",
            "DebugPushbackPoints.airportToLoad = KPAO", "DebugPushbackPoints LoadAirport",
            "DebugPushbackPoints.testPos = 61.4,0,-35.17", "DebugPushbackPoints TestSpecificPoint", "DebugPushbackPoints TestSmartPushBack");
        // From PARKING 2 over the apron and taxiway A to A3 and the threshold of 31.
        var path = Field<List<Pathing.TaxiPoint>>(scene.Get<DebugTaxiPathIndexTester>(), "path");
        // Six taxi points lead from the ramp, and the last one ends within 0.05 of the threshold
        // point checked below.
        Assert.Equal(6, path.Count);
        Assert.Equal(new Vector3(48.08f, 0, -64.08f), path[^1].Position, new Vec3(0.05f));
        // Pushed back onto the apron's taxi point, facing the taxiway.
        var pushback = Field<List<WorldPosition>>(scene.Get<DebugPushbackPath>(), "pushbackPath");
        Assert.Equal(new Vector3(56.62f, 0, -38.79f), pushback[1].Position, new Vec3(0.05f));
        Assert.Single(scene.Get<DebugPushbackPath>().GetComponentsInChildren<UnityEngine.Splines.SplineContainer>());
        Assert.Contains("Success: True", log);
        // Every one of the three gates loaded by DebugPushbackPoints is expected to push back with
        // no failures.
        Assert.Equal(3, Field<List<GateDetails>>(scene.Get<DebugPushbackPoints>(), "_gates").Count);
        Assert.Equal(0, Field<int>(scene.Get<DebugPushbackPoints>(), "pushBackFails"));
    }

    [Fact]
    public void SpawnedDebugTrafficParksLinesUpAndTaxis()
    {
        Scene scene = Kpao();
        Run(scene, "DebugPlaneSpawner SpawnParkedAircraft", "DebugPlaneSpawner SpawnAircraftAtRunway",
            "DebugTaxiSpawner.targetAirportIcao = KPAO", "DebugTaxiSpawner SpawnTaxiAircraft");
        // ToDictionary throws on a duplicate key, so this also proves that the three spawned
        // aircraft are each in a different flight state.
        var traffic = UnityEngine.Object.FindObjectsOfType<Aircraft>().Where(a => a.name.StartsWith("AIAircraft_")).ToDictionary(a => a.AILogicController.CurrentFlightState);
        Assert.Equal(3, traffic.Count);
        // The single occupied gate at KPAO must hold the aircraft that is in the Parked state.
        Assert.Equal(traffic[TrafficAI.FlightState.Parked], AirportTests.Airport(scene, "KPAO").airportInstance.GateController.ReturnAllGates().Single(g => g.ParkedAircraft != null).ParkedAircraft);
        // Lined up at the threshold of 31 (and already rolling).
        Assert.InRange(Vector3.Distance(new Vector3(48.09f, 0, -64.09f), traffic[TrafficAI.FlightState.Takeoff].transform.position), 0f, 10f);
        // The taxi aircraft leaves GATE A 1 along its path to runway 31.
        Aircraft taxi = traffic[TrafficAI.FlightState.Taxi];
        Vector3 gate = taxi.transform.position;
        PlayerLoop.RunSeconds(30f);
        // After 30 seconds the taxiing aircraft must have moved at least 1 unit, but not more than
        // 100.
        Assert.InRange(Vector3.Distance(gate, taxi.transform.position), 1f, 100f);
    }

    [Fact]
    public void VectorPathVisualizerTurnsItsLegsOntoTheRunwayHeading()
    {
        Scene scene = TestScene.Build();
        // Ahead of the gate (quadrant 1): straight in; beside the runway (quadrant 3): a base leg first.
        Run(scene, "DebugVectorPathVisualizer.origin = 3,0,20");
        // legs is read once and checked again after the second run, so the test relies on the tool
        // refilling this same list rather than assigning a new one.
        var legs = Field<List<Vector3>>(scene.Get<DebugVectorPathVisualizer>(), "outputSegments");
        // Straight in from (3,0,20) gives three points; from (9,0,4) with heading 90 the path gets
        // two extra points for the base leg.
        Assert.Equal(new[] { Vector3.zero, new Vector3(0, 0, -8), new Vector3(-3, 0, -20) }, legs, new Vec3(0.01f));
        Run(scene, "DebugVectorPathVisualizer.origin = 9,0,4", "DebugVectorPathVisualizer.destinationHeading = 90");
        Assert.Equal(new[] { Vector3.zero, new Vector3(-8, 0, 0), new Vector3(-10, 0, 1.16f), new Vector3(-10, 0, 6), new Vector3(-4, 0, 9) },
            legs, new Vec3(0.01f));
    }

    [Fact]
    public void TimeManagerWrapsTheDayAndPutsTheStartBackOnQuit()
    {
        Scene scene = TestScene.Build();
        var player = scene.Asset<PlayerData>();
        player.simZuluSecondsOfDay = 86390;
        player.simDayOfWeekNum = 6;
        PlayerLoop.RunSeconds(15f);
        // 86390 plus 15 seconds is 86405, which wraps past 86400 to about 5; the range allows for
        // frame timing. Day 6 wraps to 0.
        Assert.InRange(player.simZuluSecondsOfDay, 4, 5);
        Assert.Equal((0, 0, 0), (player.simDayOfWeekNum, player.ZuluHours, player.ZuluMinutes));
        Application.Quit();
        // Quitting puts back the time and day that were in place before the run.
        Assert.Equal((86390, 6), (player.simZuluSecondsOfDay, player.simDayOfWeekNum));
    }

    [Fact]
    public void MetarOverrideRegeneratesRunwaysAndPlans()
    {
        Scene scene = AirportTests.Load("KPAO");
        PlayerAircraft player = AirportTests.Player(scene);
        player.AircraftData.SetIcaoType("C172");
        player.SetAircraftPerformanceData(scene.Asset<AircraftPerformance>().AircraftPerformanceList.Find(p => p.configId == "ga_piston"));
        player.FlightPlan.planDepartureIcao = player.FlightPlan.planDestinationIcao = "KPAO";
        player.FlightPlan.planDepartRunway = "31";
        // The override wind from 130 favours 13, while the later windDirection of 310 is used for
        // the destination, which is why the second status line flips the headwinds.
        string log = Run(scene, "DebugData.overideMetar = KPAO 121853Z 13012KT 10SM FEW015 18/12 A3002", "DebugData UpdateMetars",
            "DebugData UpdateDepartureRunway", "DebugData RegenDeparturePlan",
            "DebugData.windDirection = 310", "DebugData UpdateDestinationRunway", "DebugData RegenArrivalPlan", "DebugData GetPlayerDestinationGate");
        Airport kpao = AirportTests.Airport(scene, "KPAO");
        Assert.Equal("KPAO 121853Z 13012KT 10SM FEW015 18/12 A3002", kpao.metar);
        // 13 has the wind and its ILS: the plan's runway 31 turns to 13 and the departure is regenerated.
        Assert.Contains("KPAO runway status: 31 Tailwind, 13 Headwind, 22 Tailwind, 04 LowCrosswind", log);
        Assert.Contains("Departure Regeneration result: True", log);
        Assert.Contains("KPAO runway status: 31 Headwind, 13 Tailwind, 22 LowCrosswind, 04 Tailwind", log);
        Assert.Contains("Arrival Regeneration result: True", log);
        Assert.Equal(new[] { "31" }, kpao.runways.Where(r => r.isActiveArrival).Select(r => r.runwayIdentifier));
        // The destination gate comes from a private field on the DebugData asset, filled in by
        // GetPlayerDestinationGate.
        Assert.Equal("PARKING_2_", Field<GateDetails>(scene.Asset<DebugData>(), "destinationGate").GateNameNumberInternal);
    }

    [Fact]
    public void TextMicrophoneAndActionStackTalkToTheTunedController()
    {
        Scene scene = AirportTests.Load("KPAO");
        PlayerAircraft player = AirportTests.Player(scene);
        player.FlightPlan.planDepartureIcao = player.FlightPlan.planDestinationIcao = "KPAO";
        // Tuning 125.000 already puts a radio check in the action box before any phrase is typed.
        player.TryTuneFrequency("125.000");
        PlayerLoop.RunSeconds(1f);
        Assert.Contains("> Radio Check<br>\n", Field<TMPro.TMP_Text>(scene.Get<Debugging.DebugActionStackUI>(), "actionBox").text);
        string log = Log(() =>
        {
            scene.Ui("DebugTextMicrohphoneTester.inputField = palo alto ground november one seven two sierra papa radio check");
            scene.Ui("DebugTextMicrohphoneTester SubmitPhrase");
            // Ten seconds of frames let the radio-check script run and the spoken reply play
            // before the capture ends.
            PlayerLoop.RunSeconds(10f);
        });
        Assert.Contains("RUNNING SCRIPT: AICommunicationSystem.RadioCheckScript", log);
        // The controller answers on frequency (in one of its radio check phrasings).
        Assert.Contains("AudioSource 'playbackSource' plays 'speech'", log);
        Assert.EndsWith("<br>", Field<TMPro.TMP_Text>(scene.Get<SpeechEngine.DebugSpeechOutputter>(), "textBox").text);
    }

    [Fact]
    public void FpsDisplayFollowsTheShowFpsOption()
    {
        // The variable is cleared before Build, so this scene is built as it would be outside the
        // editor.
        Environment.SetEnvironmentVariable("UNITY_EDITOR", null);
        Scene scene = TestScene.Build();
        var fps = scene.Get<Debugging.FpsDisplay>();
        PlayerLoop.RunSeconds(1f);
        Assert.False(Field<GameObject>(fps, "fpsObject").activeSelf);
        // The options window is opened, the switch flipped and the window closed; the FPS object
        // is expected to be active only after this.
        Run(scene, "MainInterface OpenWindow Options", "showFpsSwitch AnimateSwitch", "MainInterface CloseOptionsButton");
        Assert.True(Field<GameObject>(fps, "fpsObject").activeSelf);
        Assert.Equal("60 FPS", Field<TMPro.TextMeshProUGUI>(fps, "fpsText").text);
        // Outside the editor the tools are not in the scene and the inspector is not reachable.
        Assert.Null(scene.Find("DebugNumberConverter"));
        // UiEvent returns false because no debug tool is present in a non-editor scene.
        Assert.False(StartProgram.UiEvent(scene, "DebugData TestWordsToNumbers"));
    }

    /// <summary>
    /// Assert.Equal with this comparer checks sequences element by element, and two vectors count
    /// as equal within the given distance. GetHashCode always returns 0, so any hashing falls back
    /// to Equals.
    /// </summary>
    sealed class Vec3 : IEqualityComparer<Vector3>
    {
        readonly float tolerance;
        public Vec3(float tolerance) => this.tolerance = tolerance;
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= tolerance;
        public int GetHashCode(Vector3 v) => 0;
    }
}
