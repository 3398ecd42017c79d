/*
 * Picks a debug flight-path file for an airport: the static constructor lists every non-.meta file
 * in the DebugPaths folder once, and LoadFlightPathJson returns the text of a random file whose
 * name starts with the ICAO, ignoring case, or "" when none match.
 */
using System.Linq;
using System.IO;
using UnityEngine;


public static class FlightPlanDebugLoader
{
    static string[] paths;


    static FlightPlanDebugLoader()
    {
        var dir = Path.Combine(Constants.assetsPath, "Editor/StreamingAirports/DebugPaths");
        paths = Directory.GetFiles(dir).Where(p => !p.EndsWith(".meta")).ToArray();
    }


    public static string LoadFlightPathJson(string airportIcao)
    {
        var icao = airportIcao.ToLowerInvariant();

        var path = paths.Where(p => Path.GetFileName(p).ToLowerInvariant().StartsWith(icao))
          .OrderBy(p => Random.value).FirstOrDefault();

        if (!string.IsNullOrEmpty(path))
        {
            return File.ReadAllText(path);
        }

        return "";
    }
}
