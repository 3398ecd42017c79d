/*
 * Pushback test harness: it loads one airport, collects that airport's gates of the chosen types,
 * and then tries to build a pushback path from each gate toward each runway. Several strategies
 * are tried: no path generation, precomputing paths per gate type, and generating paths around
 * each gate on demand. Gates whose CalculatePushbackPath returns null go into _failedGates and are
 * drawn as gizmos. The gate tests rely on AsyncLoadAirport having filled _gates first; with an
 * empty list their inner loops do nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;
using UnityEngine.Serialization;

public class DebugPushbackPoints : MonoBehaviour
{
    /// <summary>
    /// When set, Start begins loading airportToLoad straight away.
    /// </summary>
    public bool invokeOnStart = true;
    [SerializeField] private Aircraft aircraft;
    /// <summary>
    /// Gate categories copied into _gates after loading; TestPrecomputePushBack also precomputes
    /// paths for each of these categories.
    /// </summary>
    [SerializeField] private List<GateDetails.GateType> gateTypes;
    [SerializeField] private Transform testPos;
    public AirportData airportData;
    public AirportLoader airportLoader;
    public string airportToLoad;

    [SerializeField] private CommonData commonData;
    /// <summary>
    /// A gate is added once for each runway it fails for, so the same gate can appear several times
    /// here.
    /// </summary>
    private readonly List<GateDetails> _failedGates = new();
    /// <summary>
    /// Gates of the chosen types at the first loaded airport; this list is rebuilt on each load.
    /// </summary>
    private readonly List<GateDetails> _gates = new();

    /// <summary>
    /// Goes up with every add to _failedGates, so it counts failed gate-runway pairs, not distinct
    /// gates.
    /// </summary>
    private int pushBackFails;


    // Start is called before the first frame update
    private void Start()
    {
        if (invokeOnStart)
            LoadAirport();
    }

    private void LoadAirport()
    {
        // Runs as a coroutine so the load can wait across frames until the airport list is filled.
        StartCoroutine(AsyncLoadAirport());
    }

    private void TestSpecificPoint()
    {
        // Unity's bool conversion on Object is false for null and for destroyed references alike.
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            return;
        }

        // Tests only the first airport and its first runway, starting from the testPos transform
        // instead of a gate.
        var airport = airportData.Airports[0];
        var pathing = airport.airportInstance.Pathing;

        var targetRunwayPosition =
            airport.runways[0].ReturnCenterPos(commonData.PlayerData);

        // Generates outgoing paths around the test position before the readback, in the same way
        // the on-demand tests do for each gate.
        pathing.GenerateOutgoingPathByGateRadius(new WorldPosition(testPos.position,commonData.PlayerData),
            airport.runways[0].runwayIdentifier,true);

        // Uses the same trailing flags as the on-demand tests; the taxi points are copied into a
        // list for the pushback calculation.
        var taxiPath = pathing.PathCalculator.ReturnTaxiReadback(testPos.position,
            targetRunwayPosition, airport.runways[0].runwayIdentifier, new List<string>(), TaxiDirection.Outgoing,
            Vector3.forward, false, false, true).taxiPointPath.ToList();

        // Null means no pushback path was found; this test only logs the result and does not
        // record a failure.
        var path = pathing.PathCalculator.CalculatePushbackPath(taxiPath, aircraft);


        Debug.Log($"Success: {path != null}");
    }
    private IEnumerator AsyncLoadAirport()
    {
        // Earlier airport data is cleared before the requested airport is loaded.
        airportLoader.ClearAirportData();
        airportLoader.LoadAirport(airportToLoad,true);
        // Checks once per frame until at least one airport is present; if none ever appears, the
        // coroutine keeps waiting.
        yield return new WaitUntil(() => commonData.AirportData.Airports.Count > 0);
        
        // Moves the player reference onto the loaded airport; the runway ReturnCenterPos calls
        // later take this PlayerData.
        commonData.PlayerData.playerLatitude = airportData.Airports[0].WorldCoord.latitude;
        commonData.PlayerData.playerLongitude = airportData.Airports[0].WorldCoord.longitude;

        var airport = airportData.Airports[0];
        // The list is cleared before AddRange so that reloading does not duplicate gates.
        _gates.Clear();

        _gates.AddRange(airport.ReturnGatesOfType(gateTypes));
    }

    /// <summary>
    /// For every runway and every gate, it gets an outgoing taxi readback and then a pushback path,
    /// with no path generation first; 3 runways and 20 gates give 60 attempts in one frame.
    /// </summary>
    private void TestSmartPushBack()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            return;
        }

        var airport = airportData.Airports[0];
        var pathing = airport.airportInstance.Pathing;

        foreach (var runway in airport.runways)
        {
            var targetRunwayPosition =
                runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gate in _gates)
            {
                var gatePos = gate.Position;

                var taxiPath = pathing.PathCalculator.ReturnTaxiReadback(gatePos,
                    targetRunwayPosition, runway.runwayIdentifier, new List<string>(), TaxiDirection.Outgoing,
                    Vector3.left).taxiPointPath.ToList();

                var path = pathing.PathCalculator.CalculatePushbackPath(taxiPath, aircraft);

                if (path == null)
                {
                    _failedGates.Add(gate);
                    pushBackFails++;
                }
            }
        }
    }

    /// <summary>
    /// Works in two passes: first it precomputes outgoing paths for each gate type toward each
    /// runway, then it runs the same gate-by-runway pushback checks as TestSmartPushBack.
    /// </summary>
    private IEnumerator TestPrecomputePushBack()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            yield break;
        }

        var airport = airportData.Airports[0];
        var pathing = airport.airportInstance.Pathing;

        foreach (var runway in airport.runways)
        {
            // Waits one frame per runway so the precompute work is spread over several frames.
            yield return null;
                
            var targetRunwayPosition =
                runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gateType in gateTypes)
            {
                pathing.GeneateOutgoingPathsForGateType(gateType, targetRunwayPosition, airport,
                    airport.airportInstance.Pathing, TaxiDirection.Outgoing, runway.runwayIdentifier);
            }
        }
        
        // The checking pass starts only after paths have been precomputed for every runway.
        foreach (var runway in airport.runways)
        {
            yield return null;
                
            var targetRunwayPosition =
                runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gate in _gates)
            {
                var gatePos = gate.Position;
                

                var taxiPath = pathing.PathCalculator.ReturnTaxiReadback(gatePos,
                    targetRunwayPosition, runway.runwayIdentifier, new List<string>(), TaxiDirection.Outgoing,
                    Vector3.left).taxiPointPath.ToList();

                var path = pathing.PathCalculator.CalculatePushbackPath(taxiPath, aircraft);

                if (path == null)
                {
                    _failedGates.Add(gate);
                    pushBackFails++;
                }
            }
        }
    }
    /// <summary>
    /// Before each gate's readback, it generates outgoing paths around that gate for the current
    /// runway, using the aircraft's assigned extended threshold flag; everything runs within one
    /// frame.
    /// </summary>
    private void TestOnDemandPushBack()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            return;
        }

        var airport = airportData.Airports[0];
        var pathing = airport.airportInstance.Pathing;

        foreach (var runway in airport.runways)
        {
            var targetRunwayPosition =
                runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gate in _gates)
            {
                pathing.GenerateOutgoingPathByGateRadius(new WorldPosition(gate.Position,commonData.PlayerData),
                    runway.runwayIdentifier,aircraft.AircraftStateFlags.assignedExtendedThreshold);

                var gatePos = gate.Position;

                var taxiPath = pathing.PathCalculator.ReturnTaxiReadback(gatePos,
                    targetRunwayPosition, runway.runwayIdentifier, new List<string>(), TaxiDirection.Outgoing,
                    Vector3.forward,false,false,true).taxiPointPath.ToList();

                var path = pathing.PathCalculator.CalculatePushbackPath(taxiPath, aircraft);

                if (path == null)
                {
                    _failedGates.Add(gate);
                    pushBackFails++;
                }
            }
        }
    }

    /// <summary>
    /// Same steps as TestOnDemandPushBack, but it waits one frame before each runway.
    /// </summary>
    private IEnumerator TestOnDemandPushBack2()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            yield break;
        }

        var airport = airportData.Airports[0];
        var pathing = airport.airportInstance.Pathing;

        foreach (var runway in airport.runways)
        {
            yield return null;
            
            var targetRunwayPosition =
                runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gate in _gates)
            {
                pathing.GenerateOutgoingPathByGateRadius(new WorldPosition(gate.Position,commonData.PlayerData),
                    runway.runwayIdentifier,aircraft.AircraftStateFlags.assignedExtendedThreshold);

                var gatePos = gate.Position;

                var taxiPath = pathing.PathCalculator.ReturnTaxiReadback(gatePos,
                    targetRunwayPosition, runway.runwayIdentifier, new List<string>(), TaxiDirection.Outgoing,
                    Vector3.forward,false,false,true).taxiPointPath.ToList();

                var path = pathing.PathCalculator.CalculatePushbackPath(taxiPath, aircraft);

                if (path == null)
                {
                    _failedGates.Add(gate);
                    pushBackFails++;
                }
            }
        }
    }
    
    /// <summary>
    /// Collected gates are drawn in blue; failed gates are drawn in red with a larger radius (0.6
    /// against 0.5), so they cover the blue sphere.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.blue;

        foreach (var gate in _gates)
            Gizmos.DrawSphere(gate.Position, 0.5f);

        Gizmos.color = Color.red;

        // Distinct draws a gate that failed for several runways only once.
        foreach (var gate in _failedGates.Distinct())
            Gizmos.DrawSphere(gate.Position, 0.6f);

        // Resets the gizmo color to white instead of restoring the earlier color.
        Gizmos.color = Color.white;
    }
}
