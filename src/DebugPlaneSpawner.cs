/*
 * Injects a single AI aircraft into the first loaded airport, placed according to its flight
 * state. Takeoff spawns at the first runway's start point. Other states spawn either at the
 * nearest taxi point to an assigned transform or at a random gate or ramp. Parked and pushback
 * aircraft are registered on the gate they occupy. The private spawn methods differ only in the
 * state they pass, except that the taxi variant also grants pushback clearance.
 */
using System;
using System.Collections.Generic;
using Pathing;
using TrafficAI;
using UnityEngine;
using Random = UnityEngine.Random;

public class DebugPlaneSpawner : MonoBehaviour
{
    [SerializeField] private bool trafficIgnoreComms = false;
    [SerializeField] private bool useOutgoingTransform = false;
    [SerializeField] private Transform spawnOutgoingTrans = null;
    
    [Space]
    [SerializeField] private CommonData commonData = null;
    [SerializeField] private AIAircraftManager aircraftManager = null;

    /// <summary>
    /// The gate types that may be drawn when the spawn position comes from the gate controller.
    /// </summary>
    private HashSet<GateDetails.GateType> gateTypes = new HashSet<GateDetails.GateType>
    {
        GateDetails.GateType.Gate,
        GateDetails.GateType.Ramp,
    };

    private Aircraft SpawnAircraft(FlightState state)
    {
        Vector3 position = PositionByState(state, out GateDetails gate);

        Aircraft spawnedAircraft = aircraftManager.OnInjectDebugAircraft(position, state, trafficIgnoreComms);

        // gate is non-null only when PositionByState took the gate branch. A taxi aircraft can
        // therefore spawn at a gate but is not registered there.
        if (gate != null)
        {
            if (state is FlightState.Parked or FlightState.Pushback)
            {
                gate.SetParkedAircaft(spawnedAircraft);
            }
        }
        
        return spawnedAircraft;
    }

    private Vector3 PositionByState(FlightState state, out GateDetails gate)
    {
        AirportInstance airport = commonData.AirportData.Airports[0].airportInstance;
        gate = null;

        Vector3 spawnPosition;
        if (state == FlightState.Takeoff)
        {
            string runwayId = airport.Airport.runways[0].runwayIdentifier;
            spawnPosition = airport.Pathing.ReturnRunwayPathById(runwayId).ReturnStartEndPoints(runwayId, true)[0];
        }
        else if (useOutgoingTransform && state != FlightState.Parked)
        {
            // Parked aircraft are excluded from this branch, so they always get a gate even when
            // useOutgoingTransform is on.
            spawnPosition = airport.Pathing.PathCalculator.ReturnNearestPointToPosition(
                    spawnOutgoingTrans.position, false).Position;
        }
        else
        {
            gate = airport.GateController.ReturnRandomGate(gateTypes, true);
            spawnPosition = gate.Position;
        }

        return spawnPosition;
    }

    private void SpawnPushbackAircraft()
    {
        SpawnAircraft(FlightState.Pushback);
    }

    private void SpawnTaxiAircraft()
    {
        var aircraft = SpawnAircraft(FlightState.Taxi);
        // Taxi aircraft are given pushback clearance right after injection.
        aircraft.AircraftStateFlags.hasPushbackClearance = true;
    }

    private void SpawnParkedAircraft()
    {
        SpawnAircraft(FlightState.Parked);
    }

    private void SpawnAircraftAtRunway()
    {
        SpawnAircraft(FlightState.Takeoff);
    }
}
