/*
 * Stores a transition altitude and a transition level for each airport and returns them by ICAO
 * code. LoadAirportTransAltsDB reads the raw JSON, where both numbers arrive as strings, into the
 * serialized AirportTransitionLevels list. Each lookup then searches that list one entry at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(menuName = "TorriLio/Airport Trans Levels")]
public class AirportTransLevels : ScriptableObject
{
    [field: SerializeField] public List<AirportTransAlt> AirportTransitionLevels { get; private set; } = new List<AirportTransAlt>();

    /// <summary>
    /// Returns 0 for an empty code and also on a miss, because List.Find then yields a default
    /// struct whose fields are 0. Stored codes must be uppercase to match the uppercased input; the
    /// same holds for ReturnTransLevelByIcao.
    /// </summary>
    public int ReturnTransAltByIcao(string icao)
    {
        if (icao.Equals("")) return 0;
        icao = icao.ToUpper();
        var result = AirportTransitionLevels.Find(x => x.icao == icao);
        return result.transitionAltitude;
    }

    public int ReturnTransLevelByIcao(string icao)
    {
        if (icao.Equals("")) return 0;
        icao = icao.ToUpper();
        var result = AirportTransitionLevels.Find(x => x.icao == icao);
        return result.transitionLevel;
    }

    private void LoadAirportTransAltsDB()
    {
        AirportTransitionLevels.Clear();
        var theData = JsonConvert.DeserializeObject<List<AirportTransAltJSON>>(File.ReadAllText(Constants.rawAirportsTransAltsPath));
        foreach (var item in theData)
        {
            var newData = new AirportTransAlt();

            newData.icao = item.airport_identifier;
            // An empty or missing value leaves the field at 0. Otherwise the text goes through
            // int.Parse, so "5000" becomes 5000 and non-numeric text throws.
            if (!string.IsNullOrEmpty(item.transition_altitude))
                newData.transitionAltitude = int.Parse(item.transition_altitude);
            if (!string.IsNullOrEmpty(item.transition_level))
                newData.transitionLevel = int.Parse(item.transition_level);
            AirportTransitionLevels.Add(newData);
        }
    }

    private void ClearAirportTransAlts()
    {
        AirportTransitionLevels.Clear();
    }

    [Serializable]
    public struct AirportTransAlt
    {
        public string icao;
        public int transitionAltitude;
        public int transitionLevel;

    }
}

[Serializable]
public struct AirportTransAltJSON
{
    public string airport_identifier { get; set; }
    public string transition_altitude { get; set; }
    public string transition_level { get; set; }
}
