/*
 * Stores the loaded airports and the procedure, runway, gate and frequency records they carry, as
 * a Unity asset. AirportData keeps a serialized list and an ICAO-keyed dictionary in step: adding
 * and removing touch both, and OnValidate rebuilds the dictionary from the list because Unity does
 * not serialize a Dictionary. GateDetails and RunwayDetails turn stored latitude/longitude values
 * into Unity positions through TransformUtilities and PlayerData. GateDetails needs SyncAirport
 * before its position or spoken name can be used. The leg, transition, SID, STAR and approach
 * classes only hold data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[CreateAssetMenu(menuName = "TorriLio/Airport Data Asset")]
public class AirportData : ScriptableObject
{
    [field:SerializeField] public List<Airport> Airports { get; private set; } = new List<Airport>();
    /// <summary>
    /// Lookup index over Airports, keyed by icaoId; it holds at most one airport per key.
    /// </summary>
    public Dictionary<string, Airport> AirportsByIcao { get; private set; } = new Dictionary<string, Airport>();
    
    public bool ReturnHasAirportLoaded(string icao)
    {
        return AirportsByIcao.ContainsKey(icao);
    }

    /// <summary>
    /// Returns null for an unknown ICAO instead of throwing.
    /// </summary>
    public Airport ReturnAirportByIcao(string icao)
    {
        return AirportsByIcao.ContainsKey(icao) ? AirportsByIcao[icao] : null;
    }

    /// <summary>
    /// An airport whose icaoId is already indexed is ignored, so neither collection gets a
    /// duplicate.
    /// </summary>
    public void AddAirport(Airport airport)
    {
        if (AirportsByIcao.ContainsKey(airport.icaoId))
            return;

        Airports.Add(airport);
        AirportsByIcao.Add(airport.icaoId, airport);
    }
    
    /// <summary>
    /// Uses the airport's icaoId to decide whether to act, but removes the given instance from the
    /// list by reference.
    /// </summary>
    public void RemoveAirport(Airport airport)
    {
        if (!AirportsByIcao.ContainsKey(airport.icaoId))
            return;

        Airports.Remove(airport);
        AirportsByIcao.Remove(airport.icaoId);
    }

    public void ClearAirportData()
    {
        Airports.Clear();
        AirportsByIcao.Clear();
    }

    /// <summary>
    /// Rebuilds the index from the serialized list after edits in the inspector; the list is the
    /// source of truth.
    /// </summary>
    private void OnValidate()
    {
        AirportsByIcao.Clear();
        foreach (Airport a in Airports)
        {
            string key = a.icaoId;

            // On duplicate ICAO ids the first list entry wins, and later ones get neither an index
            // entry nor a DefineRunwaysById call.
            if(!AirportsByIcao.ContainsKey(key))
            {
                AirportsByIcao.Add(key, a);
                a.DefineRunwaysById();
            }
        }
    }
}

[Serializable]
public class GateDetails
{
    public string gateName;
    public int gateNumber;
    public string gateSuffix;
    public float BiasX;
    public float BiasZ;
    public float radius;
    public float heading;

    /// <summary>
    /// Defaults to false for each new gate; nothing in this class sets it.
    /// </summary>
    public bool outgoingPathGenerated = false;

    public GateType gateType;
    public enum GateType
    {
        None,
        Ramp,
        Cargo,
        MilitaryCargo,
        MilitaryCombat,
        Gate,
        Dock,
    }

    public Aircraft ParkedAircraft { get; private set; }
    public AirportInstance airportInstance { get; private set; }
    /// <summary>
    /// Stays invalidCoord until SyncAirport computes it from the airport centre.
    /// </summary>
    public WorldCoordinate WorldCoord { get; private set; } = WorldCoordinate.invalidCoord;
    public bool IsOccupied { get { return ParkedAircraft != null; } }
    /// <summary>
    /// Reads airportInstance, which only SyncAirport sets, so calling this earlier dereferences
    /// null.
    /// </summary>
    public Vector3 Position { get { return TransformUtilities.TransformCoord(WorldCoord, airportInstance.CommonData.PlayerData); } }
    /// <summary>
    /// For gateName "A", gateNumber 12 and gateSuffix "L" this gives "A_12_L"; an empty suffix
    /// leaves a trailing underscore, "A_12_".
    /// </summary>
    public string GateNameNumberInternal { get { return gateName + "_" + gateNumber + "_" + gateSuffix; } }
    public string GateSampleName { get; private set; }
    public TextSpeakPhrase TextSpeakGateName { get; private set; }

    /// <summary>
    /// Fills the runtime-only values derived from the serialized fields; run it once the airport
    /// instance exists and before Position or the name properties are read.
    /// </summary>
    public void SyncAirport(AirportInstance airportInstance, CommonData commonData)
    {
        // Normalizes a missing suffix so the name parsers and GateNameNumberInternal always get a
        // string.
        if(gateSuffix == null)
        {
            gateSuffix = "";
        }

        this.airportInstance = airportInstance;
        GateSampleName = StringUtilities.ParseGateSampleName(gateNumber, gateName, gateSuffix);
        TextSpeakGateName = new TextSpeakPhrase(
            StringUtilities.ParseGateName(gateType, gateNumber, gateName, gateSuffix),
            StringUtilities.ParseGateNameSpoken(gateType, gateNumber, gateName, gateSuffix, commonData));
        // The gate's world coordinate is the airport centre offset by BiasZ and BiasX, in that
        // argument order.
        WorldCoordinate airportCenterCoord = new WorldCoordinate(airportInstance.Airport.latitude, airportInstance.Airport.longitude);
        WorldCoord = SphericalUtilities.CalculateNewPositionLatLongVincenty(airportCenterCoord, BiasZ, BiasX);
    }

    /// <summary>
    /// Links both sides: the gate records the aircraft and the aircraft's data records the gate, so
    /// aircraft must not be null.
    /// </summary>
    public void SetParkedAircaft(Aircraft aircraft)
    {
        ParkedAircraft = aircraft;
        aircraft.AircraftData.SetGateOccupied(this);
    }

    /// <summary>
    /// Clears only the gate side; the aircraft's own gate record is left unchanged here.
    /// </summary>
    public void ClearParkedAircraft()
    {
        ParkedAircraft = null;
    }
}

/// <summary>
/// Geometry and state of one runway end; the *Extended fields describe the start point before any
/// displaced threshold.
/// </summary>
[Serializable]
public class RunwayDetails
{
    public string runwayIdentifier;
    public bool isPaved = true;
    public double latitudeStartExtended;
    public double longitudeStartExtended;
    public double latitudeStart;
    public double longitudeStart;
    public double latitudeCenter;
    public double longitudeCenter;
    public double altitudeCenter;
    public double latitudeEnd;
    public double longitudeEnd;
    public double magneticBearingDegrees;
    public int lengthFeet;
    public int widthFeet;
    public int lengthFeetLanding;
    public int lengthFeetExtended;
    public bool hasParallel;
    public bool hasIls;
    public bool hasAnyProcedure;
    public bool isActiveDeparture;
    public bool isActiveArrival;

    public string reverseRunwayIdentifier;

    public float blastpadLength;
    public float blastpadWidth;
    /// <summary>
    /// The three Enable fields are ints, not bools.
    /// </summary>
    public int blastpadEnable;

    public float thresholdLength;
    public float thresholdWidth;
    public int thresholdEnable;

    public float overrunLength;
    public float overrunWidth;
    public int overrunEnable;

    public int fafAltitude;
    public WorldPosition fafPosition;

    /// <summary>
    /// A displaced threshold exists only when its length is positive.
    /// </summary>
    public bool HasExtendedThreshold { get { return thresholdLength > 0; } }

    /// <summary>
    /// With extendedThreshold true the start is the extended point, otherwise the regular
    /// threshold.
    /// </summary>
    public WorldCoordinate ReturnStartCoord(bool extendedThreshold)
    {
        if(extendedThreshold)
        {
            return new WorldCoordinate(latitudeStartExtended, longitudeStartExtended);
        }
        else
        {
            return new WorldCoordinate(latitudeStart, longitudeStart);
        }
    }

    /// <summary>
    /// The landing point is the regular (non-extended) start, the same point
    /// ReturnStartCoord(false) gives.
    /// </summary>
    public WorldCoordinate ReturnLandCoord()
    {
        return new WorldCoordinate(latitudeStart, longitudeStart);
    }

    public WorldCoordinate ReturnEndCoord()
    {
        return new WorldCoordinate(latitudeEnd, longitudeEnd);
    }

    public WorldCoordinate ReturnCenterCoord()
    {
        return new WorldCoordinate(latitudeCenter, longitudeCenter);
    }

    public Vector3 ReturnStartPos(PlayerData playerData, bool extendedThreshold)
    {
        // Assume Unity Center to be the airport is already taken care of
        return TransformUtilities.TransformCoord(ReturnStartCoord(extendedThreshold), playerData);
    }

    public Vector3 ReturnLandPos(PlayerData playerData)
    {
        // Assume Unity Center to be the airport is already taken care of
        return TransformUtilities.TransformCoord(ReturnStartCoord(false), playerData);
    }

    public Vector3 ReturnCenterPos(PlayerData playerData)
    {
        // Assume Unity Center to be the airport is already taken care of
        return TransformUtilities.TransformCoord(ReturnCenterCoord(), playerData);
    }

    public Vector3 ReturnEndPos(PlayerData playerData)
    {
        // Assume Unity Center to be the airport is already taken care of
        return TransformUtilities.TransformCoord(ReturnEndCoord(), playerData);
    }


    /// <summary>
    /// Direction of travel along the runway, from threshold towards centre, as a unit vector in
    /// Unity space.
    /// </summary>
    public Vector3 ReturnRunwayDir(PlayerData playerData)
    {
        // Assume Unity Center
        Vector3 start = ReturnStartPos(playerData, false);
        Vector3 end = ReturnCenterPos(playerData);
        return (end - start).normalized;
    }
    
    /// <summary>
    /// Points from the far end back to the threshold, opposite to the landing direction.
    /// </summary>
    public Vector3 ReturnInverseRunwayDir(PlayerData playerData)
    {
        // Assume Unity Center
        Vector3 start = ReturnStartPos(playerData, false);
        Vector3 end = ReturnEndPos(playerData);
        return (start - end).normalized;
    }
}

/// <summary>
/// ApproachLeg, FinalApproachLeg and MissedApproachLeg carry the same fields and differ only by
/// type.
/// </summary>
[Serializable]
public class ApproachLeg
{
    public string legType;
    public string fixICAO;
    public string fixRegion;
    public string fixType;
    public string altDescription;
    public int alt1;
    public int alt2;
    public double speedLimit;
    public double fixLatitude;
    public double fixLongitude;

    /// <summary>
    /// Flags marking the leg's fix as initial, intermediate, final approach or missed approach
    /// point.
    /// </summary>
    public bool isIAF;
    public bool isIF;
    public bool isFAF;
    public bool isMAP;
}

[Serializable]
public class FinalApproachLeg
{
    public string legType;
    public string fixICAO;
    public string fixRegion;
    public string fixType;
    public string altDescription;
    public int alt1;
    public int alt2;
    public double speedLimit;
    public double fixLatitude;
    public double fixLongitude;

    public bool isIAF;
    public bool isIF;
    public bool isFAF;
    public bool isMAP;
}

[Serializable]
public class MissedApproachLeg
{
    public string legType;
    public string fixICAO;
    public string fixRegion;
    public string fixType;
    public string altDescription;
    public int alt1;
    public int alt2;
    public double speedLimit;
    public double fixLatitude;
    public double fixLongitude;

    public bool isIAF;
    public bool isIF;
    public bool isFAF;
    public bool isMAP;
}

[Serializable]
public class ApproachTransition
{
    public string name;
    public string approachType;
    public int numberLegs;
    public List<ApproachLeg> legs;
}

[Serializable]
public class Approach
{
    public string runwayIdentifier;
    public string approachType;
    public string approachSuffix;

    /// <summary>
    /// These counts are stored apart from the lists below; no code here keeps them equal to the
    /// lists' Count.
    /// </summary>
    public int numberTransitions;
    public int numberFinalApproachLegs;
    public int numberMissedApproachLegs;

    public List<ApproachTransition> approachTransitions;
    public List<FinalApproachLeg> finalApproachLegs;
    public List<MissedApproachLeg> missedApproachLegs;
}

[Serializable]
public class EnrouteTransition
{
    public string name;
    public int numberLegs;
    public List<ApproachLeg> legs;
}

[Serializable]
public class RunwayTransition
{
    public string runwayIdentifier;
    public int numberLegs;
    public List<ApproachLeg> legs;
}

/// <summary>
/// A SID runs from runway transitions through the common legs into enroute transitions; Star lists
/// the same parts in the reverse order.
/// </summary>
[Serializable]
public class Sid
{
    public string name;
    public int numberEnrouteTransitions;
    public int numberRunwayTransitions;
    public int numberApproachLegs;

    public List<RunwayTransition> runwayTransitions;
    public List<ApproachLeg> approachLegs;
    public List<EnrouteTransition> enrouteTransitions;
}

[Serializable]
public class Star
{
    public string name;
    public int numberEnrouteTransitions;
    public int numberRunwayTransitions;
    public int numberApproachLegs;

    public List<EnrouteTransition> enrouteTransitions;
    public List<ApproachLeg> approachLegs;
    public List<RunwayTransition> runwayTransitions;
}

[Serializable]
public class CommDetails
{
    public Frequency frequency;
    public string commValue;
    /// <summary>
    /// Starts as an empty list so frequencies can be added without a null check.
    /// </summary>
    public List<Frequency> sharedFrequencies = new List<Frequency>();

    public string commName;

    // Display only
    public string commNameTitle;
    public bool preferred;
    public bool fromOperations;
    /// <summary>
    /// The constructor leaves this null until something assigns it.
    /// </summary>
    public List<string> runwayIds;

    /// <summary>
    /// The raw frequency text is normalized by TrimFrequency before it is stored.
    /// </summary>
    public CommDetails(string commValue)
    {
        this.commValue = StringUtilities.TrimFrequency(commValue);
    }
}
