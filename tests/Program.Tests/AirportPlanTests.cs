using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// METAR and active runways, ATIS cycle, flight plan, vectors.
public class AirportPlanTests
{
    // The session start as PanelSequence ends it (traffic off), with the SimBrief sample plan of the
    // services stand-in (KPAO 31 → KWVI 20 by PALO1 SJC MOSSY1) and the simulator's sample airports,
    // which the build puts in the editor's folder (no simulator connected).
    [Fact]
    public void SimbriefPlanBuildsBothAirportsRunwaysAtisProceduresRouteAndGate()
    {
        ServicesFixture.Url.ToString();
        Scene scene = TestScene.Build();
        var commonData = scene.Asset<CommonData>();
        foreach (string icao in new[] { "KPAO", "KWVI" })
            scene.Asset<LoadAirportEvent>("onLoadAirport").Invoke(icao, true, "", false);
        PlayerLoop.RunSeconds(0.5f);
        commonData.PlayerData.playerLatitude = 37.457952;
        commonData.PlayerData.playerLongitude = -122.108051;
        commonData.SimbriefId.SetValue("123456");
        commonData.TrafficLoadingComplete.SetValue(true);
        scene.Asset<VoidEvent>("onLoadObjects").Invoke();
        Assert.True(ServicesFixture.RunUntil(() => commonData.IsFlightplanDownloaded.Value, 60));

        Airport departure = AirportTests.Airport(scene, "KPAO"), destination = AirportTests.Airport(scene, "KWVI");
        Assert.StartsWith("KPAO 121753Z 31008KT", departure.metar);
        Assert.Equal(new[] { "31" }, departure.runways.Where(r => r.isActiveDeparture).Select(r => r.runwayIdentifier));
        Assert.Equal(new[] { "20" }, destination.runways.Where(r => r.isActiveArrival).Select(r => r.runwayIdentifier));
        Assert.Contains("Palo Alto Airport information " + departure.atisInformationPhonetic, departure.atis);
        Assert.Contains("Landing and departing runway  tree   one", departure.atis);
        FlightPlan plan = commonData.PlayerData.playerAircraft.FlightPlan;
        Assert.Equal(("PALO1", "MOSSY1", "31", "20", "ILS RW 20"), (plan.plannedSid, plan.plannedStar, plan.planDepartRunway, plan.planDestRunway, plan.approachNameRaw));
        Assert.Equal("PALOS SHORL SJC MOSSY WENDL CIVAR ZOBOT RW20", string.Join(" ", plan.ReturnCompletePath(false).Waypoints.Select(w => w.nameId)));
        // The plan's flight spline keeps a knot where the path turns (CIVAR, onto the final) and drops
        // the fix that lies straight on it (ZOBOT).
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        var container = new GameObject("spline").AddComponent<UnityEngine.Splines.SplineContainer>();
        FlightSplineGenerator.GenerateFlightSpline(container, plan, commonData, player.AircraftPerformanceData, player.WorldPosition.Position, 0f, 0f, player.AircraftStateFlags);
        float KnotDistance(string fix)
        {
            Vector3 at = plan.ReturnCompletePath(false).Waypoints.Single(w => w.nameId == fix).worldPos.Position;
            return container.Spline.Knots.Min(k => Vector2.Distance(new Vector2(k.Position.x, k.Position.z), new Vector2(at.x, at.z)));
        }
        Assert.InRange(KnotDistance("CIVAR"), 0f, 1f);
        Assert.True(KnotDistance("ZOBOT") > 50f);
        // A copy of the plan (what a destination change works on) keeps the approach's shelf altitude.
        Assert.NotEqual(-1, plan.ReturnShelfAltFromApproach());
        Assert.Equal(plan.ReturnShelfAltFromApproach(), FlightPlan.CopyProceduresFromFlightPlan(plan, commonData).ReturnShelfAltFromApproach());
        Assert.Equal("PARKING_2_", departure.gates.Single(g => g.IsOccupied).GateNameNumberInternal);
        // The destination's parking positions for the player's type come from the parking service.
        Assert.True(ServicesFixture.RunUntil(() => SceneBuilder.FieldValue(destination.airportInstance.GateController, "playerDestinationParkingOptions") != null, 10));
        Assert.NotEmpty((System.Collections.IList)SceneBuilder.FieldValue(destination.airportInstance.GateController, "playerDestinationParkingOptions"));
    }

    // A debug plan (FlightPlanDebugLoader's SimBrief-shaped files, as AI traffic loads them) filed
    // without a SID keeps its route and STAR.
    [Fact]
    public void DebugPlanWithoutSidKeepsRouteAndStar()
    {
        Scene scene = AirportTests.Load();
        PlayerAircraft player = AirportTests.Player(scene);
        Assert.Contains("PALO1 SJC MOSSY1", FlightPlanDebugLoader.LoadFlightPathJson("KPAO"));
        string json = File.ReadAllText(AirportTests.Data("plan.json")).Replace("MRYD1 SJC", "DCT SJC");
        Assert.True(FlightPlanParser.LoadRouteData(json, player, scene.Asset<CommonData>()));
        FlightPlan plan = player.FlightPlan;
        Assert.Equal((false, ""), (plan.planHasSid, plan.plannedSid));
        Assert.Equal(("MRYA1", "SJC"), (plan.plannedStar, plan.plannedStarX));
        Assert.Equal("SJC MRYA1 MRYAF", string.Join(" ", plan.ReturnCompletePath(false).Waypoints.Select(w => w.nameId)));
    }

