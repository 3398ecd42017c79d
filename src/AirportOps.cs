/*
 * Stores per-airport operating data and looks it up by ICAO code: vector policy, low-wind runway
 * choice, primary runways and per-runway radio frequencies. LoadAirportOpsDB converts the raw
 * JSON, where flags and numbers arrive as strings, into the serializable AirportOperations structs
 * held in AirportOpsData. ReturnOpsByIcao scans that list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(menuName = "TorriLio/Airport Ops Asset")]
public class AirportOps : ScriptableObject
{
    [field: SerializeField] public List<AirportOperations> AirportOpsData { get; private set; } = new List<AirportOperations>();


    /// <summary>
    /// Returns null only for an empty code. Any other miss returns List.Find's default struct
    /// wrapped as a value, so HasValue is true and icao is null. The input is uppercased but stored
    /// codes are compared as loaded, so they must be uppercase to match.
    /// </summary>
    public AirportOperations? ReturnOpsByIcao(string icao)
    {
        if (icao.Equals("")) return null;
        icao = icao.ToUpper();

        return AirportOpsData.Find(x => x.icao == icao);
    }


    private void LoadAirportOpsDB()
    {
        AirportOpsData.Clear();
        var theData =
            JsonConvert.DeserializeObject<List<AirportOperationsJSON>>(File.ReadAllText(Constants.rawAirportsOpsPath));
        foreach (var item in theData)
        {
            var newItem = new AirportOperations();

            newItem.icao = item.icao;
            // A missing or empty flag means false. Any other text goes through bool.Parse, which
            // accepts "true" or "false" in any case and throws on anything else.
            newItem.no_vectors = !string.IsNullOrEmpty(item.no_vectors) && bool.Parse(item.no_vectors);
            // An empty wind speed becomes 0. Otherwise the text goes through int.Parse, so "10"
            // gives 10 and non-numeric text throws.
            newItem.low_wind_speed = string.IsNullOrEmpty(item.low_wind_speed) ? 0 : int.Parse(item.low_wind_speed);
            newItem.low_wind_runways = item.low_wind_runways;
            newItem.primary_arrival_runways = item.primary_arrival_runways;
            newItem.primary_departing_runways = item.primary_departing_runways;



            // runway_frequencies stays null when the JSON has no frequencies array.
            if (item.frequencies != null)
            {
                newItem.runway_frequencies = new List<AirportOperationsFrequency>();
                foreach (var item2 in item.frequencies)
                {
                    // Each JSON frequency entry keeps its list of runway ids and copies the tower,
                    // ground, departure and approach name and frequency pairs into nested comm
                    // structs.
                    var newItem2 = new AirportOperationsFrequency();
                    newItem2.runwayid = item2.runway;
                    newItem2.towerComm.name = item2.tower.name;
                    newItem2.towerComm.frequency = item2.tower.frequency;
                    newItem2.groundComm.name = item2.ground.name;
                    newItem2.groundComm.frequency = item2.ground.frequency;
                    newItem2.departureComm.name = item2.departure.name;
                    newItem2.departureComm.frequency = item2.departure.frequency;
                    newItem2.approachComm.name = item2.approach.name;
                    newItem2.approachComm.frequency = item2.approach.frequency;
                    newItem.runway_frequencies.Add(newItem2);
                }
            }

            AirportOpsData.Add(newItem);
        }
    }

    private void ClearAirportOps()
    {
        AirportOpsData.Clear();
    }

    [Serializable]
    public struct AirportOperations
    {
        public string icao;
        public bool no_vectors;
        public int low_wind_speed;
        public List<string> low_wind_runways;
        public List<string> primary_departing_runways;
        public List<string> primary_arrival_runways;
        public List<AirportOperationsFrequency> runway_frequencies;
    }
    
    [Serializable]
    public struct AirportOperationsComm
    {
        public string name;
        public string frequency;
    }
    
    [Serializable]
    public struct AirportOperationsFrequency
    { 
        /// <summary>
        /// The runway ids that this set of frequencies applies to.
        /// </summary>
        public List<string> runwayid;
        public AirportOperationsComm towerComm;
        public AirportOperationsComm groundComm;
        public AirportOperationsComm departureComm;
        public AirportOperationsComm approachComm;
    }
    
}

/// <summary>
/// JSON shape of one airport record; the property names match the file's keys.
/// </summary>
[Serializable]
public struct AirportOperationsJSON
{
    public string icao { get; set; }
    public string no_vectors { get; set; }
    public string low_wind_speed { get; set; }
    public List<string> low_wind_runways { get; set; }
    public List<string> primary_departing_runways { get; set; }
    public List<string> primary_arrival_runways { get; set; }
    public List<AirportOperationsFrequencyJSON> frequencies { get; set; }
}

public struct AirportOperationsFrequencyJSON
{
    public List<string> runway { get; set; }
    public AirportOperationsCommJSON tower { get; set; }
    public AirportOperationsCommJSON ground { get; set; }
    public AirportOperationsCommJSON departure { get; set; }
    public AirportOperationsCommJSON approach { get; set; }
}
