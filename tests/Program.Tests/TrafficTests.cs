/*
 * Tests the AI traffic from the schedule through to the simulator. Fly starts a signed-in flight
 * from a chosen position, with the state file's absolute_time taken from a second of the
 * schedule's week. Run then advances simulated time one second at a time and rewrites that file on
 * each step, so the simulator clock follows Time.time. Sim reads back what the simulator holds for
 * an injected object through describeObject. statePath, state and clock0 are static and shared
 * between Fly and Run, so Run always drives the latest Fly, and a test may edit state to move the
 * player between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TrafficAI;
using UnityEngine;
using Xunit;

// AI traffic from the schedule stand-in (stubs/Services/data/schedule.csv) at the sample airports,
// injected into the simulator stand-in; the sim clock (SIM_STATE absolute_time) runs with simulated time.
public class TrafficTests
{
    /// <summary>
    /// Writes at most len characters into buf; Sim treats a negative return as no such object.
    /// </summary>
    [DllImport("BatcSimConnect.dll")] static extern int describeObject(int id, StringBuilder buf, int len);

    /// <summary>What the simulator stand-in holds for an injected object ("" once removed).</summary>
    public static string Sim(int id)
    {
        var text = new StringBuilder(1024);
        // A 1024-character buffer. A negative result maps to an empty string, which the tests
        // compare against to see that an object was removed.
        return describeObject(id, text, text.Capacity) < 0 ? "" : text.ToString();
    }

    /// <summary>The simulator's settings (built into the output) name stubs/Sim, whose community/ folder the model scan reads.</summary>
    static void SimConfig() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(AppContext.BaseDirectory, "SimConfig"));

    /// <summary>
    /// state is the state line up to and including "absolute_time=", so appending a number
    /// completes it; statePath is the file that holds it.
    /// </summary>
    static string statePath, state;
    /// <summary>
    /// The clock value at which Time.time reads zero once Fly has returned.
    /// </summary>
    static double clock0;

    /// <summary>Flies from KPAO at a second of the schedule's week (day 1) with traffic on, as a player would.</summary>
    public static Scene Fly(int weekSeconds, string position = "latitude=37.458384 longitude=-122.108459", params string[] uiEvents)
    {
        _ = ServicesFixture.Url;
        Environment.SetEnvironmentVariable("SIM_SCENERY", Path.Combine(AppContext.BaseDirectory, "Editor/StreamingAirports/GeneratedAirports"));
        SimConfig();
        // absolute_time is left last and empty so the clock value can be appended.
        state = position + " altitude=7 heading=233 com1=125.000 on_ground=1 groundaltitude=7 day_of_week=1 absolute_time=";
        // Offsets the base by weekSeconds minus 86400; for example, 154000 gives the base plus
        // 67600.
        clock0 = 63763200000d + weekSeconds - 86400;
        // statePath is the file Run later rewrites with each new clock value.
        statePath = FlyTests.SimState(state + clock0);
        Scene scene = TestScene.Build();
        scene.SignIn("batc_base");
        // Sets the id field before the options and the start button.
        scene.Ui("MainInterface.idInput = 123456");
        scene.Ui("OptionsWindowManager OnControllerQualityChanged 1"); // Basic voices: no premium time is bought
        // Extra UI lines run after the options and before the start button; the arrival-density
        // test passes its slider setting this way.
        foreach (string line in uiEvents) scene.Ui(line);
        // Called directly, without Ui's extra second of frames, and asserted to succeed.
        Assert.True(StartProgram.UiEvent(scene, "MainInterface OnStartProgramButton"));
        // On failure the message names the window left showing.
        Assert.True(FlyTests.Ready(scene), scene.Window());
        // Subtracts the start-up time so that clock0 + Time.time resumes at the starting clock. If
        // the scene was ready at Time.time 3, Run first writes the old clock0 + 3 - 3, the start
        // value.
        clock0 -= Time.time;
        return scene;
    }

    /// <summary>Runs simulated seconds, the simulator's clock along, until the condition holds.</summary>
    public static bool Run(float seconds, Func<bool> until)
    {
        // end is fixed on entry. Each pass writes the current simulator clock, then runs one
        // simulated second.
        for (float end = Time.time + seconds; Time.time < end && !until();)
        {
            File.WriteAllText(statePath, state + (clock0 + Time.time));
            PlayerLoop.RunSeconds(1f, 0.1f);
        }
        // Checked once more, so a condition that turns true during the last second still passes.
        return until();
    }

    static List<Aircraft> Traffic(Scene scene) => scene.Get<AIAircraftManager>().ActiveAircraft.ToList();
    static Aircraft Find(Scene scene, string callsign) => Traffic(scene).FirstOrDefault(a => a.FlightPlan.planCallsign == callsign);
    /// <summary>
    /// Joins the flight state and substate, as in "Flight/DescendFlightState", for the seen lists
    /// and failure messages.
    /// </summary>
    static string State(Aircraft a) => a.AILogicController.CurrentFlightState + "/" + a.AILogicController.Substate;

    [Fact]
    public void ScheduleWindowFeedsArrivedAircraftParkedAndTurnsThemAround()
    {
        // 17:46Z: N734RS landed at KPAO at 17:45 and flies back to KWVI at 21:33; the player stands at GATE_A 1.
        Scene scene = Fly(154000, "latitude=37.457413 longitude=-122.107258");
        // The destination turning to KWVI shows the arrived aircraft was given its next leg.
        Assert.True(Run(60, () => Find(scene, "N734RS")?.FlightPlan.planDestinationIcao == "KWVI"));
        var flights = (List<TrafficFlightDB>)SceneBuilder.FieldValue(scene.Get<TrafficDataFeeder>(), "trafficFlights");
        // The window runs from an hour before to three hours after the sim time.
        Assert.Contains(flights, f => f.Registration == "N734RS" && f.OrigZuluSecs == 164000);
        Assert.DoesNotContain(flights, f => f.OrigZuluSecs == 230400);
        Aircraft aircraft = Find(scene, "N734RS");
        // One tuple compare covers the departure airport, the departure second and
        // TrafficAtDestination.
        Assert.Equal(("KPAO", 164000, false), (aircraft.FlightPlan.planDepartureIcao, aircraft.AircraftData.zuluDepartTimeSeconds, aircraft.AircraftData.TrafficAtDestination));
        Assert.Equal(FlightState.Parked, aircraft.AILogicController.CurrentFlightState);
    }

    [Fact]
    public void AFlightThatHasLandedAtTheOtherAirportOfThePlanIsParkedThere()
    {
        // 18:30Z: N5123K landed at KWVI at 18:15; the player stands at KPAO.
        Scene scene = Fly(153000);
        Assert.True(Run(60, () => Find(scene, "N5123K")?.AILogicController.CurrentFlightState == FlightState.Parked));
        // A latitude from 36.92 to 36.95 puts it at KWVI, well south of the player at KPAO.
        Assert.InRange(Find(scene, "N5123K").WorldPosition.worldCoord.latitude, 36.92, 36.95);
    }

    [Fact]
    public void ParkedTrafficIsInjectedNearThePlayerAndLeavesTheSimulatorWhenThePlayerIsFarAway()
    {
        Scene scene = Fly(149500);
        Assert.True(Run(60, () => Find(scene, "N5123K")?.AircraftData.InSim == true));
        Aircraft aircraft = Find(scene, "N5123K");
        int id = aircraft.AircraftData.SimObjectId;
        string sim = Sim(id);
        // The description holds the model title and tail, the position, and the ground and
        // frozen-altitude flags.
        Assert.Contains("type=AIG C172 N5123K tail=N5123K", sim);
        Assert.Contains("lat=37.4579", sim);
        Assert.Contains("on_ground=1", sim);
        Assert.Contains("freeze_altitude=1", sim);
        Assert.Equal(FlightState.Parked, aircraft.AILogicController.CurrentFlightState);

        // 40 miles south the parked aircraft is out of reach: it leaves the simulator, the program keeps it.
        state = state.Replace("latitude=37.458384", "latitude=36.88");
        // The state edit takes effect at Run's next write, after which the aircraft must leave the
        // simulator within 30 s.
        Assert.True(Run(30, () => !aircraft.AircraftData.InSim));
        Assert.Equal("", Sim(id));
        // The program still lists the aircraft even though the simulator dropped it.
        Assert.Contains(aircraft, Traffic(scene));
    }

    [Fact]
    public void ScheduledDepartureIsPushedBackTaxisTakesOffAndClimbsInTheSimulator()
    {
        Scene scene = Fly(149900);
        Aircraft aircraft = null;
        var seen = new List<string>();
        string tug = null;
        Assert.True(Run(1200, () =>
        {
            // The aircraft is looked up until it appears, then kept.
            aircraft ??= Find(scene, "N5123K");
            if (aircraft == null) return false;
            // Each state is added only when it differs from the last, so seen lists the states in
            // order without repeats.
            if (seen.LastOrDefault() != aircraft.AILogicController.CurrentFlightState.ToString()) seen.Add(aircraft.AILogicController.CurrentFlightState.ToString());
            if (aircraft.AILogicController.Substate == "DoPushbackState")
                tug ??= Sim(((PushbackTugController)SceneBuilder.FieldValue(aircraft.AILogicController.PushbackTugController, "tugInstance")).tugObjectId);
            return aircraft.AILogicController.CurrentFlightState == FlightState.Flight;
        }), string.Join(",", seen) + " " + (aircraft ? State(aircraft) : ""));
        Assert.Equal("Parked,IFRClearance,Pushback,Taxi,Takeoff,Flight", string.Join(",", seen));
        Assert.Contains("aircraft=0", tug);
        string sim = Sim(aircraft.AircraftData.SimObjectId);
        Assert.Contains("on_ground=0", sim);
        Assert.Contains("gear=0", sim);
        // No longer at the parking latitude.
        Assert.DoesNotContain("lat=37.45795", sim);
        // Takes the number after " alt=" up to the next space, parsed with the invariant culture,
        // and needs it between 500 and 2000.
        Assert.InRange(double.Parse(sim.Split(" alt=")[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture), 500, 2000);

        // It lands at KWVI, parks, and is turned around there for its flight back to KPAO at 19:30.
        Assert.True(Run(3600, () => aircraft.FlightPlan.planDepartureIcao == "KWVI"), State(aircraft));
        Assert.Equal(156600, aircraft.AircraftData.zuluDepartTimeSeconds);
    }

    [Fact]
    public void ArrivalDescendsLandsOnTheActiveRunwayAndTaxisToAGate()
    {
        // 18:30Z: N734RS is 58% of the way from KWVI; the wind favours runway 31 at KPAO.
        Scene scene = Fly(153000);
        Aircraft aircraft = null;
        var seen = new List<string>();
        Assert.True(Run(1800, () =>
        {
            aircraft ??= Find(scene, "N734RS");
            if (aircraft == null) return false;
            // Records state and substate together, so seen[0] is the state the arrival had when it
            // first appeared.
            if (seen.LastOrDefault() != State(aircraft)) seen.Add(State(aircraft));
            return aircraft.AILogicController.CurrentFlightState == FlightState.Parked;
        }), string.Join(",", seen));
        Assert.Equal("Flight/DescendFlightState", seen[0]);
        Assert.Contains("Flight/LandFlightState", seen);
        Assert.Contains("Taxi/TaxiState", seen);
        Assert.Equal("31", aircraft.FlightPlan.planDestRunway);
        Assert.True(aircraft.AircraftStateFlags.hasLanded);
        GateDetails gate = aircraft.AircraftStateFlags.assignedGate;
        Assert.Equal(GateDetails.GateType.Ramp, gate.gateType);
        // The parked aircraft stands within 2 units of its assigned ramp gate.
        Assert.InRange(Vector3.Distance(aircraft.transform.position, gate.Position), 0f, 2f);
        Assert.Contains("on_ground=1", Sim(aircraft.AircraftData.SimObjectId));
    }

    [Fact]
    public void ALandingClearanceAtAFullAirportLeavesThePlayersAircraftAlone()
    {
        // 18:30Z: N734RS lands at KPAO, whose every spot the player's aircraft holds.
        Scene scene = Fly(153000);
        var common = scene.Asset<CommonData>();
        Assert.True(Run(60, () => common.IsFlightplanDownloaded.Value));
        PlayerAircraft player = common.PlayerData.playerAircraft;
        // Marks every available KPAO gate as taken by the player's aircraft before the arrival
        // lands.
        common.AirportData.ReturnAirportByIcao("KPAO").airportInstance.GateController.ReturnAllAvailableGates().ForEach(g => g.SetParkedAircaft(player));
        Assert.True(Run(1800, () => Find(scene, "N734RS")?.AircraftStateFlags.hasLanded == true));
        // Uses the player object's bool conversion, which holds only while the object exists.
        Assert.True(player);
    }

    [Fact]
    public void ADepartureCrossesARunwayBeforeGroundHandsItToTower()
    {
        // 17:30Z at KWVI, wind 020: N734RS taxis from its ramp to runway 02 across runway 11.
        Scene scene = Fly(151000, "latitude=36.935667 longitude=-121.793611");
        var common = scene.Asset<CommonData>();
        // After the flight plan's download, whose METAR for the player's destination would replace this one.
        Assert.True(Run(60, () => common.AirportData.ReturnHasAirportLoaded("KWVI") && scene.Asset<BoolValue>("isFlightplanDownloaded").Value));
        Airport kwvi = common.AirportData.ReturnAirportByIcao("KWVI");
        // Wind from 020 at 18 knots. The runways are rebuilt from it, and regeneration is locked
        // so later updates keep runway 02 in use.
        kwvi.metar = "KWVI 121753Z 02018KT 10SM CLR 17/08 A3001";
        kwvi.DefineRunwaysFromMetar(common);
        common.LockRunwayRegeneration.SetValue(true);
        Assert.True(Run(1500, () => Find(scene, "N734RS")?.AircraftStateFlags.handedOffTower == true));
        Assert.Equal("02", Find(scene, "N734RS").AircraftStateFlags.assignedRunway);
        // Exactly one crossing clearance, for runway 11.
        Assert.Equal(new[] { "11" }, Find(scene, "N734RS").RunwayIdCrossingsIssued);
    }

    [Fact]
    public void TrafficRequestsAndTheControllersRepliesAreSpokenOnTheFrequency()
    {
        string audio = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));
        // Its own audio folder, so the count of WAV files covers this test only; the variable is
        // cleared in finally.
        Environment.SetEnvironmentVariable("UNITY_AUDIO_OUT", audio);
        try
        {
            Scene scene = Fly(149900);
            Assert.True(Run(600, () => Find(scene, "N5123K")?.AILogicController.CurrentFlightState == FlightState.Taxi));
            var log = (Transform)SceneBuilder.FieldValue(scene.Get<UI.TransmissionLogController>(), "messageHolder");
            // Pairs each log entry's object name with its private text field, in child order.
            var lines = log.Cast<Transform>().Select(t => (t.name, ((TMPro.TextMeshProUGUI)SceneBuilder.FieldValue(t.GetComponent<UI.MessageLog>(), "text")).text)).ToList();
            // The request (in one of its wordings), the clearance and its readback.
            Assert.StartsWith("traffic", lines[0].name);
            Assert.Matches("^N5123K, .*Watsonville Muni", lines[0].text);
            Assert.Matches("^N5123K, Palo Alto Ground, .*cleared to Watsonville Muni", lines[1].text);
            Assert.Contains(lines, l => l.name.StartsWith("traffic") && l.text.StartsWith("Cleared to Watsonville Muni"));
            Assert.Contains(lines, l => System.Text.RegularExpressions.Regex.IsMatch(l.text, "^N5123K, Palo Alto Ground, pushback (and engine start )?approved"));
            // Counts WAV files of any source in the folder.
            Assert.True(Directory.GetFiles(audio, "*.wav").Length >= 4);
        }
        finally { Environment.SetEnvironmentVariable("UNITY_AUDIO_OUT", null); }
    }

    [Fact]
    public void SequencingSlowsTheFollowerOfTwoArrivals()
    {
        // SWA2201 (A320) catches up with N734RS (PA28) on the way into KPAO.
        Scene scene = Fly(153000);
        Aircraft slowed = null;
        Assert.True(Run(900, () =>
        {
            var arrivals = Traffic(scene).Where(a => !a.AircraftData.IsOnGround && a.FlightPlan.planDestinationIcao == "KPAO").ToList();
            // Only two airborne KPAO arrivals closer than 482.83 units count.
            if (arrivals.Count < 2 || Vector3.Distance(arrivals[0].transform.position, arrivals[1].transform.position) > 482.83f) return false;
            // A desired speed above zero but more than 5 m/s under the aircraft's base speed marks
            // the slowed one.
            slowed = arrivals.FirstOrDefault(a => a.AILogicController.VelocityController.DesiredSpeed is > 0 and var d && d < a.ReturnBaseSpeedMetersPerSecond() - 5f);
            return slowed != null;
        }));
        // Single also fails unless exactly one other airborne KPAO arrival remains.
        Aircraft leader = Traffic(scene).Single(a => a != slowed && a.FlightPlan.planDestinationIcao == "KPAO" && !a.AircraftData.IsOnGround);
        // The one that would reach the runway later gives way; the other keeps its own speed.
        Assert.True(slowed.FlightSplineLink.ReturnTimeUntilCompleteSeconds(slowed.ReturnSpeedMetersPerSecond()) > leader.FlightSplineLink.ReturnTimeUntilCompleteSeconds(leader.ReturnSpeedMetersPerSecond()));
        // The leader's desired speed stays no more than 1 m/s under its base speed.
        Assert.InRange(leader.AILogicController.VelocityController.DesiredSpeed, leader.ReturnBaseSpeedMetersPerSecond() - 1f, float.MaxValue);
    }

    [Fact]
    public void TheMapViewerGetsTheTraffic()
    {
        Scene scene = Fly(149500);
        Assert.True(Run(60, () => ServicesFixture.Log.Contains("kept: N5123K")), ServicesFixture.Log);
    }

    [Fact]
    public void TrafficSwitchedOffInTheOptionsLeavesTheSimulator()
    {
        Scene scene = Fly(149500);
        Assert.True(Run(60, () => Find(scene, "N5123K")?.AircraftData.InSim == true));
        int id = Find(scene, "N5123K").AircraftData.SimObjectId;
        scene.Ui("activeTrafficSwitch SetOff");
        // Switching off and saving removes the traffic at once, both from the program and from the
        // simulator.
        scene.Ui("OptionsWindowManager SaveSettings");
        Assert.Empty(Traffic(scene));
        Assert.Equal("", Sim(id));
        // Thirty more seconds show that nothing is fed back in.
        Run(30, () => false);
        Assert.Empty(Traffic(scene));
    }

    [Fact]
    public void ArrivalDensityLimitsTheArrivalsInjectedAtOnce()
    {
        Scene scene = Fly(153000, uiEvents: new[] { "OptionsWindowManager.arrivalsDensitySlider = 1", "OptionsWindowManager SaveSettings" });
        // The arrival queue is read through its Count property by reflection.
        var arrivalQueue = SceneBuilder.FieldValue(scene.Get<TrafficDataFeeder>(), "queuedTrafficFlightsArrivals");
        Assert.True(Run(120, () => Find(scene, "N734RS") != null || Find(scene, "SWA2201") != null));
        Run(60, () => false);
        // With density 1, exactly one arrival is airborne toward KPAO and one more waits in the
        // queue.
        Assert.Single(Traffic(scene), a => !a.AircraftData.IsOnGround && a.FlightPlan.planDestinationIcao == "KPAO");
        Assert.Equal(1, (int)arrivalQueue.GetType().GetProperty("Count").GetValue(arrivalQueue));
    }

    [Fact]
    public void LiveryMatchesByRegistrationThenAirlineAndTypeThenFallbackTypeThenBlank()
    {
        SimConfig();
        Scene scene = TestScene.Build();
        var models = scene.Get<TrafficModelManager>();
        var commonData = scene.Asset<CommonData>();
        // Scans the liveries under the configured simulator folders.
        models.MatchingInitialize(true, false);
        string Match(string airline, string type, string reg) => models.MatchLiveries(airline, type, reg, "", false, commonData)?.title;
        // Counts of liveries per author: 3 FSLTL, 2 AIG, 1 JF.
        Assert.Equal((3, 2, 1), (models.CountLiveriesOfType(ModelAuthor.FSLTL), models.CountLiveriesOfType(ModelAuthor.AIG), models.CountLiveriesOfType(ModelAuthor.JF)));
        Assert.Equal("FSLTL B738 Southwest N8642E", Match("SWA", "B738", "N8642E"));
        // N8700A has no livery of its own, so the airline's B738 livery is used; an SWA A320 falls
        // back to the Southwest B738 too.
        Assert.Equal("FSLTL B738 Southwest", Match("SWA", "B738", "N8700A"));
        Assert.StartsWith("FSLTL B738 Southwest", Match("SWA", "A320", "N1"));
        // UAL has none of its own, so it gets the white B738 for either type.
        Assert.Equal("FSLTL B738 White", Match("UAL", "B738", "N1"));
        Assert.Equal("FSLTL B738 White", Match("UAL", "A320", "N1"));
        // B77W has no match at all, so MatchLiveries returns null.
        Assert.Null(Match("UAL", "B77W", "N2"));
        var livery = models.MatchLiveries("SWA", "B738", "N8642E", "", false, commonData);
        // The flight-model values of the matched livery.
        Assert.Equal((19.5f, 6.2f, -0.5f), (livery.parkingX, livery.staticCG, livery.staticPitch));
    }

    // Flight-model values are read the same in a culture with a decimal comma, and an aircraft without
    // a flight model gets none of the one scanned before it.
    [Fact]
    public void ModelValuesAreReadInAnyCultureAndOnlyForTheirOwnAircraft()
    {
        string root = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));
        string community = Path.Combine(root, "packages", "community"), airplanes = Path.Combine(community, "fsltl-traffic-base", "SimObjects", "Airplanes");
        string source = Path.Combine(AppContext.BaseDirectory, "SimConfig", "Microsoft Flight Simulator", "UserCfg.opt");
        // The packages path is the text between the first pair of double quotes in UserCfg.opt.
        source = File.ReadAllText(source).Split('"')[1] + "/community/fsltl-traffic-base/SimObjects/Airplanes/FSLTL_B738";
        foreach (string type in new[] { "B738", "A320" })
        {
            Directory.CreateDirectory(Path.Combine(airplanes, type));
            // Each copy has B738 replaced by its own type name.
            File.WriteAllText(Path.Combine(airplanes, type, "aircraft.cfg"), File.ReadAllText(Path.Combine(source, "aircraft.cfg")).Replace("B738", type));
        }
        // The flight model goes to the aircraft the scan reads first.
        string first = Path.GetDirectoryName(Directory.GetFiles(airplanes, "aircraft.cfg", SearchOption.AllDirectories)[0]);
        File.Copy(Path.Combine(source, "flight_model.cfg"), Path.Combine(first, "flight_model.cfg"));
        Directory.CreateDirectory(Path.Combine(root, "Microsoft Flight Simulator"));
        // A UserCfg.opt pointing at the new packages folder, found through XDG_CONFIG_HOME.
        File.WriteAllText(Path.Combine(root, "Microsoft Flight Simulator", "UserCfg.opt"), "InstalledPackagesPath \"" + Path.Combine(root, "packages") + "\"");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma; the culture is restored in finally.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Scene scene = TestScene.Build();
            var models = scene.Get<TrafficModelManager>();
            models.MatchingInitialize(true, false);
            string Values(string type)
            {
                var livery = models.MatchLiveries("SWA", type, "N1", "", false, scene.Asset<CommonData>());
                return livery.icaoType + " " + (livery.parkingX, livery.staticCG, livery.staticPitch);
            }
            // Whichever type received the flight model, and the other one.
            string withModel = Path.GetFileName(first), without = withModel == "B738" ? "A320" : "B738";
            Assert.Equal(withModel + " " + (19.5f, 6.2f, -0.5f), Values(withModel));
            // All zero, so nothing carried over from the model scanned before.
            Assert.Equal(without + " " + (0f, 0f, 0f), Values(without));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }
}
