/*
 * Turns a JSON flight plan into an aircraft's FlightPlan, AircraftData and waypoint path.
 * LoadRouteData copies the general, origin, destination, alternate, atc and navlog fields into
 * FlightPlan. It sets the airline, callsign and aircraft-type values through CommonData lookups,
 * then calls ExtractRouteData to read SID/STAR names from the route string and build the enroute
 * path. It then generates the SID and STAR procedures and fills the aircraft's WaypointPath.
 * ExtractRouteDataAI builds the same enroute path from raw waypoints that are already loaded, and
 * both extractors apply the same filter: skip SID/STAR fixes, keep the first fix per id, drop TOC
 * and turn TOD into the aircraft's top of descent.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

public static class FlightPlanParser
{
    /// <summary>
    /// Returns false only when a required section or the navlog fix list is missing. A failed SID
    /// or STAR generation is logged, but the method still returns true.
    /// </summary>
    public static bool LoadRouteData(string str, Aircraft aircraft, CommonData commonData)
    {
        FlightPlan flightPlan = aircraft.FlightPlan;

        JObject jObject = JObject.Parse(str);

        JToken jtokenGeneral = jObject["general"];
        JToken jtokenDestination = jObject["destination"];
        JToken jtokenOrigin = jObject["origin"];
        JToken jtokenAlternate = jObject["alternate"];
        JToken jtokenAircraft = jObject["aircraft"];
        JToken jtokenAtc = jObject["atc"];

        // Only general, origin, destination and atc are required here; returning false at this point
        // leaves the flight plan untouched.
        if (jtokenGeneral == null || jtokenDestination == null || jtokenOrigin == null || jtokenAtc == null)
        {
            return false;
        }

        flightPlan.planRouteRaw = jtokenGeneral["route"].ToObject<string>();
        // A field holding an empty JSON object prints as "{}" and is stored as an empty string;
        // any other value is read as a string.
        flightPlan.planAirlineIcao = jtokenGeneral["icao_airline"].ToString() == "{}" ? "" : jtokenGeneral["icao_airline"].ToObject<string>();
        flightPlan.planFlightNumber = jtokenGeneral["flight_number"].ToObject<string>();
        flightPlan.planCallsign = jtokenAtc["callsign"].ToObject<string>();
        // With no airline code, the code is taken from the callsign by removing the flight number:
        // callsign "ABC123" with flight number "123" gives "ABC".
        if (string.IsNullOrEmpty(flightPlan.planAirlineIcao) && !string.IsNullOrEmpty(flightPlan.planFlightNumber) && !string.IsNullOrEmpty(flightPlan.planCallsign))
        {
            flightPlan.planAirlineIcao = flightPlan.planCallsign.Replace(flightPlan.planFlightNumber, "");
        }

        flightPlan.planDepartureIcao = jtokenOrigin["icao_code"].ToObject<string>();
        flightPlan.planDestinationIcao = jtokenDestination["icao_code"].ToObject<string>();
        // The alternate may be a single object or an array, and for an array only the first entry
        // is read. A missing or empty alternate gives "".
        flightPlan.planAlternateIcao = jtokenAlternate != null && jtokenAlternate.HasValues
            ? jtokenAlternate.Type == JTokenType.Array
                ? jtokenAlternate.First["icao_code"].ToObject<string>()
                : jtokenAlternate["icao_code"].ToObject<string>()
            : "";
        flightPlan.planDepartureSceneryCode = jtokenOrigin["faa_code"].ToString() == "{}" ? "" : jtokenOrigin["faa_code"].ToObject<string>();
        flightPlan.planDestinationSceneryCode = jtokenDestination["faa_code"].ToString() == "{}" ? "" : jtokenDestination["faa_code"].ToObject<string>();
        flightPlan.planAlternateSceneryCode = jtokenAlternate != null && jtokenAlternate.HasValues
            ? jtokenAlternate.Type == JTokenType.Array
                ? jtokenAlternate.First["faa_code"].ToString() == "{}" ? "" : jtokenAlternate.First["faa_code"].ToObject<string>()
                : jtokenAlternate["faa_code"].ToString() == "{}" ? "" : jtokenAlternate["faa_code"].ToObject<string>()
            : "";
        flightPlan.planCruiseLevelFeet = jtokenGeneral["initial_altitude"].ToObject<string>();

        JToken jtokenNavlog = jObject["navlog"];

        // Returning here leaves the fields assigned above already written to the flight plan.
        if (jtokenNavlog == null || jtokenNavlog["fix"] == null)
        {
            return false;
        }

        // Fixes are appended to planRouteRawWaypoints, so any entries already in that list remain.
        // Only an is_sid_star value of "1" marks a fix as part of a SID or STAR.
        JArray jarrFix = JArray.Parse(jtokenNavlog["fix"].ToString());
        foreach (var item in jarrFix)
        {
            RouteRawWaypoint rw = new RouteRawWaypoint();
            rw.fixId = item["ident"].ToString();
            rw.fixName = item["name"].ToString();
            rw.fixType = item["type"].ToString();
            rw.lat = item["pos_lat"].ToString();
            rw.lon = item["pos_long"].ToString();
            rw.planAltitude = item["altitude_feet"].ToString();
            rw.isSidStar = item["is_sid_star"].ToString() == "1";
            flightPlan.planRouteRawWaypoints.Add(rw);
        }

        flightPlan.planDepartRunway = jtokenOrigin["plan_rwy"].ToObject<string>();
        flightPlan.planDestRunway = jtokenDestination["plan_rwy"].ToObject<string>();

        // Whenever an airline code exists, it is replaced by the first three characters of the
        // callsign, so the callsign must have at least three characters here. For example, a code
        // "ABCD" taken from "ABCD12" becomes "ABC".
        if (!string.IsNullOrEmpty(flightPlan.planAirlineIcao)
            && flightPlan.planAirlineIcao != flightPlan.planCallsign.Substring(0, 3))
        {
            flightPlan.planAirlineIcao = flightPlan.planCallsign.Substring(0, 3);
        }

        // The flight number is the callsign with the airline code removed ("ABC123" gives "123").
        // With no airline code it is empty and the raw callsign is used as the callsign.
        aircraft.AircraftData.SetFlightNumber(string.IsNullOrEmpty(flightPlan.planAirlineIcao) ? "" : flightPlan.planCallsign.Replace(flightPlan.planAirlineIcao, ""));
        aircraft.AircraftData.SetCallsign(
            string.IsNullOrEmpty(flightPlan.planAirlineIcao)
            ? flightPlan.planCallsign  //freeflight
            : commonData.AirlineCodes.ReturnCallsignByIcao(flightPlan.planAirlineIcao, commonData),
            commonData.CustomUserDataAsset);
        aircraft.AircraftData.SetIsCargo(commonData.AirlineCodes.ReturnIsCargoByIcao(flightPlan.planAirlineIcao, ""));
        aircraft.AircraftData.SetIcaoType(jtokenAircraft?["icaocode"]?.ToObject<string>() ?? "");
        aircraft.AircraftData.SetWakeTurbulenceDesignation(commonData.AircraftTypes.ReturnWakebyIcao(aircraft.AircraftData.IcaoType ?? ""));
        aircraft.AircraftData.SetMaxFlightLevel(commonData.AircraftTypes.ReturnMaxAltbyIcao(aircraft.AircraftData.IcaoType ?? "", 41000));
        aircraft.AircraftData.SetMinRunwayLengthTakeoff(commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(aircraft.AircraftData.IcaoType ?? ""));
        aircraft.AircraftData.SetMinRunwayLengthLanding(commonData.AircraftTypes.ReturnMinRunwayLengthLanding(aircraft.AircraftData.IcaoType ?? ""));

        // ExtractRouteData does not change wasSuccessful, so the SID is generated whenever
        // planHasSid is set. The STAR is generated only if the SID step succeeded or was skipped,
        // and pruning runs only if both succeeded.
        bool wasSuccessful = true;
        string failureReason = "";

        ExtractRouteData((flightPlan.planRouteRaw), aircraft, commonData);

        if (wasSuccessful && flightPlan.planHasSid)
        {
            (wasSuccessful, failureReason) = ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(flightPlan, commonData, aircraft.IsPlayer);
        }

        if (wasSuccessful && flightPlan.planHasStar)
        {
            (wasSuccessful, failureReason) = ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(flightPlan, commonData, aircraft.IsPlayer);
        }

        if (wasSuccessful)
        {
            FlightPlanningUtilities.main.PruneErroneousWaypoints(flightPlan, commonData);
        }

        if (!wasSuccessful)
        {
            EventLogger.LogError(failureReason);
        }

        // The path is filled even after a logged failure, using whatever ReturnCompletePath(true)
        // yields at that point.
        aircraft.WaypointPath.PopulatePath(flightPlan.ReturnCompletePath(true).Waypoints, true);

        return true;
    }

    /// <summary>
    /// Splits the route string into words: the first word is the SID and the last is the STAR. The
    /// second and second-to-last words are the SID and STAR transitions unless they are "DCT". For
    /// example, "SID1 FIXA DCT FIXB STAR1" gives SID1/FIXA and STAR1/FIXB. A STAR needs more than
    /// two words, so a single word that is neither "DCT" nor the destination counts only as a SID.
    /// </summary>
    public static void ExtractRouteData(string routeRaw, Aircraft aircraft, CommonData commonData)
    {
        WorldCoordinate wCenter = aircraft.WorldPosition.worldCoord;
        List<Waypoint> waypointsInFp_temp = new List<Waypoint>();
        var flightPlanArray = StringUtilities.ReturnWordsInStringAsList(routeRaw);
        string plannedSid = string.Empty;
        string plannedSidX = string.Empty;
        string plannedStar = string.Empty;
        string plannedStarX = string.Empty;
        bool planHasSid = false;
        bool planHasStar = false;

        List<Waypoint> waypointsInFp = new List<Waypoint>();

        // An empty route, a lone "DCT" or a lone destination code skips this block: no waypoints
        // are built and every flag below is written as false or empty.
        if (flightPlanArray.Count > 1 || (flightPlanArray.Count == 1 && flightPlanArray[0] != "DCT" && flightPlanArray[0] != aircraft.FlightPlan.planDestinationIcao))
        {
            planHasSid = flightPlanArray[0] != "DCT";

            if (planHasSid)
            {
                plannedSid = flightPlanArray[0];
            }
           
            if (planHasSid && flightPlanArray.Count > 1 && flightPlanArray[1] != "DCT")
            {
                plannedSidX = flightPlanArray[1];
            }
             

            planHasStar = flightPlanArray.Count > 2 && flightPlanArray[flightPlanArray.Count - 1] != "DCT";

            if (planHasStar)
            {
                plannedStar = flightPlanArray[flightPlanArray.Count - 1];
            }

            if (planHasStar && flightPlanArray[flightPlanArray.Count - 2] != "DCT")
            {
                plannedStarX = flightPlanArray[flightPlanArray.Count - 2];
            }

            // Navlog fixes only become waypoints when the route string passed the check above.
            // Coordinates are parsed with the invariant culture, so they need "." as the decimal
            // separator, and altitudes must be integers before rounding.
            foreach (var item in aircraft.FlightPlan.planRouteRawWaypoints)
            {
                if (!item.isSidStar)
                {
                    WorldPosition worldPos = new WorldPosition(new WorldCoordinate
                    {
                        latitude = double.Parse(item.lat, CultureInfo.InvariantCulture),
                        longitude = double.Parse(item.lon, CultureInfo.InvariantCulture)
                    }, commonData.PlayerData);
                    Waypoint wpt = new Waypoint(worldPos, true);
                    wpt.isVor = item.fixType == "vor";
                    wpt.isInFlightPlan = true;
                    wpt.isProcedure = true;
                    wpt.isRoute = true;
                    wpt.plannedAlt = ExtensionMethods.RoundToNearestThousand(int.Parse(item.planAltitude));
                    wpt.SetName(item.fixId, item.fixName, commonData);
                    waypointsInFp_temp.Add(wpt);
                }
            }

            foreach (var item in waypointsInFp_temp)
            {
                // Keeps only the first fix for each nameId. TOD never enters waypointsInFp, so
                // each TOD occurrence calls SetTopOfDescent again.
                if (waypointsInFp.Any(c => c.nameId == item.nameId))
                {
                    continue;
                }

                if (item.nameId == "TOC")
                {
                    continue;
                }
                else if (item.nameId == "TOD")
                {
                    aircraft.SetTopOfDescent(item.worldPos);
                }
                else
                {
                    waypointsInFp.Add(item);
                }
            }
        }

        // These fields are written even when the block was skipped, which replaces any earlier
        // SID, STAR and route values.
        aircraft.FlightPlan.planHasRoute = waypointsInFp.Count > 0;
        aircraft.FlightPlan.planHasSid = planHasSid;
        aircraft.FlightPlan.plannedSid = plannedSid;
        aircraft.FlightPlan.plannedSidX = plannedSidX;
        aircraft.FlightPlan.planHasStar = planHasStar;
        aircraft.FlightPlan.plannedStar = plannedStar;
        aircraft.FlightPlan.plannedStarX = plannedStarX;
        aircraft.FlightPlan.route = new WaypointPath(waypointsInFp);

    }

    /// <summary>
    /// Rebuilds the enroute path from planRouteRawWaypoints without reading a route string. Fixes
    /// with a null latitude are skipped, and the fix id is used for both name arguments.
    /// </summary>
    public static void ExtractRouteDataAI(Aircraft aircraft, CommonData commonData)
    {
        WorldCoordinate wCenter = aircraft.WorldPosition.worldCoord;
        List<Waypoint> waypointsInFp_temp = new List<Waypoint>();

        foreach (RouteRawWaypoint item in aircraft.FlightPlan.planRouteRawWaypoints)
        {
            if (!item.isSidStar && item.lat != null)
            {
                WorldPosition worldPos = new WorldPosition(new WorldCoordinate
                {
                    latitude = double.Parse(item.lat, CultureInfo.InvariantCulture),
                    longitude = double.Parse(item.lon, CultureInfo.InvariantCulture)
                }, commonData.PlayerData);
                Waypoint wpt = new Waypoint(worldPos, true);
                wpt.isVor = item.fixType == "vor";
                wpt.isInFlightPlan = true;
                wpt.isProcedure = true;
                wpt.isRoute = true;
                wpt.plannedAlt = ExtensionMethods.RoundToNearestThousand(int.Parse(item.planAltitude));
                wpt.SetName(item.fixId, item.fixId, commonData);
                waypointsInFp_temp.Add(wpt);
            }
        }

        List<Waypoint> waypointsInFp = new List<Waypoint>();

        foreach (Waypoint item in waypointsInFp_temp)
        {
            if (waypointsInFp.Any(c => c.nameId == item.nameId))
            {
                continue;
            }

            if (item.nameId == "TOC")
            {
                continue;
            }
            else if (item.nameId == "TOD")
            {
                aircraft.SetTopOfDescent(item.worldPos);
            }
            else
            {
                waypointsInFp.Add(item);
            }
        }

        aircraft.FlightPlan.planHasRoute = waypointsInFp.Count > 0;
        // SID and STAR presence come from plannedSid and plannedStar, which must already be set. A
        // null value counts as present because only "" is treated as absent.
        aircraft.FlightPlan.planHasSid = aircraft.FlightPlan.plannedSid != "";
        aircraft.FlightPlan.planHasStar = aircraft.FlightPlan.plannedStar != "";

        aircraft.FlightPlan.route = new WaypointPath(waypointsInFp);
    }
}
