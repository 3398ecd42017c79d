/*
 * Radio-center lookup for an airspace that has one fixed frequency and call sign rather than a
 * list of centers. The base gets no centers, so when its search comes back empty, a center is
 * built from this region's own frequency, call sign, name and polygon center.
 */
using System.Collections.Generic;
using UnityEngine;


public class AirspaceRegion : Region
{
    public readonly float Frequency;

    private string name;
    private string callSign;


    public override string Name => name;


    public AirspaceRegion(string name, string callSign, float frequency, IEnumerable<WorldCoordinate> coordinates) : base(coordinates, new FrequencyCenter[] { })
    {
        Frequency = frequency;
        this.name = name;
        this.callSign = callSign;
    }


    public override FrequencyCenter FindClosestCenter(WorldCoordinate coordinate, double frequency = 0)
    {
        var closest = base.FindClosestCenter(coordinate, frequency);
        var freq = (float)frequency;

        //they happen to tune frequency, even though airspaces usually save it themselves
        if (closest.IsEmpty)
        {
            // A requested frequency of 0 counts as matching; any other value must equal Frequency
            // within Mathf.Approximately.
            if (Mathf.Approximately(freq, 0) || Mathf.Approximately(freq, Frequency))
            {
                return new FrequencyCenter
                {
                    Frequency = Frequency,
                    CallSign = callSign,
                    RemoteName = Name,
                    Coords = Center.TransformCartToSpherical(),
                    FIR = "",
                    AreaCode = ""
                };
            }
        }

        return closest;
    }
}
