/*
 * Altitude comparison helpers, plus a heading rule that decides whether an aircraft should fly an
 * even flight level. The rule is chosen by the first two letters of the name of the frequency
 * center covering the aircraft.
 */
using System;
using System.Linq;
using UnityEngine;

public static class AltitudeUtilities
{
    /// <summary>
    /// Strict on both ends: a target of 10000 with threshold 500 accepts 9501 to 10499, but not
    /// 10500.
    /// </summary>
    public static bool ReturnWithinAltitude(int sampleAlt, int targetAlt, int threshold)
        => sampleAlt > targetAlt - threshold && sampleAlt < targetAlt + threshold;

    /// <summary>
    /// True for anything above the target minus the threshold, so a sample slightly below the
    /// target still counts.
    /// </summary>
    public static bool ReturnAboveAltitude(int sampleAlt, int targetAlt, int threshold)
        => sampleAlt > targetAlt - threshold;

    public static bool ReturnBelowAltitude(int sampleAlt, int targetAlt, int threshold)
        => sampleAlt < targetAlt + threshold;

    public static int RoundToNearestTen(int x)
        => ExtensionMethods.RoundToNearestTen(x);

    public static int RoundToNearestHundred(int x)
        => ExtensionMethods.RoundToNearestHundred(x);

    public static int RoundToNearestThousand(int x)
        => ExtensionMethods.RoundToNearestThousand(x);

    /// <summary>
    /// With the four listed prefixes, the result is true for headings above 270 or below 89. With
    /// NZ it is true from 89 to 270 inclusive. Anywhere else it is true above 179, so heading 180
    /// gives true and 90 gives false.
    /// </summary>
    public static bool IsFlightLevelEven(float heading, Aircraft aircraft)
    {
        FrequencyCenter center = AirspaceData.GetFrequencyCenter(aircraft.WorldPosition.worldCoord, 0);

        string[] northSouthRulePrefixes = new string[] {
            "LI", "LF", "LE", "LP"
        };

        if (northSouthRulePrefixes.Any(s => center.RemoteName.Substring(0,2).Equals(s)))
        {
            return (heading > 270 || heading < 89);
        }
        else if (center.RemoteName.Substring(0, 2).Equals("NZ"))
        {
            return !(heading > 270) && !(heading < 89);
        }
        else
        {
            return heading > 179;
        }
    }
}
