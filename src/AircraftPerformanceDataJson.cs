/*
 * Defines the shapes that Json.NET deserializes the aircraft performance file into: one top-level
 * record per configuration, nested objects for each flight phase, and arrays of altitude bands for
 * climb and descent. The top level uses properties and the nested types use public fields;
 * Json.NET binds both kinds alike. AircraftPerformance's loader copies every value into its own
 * stored types.
 */
using Newtonsoft.Json;

[System.Serializable]
public class AircraftPerformanceDataJson
{
    public string configId { get; set; }
    
    public bool isGA { get; set; }
    public string tug { get; set; }

    public float tugExtraOffset { get; set; }

    /// <summary>
    /// Where the aircraft should stop to you know. Park
    /// </summary>
    public float tugParkOffset { get; set; }
    
    /// <summary>
    /// JSON key approachLegs; the loader copies it into the stored record's arrivalLegs.
    /// </summary>
    public AircraftPerformanceApproachLegDataJson  approachLegs { get; set; }
    public AircraftPerformanceTakeOffDataJson      takeoff  { get; set; }
    /// <summary>
    /// Kept in file order; the loader iterates it directly.
    /// </summary>
    public AircraftPerformanceClimbDescentDataJson[] climb    { get; set; }
    public AircraftPerformanceCruiseDataJson       cruise   { get; set; }
    public AircraftPerformanceClimbDescentDataJson[] descent  { get; set; }
    public AircraftPerformanceLandingDataJson      landing  { get; set; }
}


[System.Serializable]
public class AircraftPerformanceApproachLegDataJson
{
    public float baseLegDistance;
    public float finalLegDistance;
    public float finalApproachSpeed;
    public float landingClearanceDistance;
}


[System.Serializable]
public class AircraftPerformanceTakeOffDataJson
{
    public float speed;
    public float distance;
    public float pitchAngleOffset;
    public float pitchDistanceOffset;
}


[System.Serializable]
public class AircraftPerformanceLandingDataJson
{
    public float speed;
    public float distance;
    public float flareAngleOffset;
}

[System.Serializable]
public class AircraftPerformanceClimbDescentDataJson
{
    public float lowerAlt;
    public float upperAlt;
    public float speed;
    public float vertical;
    public float maxPitch;
    public float maxBank;
}

[System.Serializable]
public class AircraftPerformanceCruiseDataJson
{
    public float speed;
    public float maxAlt;
}