    // The filed STAR is taken by its full name before a sibling that shares its first four letters.
    [Fact]
    public void FiledStarIsChosenOverASiblingWithTheSamePrefix()
    {
        Scene scene = AirportTests.Load();
        PlayerAircraft player = AirportTests.Player(scene);
        var stars = AirportTests.Airport(scene).stars;
        stars[0].runwayTransitions = new System.Collections.Generic.List<RunwayTransition> { new RunwayTransition { runwayIdentifier = "28", numberLegs = 2, legs = stars[0].approachLegs } };
        Star sibling = Newtonsoft.Json.JsonConvert.DeserializeObject<Star>(Newtonsoft.Json.JsonConvert.SerializeObject(stars[0]));
        sibling.name = "MRYA2";
        stars.Insert(0, sibling);
        Assert.True(FlightPlanParser.LoadRouteData(File.ReadAllText(AirportTests.Data("plan.json")), player, scene.Asset<CommonData>()));
        Assert.Equal("MRYA1", player.FlightPlan.plannedStar);
    }

    // Every fifteen minutes the ATIS asks for the METAR; a new one moves the letter on and redefines
    // the runways: 5 kt is calm enough for the operations' low-wind runway 28.
    [Fact]
    public void NewMetarCyclesTheAtisLetterAndPicksTheLowWindRunway()
    {
        ServicesFixture.Url.ToString();
        Scene scene = AirportTests.Load();
        Airport airport = AirportTests.Airport(scene);
        airport.metar = "KMRY 121653Z 10015KT 10SM CLR 12/11 A3004";
        int index = airport.atisInformationIndex;
        PlayerLoop.RunSeconds(901f, 0.5f);
        ServicesFixture.RunUntil(() => !airport.metar.StartsWith("KMRY 121653Z"), 10);
        Assert.StartsWith("KMRY 121753Z 29005KT", airport.metar);
        Assert.Equal((index + 1) % 26, airport.atisInformationIndex);
        Assert.Contains("information " + airport.atisInformationPhonetic, airport.atis);
        Assert.True(airport.airportInstance.NewAtisReady);
        Assert.Equal(new[] { "28" }, airport.runways.Where(r => r.isActiveDeparture && r.isActiveArrival).Select(r => r.runwayIdentifier));
        Assert.Equal(Airport.ApproachType.Procedure, airport.QueryApproachTypeFromMetar("28", scene.Asset<CommonData>()));
        airport.metar = "KMRY 121653Z 10015KT 10SM BKN050 12/11 A3004";
        Assert.Equal(Airport.ApproachType.Visual, airport.QueryApproachTypeFromMetar("28", scene.Asset<CommonData>()));
    }

    // Vectors to the ILS 28 final: straight in from the extended centreline, or by a base leg from abeam.
    [Fact]
    public void VectorsJoinTheFinalStraightInOrByABaseLeg()
    {
        Scene scene = AirportTests.Load();
        var commonData = scene.Asset<CommonData>();
        Airport airport = AirportTests.Airport(scene);
        RunwayDetails runway = airport.runwaysById["28"];
        Vector3 threshold = runway.ReturnStartPos(commonData.PlayerData, false), outward = -runway.ReturnRunwayDir(commonData.PlayerData);
        float heading = PositionUtilities.ReturnHeadingFromVector(outward);
        var straightIn = commonData.OnReturnVectorPath.Invoke("ILS", threshold + outward * 2500f, threshold, heading, 5f, 2f, 3f, false, true);
        Assert.Equal(new[] { "Vector_ILS_0", "Vector_ILS_1", "Vector_ILS_2" }, straightIn.Select(w => w.nameId));
        Assert.True(straightIn[1].isIF);
        Assert.InRange(TransformUtilities.WorldCoordDistanceMiles(straightIn[1].worldPos.worldCoord, runway.ReturnStartCoord(false)), 4.8, 5.2);
        Vector3 abeam = threshold + Quaternion.Euler(0, 90, 0) * outward * 1000f;
        Assert.Equal(5, commonData.OnReturnVectorPath.Invoke("ILS", abeam, threshold, heading, 5f, 2f, 3f, false, true).Count);

        PlayerAircraft player = AirportTests.Player(scene);
        var vector = new VectorInstructions.VectorInstruction(player);
        vector.CalculateCustomVectorInstruction(straightIn[2], straightIn[0]);
        Assert.Equal(Mathf.RoundToInt(heading / 5f) * 5, vector.VectorHeading);
    }
}
