/*
 * Holds parking positions per airport, each tagged with operator, aircraft type and a domestic
 * flag. LoadAiportParking replaces AirportParkingList with entries read from the JSON at
 * Constants.rawAirportParkingPath and turns each lat and lon pair into a WorldCoordinate. Unity
 * serialization keeps the list, so nothing is rebuilt on Awake or OnValidate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

[CreateAssetMenu(menuName = "TorriLio/Airport Parking Asset")]
public class AirportParking : ScriptableObject
{
    [field: SerializeField] public List<AirportParkingData> AirportParkingList { get; private set; } = new List<AirportParkingData>();

    private void Awake()
    {
    }

    private void OnValidate()
    {
    }

    private void LoadAiportParking()
    {
        AirportParkingList.Clear();

        var airportParkingList = JsonConvert.DeserializeObject<List<AircraftParkingJson>>(File.ReadAllText(Constants.rawAirportParkingPath));
        foreach (var item in airportParkingList)
        {
            // The JSON field aircraftOperator is copied into the struct field aircraftOpeartor.
            var newData = new AirportParkingData
            {
                airportICAO = item.airportICAO,
                aircraftOpeartor = item.aircraftOperator,
                aircraftType = item.aircraftType,
                isDomestic = item.domestic,
                parkingPosition = new WorldCoordinate(item.lat, item.lon)
            };
            
            AirportParkingList.Add(newData);
        }
    }

    private void ClearAirportParking()
    {
        AirportParkingList.Clear();
    }

    /// <summary>
    /// One parking spot. Several entries can share an airport.
    /// </summary>
    [Serializable]
    public struct AirportParkingData
    {
        public string airportICAO;
        public string aircraftOpeartor;
        public string aircraftType;
        public bool isDomestic;
        public WorldCoordinate parkingPosition;
    }
}

[Serializable]
public class AircraftParkingJson
{
    public string airportICAO { get; set; }
    public string aircraftOperator { get; set; }
    public string aircraftType { get; set; }
    public double lat { get; set; }
    public double lon { get; set; }

    public bool domestic { get; set; }
}
