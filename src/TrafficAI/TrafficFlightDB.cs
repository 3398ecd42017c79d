/*
 * Holds one flight record as settable properties with no behaviour of its own: identity strings,
 * cruise altitude, day number, origin and destination codes with coordinates, two further
 * coordinate pairs, zulu second counts, a duration and an ignore flag.
 */
using System;
using Mono.Data.Sqlite;
using UnityEngine;

namespace TrafficAI
{
    public class TrafficFlightDB
    {               
        public string Callsign { get; set; }
        public string Type { get; set; }
        public string Flight { get; set; }
        public string Operator { get; set; }
        public string Registration { get; set; }
        public int CruiseAlt { get; set; }
        public int DayNum { get; set; }
        public string OrigIcao { get; set; }
        public double OrigLat { get; set; }
        public double OrigLon { get; set; }
        public string DestIcao { get; set; }
        public double DestLat { get; set; }
        public double DestLon { get; set; }
        public double TOCLat { get; set; }
        public double TOCLon { get; set; }
        public double TODLat { get; set; }
        public double TODLon { get; set; }
        public int OrigZuluSecs { get; set; }
        public int DestZuluSecs { get; set; }
        public int DurationSecs { get; set; }
        /// <summary>
        /// Nothing in this class acts on this flag; it is only stored for callers to read.
        /// </summary>
        public bool IgnoreFlight { get; set; }
    }
}
