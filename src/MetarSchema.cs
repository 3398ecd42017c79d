/*
 * Maps the aviationweather.gov XML elements raw_text, station_id and flight_category onto METAR;
 * FBWMetar is a plain three-string record.
 */
using UnityEngine;
using System.Xml.Serialization;
using System.Xml;

public class FBWMetar
{
    public string icao;
    public string metar;
    public string source;
}

public class METAR
{
    [XmlElement("raw_text")]
    public string metar { get; set; }
    [XmlElement("station_id")]
    public string icao { get; set; }
    [XmlElement("flight_category")]
    public string status { get; set; }
}
