/*
 * Holds airline callsign records loaded from JSON and answers lookups by ICAO code, by callsign
 * and for cargo status. LoadAirlineDB fills the serialized CallsignData list. BuildDictionary runs
 * on Awake and OnValidate and derives four dictionaries from that list, because Unity does not
 * serialize Dictionary fields. The Return methods read only those dictionaries, so they see a
 * CallsignData change only after the next rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

[CreateAssetMenu(menuName = "TorriLio/Airline Codes Asset")]
public class AirlineCodes : ScriptableObject
{
    [field: SerializeField] public List<CodeCallsign> CallsignData { get; private set; } = new List<CodeCallsign>();

    public Dictionary<string, string> CallsignsByIcao { get; private set; } = new Dictionary<string, string>();
    public Dictionary<string, string> TrafficCallsignsByIcao { get; private set; } = new Dictionary<string, string>();
    public Dictionary<string, string> IcaoByCallsign { get; private set; } = new Dictionary<string, string>();
    public Dictionary<string, bool> CargoByIcao { get; private set; } = new Dictionary<string, bool>();

    [SerializeField] private string searchCallsign;

    /// <summary>
    /// Picks the VA table or the traffic table from commonData.PreferVaAirlines and scans its keys,
    /// comparing them case-insensitively. When no key matches it falls back to the player's
    /// aircraft type, then to an empty string.
    /// </summary>
    public string ReturnCallsignByIcao(string icao, CommonData commonData)
    {
        if (icao.Equals("")) return "";

        var prefferedTable = commonData.PreferVaAirlines.Value ? CallsignsByIcao : TrafficCallsignsByIcao;
            
        icao = icao.ToUpper();
        foreach (var callsignIcao in prefferedTable.Keys)
        {
            if (callsignIcao.ToUpper().Equals(icao))
            {
                return prefferedTable[callsignIcao];
            }
        }

        if (commonData.PlayerData.aircraftType != "")
        {
            return commonData.PlayerData.aircraftType;
        }

        return "";
    }

    /// <summary>
    /// This is a direct keyed lookup on the uppercased code, not a scan, so it finds only keys that
    /// were stored in uppercase.
    /// </summary>
    public string ReturnTrafficCallsignByIcao(string icao, PlayerData playerData)
    {
        icao = icao.ToUpper();
        if (TrafficCallsignsByIcao.ContainsKey(icao))
            return TrafficCallsignsByIcao[icao];

        return "";
    }

    /// <summary>
    /// The uppercased tail number is checked against Constants.cargoTailNumbers first, so this
    /// works even when the ICAO code is empty. Otherwise it uses the airline's cargo flag, and
    /// unknown codes give false.
    /// </summary>
    public bool ReturnIsCargoByIcao(string icao, string tailNumber)
    {
        //enroute navigraph data doesn't otherwise ID many cargo flights. 
        if (Constants.cargoTailNumbers.Contains(tailNumber.ToUpper()))
            return true;

        if (string.IsNullOrEmpty(icao))
            return false;
        icao = icao.ToUpper();
        if (CargoByIcao.TryGetValue(icao, out var isCargo))
            return isCargo;

        return false;
    }


    private void Awake()
    {
        BuildDictionary();
    }

    private void OnValidate()
    {
        BuildDictionary();
    }

    /// <summary>
    /// Dictionary.Add throws on a repeated ICAO code; LoadAirlineDB keeps one record per code. In
    /// IcaoByCallsign the first airline seen with a given callsign wins.
    /// </summary>
    private void BuildDictionary()
    {
        CallsignsByIcao.Clear();
        TrafficCallsignsByIcao.Clear();
        IcaoByCallsign.Clear();
        CargoByIcao.Clear();

        foreach (var airline in CallsignData)
        {
            CallsignsByIcao.Add(airline.icao, airline.callsign);
            TrafficCallsignsByIcao.Add(airline.icao, airline.trafficCallsign);
            CargoByIcao.Add(airline.icao, airline.isCargo);
            if (!IcaoByCallsign.ContainsKey(airline.callsign))
                IcaoByCallsign.Add(airline.callsign, airline.icao);
        }
    }

    /// <summary>
    /// Both search methods look up the serialized searchCallsign field and log the result: this one
    /// in CallsignsByIcao, the next one in IcaoByCallsign.
    /// </summary>
    private void SearchCallsignByIcao()
    {
        if (CallsignsByIcao.ContainsKey(searchCallsign))
        {
            Debug.Log("Entry " + searchCallsign + " found as callsign " + CallsignsByIcao[searchCallsign]);
        }
        else
        {
            Debug.Log("Callsign " + searchCallsign + " not found");
        }

    }

    private void SearchCallsignByAirline()
    {
        if (IcaoByCallsign.ContainsKey(searchCallsign))
        {
            EventLogger.Log("Entry " + searchCallsign + " found as callsign " + IcaoByCallsign[searchCallsign]);
        }
        else
        {
            EventLogger.Log("Callsign " + searchCallsign + " not found");
        }

    }
    
    /// <summary>
    /// Rebuilds CallsignData from the raw airline JSON. BuildDictionary must run afterwards before
    /// the lookups see the new data.
    /// </summary>
    private void LoadAirlineDB()
    {
        CallsignData.Clear();
        var thedata = JsonConvert.DeserializeObject<List<FAAAirlineJson>>(File.ReadAllText(Constants.rawAirlinesPath));
        var IcaoHashSet = new HashSet<string>();
        foreach (var item in thedata)
        {
            //Skip if neither field is populated
            if (item.callsign == null && item.vacallsign == null)
                continue;
            
            var newItem = new CodeCallsign();
            newItem.icao = item.icao;
            // The spoken callsign prefers vacallsign and the traffic callsign prefers callsign,
            // and each falls back to the other. For example, an empty vacallsign with callsign
            // "ALPHA" gives "ALPHA" for both.
            newItem.callsign = string.IsNullOrEmpty(item.vacallsign) ? item.callsign : item.vacallsign;
            newItem.trafficCallsign = string.IsNullOrEmpty(item.callsign) ? item.vacallsign : item.callsign;
            // Only a type of exactly "C" marks the airline as cargo.
            newItem.isCargo = item.type == "C";
            // The duplicate check comes after the skip for records with no callsigns, so such a
            // record never claims an ICAO code, and the first populated record for each code is
            // kept.
            if (!IcaoHashSet.Add(item.icao))
                continue;
            CallsignData.Add(newItem);
        }
    }

    private void ClearAirlineCodes()
    {
        CallsignData.Clear();
    }


    [Serializable]
    public struct CodeCallsign
    {
        public string icao;
        public string callsign;
        public string trafficCallsign;
        public bool isCargo;
    }
}

[Serializable]
public class FAAAirlineJson
{
    public string icao { get; set; }
    public string callsign { get; set; }
    public string vacallsign { get; set; }
    public string type { get; set; }
}
