/*
 * Builds test scenes around a single airport and checks what loading it yields: controllers, taxi
 * graph, comms, gates, traffic-only loads, parking for the player and controller lookup by
 * frequency. The static helpers are also used by the other test classes. Load copies the facility
 * file into the editor folder, fires the load event, then runs half a second of frames. Player
 * must come after Load, because it fires the objects-load event on that same scene. Airport reads
 * the loaded result back by ICAO from the AirportData asset.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

// Load an airport, gate assignment, frequency and controller lookup; the test airport
// is tests/Program.Tests/data/airport/KMRY.json (Flight.db holds its comms).
public class AirportTests
{
    /// <summary>
    /// The caller's source path is filled in at each call site, so the data folder is found next to
    /// the calling test file whatever the working directory is; for example, Data("KMRY.json")
    /// gives tests/Program.Tests/data/airport/KMRY.json.
    /// </summary>
    public static string Data(string file, [CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source), "data", "airport", file);

    /// <summary>Loads a test airport as the editor's debug loader does: its facility file in the editor's folder, then the load event.</summary>
    public static Scene Load(string icao = "KMRY")
    {
        Scene scene = TestScene.Build();
        // The directory is created if it is missing, and the copy overwrites any earlier one, so
        // repeated runs always load the current test file.
        string dir = Constants.assetsPath + "/Editor/StreamingAirports/GeneratedAirports/";
        Directory.CreateDirectory(dir);
        // With no data file for the ICAO nothing is copied, so the load event runs without a
        // facility file; UnknownAirportIsNotLoaded depends on this for KXXX.
        if (File.Exists(Data(icao + ".json"))) File.Copy(Data(icao + ".json"), dir + icao + ".json", true);
        scene.Asset<LoadAirportEvent>("onLoadAirport").Invoke(icao, true, "", false);
        PlayerLoop.RunSeconds(0.5f);
        return scene;
    }

    /// <summary>The player aircraft as ObjectLoader makes it when the session starts (the SimBrief download left out).</summary>
    public static PlayerAircraft Player(Scene scene)
    {
        var commonData = scene.Asset<CommonData>();
        // The flag is cleared before the objects-load event fires, so the session start runs
        // without the SimBrief download.
        SceneBuilder.SetField(commonData.DebugData, "LoadSimbriefOnStart", false);
        scene.Asset<VoidEvent>("onLoadObjects").Invoke();
        PlayerLoop.RunSeconds(0.1f);
        return commonData.PlayerData.playerAircraft;
    }

    /// <summary>
    /// Returns null when no airport with that ICAO was loaded, as UnknownAirportIsNotLoaded and the
    /// polling in the traffic tests expect.
    /// </summary>
    public static Airport Airport(Scene scene, string icao = "KMRY") => scene.Asset<AirportData>().ReturnAirportByIcao(icao);

    [Fact]
    public void LoadedAirportReachesItsControllersTaxiGraphAndFlightDbComms()
    {
        Airport airport = Airport(Load());
        AirportInstance instance = airport.airportInstance;
        Assert.Equal("KMRY", instance.name);
        // Each runway path is named by the identifiers of its two ends, so the two strips appear
        // as 28/10 and 19/01 in this order.
        Assert.Equal(new[] { "28/10", "19/01" }, instance.Pathing.RunwayPaths.Select(p => p.IdentifierStart + "/" + p.IdentifierEnd));
        Assert.True(airport.PathTreeReady);
        Assert.Contains(instance.Pathing.PathCalculator.AirportGraph, p => p.IsRunwayHoldShort && p.RunwayHoldShortTarget.IdentifierStart == "19");
        // Two GA spots plus one airline spot match the three available gates checked on the next
        // line.
        Assert.Equal((2, 1), (airport.GAParkingCount, airport.AirlineParkingCount));
        Assert.Equal(3, instance.GateController.ReturnAllAvailableGates().Count);
        // The letter must be the first character of its phonetic word.
        Assert.StartsWith(airport.atisInformationLetter, airport.atisInformationPhonetic);
        Assert.True(airport.runways.Single(r => r.runwayIdentifier == "28").hasIls);
        // Flight.db marks 119.700 as a secondary tower frequency (service indicator S).
        Assert.Equal("118.400", airport.ReturnCommDetailsByFrequency(Frequency.Tower).commValue);
        Assert.False(airport.ReturnCommDetailsByComm("119.700").preferred);
        Assert.Equal(Frequency.ATIS, airport.ReturnFrequencyByComm("119.250"));
    }

    // A shared value goes to the comm that is the only one of its type, in every group that has one.
    [Fact]
    public void DuplicateFrequenciesArePrunedInEveryGroup()
    {
        Airport airport = Airport(Load());
        // Each comm's name is just its frequency type, so each one is told apart only by type and
        // value.
        CommDetails Comm(Frequency type, string value) => new CommDetails(value) { frequency = type, commName = type.ToString() };
        airport.comms = new System.Collections.Generic.List<CommDetails> { Comm(Frequency.Clearance, "122.800"), Comm(Frequency.UNICOM, "122.800"),
            Comm(Frequency.Ground, "121.900"), Comm(Frequency.Tower, "121.900"), Comm(Frequency.Tower, "118.600") };
        // Worked case: 121.900 is shared by Ground, which has no other comm, and by Tower, which
        // also has 118.600, so Tower loses it. 122.800 is expected to stay only on Clearance, and
        // UNICOM is left with nothing. Order() sorts the strings so the check does not depend on
        // list order.
        airport.PruneDuplicateFrequencies();
        Assert.Equal(new[] { "Clearance 122.800", "Ground 121.900", "Tower 118.600" }, airport.comms.Select(c => c.frequency + " " + c.commValue).Order());
    }

    [Fact]
    public void UnknownAirportIsNotLoaded()
    {
        // No airport data, no child named KXXX under the scene root and no AirportInstance
        // anywhere: the failed load leaves nothing behind.
        Scene scene = Load("KXXX");
        Assert.Null(Airport(scene, "KXXX"));
        Assert.Null(scene.Root.transform.Find("KXXX"));
        Assert.Empty(Object.FindObjectsOfType<AirportInstance>());
    }

    // Traffic loads keep only the airport's data: runways from the METAR, tunable comms, no instance.
    [Fact]
    public void TrafficLoadAddsTheAirportWithoutAnInstance()
    {
        // The value is discarded, so the property is read only so that the services fixture is
        // touched before the scene is built.
        ServicesFixture.Url.ToString();
        Scene scene = TestScene.Build();
        // Traffic loads read ICAO.traffic.json from the traffic path rather than the editor folder
        // that Load uses. The last argument of the event marks the load as a traffic load.
        File.Copy(Data("KMRY.json"), Constants.generatedJsonTrafficAiportPath + "KMRY.traffic.json", true);
        scene.Asset<LoadAirportEvent>("onLoadAirport").Invoke("KMRY", true, "", true);
        // A traffic load finishes later, so the airport is polled for up to ten units of the
        // fixture's wait.
        Assert.True(ServicesFixture.RunUntil(() => Airport(scene) != null, 10));
        Assert.Null(Airport(scene).airportInstance);
        Assert.Equal(new[] { "28" }, Airport(scene).runways.Where(r => r.isActiveArrival).Select(r => r.runwayIdentifier));
        Assert.Empty(Object.FindObjectsOfType<AirportInstance>());
    }

    // Traffic loads run fifty at a time; those whose facility file never comes give up their slot.
    [Fact]
    public void TrafficLoadsBeyondTheLimitGoOnOnceAirportsWithoutAFileTimeOut()
    {
        ServicesFixture.Url.ToString();
        Scene scene = TestScene.Build();
        File.Copy(Data("KMRY.json"), Constants.generatedJsonTrafficAiportPath + "KMRY.traffic.json", true);
        // One hundred ICAOs with no facility file (X000 to X099) fill the concurrent limit twice
        // over, and KMRY is queued behind all of them.
        for (int i = 0; i < 100; i++)
            scene.Asset<LoadAirportEvent>("onLoadAirport").Invoke("X" + i.ToString("000"), true, "", true);
        scene.Asset<LoadAirportEvent>("onLoadAirport").Invoke("KMRY", true, "", true);
        // Enough run time passes for the file-less loads to give up their slots, so KMRY can still
        // be loaded afterwards.
        PlayerLoop.RunSeconds(125f, 0.5f);
        Assert.True(ServicesFixture.RunUntil(() => Airport(scene) != null, 10));
    }

    [Fact]
    public void PlayerGetsTheRampNearestItsRealWorldParking()
    {
        Scene scene = Load();
        PlayerAircraft player = Player(scene);
        var commonData = scene.Asset<CommonData>();
        // A C172 with the ga_piston performance profile makes the player a GA aircraft before a
        // gate is assigned.
        player.AircraftData.SetIcaoType("C172");
        player.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList.Find(p => p.configId == "ga_piston"));
        player.FlightPlan.planDepartRunway = "28";
        GateDetails gate = Airport(scene).airportInstance.GateController.AssignGateByPosition(player, commonData, true, true);
        Assert.Equal("PARKING_2_", gate.GateNameNumberInternal);
        Assert.True(player.AircraftStateFlags.realWorldGate);
        Assert.Equal(player, gate.ParkedAircraft);
        // The gate must lie within 0.1 world unit of the player's world coordinate as transformed
        // into the scene.
        Assert.InRange(Vector3.Distance(gate.Position, TransformUtilities.TransformCoord(commonData.PlayerData.PlayerWorldCoord, commonData.PlayerData)), 0f, 0.1f);
        // Pushed back out of the spot onto the apron lane, clear of the route out.
        PlayerLoop.RunSeconds(0.1f);
        var route = Airport(scene).airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(gate.Position, Airport(scene).runwaysById["28"].ReturnStartPos(commonData.PlayerData, false), "28", new System.Collections.Generic.List<string>(), Pathing.TaxiDirection.Outgoing);
        var pushback = Airport(scene).airportInstance.Pathing.PathCalculator.CalculatePushbackPath(route.taxiPointPath, player);
        // The pushback must end more than 10 units from the gate and not on any point of the
        // outgoing route (nothing within 1 unit).
        Assert.True(Vector3.Distance(pushback[^1].Position, gate.Position) > 10f);
        Assert.DoesNotContain(route.taxiPointPath, p => Vector3.Distance(p.Position, pushback[^1].Position) < 1f);
    }

    [Fact]
    public void CommsFindTheAirportControllerAndCentresComeFromFlightDb()
    {
        Scene scene = Load();
        // These three lookups need only Flight.db; the last one falls back to the FIR because the
        // point lies outside every centre outline.
        Assert.Equal("OAKLAND CENTER", AirspaceData.GetFrequencyCenter(new WorldCoordinate(36.587, -121.843)).CallSign);
        Assert.Equal(135.5f, AirspaceData.GetFrequencyCenter(new WorldCoordinate(35.0, -119.0)).Frequency);
        Assert.Equal("MINNEAPOLIS CENTER", AirspaceData.GetFrequencyCenter(new WorldCoordinate(45.5, -98)).CallSign); // its FIR, beyond every centre outline
        PlayerAircraft player = Player(scene);
        // Both plan airports are KMRY, so the controller search has that airport to work with.
        player.FlightPlan.planDepartureIcao = player.FlightPlan.planDestinationIcao = "KMRY";
        // "118.4" is written without the trailing zeros that Flight.db's "118.400" has, yet it
        // still resolves to the tower.
        var controller = scene.Asset<FrequencyManagement.ReturnControllerByCommEvent>("onFrequencyRequestByComm").Invoke(player, "118.4");
        Assert.Equal(Frequency.Tower, controller.CommDetails.frequency);
        Assert.Equal("KMRY", controller.Airport.icaoId);
    }
}
