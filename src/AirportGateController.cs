/*
 * Chooses parking spots at one airport for the player and for traffic, marks them occupied, and
 * can move the aircraft there and build a departure taxi path. SyncAirport must run first, because
 * every query reads the stored Airport's gate list. The assignment methods pick the nearest
 * fitting spot to a reference position and evict any aircraft already parked there. They then
 * record the pairing on both the gate and the aircraft, and fill in a missing departure runway.
 * Destination options fetched by LoadParkingDataPlayer take priority in AssignGateByPosition once
 * loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Pathing;
using UnityEngine;
using UnityEngine.Networking;

public class AirportGateController : MonoBehaviour, IAirportController
{
    /// <summary>
    /// Builds the outgoing taxi path after a gate is assigned, when the caller asks for one.
    /// </summary>
    [SerializeField] private AirportPathing airportPathing;
    /// <summary>
    /// Supplies the session id sent with the parking request.
    /// </summary>
    [SerializeField] private SessionInformationAsset sessionAsset;
    [SerializeField] private bool drawGates;

    private Airport airport;
    /// <summary>
    /// Set only by a successful parking request. While it is null or empty, AssignGateByPosition
    /// searches by gate type instead.
    /// </summary>
    private List<WorldCoordinate> playerDestinationParkingOptions;

    public void SyncAirport(Airport airport, AirportInstance airportInstance)
    {
        this.airport = airport;
    }

    /// <summary>
    /// None and Dock entries are left out, so callers never see them whether or not they are
    /// occupied.
    /// </summary>
    public List<GateDetails> ReturnAllGates()
    {
        return (from aGate in airport.gates where aGate.gateType != GateDetails.GateType.None && aGate.gateType != GateDetails.GateType.Dock select aGate).ToList();
    }

    /// <summary>
    /// Like ReturnAllGates, but keeps an occupied gate only when its occupant has an AI controller
    /// in the Parked flight state. This is the pool AssignGateByPositionTraffic uses when it is
    /// allowed to evict.
    /// </summary>
    public List<GateDetails> ReturnAllGatesIncTrafficParked()
    {
        return (from aGate in airport.gates where
                                        aGate.gateType != GateDetails.GateType.None && 
                                        aGate.gateType != GateDetails.GateType.Dock && 
                                        (aGate.ParkedAircraft == null || (aGate.ParkedAircraft.AILogicController != null && aGate.ParkedAircraft.AILogicController.CurrentFlightState == TrafficAI.FlightState.Parked)
                                        ) select aGate).ToList();
    }

    public List<GateDetails> ReturnAllAvailableGates()
    {
        return (from aGate in airport.gates where aGate.gateType != GateDetails.GateType.None && aGate.gateType != GateDetails.GateType.Dock && !aGate.IsOccupied select aGate).ToList();
    }

    /// <summary>
    /// A gate fits when its radius is more than 10 below the aircraft's parking radius and below
    /// the cap. The cap is radius + 5 for GA aircraft and a fixed 100 otherwise. Example: a GA
    /// aircraft with radius 12 accepts gate radii strictly between 2 and 17. If nothing fits, any
    /// gate of the type whose radius is larger than the aircraft's is accepted, and the result can
    /// still be empty.
    /// </summary>
    public List<GateDetails> ReturnAllGatesByType(GateDetails.GateType queryGateType, Aircraft aircraft, bool incOccupied = true)
    {
        List<GateDetails> options = new();

        int radius = aircraft.ParkingRadius();

        float maxRadius = aircraft.AircraftPerformanceData.isGA ? radius + 5f : 100f;

        foreach (GateDetails gate in (incOccupied ? ReturnAllGates() : ReturnAllAvailableGates()))
        {
            if (gate.gateType == queryGateType && gate.radius > radius - 10f && gate.radius < maxRadius)
            {
                options.Add(gate);
            }
        }

        if (options.Count == 0)
        {
            foreach (GateDetails gate in (incOccupied ? ReturnAllGates() : ReturnAllAvailableGates()))
            {
                if (gate.gateType == queryGateType && gate.radius > radius)
                {
                    options.Add(gate);
                }
            }
        }

        return options;
    }

    /// <summary>
    /// Returns the nearest gate of the given type to a reference point, or null. Occupied gates are
    /// always skipped through ReturnGateOccupied, even when includeOccupied is true.
    /// </summary>
    private GateDetails ReturnFirstAvailableGate(GateDetails.GateType useGateType, CommonData commonData, Vector3 nearToPos, Aircraft aircraft, bool useRealLifeParking = true, bool includeOccupied = true)
    {
        Vector3 refPos = nearToPos;
        float minDistToRef = float.MaxValue;

        GateDetails selectedGate = null;

        // Reset first so the flag is true only when a recorded real-world spot replaced nearToPos
        // in this call.
        aircraft.AircraftStateFlags.realWorldGate = false;

        if (useRealLifeParking)
        {
            // Recorded spots for this airport and aircraft type are narrowed to the flight's
            // operator, then to its domestic flag. Each narrowing is applied only when it leaves
            // at least one match. The remaining spot nearest the aircraft becomes the reference
            // position.
            List<AirportParking.AirportParkingData> parkingOptions = commonData.AirportParking.AirportParkingList.FindAll((AirportParking.AirportParkingData a) => a.airportICAO == this.airport.icaoId && a.aircraftType == aircraft.AircraftData.IcaoType);
            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planAirlineIcao) && parkingOptions.Exists((a) => a.aircraftOpeartor == aircraft.FlightPlan.planAirlineIcao))
            {
                parkingOptions.RemoveAll((a) => a.aircraftOpeartor != aircraft.FlightPlan.planAirlineIcao);
            }
            if (parkingOptions.Exists((a) => a.isDomestic == aircraft.FlightPlan.isDomestic))
            {
                parkingOptions.RemoveAll((a) => a.isDomestic != aircraft.FlightPlan.isDomestic);
            }
            if (parkingOptions != null && parkingOptions.Count > 0)
            {
                AirportParking.AirportParkingData useParking = parkingOptions.First();
                foreach (AirportParking.AirportParkingData possibleParking in parkingOptions)
                {
                    float distApart = TransformUtilities.WorldCoordDistanceComparison(possibleParking.parkingPosition, aircraft.WorldPosition.worldCoord);
                    if (distApart < minDistToRef)
                    {
                        useParking = possibleParking;
                        minDistToRef = distApart;
                    }
                }
                refPos = TransformUtilities.TransformCoord(useParking.parkingPosition, commonData.PlayerData);
                aircraft.AircraftStateFlags.realWorldGate = true;
            }
        }

        List<GateDetails> options = ReturnAllGatesByType(useGateType, aircraft, includeOccupied);
        // Reset because the loop above used this variable for world-coordinate distances.
        minDistToRef = float.MaxValue;
        foreach (GateDetails gate in options)
        {
            float distToRef = Vector3.Distance(gate.Position, refPos);
            if (distToRef > minDistToRef || ReturnGateOccupied(gate.GateNameNumberInternal)) continue;
            minDistToRef = distToRef;
            selectedGate = gate;
        }

        return selectedGate;
    }

    /// <summary>
    /// The first gate with a matching internal name decides. An unknown name counts as free.
    /// </summary>
    public bool ReturnGateOccupied(string gateNameInternal)
    {
        foreach (GateDetails gate in airport.gates)
        {
            if (gate.GateNameNumberInternal != gateNameInternal) continue;
            return gate.IsOccupied;
        }

        return false;
    }

    public GateDetails AssignGateByPosition(Aircraft aircraft, CommonData commonData, bool moveToGate, bool generateOutgoingPath)
    {
        GateDetails gate = null;

        // With destination options loaded, one is picked at random and resolved by
        // AssignGateByPositionTraffic with forceRemove and justReturnGate. That call finds the
        // nearest fitting spot and evicts parked traffic, but records nothing.
        if (this.playerDestinationParkingOptions != null && this.playerDestinationParkingOptions.Count > 0)
        {
            int playerParkingIndex = UnityEngine.Random.Range(0, this.playerDestinationParkingOptions.Count);
            gate = AssignGateByPositionTraffic(aircraft, commonData, moveToGate, generateOutgoingPath, this.playerDestinationParkingOptions[playerParkingIndex],
                forceRemove: true, justReturnGate: true);
        }
        else if (gate == null)
        {
            // GA aircraft only look for ramps. Others try Gate (or Cargo), then Ramp, then the
            // matching military type.
            if (aircraft.AircraftPerformanceData.isGA)
            {
                gate = ReturnFirstAvailableGate(GateDetails.GateType.Ramp, commonData, aircraft.WorldPosition.Position, aircraft, true, true);
            }
            else
            {
                gate = ReturnFirstAvailableGate(aircraft.AircraftData.IsCargo ? GateDetails.GateType.Cargo : GateDetails.GateType.Gate, commonData, aircraft.WorldPosition.Position, aircraft, true, true);

                if (gate == null)
                {
                    gate = ReturnFirstAvailableGate(GateDetails.GateType.Ramp, commonData, aircraft.WorldPosition.Position, aircraft, true, true);
                }
                if (gate == null)
                {
                    gate = ReturnFirstAvailableGate(aircraft.AircraftData.IsCargo ? GateDetails.GateType.MilitaryCargo : GateDetails.GateType.MilitaryCombat, commonData, aircraft.WorldPosition.Position, aircraft, true, true);
                }
            }
        }

        // Also reached when the random destination option found no spot. The random fallback may
        // return an occupied gate, which the next step handles.
        if (gate == null)
        {
            HashSet<GateDetails.GateType> gateTypes = new()
            {
                GateDetails.GateType.Gate,
                GateDetails.GateType.Cargo,
                GateDetails.GateType.Ramp,
                GateDetails.GateType.MilitaryCargo,
                GateDetails.GateType.MilitaryCombat
            };
            gate = ReturnRandomGate(gateTypes, checkIfEmpty: true);
        }

        // Whatever aircraft sits on the chosen gate is removed through its own traffic manager
        // before the new pairing is recorded.
        if (gate.IsOccupied)
        {
            gate.ParkedAircraft.AircraftData.TrafficManager.RemoveAircraft(gate.ParkedAircraft, true);
        }

        gate.SetParkedAircaft(aircraft);
        aircraft.AircraftData.SetGateOccupied(gate);

        // Moving writes the gate's coordinate and heading into the player's data, setting true and
        // magnetic heading alike.
        if (moveToGate)
        {
            WorldCoordinate worldCoord = TransformUtilities.InverseTransformCoord(gate.Position, commonData.PlayerData);
            commonData.PlayerData.playerLatitude = worldCoord.latitude;
            commonData.PlayerData.playerLongitude = worldCoord.longitude;
            commonData.PlayerData.playerAircraft.AircraftData.SetHeadingTrue(gate.heading);
            commonData.PlayerData.trueHeading = gate.heading;
            commonData.PlayerData.magneticHeading = gate.heading;
        }

        // A missing departure runway is chosen by the airport and stored on the flight plan, so
        // later calls reuse it. The path is built only if a runway was found and the caller asked
        // for one.
        string departRunway = aircraft.FlightPlan.planDepartRunway;
        if (string.IsNullOrEmpty(departRunway))
        {
            departRunway = aircraft.FlightPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
        }
        if (!string.IsNullOrEmpty(departRunway) && generateOutgoingPath)
        {
            airportPathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition, departRunway, aircraft.AircraftStateFlags.assignedExtendedThreshold);
        }

        return gate;
    }

    /// <summary>
    /// Puts the player on the nearest gate by world-coordinate distance, excluding None and Dock.
    /// It evicts any occupant, records the pairing, and builds the departure path whenever a runway
    /// is known, without moving the player.
    /// </summary>
    public void MarkPlayerClosetGateOccupied(CommonData commonData)
    {
        GateDetails closestGate = null;
        List<GateDetails> gateOptions = ReturnAllGates();
        if (gateOptions.Count==0) return;
        WorldCoordinate playerWorldCoord = new(commonData.PlayerData.playerLatitude, commonData.PlayerData.playerLongitude);
        double minDistance = double.MaxValue;
        foreach (GateDetails gateD in gateOptions)
        {
            double distance = TransformUtilities.WorldCoordDistanceComparison(playerWorldCoord, gateD.WorldCoord);
            // Ties go to the later gate, since only strictly farther gates are skipped.
            if (distance > minDistance) continue;
            minDistance = distance;
            closestGate = gateD;
        }
        if (closestGate == null) return;
        if (closestGate.IsOccupied)
        {
            closestGate.ParkedAircraft.AircraftData.TrafficManager.RemoveAircraft(closestGate.ParkedAircraft, true);
        }
        closestGate.SetParkedAircaft(commonData.PlayerData.playerAircraft);
        commonData.PlayerData.playerAircraft.AircraftData.SetGateOccupied(closestGate);
        string departRunway = commonData.PlayerData.playerAircraft.FlightPlan.planDepartRunway;
        if (string.IsNullOrEmpty(departRunway))
        {
            departRunway = commonData.PlayerData.playerAircraft.FlightPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(commonData.PlayerData.playerAircraft, commonData.PlayerData);
        }
        if (!string.IsNullOrEmpty(departRunway))
        {
            airportPathing.GenerateOutgoingPathByGateRadius(commonData.PlayerData.playerAircraft.WorldPosition, departRunway, commonData.PlayerData.playerAircraft.AircraftStateFlags.assignedExtendedThreshold);
        }
    }

    /// <summary>
    /// Finds the nearest size-compatible spot to comparePosition for a traffic aircraft. With
    /// forceRemove, spots holding parked AI traffic stay candidates and their occupant is evicted.
    /// With justReturnGate the method stops after that eviction, without recording, moving or
    /// pathing.
    /// </summary>
    public GateDetails AssignGateByPositionTraffic(Aircraft aircraft, CommonData commonData, bool moveToGate, bool generateOutgoingPath, WorldCoordinate comparePosition, bool forceRemove = false, bool justReturnGate = false)
    {
        GateDetails gate = null;
        List<GateDetails> possibleGates = forceRemove ? ReturnAllGatesIncTrafficParked() : ReturnAllAvailableGates();
        // Gate spots are dropped for GA and cargo aircraft, Cargo spots for non-cargo aircraft,
        // and any spot holding the player.
        possibleGates.RemoveAll((a) => a.gateType == GateDetails.GateType.Gate && (aircraft.AircraftPerformanceData.isGA || aircraft.AircraftData.IsCargo));
        possibleGates.RemoveAll((a) => a.gateType == GateDetails.GateType.Cargo && !aircraft.AircraftData.IsCargo);
        possibleGates.RemoveAll((a) => a.ParkedAircraft != null && a.ParkedAircraft.IsPlayer);
        float minDistToRef = float.MaxValue;
        Vector3 refPos = TransformUtilities.TransformCoord(comparePosition, commonData.PlayerData);

        float requiredDistanceRadius = aircraft.ParkingRadius();

        float selectedParkingLeniency = 0.5f;
        float maxParkingLeniency = 0.1f;
        // The lower tolerance widens until some spot fits. A spot fits when the aircraft's radius
        // is between radius × (1 − leniency) and radius × 1.1. Example: for a radius-20 spot, 0.25
        // accepts aircraft radii 15 to 22, and 1.0 accepts 0 to 22. If nothing fits even at 1.0,
        // that last value is kept.
        float[] parkingLenienceOptions = new float[] { 0.25f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1.0f };
        for (int i = 0; i < parkingLenienceOptions.Length; i++)
        {
            float useParkingLenienece = parkingLenienceOptions[i];

            List<GateDetails> parkingOptions = possibleGates
                .Where(aGate => requiredDistanceRadius >= aGate.radius - (aGate.radius * useParkingLenienece) &&
                                requiredDistanceRadius <= aGate.radius + (aGate.radius * maxParkingLeniency))
                .ToList();

            selectedParkingLeniency = useParkingLenienece;
            if (parkingOptions.Count > 0) break;
        }

        
        // Keeps the nearest spot that fits at the chosen leniency. Squared distances are compared,
        // so minDistToRef holds the plain distance and is squared again for each test.
        foreach (GateDetails posssibleGate in possibleGates)
        {
            if (requiredDistanceRadius < posssibleGate.radius - posssibleGate.radius * selectedParkingLeniency) continue;
            if (requiredDistanceRadius > posssibleGate.radius + posssibleGate.radius * maxParkingLeniency) continue;

            var sqrDistToPointRef = (posssibleGate.Position - refPos).sqrMagnitude;
            if (sqrDistToPointRef >= minDistToRef*minDistToRef) continue;

            // A spot is rejected when any aircraft at the airport lies within a tenth of the two
            // parking radii summed. Example: radii 20 and 30 give a 5-unit exclusion distance.
            bool nearbyAircraft = false;
            
            foreach (Aircraft possibleAircraft in airport.airportInstance.AircraftAtAirport)
            {
                var sqrDistAircraft = (possibleAircraft.transform.position - posssibleGate.Position).sqrMagnitude;
                var minSafeDist = (possibleAircraft.ParkingRadius() + requiredDistanceRadius) * 0.1f;

                if (sqrDistAircraft <= minSafeDist * minSafeDist)
                {
                    nearbyAircraft = true;
                    break;
                }
            }

            if (nearbyAircraft) continue;
            
            minDistToRef = (float)Math.Sqrt(sqrDistToPointRef);
            gate = posssibleGate;
        }

        if (gate == null)
        {
            EventLogger.Log($"{aircraft.AircraftData.IcaoType} {aircraft.FlightPlan.planCallsign} - no parking spot found", false);
            return null;
        }

        // Without forceRemove an occupied choice yields null. If the player is parked there, the
        // incoming aircraft is removed instead. If the occupant is this same aircraft, null is
        // returned; otherwise the occupant is removed.
        if (gate.IsOccupied)
        {
            if (!forceRemove) return null;

            if (gate.ParkedAircraft.IsPlayer)
            {
                aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft, true);
                return null;
            }
            if (gate.ParkedAircraft == aircraft) return null;
            gate.ParkedAircraft.AircraftData.TrafficManager.RemoveAircraft(gate.ParkedAircraft, true);
        }

        if (justReturnGate)
        {
            return gate;
        }

        gate.SetParkedAircaft(aircraft);
        aircraft.AircraftData.SetGateOccupied(gate);

        if (moveToGate)
        {
            aircraft.AircraftData.SetHeadingTrue(gate.heading);

            Vector3 forward = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);

            // The buffer steps down with spot size: a radius over 50 gives 10, over 15 gives 7,
            // and anything smaller gives 4.
            float parkingBuffer = gate.radius > 50 ? 10f : gate.radius > 15 ? 7f : 4f;

            // Moves the aircraft along its heading by a tenth of the spot radius, less the buffer
            // and the parking offset converted from feet to metres. Example: radius 40, buffer 7
            // and offset 10 ft give (40 − 7 − 3.048) × 0.1 ≈ 3.0. A negative result moves it
            // backwards.
            float moveNoseLength = (gate.radius - parkingBuffer - aircraft.AircraftData.ParkingOffsetX * 0.3048f) * 0.1f;

            Vector3 editedPosition = gate.Position + (forward * moveNoseLength);

            WorldCoordinate worldCoord = TransformUtilities.InverseTransformCoord(editedPosition, commonData.PlayerData);

            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(worldCoord);
        }

        if (generateOutgoingPath)
        {
            string departRunway = aircraft.FlightPlan.planDepartRunway;
            if (string.IsNullOrEmpty(departRunway))
            {
                departRunway = aircraft.FlightPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            }
            if (!string.IsNullOrEmpty(departRunway) && generateOutgoingPath)
            {
                airportPathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition, departRunway, aircraft.AircraftStateFlags.assignedExtendedThreshold);
            }
        }
        
        return gate;
    }

    /// <summary>
    /// Returns the nearest free spot regardless of size, where GA aircraft only exclude Gate spots.
    /// Returns null when no spot is free.
    /// </summary>
    public GateDetails ReturnGateByPositionTraffic(CommonData commonData, WorldCoordinate comparePosition, bool isGA)
    {
        GateDetails gate = null;
        List<GateDetails> options = ReturnAllAvailableGates();
        options.RemoveAll((a) => a.gateType == GateDetails.GateType.Gate && isGA);
        float minDistToRef = float.MaxValue;
        Vector3 refPos = TransformUtilities.TransformCoord(comparePosition, commonData.PlayerData);
        foreach (GateDetails option in options)
        {
            float distToRef = Vector3.Distance(option.Position, refPos);
            if (distToRef > minDistToRef) continue;
            minDistToRef = distToRef;
            gate = option;
        }
        if (gate == null)
        {
            return null;
        }
        return gate;
    }

    /// <summary>
    /// Spots with a radius under 2 are ignored. If nothing qualifies, any gate is returned,
    /// including occupied, None or Dock ones. An empty gate list makes the index out of range.
    /// </summary>
    public GateDetails ReturnRandomGate(HashSet<GateDetails.GateType> queryGateTypes, bool checkIfEmpty = false)
    {
        List<GateDetails> possibleGates = new();

        foreach (GateDetails possibleGate in airport.gates)
        {
            if (!queryGateTypes.Contains(possibleGate.gateType) || possibleGate.radius < 2) continue;
            if (checkIfEmpty && ReturnGateOccupied(possibleGate.GateNameNumberInternal)) continue;
            possibleGates.Add(possibleGate);
        }

        if (possibleGates.Count == 0)
        {
            return airport.gates[UnityEngine.Random.Range(0, airport.gates.Count)];
        }

        int index = UnityEngine.Random.Range(0, possibleGates.Count);
        
        return possibleGates[index];
    }
    
    /// <summary>
    /// One entry of the parking response. Coordinates arrive as strings and are parsed with the
    /// invariant culture.
    /// </summary>
    private struct TempParkingPosition {
        public string OrigLat;
        public string OrigLon;
    }

    public void LoadParkingDataPlayer(PlayerData playerData)
    {
        StartCoroutine(LoadParkingDataPlayerAsync(playerData));
    }

    /// <summary>
    /// Posts the session, operator, registration, type, destination ICAO and sim day number as
    /// concatenated JSON, polling once per frame until done. On failure only a log line is written
    /// and the previous options stay.
    /// </summary>
    private IEnumerator LoadParkingDataPlayerAsync(PlayerData playerData)
    {
        string sessionId = sessionAsset.SessionId;
        StringBuilder stringBuilder = new("{\"session_id\":\"" + sessionId + "\",\"operator\":\"" + playerData.playerAircraft.FlightPlan.planAirlineIcao + "\"");
        stringBuilder.Append(",\"registration\":\"" + playerData.playerAircraft.AircraftData.TailNumber + "\"");
        stringBuilder.Append(",\"type\":\"" + playerData.playerAircraft.AircraftData.IcaoType + "\"");
        stringBuilder.Append(",\"icao\":\"" + playerData.playerAircraft.FlightPlan.planDestinationIcao + "\"");
        stringBuilder.Append(",\"day_num\":" + playerData.simDayOfWeekNum);
        stringBuilder.Append("}");
        string sessionURL = "https://ds.parking-service.example/ds/api/v1/parking";
        UnityWebRequest www = UnityWebRequest.Post(sessionURL, stringBuilder.ToString(), "application/json");
        www.SendWebRequest();

        while (!www.isDone)
        {
            yield return null;
        }

        if (www.result != UnityWebRequest.Result.Success)
        {
            EventLogger.Log("Could not load parking data", false);
            yield break;
        }
        else
        {
            byte[] response = www.downloadHandler.data;

            // The body is decoded with Encoding.Default. The options are replaced only after every
            // entry parses, because double.Parse throws on a malformed coordinate before the
            // assignment.
            List<TempParkingPosition> tempParkingPositions = JsonConvert.DeserializeObject<List<TempParkingPosition>>(Encoding.Default.GetString(response));

            playerDestinationParkingOptions = tempParkingPositions.Select(o => new WorldCoordinate(double.Parse(o.OrigLat, CultureInfo.InvariantCulture), double.Parse(o.OrigLon, CultureInfo.InvariantCulture))).ToList();
        }

        yield return null;
    }
}
