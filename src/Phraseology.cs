/*
 * Two phraseology styles; FAA is zero, so it is the default.
 */
using System.Collections.Concurrent;
using System.Xml.Serialization;

public enum Phraseology
{
    FAA, ICAO
}
