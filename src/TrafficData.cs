/*
 * Holds plain data: airport identity, position, elevation, flight-rule flag and magnetic
 * variation, plus an operations name and frequency pair.
 */
using System;

[Serializable]
public struct AirportDetails
{
    public string identifier;
    public string name;
    public double latitude;
    public double longitude;
    public int elevation;
    public string icao;
    public bool isIfr;
    public float magneticVariation;
}

public struct AirportOperationsCommJSON
{
    public string name;
    /// <summary>
    /// The frequency is kept as text, not as a number.
    /// </summary>
    public string frequency;
}
