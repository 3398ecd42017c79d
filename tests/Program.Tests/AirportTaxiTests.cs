/*
 * Checks taxi routing on KMRY through the airport instance's pathing: the readback's taxiways and
 * hold-shorts, gates in each taxi direction, the runway exit after landing, and the player's taxi
 * reservation as frames run. Route looks up the runway path by identifier and takes its closest
 * taxi point within the extended runway to the origin as the target. It then asks the path
 * calculator for a readback in the given direction.
 */
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;
using Xunit;

// Taxi route and readback, taxi reservation and separation, on the test airport KMRY:
// taxiway A crosses runway 19/01 to reach A1 at the runway 10 end; A3 leads to runway 28.
public class AirportTaxiTests
{
    private static TaxiReadback Route(Airport airport, Vector3 from, string runway, TaxiDirection direction = TaxiDirection.Outgoing)
    {
        RunwayPath runwayPath = airport.airportInstance.Pathing.ReturnRunwayPathById(runway);
        Vector3 to = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runway, from);
        return airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(from, to, runway, new List<string>(), direction);
    }

    [Fact]
    public void RouteToTheFarRunwayHoldsShortOfTheCrossingRunway()
    {
        Scene scene = AirportTests.Load();
        Airport airport = AirportTests.Airport(scene);
        TaxiReadback readback = Route(airport, airport.gates[0].Position, "10");
        Assert.Equal(new[] { "A", "A1" }, readback.taxiIcao);
        Assert.Equal(new[] { "19" }, readback.runwayHoldShorts.Select(h => h.RunwayIdentifier));
        Assert.True(readback.targetRunwayHasHoldShort);
        Assert.InRange(readback.pushbackBearing, 0f, 360f);
        // The spoken form joins the taxiways with commas and appends the hold-short after a period
        // and two spaces.
        Assert.Equal("A, A1.  Hold short runway 19", StringUtilities.ParseTaxiRouteFull(readback, airport.region, scene.Asset<CommonData>()).text);

        TaxiReadback near = Route(airport, airport.gates[0].Position, "28");
        Assert.Equal(new[] { "A", "A3" }, near.taxiIcao);
        // Runway 28 is reached without crossing 19/01, so no hold-short is read back.
        Assert.Empty(near.runwayHoldShorts);
    }

    [Fact]
    public void GatesAreReachedOnlyWhenTaxiingIn()
    {
        Airport airport = AirportTests.Airport(AirportTests.Load());
        TaxiPathCalculator calculator = airport.airportInstance.Pathing.PathCalculator;
        Vector3 threshold = airport.runwaysById["28"].ReturnStartPos(airport.airportInstance.CommonData.PlayerData, false);
        Vector3 gate = airport.gates[1].Position;
        // An outgoing route to a gate comes back with an empty path. The same request as Incoming
        // returns A3 then A, with a gate as its last point.
        Assert.Empty(calculator.ReturnTaxiReadback(threshold, gate, "", new List<string>(), TaxiDirection.Outgoing).taxiPointPath);
        TaxiReadback taxiIn = calculator.ReturnTaxiReadback(threshold, gate, "", new List<string>(), TaxiDirection.Incoming);
        Assert.Equal(new[] { "A3", "A" }, taxiIn.taxiIcao);
        Assert.True(taxiIn.taxiPointPath[^1].IsGate);
    }

    [Fact]
    public void LandingOn28TurnsOffRightOntoA2()
    {
        Scene scene = AirportTests.Load();
        Airport airport = AirportTests.Airport(scene);
        PlayerData playerData = scene.Asset<CommonData>().PlayerData;
        Vector3 touchdown = airport.runwaysById["28"].ReturnStartPos(playerData, false);
        var (taxiway, side) = airport.airportInstance.Pathing.PathCalculator.ReturnExitOffRunway("KMRY", "28", touchdown, airport.gates[0].Position);
        // The exit depends on the touchdown point and on the gate the aircraft is heading for.
        // Tuple equality compares taxiway and side together.
        Assert.Equal(("A2", PositionUtilities.LeftRight.Right), (taxiway, side));
    }

    [Fact]
    public void PlayerReservationFollowsItsReadbackAndTheAirportKeepsItsBlocker()
    {
        Scene scene = AirportTests.Load();
        Airport airport = AirportTests.Airport(scene);
        var commonData = scene.Asset<CommonData>();
        PlayerAircraft player = AirportTests.Player(scene);
        // The player is put on the ground at gate 0 with both readiness flags raised. The 11
        // seconds of frames let the airport register it and lock a taxi blocker to it.
        airport.isPlayerAirport = true;
        player.FlightPlan.planDepartureIcao = player.FlightPlan.planDestinationIcao = "KMRY";
        player.FlightPlan.planDepartRunway = "28";
        // InverseTransformCoord turns the gate's world position into the latitude and longitude
        // that PlayerData stores.
        WorldCoordinate parking = TransformUtilities.InverseTransformCoord(airport.gates[0].Position, commonData.PlayerData);
        commonData.PlayerData.playerLatitude = parking.latitude;
        commonData.PlayerData.playerLongitude = parking.longitude;
        commonData.PlayerData.isOnGround = true;
        commonData.ApplicationReady.SetValue(true);
        commonData.IsFlightplanDownloaded.SetValue(true);
        PlayerLoop.RunSeconds(11f);
        Assert.True(airport.airportInstance.PlayerAtAirport);
        Assert.Contains(airport.airportInstance.TaxiManager.TaxiBlockers, b => b.lockBlockerToPlayer && b.blockingAircraft == player);

        player.SetTaxiReadback(Route(airport, player.WorldPosition.Position, "28"));
        player.AircraftStateFlags.hasTaxiInstructions = true;
        PlayerLoop.RunSeconds(1f);
        TaxiReservationSystem reservations = airport.airportInstance.ReservationSystem;
        Assert.True(reservations.HasReservation(player));
        // The first reservation length is kept to show that rerouting from farther away reserves
        // more.
        float reserved = reservations.ReturnDistanceOfReservation(player);

        // Off the route by more than 10 units: released and routed again from where it is, up to the
        // first runway to cross.
        WorldCoordinate away = TransformUtilities.InverseTransformCoord(airport.runwaysById["10"].ReturnStartPos(commonData.PlayerData, false), commonData.PlayerData);
        commonData.PlayerData.playerLatitude = away.latitude;
        commonData.PlayerData.playerLongitude = away.longitude;
        PlayerLoop.RunSeconds(2f);
        Assert.True(reservations.HasReservation(player));
        Assert.True(reservations.ReturnDistanceOfReservation(player) > reserved);
        Assert.Equal(new[] { "A1", "A" }, player.TaxiReadback.taxiIcao);
        Assert.Equal("19", player.TaxiReadback.runwayHoldShorts[0].RunwayIdentifier);
    }
}
