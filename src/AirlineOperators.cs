/*
 * Maps an operator ICAO code plus an airline IATA code to the airline's ICAO code. LoadOperatorDB
 * replaces the serialized OperatorData list with rows read from the raw JSON file at
 * Constants.rawOperatorsPath. GetAirlineIcaoFromOperator then searches that list one entry at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

[CreateAssetMenuAttribute(menuName = "TorriLio/Airline Operators Asset")]
public class AirlineOperators : ScriptableObject
{
    [field: SerializeField] public List<OperatorAirline> OperatorData { get; private set; } = new List<OperatorAirline>();

    private void LoadOperatorDB()
    {
        OperatorData.Clear();
        // Deserializes into OperatorAirlineJson, whose snake_case property names match the JSON
        // keys, then copies each row into the serializable struct that Unity can store in the
        // asset.
        var thedata = JsonConvert.DeserializeObject<List<OperatorAirlineJson>>(File.ReadAllText(Constants.rawOperatorsPath));
        foreach (var item in thedata)
        {
            var newItem = new OperatorAirline();
            newItem.operatorIcao = item.operator_icao;
            newItem.airlineIata = item.airline_iata;
            newItem.airlineIcao = item.airline_icao;
            OperatorData.Add(newItem);
        }
    }

    private void ClearOperatorCodes()
    {
        OperatorData.Clear();
    }


    [Serializable]
    public struct OperatorAirline
    {
        public string operatorIcao;
        public string airlineIata;
        public string airlineIcao;
    }

    public string GetAirlineIcaoFromOperator(string operatorIcao, string airlineIata)
    {
        // Both codes must match exactly, case included. On a miss List.Find returns a default
        // struct, so the result is then null.
        return OperatorData.Find(x => x.operatorIcao == operatorIcao && x.airlineIata == airlineIata).airlineIcao;
    }
}

[Serializable]
public class OperatorAirlineJson
{
    public string operator_icao { get; set; }
    public string airline_iata { get; set; }
    public string airline_icao { get; set; }
}
