/*
 * Stores a list of aircraft type records as a Unity asset and answers per-type lookups, using
 * fixed defaults for empty or unknown types. The list is the saved data. BuildDictionary derives
 * seven lookup dictionaries from it on Awake and OnValidate, because Unity does not serialize
 * Dictionary fields, and the Return methods read only those dictionaries. LoadAircraftTypeDB
 * refills the list from a JSON file, parsing numeric strings and keeping the first record for each
 * type code. Lookups upper-case their input, so type codes in the list must already be upper case
 * to be found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;


[CreateAssetMenu(menuName = "TorriLio/Aircraft Types Asset")]
public class AircraftTypes : ScriptableObject
{
    [field: SerializeField]
    public List<AircraftTypeData> AircraftTypesList { get; private set; } = new List<AircraftTypeData>();

    /// <summary>
    /// Derived caches keyed by icaotype exactly as it is stored in the list. They are rebuilt from
    /// the list and never saved with the asset.
    /// </summary>
    public Dictionary<string, string> WakeByIcao { get; private set; } = new Dictionary<string, string>();
    public Dictionary<string, int> MaxAltByIcao { get; private set; } = new Dictionary<string, int>();
    public Dictionary<string, int> MinRunwayTakeoffByIcao { get; private set; } = new Dictionary<string, int>();
    public Dictionary<string, int> MinRunwayLandingByIcao { get; private set; } = new Dictionary<string, int>();
    public Dictionary<string, int> RadiusByIcao { get; private set; } = new Dictionary<string, int>();
    public Dictionary<string, string> PerformanceProfileByIcao { get; private set; } = new Dictionary<string, string>();
    public Dictionary<string, string> FallbackTypesByIcao { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// Returns "M" both for an empty type and for a type that has no record.
    /// </summary>
    public string ReturnWakebyIcao(string icaotype)
    {
        if (icaotype == "") {
            return "M";
        }

        icaotype = icaotype.ToUpper();
        
        if (WakeByIcao.ContainsKey(icaotype))
            return WakeByIcao[icaotype];

        return "M";
    }
    
    
    /// <summary>
    /// Caps the requested cruise altitude at the type's ceiling, and a cruiseAlt of 0 counts as
    /// 41000. Example: a type ceiling of 37000 with cruiseAlt 0 gives Min(41000, 37000) = 37000. An
    /// unknown type with cruiseAlt 38000 gives Min(38000, 36000) = 36000.
    /// </summary>
    public int ReturnMaxAltbyIcao(string icaotype, int cruiseAlt = 41000)
    {
        if (cruiseAlt == 0) {
            cruiseAlt = 41000;
        }

        // Empty and unknown types share the 36000 ceiling.
        if (icaotype == "") {
            return Mathf.Min(cruiseAlt, 36000);
        }

        icaotype = icaotype.ToUpper();
        
        if (MaxAltByIcao.ContainsKey(icaotype)) {
            return Mathf.Min(cruiseAlt, MaxAltByIcao[icaotype]);
        }

        return Mathf.Min(cruiseAlt, 36000);
    }

    /// <summary>
    /// Empty and unknown types both get 1550, as in the landing lookup below.
    /// </summary>
    public int ReturnMinRunwayLengthTakeoff(string icaotype)
    {
        if (icaotype == "") {
            return 1550;
        }
        
        icaotype = icaotype.ToUpper();
        
        if (MinRunwayTakeoffByIcao.ContainsKey(icaotype)) {
            return MinRunwayTakeoffByIcao[icaotype];
        }

        return 1550;
    }

    public int ReturnMinRunwayLengthLanding(string icaotype)
    {
        if (icaotype == "") {
            return 1550;
        }

        icaotype = icaotype.ToUpper();
        
        if (MinRunwayLandingByIcao.ContainsKey(icaotype)) {
            return MinRunwayLandingByIcao[icaotype];
        }

        return 1550;
    }

    /// <summary>
    /// Nullable result: an empty type gets 10, but a non-empty type with no record gets null.
    /// Callers therefore see two different outcomes for the two missing cases.
    /// </summary>
    public int? ReturnRadius(string icaotype)
    {
        if (icaotype == "") {
            return 10;
        }

        icaotype = icaotype.ToUpper();
        
        if (RadiusByIcao.ContainsKey(icaotype)) {
            return RadiusByIcao[icaotype];
        }

        return null;
    }

    /// <summary>
    /// Empty and unknown types both map to the light_jet profile name.
    /// </summary>
    public string ReturnPerformanceProfile(string icaotype)
    {
        if (icaotype == "")
        {
            return "light_jet";
        }
        
        icaotype = icaotype.ToUpper();
        
        if (PerformanceProfileByIcao.ContainsKey(icaotype))
        {
            return PerformanceProfileByIcao[icaotype];
        }

        return "light_jet";
    }

    /// <summary>
    /// Returns the stored fallbackTypes string unchanged, or an empty string when the type is empty
    /// or unknown.
    /// </summary>
    public string ReturnFallbackTypes(string icaotype)
    {
        if (icaotype == "")
        {
            return "";
        }
        
        icaotype = icaotype.ToUpper();
        
        if (FallbackTypesByIcao.ContainsKey(icaotype))
        {
            return FallbackTypesByIcao[icaotype];
        }

        return "";
    }

    /// <summary>
    /// Builds the caches when the asset loads, so lookups have data before first use.
    /// </summary>
    private void Awake()
    {
        BuildDictionary();
    }

    /// <summary>
    /// Rebuilds the caches after Inspector edits, so lookups stay in step with the list.
    /// </summary>
    private void OnValidate()
    {
        BuildDictionary();
    }

    /// <summary>
    /// Each cache is cleared and then refilled from the list. Dictionary.Add throws on a repeated
    /// or null icaotype, so the list must hold one record per code. A throw stops the rebuild
    /// partway.
    /// </summary>
    private void BuildDictionary()
    {
        WakeByIcao.Clear();
        foreach (var aircraftTypeData in AircraftTypesList)
        {
            WakeByIcao.Add(aircraftTypeData.icaotype, aircraftTypeData.wtc);
        }
        
        MaxAltByIcao.Clear();
        foreach (var aircraftTypeData in AircraftTypesList)
        {
            MaxAltByIcao.Add(aircraftTypeData.icaotype, aircraftTypeData.flightLevelMax);
        }
        
        MinRunwayTakeoffByIcao.Clear();
        foreach (var aircraftTypeData in AircraftTypesList)
        {
            MinRunwayTakeoffByIcao.Add(aircraftTypeData.icaotype, aircraftTypeData.minRunwayLengthTakeoff);
        }
        
        MinRunwayLandingByIcao.Clear();
        foreach (var aircraftTypeData in AircraftTypesList)
        {
            MinRunwayLandingByIcao.Add(aircraftTypeData.icaotype, aircraftTypeData.minRunwayLengthLanding);
        }
        
        RadiusByIcao.Clear();
        foreach (var aircraftTypeData in AircraftTypesList)
        {
            RadiusByIcao.Add(aircraftTypeData.icaotype, aircraftTypeData.radius);
        }

        PerformanceProfileByIcao.Clear();
        foreach (var aircraftTypeData in AircraftTypesList)
        {
            PerformanceProfileByIcao.Add(aircraftTypeData.icaotype, aircraftTypeData.performanceProfile);
        }

        FallbackTypesByIcao.Clear();
        foreach (var aircraftTypeData in AircraftTypesList)
        {
            FallbackTypesByIcao.Add(aircraftTypeData.icaotype, aircraftTypeData.fallbackTypes);
        }
    }

    private void LoadAircraftTypeDB()
    {
        // The caches are not rebuilt here; they refresh on the next Awake or OnValidate.
        AircraftTypesList.Clear();
        var aircraftTypeFileString = File.ReadAllText(Constants.rawAircraftTypesPath);
        var aircraftTypeJson = JsonConvert.DeserializeObject<List<AircraftTypeJson>>(aircraftTypeFileString);
        HashSet<string> existingIds = new HashSet<string>();
        
        foreach (var typeJson in aircraftTypeJson)
        {
            // int.Parse throws on a non-numeric or null string in any of the three numeric
            // columns. That ends the load, and the records already added stay in the list.
            var typeData = new AircraftTypeData
            {
                icaotype        = typeJson.icaotype,
                flightLevelMax  = int.Parse(typeJson.flightlevelmax),
                minRunwayLengthTakeoff = int.Parse(typeJson.minrunwaylengthtakeoff),
                minRunwayLengthLanding = int.Parse(typeJson.minrunwaylengthlanding),
                wtc             = typeJson.wtc,
                radius          = typeJson.radius,
                performanceProfile = typeJson.performanceprofile,
                fallbackTypes = typeJson.fallbackType
            };

            // HashSet.Add returns false for a code already seen, so the first record for each code
            // wins and later ones are dropped. This keeps BuildDictionary's Add calls from meeting
            // an exact duplicate.
            if (existingIds.Add(typeJson.icaotype))
                AircraftTypesList.Add(typeData);
        }
    }
    
    /// <summary>
    /// Empties the list and every cache together, so no lookup returns data from the cleared list.
    /// </summary>
    private void ClearAircraftTypes()
    {
        AircraftTypesList.Clear();
        MinRunwayTakeoffByIcao.Clear();
        MinRunwayLandingByIcao.Clear();
        MaxAltByIcao.Clear();
        WakeByIcao.Clear();
        RadiusByIcao.Clear();
        PerformanceProfileByIcao.Clear();
        FallbackTypesByIcao.Clear();
    }
    
    [Serializable]
    public struct AircraftTypeData
    {
        public string icaotype;          // The ICAO 4-letter aircraft type designator (e.g., B738, A320, etc.)
        public int flightLevelMax;           // Maximum altitude (in feet) that this aircraft type can typically attain
        public int minRunwayLengthTakeoff;   // Minimum runway length required for takeoff (in feet, based on worst case load)
        public int minRunwayLengthLanding;   // Minimum runway length required for landing (in feet, again based on worst case load)
        public string wtc;               // Wake Turbulence Category (e.g., "L" for light, "M" for medium, "H" for heavy, "J" for super/heavy, etc.)
        public int radius;               // Dimensions of minimum aircraft separation in meters
        public string performanceProfile;
        public string fallbackTypes; //what other planes to choose from if search fails 
    }
}

/// <summary>
/// JSON shape for one type record. The numeric columns arrive as strings and are parsed by the
/// loader; radius arrives as an integer.
/// </summary>
[Serializable]
public class AircraftTypeJson
{
    public string icaotype { get; set; }
    public string flightlevelmax { get; set; }
    public string minrunwaylengthtakeoff { get; set; }
    public string minrunwaylengthlanding { get; set; }
    public string wtc { get; set; }
    
    public int radius { get; set; }
    public string performanceprofile { get; set; }
    public string fallbackType { get; set; }
}
