/*
 * Parses an HTML color string such as #RRGGBB with Unity's parser, logging an error and returning
 * black when parsing fails.
 */
using UnityEngine;

public static class ColorUtilities
{
    public static Color ColorFromHex(string hex)
    {
        if (!ColorUtility.TryParseHtmlString(hex, out Color color))
        {
            EventLogger.LogError($"Cannot convert {hex} to color!");
            return Color.black;
        }

        return color;
    }

}
