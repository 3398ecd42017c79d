/*
 * Debug spawner that injects AI aircraft through AIAircraftManager at a chosen airport. Pushback
 * and taxi aircraft start either at a random regular gate or at the taxi-graph point nearest a
 * transform. Parked aircraft start at a random gate, and takeoff aircraft start at the first
 * departing runway. Every spawn method looks up targetAirportIcao in AirportsByIcao and stores
 * that airport's instance in airportInstance before placing the aircraft.
 */
using System.Collections.Generic;
using TrafficAI;
using UnityEngine;

public class DebugTaxiSpawner : MonoBehaviour
{
    [SerializeField] private bool trafficIgnoreComms;
    [SerializeField] private string targetAirportIcao;


    /// <summary>
    /// Runway identifiers separated by commas; only the first departing entry is read, by
    /// SpawnAircraftAtRunway.
    /// </summary>
    [SerializeField] private string landingRunways;
    [SerializeField] private string departingRunways;

    [SerializeField] private bool useOutgoingTransform;
    [SerializeField] private bool useOutgoingTargetTransform;

    [SerializeField] private bool useIncomingTransform;
    [SerializeField] private bool useIncomingTargetTransform;

    /// <summary>
    /// The Range attribute limits the inspector value to between 1 and 500.
    /// </summary>
    [SerializeField] [Range(1, 500f)] private float spawnTime = 5f;
    [SerializeField] private bool spawnOutgoing = true;
    [SerializeField] private int numOutgoing = 1;
    [SerializeField] private bool spawnIncoming = true;
    [SerializeField] private int numIncoming = 1;

    [SerializeField] private Transform spawnOutgoingTrans;
    [SerializeField] private Transform spawnOutgoingTargetTrans;

    [SerializeField] private Transform spawnIncomingTrans;
    [SerializeField] private Transform spawnIncomingTargetTrans;
    [Space, SerializeField] private CommonData commonData;

    [SerializeField] private Aircraft aiAircraft;

    [SerializeField] private AIAircraftManager aircraftManager;
    [SerializeField] private AIAircraftLiveryList aiLiveryList;

    private AirportInstance airportInstance;

    private float startTime;

    /// <summary>
    /// Assumes targetAirportIcao is present in AirportsByIcao; no ContainsKey check is made before
    /// this lookup.
    /// </summary>
    private void SpawnPushbackAircraft()
    {
        airportInstance = commonData.AirportData.AirportsByIcao[targetAirportIcao].airportInstance;
        var splitDepartingRunways = departingRunways.Split(",");
        var splitLandingRunways = landingRunways.Split(",");

        // Only the Gate type is offered for random placement.
        var gateTypes = new HashSet<GateDetails.GateType> { GateDetails.GateType.Gate };

        if (useOutgoingTransform)
        {
            // Snaps the transform's position to the nearest point of the taxi graph, so the
            // aircraft starts on the network.
            var pos = airportInstance.Pathing.PathCalculator.ReturnNearestPointToPosition(spawnOutgoingTrans.position)
                .Position;

            aircraftManager.OnInjectDebugAircraft(pos, FlightState.Pushback, trafficIgnoreComms);
        }
        else
        {
            var gate = airportInstance.GateController.ReturnRandomGate(gateTypes);
            var pos = gate.Position;
            var aircraft =
                aircraftManager.OnInjectDebugAircraft(pos, FlightState.Pushback, trafficIgnoreComms);

            // Records the new aircraft as parked at the chosen gate; the transform branch has no
            // gate to record it on.
            gate.SetParkedAircaft(aircraft);
        }
    }
    /// <summary>
    /// Uses the same placement choices as SpawnPushbackAircraft but injects the aircraft in the
    /// Taxi state; the gate branch does not record the aircraft on the gate.
    /// </summary>
    private void SpawnTaxiAircraft()
    {
        airportInstance = commonData.AirportData.AirportsByIcao[targetAirportIcao].airportInstance;
        var splitDepartingRunways = departingRunways.Split(",");
        var splitLandingRunways = landingRunways.Split(",");
        
        var gateTypes = new HashSet<GateDetails.GateType> { GateDetails.GateType.Gate };

        if (useOutgoingTransform)
        {
           var pos = airportInstance.Pathing.PathCalculator.ReturnNearestPointToPosition(spawnOutgoingTrans.position)
                .Position;
                     
            var plane = aircraftManager.OnInjectDebugAircraft(pos, FlightState.Taxi, trafficIgnoreComms);

            // Sets the pushback clearance flag on an aircraft that is injected directly into Taxi.
            plane.AircraftStateFlags.hasPushbackClearance = true;
        }
        else
        {
           var gate = airportInstance.GateController.ReturnRandomGate(gateTypes);
           var pos = gate.Position;
           var plane = aircraftManager.OnInjectDebugAircraft(pos, FlightState.Taxi, trafficIgnoreComms);

           plane.AircraftStateFlags.hasPushbackClearance = true;
        }
    }

    private void SpawnParkedAircraft()
    {
        if (!commonData.AirportData.AirportsByIcao.ContainsKey(targetAirportIcao))
        {
            Debug.LogError($"Airport {targetAirportIcao} not found!");
            return;
        }

        var splitDepartingRunways = departingRunways.Split(",");
        var splitLandingRunways = landingRunways.Split(",");

        airportInstance = commonData.AirportData.AirportsByIcao[targetAirportIcao].airportInstance;

        var gateController = airportInstance.GateController;

        var gateTypes = new HashSet<GateDetails.GateType> { GateDetails.GateType.Gate };

        // The random gate's position is used directly, and the gate is not told about the parked
        // aircraft.
        var pos = gateController.ReturnRandomGate(gateTypes).Position;

        aircraftManager.OnInjectDebugAircraft(pos, FlightState.Parked,
            trafficIgnoreComms);
    }

    private void SpawnAircraftAtRunway()
    {
        if (!commonData.AirportData.AirportsByIcao.ContainsKey(targetAirportIcao))
        {
            Debug.LogError($"Airport {targetAirportIcao} not found!");
            return;
        }
        airportInstance = commonData.AirportData.AirportsByIcao[targetAirportIcao].airportInstance;

        var splitDepartingRunways = departingRunways.Split(",");
        var splitLandingRunways = landingRunways.Split(",");

        // Splitting an empty string gives a single empty element, so this check catches an empty
        // departingRunways field.
        if (string.IsNullOrEmpty(splitDepartingRunways[0]))
        {
            Debug.LogError("Runway not found!");
            return;
        }

        // Element 0 of the start and end points returned for the first departing runway is used as
        // the takeoff spawn point.
        var pos = airportInstance.Pathing.ReturnRunwayPathById(splitDepartingRunways[0])
            .ReturnStartEndPoints(splitDepartingRunways[0], true)[0];

        aircraftManager.OnInjectDebugAircraft(pos, FlightState.Takeoff,
            trafficIgnoreComms);
    }

    /// <summary>
    /// Injects an aircraft in the Pushback state at any given position, without recording it on a
    /// gate.
    /// </summary>
    private Aircraft InjectAircraft(Vector3 injectPos)
    {
        var splitDepartingRunways = departingRunways.Split(",");
        var splitLandingRunways = landingRunways.Split(",");

        return aircraftManager.OnInjectDebugAircraft(injectPos, FlightState.Pushback,
            trafficIgnoreComms);
    }

    // Start is called before the first frame update
    private void Start()
    {
        // Stores the start time, which Update subtracts from the current time.
        startTime = Time.time;
    }

    // Update is called once per frame
    private void Update()
    {
        var elapsed = Time.time - startTime;
    }
}
