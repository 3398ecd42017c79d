/*
 * Holds a list of per-configuration aircraft performance records as a Unity asset and fills it
 * from a JSON file. LoadAircraftPerformanceDB reads the file at
 * Constants.rawAircraftPerformancePath and deserializes it with Json.NET into
 * AircraftPerformanceDataJson records. It then copies each record field by field into the nested
 * serializable class and structs below, which Unity can store in the asset. The JSON shapes and
 * the stored shapes are separate types, so a field added to one must be mapped by hand in the
 * loader. ClearAircraftPerformance empties the list.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Aircraft Performance Asset")]
public class AircraftPerformance : ScriptableObject
{
    /// <summary>
    /// [field: SerializeField] targets the auto-property's backing field, so Unity saves the list
    /// in the asset while outside code gets only a getter. The list itself can still be changed
    /// through that getter.
    /// </summary>
    [field: SerializeField]
    public List<AircraftPerformanceData> AircraftPerformanceList { get; private set; } = new List<AircraftPerformanceData>();


    /// <summary>
    /// One stored profile. It is a class, so list entries are references, while its phase data are
    /// structs copied by value.
    /// </summary>
    [System.Serializable]
    public class AircraftPerformanceData
    {
        public string configId;
        public bool isGA;
        public string tug;
        public float tugExtraOffset;
        public float tugParkOffset;

        /// <summary>
        /// Filled from the JSON approachLegs object. The names differ between the two shapes, so
        /// the loader is the only link between them.
        /// </summary>
        public AircraftPerformanceApproachLegData     arrivalLegs;
        public AircraftPerformanceTakeoffData         takeoff;
        /// <summary>
        /// Climb and descent are lists of altitude bands, each bounded by lowerAlt and upperAlt,
        /// and both keep the order they have in the file.
        /// </summary>
        public List<AircraftPerformanceClimbDescentData> climb;
        public AircraftPerformanceCruiseData          cruise;
        public List<AircraftPerformanceClimbDescentData> descent;
        public AircraftPerformanceLandingData         landing;
        
        /// <summary>
        /// Has no JSON counterpart; the loader sets it to 0 for every record.
        /// </summary>
        public float simRadius;
    }

    [System.Serializable]
    public struct AircraftPerformanceApproachLegData
    {
        public float baseLegDistance;
        public float finalLegDistance;
        public float finalApproachSpeed;
        public float landingClearanceDistance;
    }

    [System.Serializable]
    public struct AircraftPerformanceTakeoffData
    {
        public float speed;
        public float distance;
        public float pitchAngleOffset;
        public float pitchDistanceOffset;
    }

    [System.Serializable]
    public struct AircraftPerformanceClimbDescentData
    {
        public float lowerAlt;
        public float upperAlt;
        public float speed;
        public float vertical;
        public float maxPitch;
        public float maxBank;
    }
    
    [System.Serializable]
    public struct AircraftPerformanceCruiseData
    {
        public float speed;
        public float maxAlt;
    }

    [System.Serializable]
    public struct AircraftPerformanceLandingData
    {
        public float speed;
        public float distance;
        public float flareAngleOffset;
    }


    private void LoadAircraftPerformanceDB()
    {
        // Clearing first makes a reload replace the list instead of appending to it.
        AircraftPerformanceList.Clear();
        // The whole file is read at once. A missing file throws after the Clear above, which
        // leaves the list empty.
        var aircraftPerformanceFileString = File.ReadAllText(Constants.rawAircraftPerformancePath);
        var aircraftPerformanceJson       = JsonConvert.DeserializeObject<List<AircraftPerformanceDataJson>>(aircraftPerformanceFileString);

        HashSet<string> existingIds = new HashSet<string>();

        // Each JSON record yields exactly one stored record, and configId is not compared, so an
        // id repeated in the file appears more than once in the list.
        foreach (var performanceJson in aircraftPerformanceJson)
        {
            var takeoff = new AircraftPerformanceTakeoffData
            {
                speed              = performanceJson.takeoff.speed,
                distance           = performanceJson.takeoff.distance,
                pitchAngleOffset   = performanceJson.takeoff.pitchAngleOffset,
                pitchDistanceOffset = performanceJson.takeoff.pitchDistanceOffset
            };
            
            var landing = new AircraftPerformanceLandingData
            {
                speed            = performanceJson.landing.speed,
                distance         = performanceJson.landing.distance,
                flareAngleOffset = performanceJson.landing.flareAngleOffset
            };

            var cruise = new AircraftPerformanceCruiseData()
            {
                speed = performanceJson.cruise.speed,
                maxAlt = performanceJson.cruise.maxAlt
            };

            var approachLegData = new AircraftPerformanceApproachLegData
            {
                baseLegDistance = performanceJson.approachLegs.baseLegDistance,
                finalLegDistance = performanceJson.approachLegs.finalLegDistance,
                finalApproachSpeed = performanceJson.approachLegs.finalApproachSpeed,
                landingClearanceDistance = performanceJson.approachLegs.landingClearanceDistance
            };
            
            // Climb and descent start as empty lists and are filled by the loops below; simRadius
            // is set after them.
            var aircraftPerformanceData = new AircraftPerformanceData
            {
                configId = performanceJson.configId,
                isGA     = performanceJson.isGA,
                tug      = performanceJson.tug,
                tugExtraOffset      = performanceJson.tugExtraOffset,
                tugParkOffset      = performanceJson.tugParkOffset,
                arrivalLegs = approachLegData,
                takeoff  = takeoff,
                climb    = new List<AircraftPerformanceClimbDescentData>(),
                cruise   = cruise,
                descent  = new List<AircraftPerformanceClimbDescentData>(),
                landing  = landing
            };
            
            // Each band becomes a new struct appended in order, so the first band in the file
            // stays first in climb.
            foreach (var climbJson in performanceJson.climb)
            {
                var climbData = new AircraftPerformanceClimbDescentData
                {
                    lowerAlt   = climbJson.lowerAlt,
                    upperAlt = climbJson.upperAlt,
                    speed    = climbJson.speed,
                    vertical = climbJson.vertical,
                    maxPitch = climbJson.maxPitch,
                    maxBank = climbJson.maxBank
                };
                
                aircraftPerformanceData.climb.Add(climbData);
            }
            
            foreach (var descentJson in performanceJson.descent)
            {
                var descentData = new AircraftPerformanceClimbDescentData
                {
                    lowerAlt   = descentJson.lowerAlt,
                    upperAlt = descentJson.upperAlt,
                    speed    = descentJson.speed,
                    vertical = descentJson.vertical,
                    maxPitch = descentJson.maxPitch,
                    maxBank = descentJson.maxBank
                };

                aircraftPerformanceData.descent.Add(descentData);
            }

            // The JSON shape has no radius, so every loaded profile starts with simRadius 0.
            aircraftPerformanceData.simRadius = 0.0f;

            AircraftPerformanceList.Add(aircraftPerformanceData);
        }
        
        
    }
    
    private void ClearAircraftPerformance()
    {
        AircraftPerformanceList.Clear();
    }
}
