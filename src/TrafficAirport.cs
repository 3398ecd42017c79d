/*
 * Serializable record of one airport's identity, position, elevation and magnetic variation, with
 * its runway, procedure and communication lists.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class TrafficAirport
{
    public string icaoId;
    public string name;

    public string areaCode;
    public bool hasIfr;

    public double latitude;
    public double longitude;
    public double elevationFeet;
    public double magneticVariation;

    public List<RunwayDetails> runways;
    public List<Approach> approaches;
    public List<Sid> sids;
    public List<Star> stars;
    
    public List<CommDetails> comms;
}
