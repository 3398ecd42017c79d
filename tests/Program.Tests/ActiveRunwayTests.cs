/*
 * Checks which runways DefineRunwaysFromMetar marks active for departure and arrival from a
 * METAR's wind. The test airport is built by hand: one strip as runways 09 (bearing 90) and 27
 * (bearing 270), each 8000 ft, paved and with a procedure. NewCommonData supplies a CommonData
 * whose AirportOps and DebugData fields are set by reflection to fresh instances.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// Active runways by wind (Airport.DefineRunwaysFromMetar).
public class ActiveRunwayTests
{
    private static CommonData NewCommonData()
    {
        var commonData = ScriptableObject.CreateInstance<CommonData>();
        SceneBuilder.SetField(commonData, "AirportOps", ScriptableObject.CreateInstance<AirportOps>());
        SceneBuilder.SetField(commonData, "DebugData", ScriptableObject.CreateInstance<DebugData>());
        return commonData;
    }

    private static RunwayDetails Runway(string id, string reverse, double bearing) => new RunwayDetails
    {
        runwayIdentifier = id, reverseRunwayIdentifier = reverse, magneticBearingDegrees = bearing,
        lengthFeet = 8000, isPaved = true, hasAnyProcedure = true,
    };

    private static Airport NewAirport(string metar) => new Airport
    {
        icaoId = "KTST", isPlayerAirport = true, metar = metar,
        runways = new List<RunwayDetails> { Runway("09", "27", 90), Runway("27", "09", 270) },
    };

    /// <summary>
    /// The wind from 270 at 15 kt favours 27, and from 090 at 12 gusting 20 favours 09. The wind
    /// from 270 at 8 m/s checks that the MPS unit is read. Each row expects exactly one active
    /// runway for both roles.
    /// </summary>
    [Theory]
    [InlineData("KTST 141200Z 27015KT 10SM CLR 15/05 A2992", "27")]
    [InlineData("KTST 141200Z 09012G20KT 10SM CLR 15/05 A2992", "09")]
    [InlineData("KTST 141200Z 27008MPS 10SM CLR 15/05 A2992", "27")]
    public void RunwayFacingTheWindBecomesActive(string metar, string expected)
    {
        Airport airport = NewAirport(metar);
        airport.DefineRunwaysFromMetar(NewCommonData());
        Assert.Equal(new[] { expected }, airport.runways.FindAll(r => r.isActiveDeparture).ConvertAll(r => r.runwayIdentifier));
        Assert.Equal(new[] { expected }, airport.runways.FindAll(r => r.isActiveArrival).ConvertAll(r => r.runwayIdentifier));
    }

    [Fact]
    public void CrossingRunwayAcrossTheWindStaysInactive()
    {
        Airport airport = NewAirport("KTST 141200Z 27015KT 10SM CLR 15/05 A2992");
        // Inserting 18/36 ahead of the others checks that list order does not decide the result;
        // with the wind straight across them, neither becomes active.
        airport.runways.InsertRange(0, new[] { Runway("18", "36", 180), Runway("36", "18", 360) });
        airport.DefineRunwaysFromMetar(NewCommonData());
        Assert.Equal(new[] { "27" }, airport.runways.FindAll(r => r.isActiveDeparture).ConvertAll(r => r.runwayIdentifier));
    }

    [Fact]
    public void SampleAirportTurnsItsMainRunwayIntoTheWind()
    {
        Scene scene = AirportTests.Load("KWVI");
        Airport airport = AirportTests.Airport(scene, "KWVI");
        // 02018KT is a wind from 020, in line with KWVI's runway 02.
        airport.metar = "KWVI 121753Z 02018KT 10SM CLR 17/08 A3001";
        airport.DefineRunwaysFromMetar(scene.Asset<CommonData>());
        Assert.Equal(new[] { "02" }, airport.runways.FindAll(r => r.isActiveArrival).ConvertAll(r => r.runwayIdentifier));
    }

    [Fact]
    public void ShortRunwayIsNeverActivatedByWind()
    {
        Airport airport = NewAirport("KTST 141200Z 27015KT 10SM CLR 15/05 A2992");
        // Runway 26 is only 10 degrees off the wind. Cut to 1200 ft at index 2, it must stay
        // inactive while 27 at index 1 stays active.
        airport.runways.Add(Runway("26", "08", 260));
        airport.runways[2].lengthFeet = 1200;
        airport.DefineRunwaysFromMetar(NewCommonData());
        Assert.False(airport.runways[2].isActiveDeparture);
        Assert.True(airport.runways[1].isActiveDeparture);
    }
}
