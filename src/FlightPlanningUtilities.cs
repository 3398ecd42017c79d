/*
 * Builds, repairs and regenerates aircraft flight plans made of SID, route, STAR, approach and
 * go-around waypoint paths, and hands out transponder codes. The Regenerate methods copy the
 * aircraft's plan into a scratch copy with FlightPlan.CopyProceduresFromFlightPlan and run a fixed
 * sequence of steps on it: procedure generation, pruning, joining the last fix to the approach,
 * validation, altitude propagation, flag marking and go-around building. Selected fields are
 * copied back only when none of the checked steps fails. Throughout, a waypoint is read from a
 * list, changed and stored back by index. Geometry comes from TransformUtilities and terrain
 * heights from TerrainWrapper.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Singleton base, so static code such as SetFlightPhase reaches the scene instance through
/// Singleton&lt;FlightPlanningUtilities&gt;.main to call the instance regeneration methods.
/// </summary>
public class FlightPlanningUtilities : Singleton<FlightPlanningUtilities>
{
    /// <summary>
    /// Inspector-assigned shared data: player data for coordinate conversion, waypoint naming and
    /// the OnReturnVectorPath callback. Methods that take their own CommonData parameter use that
    /// argument in their own body, but helpers they call, such as BuildApproach and
    /// CalculateVisualApproachVectors, read this field.
    /// </summary>
    [SerializeField]
    private CommonData commonData;

    [SerializeField]
    private ErrorEvent onDisplayError;

    /// <summary>
    /// Static, so every caller of ReturnSquawkCode shares it for as long as the program runs. Each
    /// randomly drawn code is recorded here so it is not handed out twice until the pool is
    /// cleared; the fixed code 1000 is never recorded.
    /// </summary>
    private static List<string> usedSquawkCodes = new List<string>();
    /// <summary>
    /// Two-letter identifier prefixes. When both the departure and the destination identifier start
    /// with one of these and both ends use ICAO phraseology, ReturnSquawkCode returns 1000 instead
    /// of drawing a code.
    /// </summary>
    private static readonly List<string> icaoThousandCodes = new List<string>() { "EH", "EB", "EL", "ED", "ET", "EP", "LS", "LF", "LI", "LJ", "LO", "LH","LK"};

    /// <summary>
    /// Returns either the fixed code 1000 or a random four-digit code with digits from 0 to 7 that
    /// has not been handed out since the last reset. Callers get a string, and the string is also
    /// what the used-code list stores.
    /// </summary>
    public static string ReturnSquawkCode(string departIcao, string destIcao, Phraseology departPhraseology, Phraseology destPhraseology)
    {
        if(departPhraseology == Phraseology.ICAO && destPhraseology == Phraseology.ICAO)
        {
            // Only reached under ICAO phraseology at both ends; an identifier shorter than two
            // characters makes Substring throw ArgumentOutOfRangeException.
            string departPrefix = departIcao.Substring(0, 2);
            string destPrefix = destIcao.Substring(0, 2);

            if(icaoThousandCodes.Contains(departPrefix) && icaoThousandCodes.Contains(destPrefix))
            {
                // Returned without touching usedSquawkCodes, so any number of flights between
                // these prefixes share the same code.
                return "1000";
            }
        }

        // Seed value chosen so the loop test fails on it and at least one code is always drawn.
        string squawkCode = "0000";
        // Once all 2743 drawable codes other than 1234 have been handed out, the pool is reset so
        // the loop below can finish.
        if (usedSquawkCodes.Count >= 2743)
        {
            usedSquawkCodes.Clear();
        }
        // Redraws until the code is not 0000, not 1234 and not already used. Example: drawn
        // indices 2, 0, 4, 6 pick digits 3, 0, 5, 7 and give "3057".
        while (squawkCode == "0000" || squawkCode == "1234" || usedSquawkCodes.Contains(squawkCode))
        {
            // Only the second pool contains 0, so a drawn code has a zero in no other position;
            // codes such as 1000 or 2100 can never come out of this loop.
            int[] firstDigitOptions = { 1, 2, 3, 4, 5, 6, 7 };
            int[] secondDigitOptions = { 0, 1, 2, 3, 4, 5, 6, 7 };
            int[] thirdDigitOptions = { 1, 2, 3, 4, 5, 6, 7 };
            int[] fourthDigitOptions = { 1, 2, 3, 4, 5, 6, 7 };

            // UnityEngine.Random.Range with int arguments excludes the upper bound, so each index
            // stays inside its array.
            int ind1 = UnityEngine.Random.Range(0, firstDigitOptions.Length);
            int ind2 = UnityEngine.Random.Range(0, secondDigitOptions.Length);
            int ind3 = UnityEngine.Random.Range(0, thirdDigitOptions.Length);
            int ind4 = UnityEngine.Random.Range(0, fourthDigitOptions.Length);
            squawkCode = string.Format("{0}{1}{2}{3}", firstDigitOptions[ind1], secondDigitOptions[ind2], thirdDigitOptions[ind3], fourthDigitOptions[ind4]);
        }
        // Recording the code after the loop ends is what makes later calls skip it.
        usedSquawkCodes.Add(squawkCode);
        return squawkCode;
    }

    /// <summary>
    /// Filters a waypoint list into a new list, keeping only the first accepted waypoint for each
    /// nameId and dropping waypoints with placeholder coordinates. The input list is not changed.
    /// </summary>
    public static List<Waypoint> RemoveBadWaypoints(List<Waypoint> inputList)
    {
        List<Waypoint> checkPoints = new List<Waypoint>();
        foreach (Waypoint waypoint in inputList)
        {
            // Duplicates are checked against the kept list, not the input. If the first copy of a
            // name is rejected for its coordinates, a later copy with the same name and good
            // coordinates is still kept.
            if (!checkPoints.Any(c => c.nameId == waypoint.nameId))
            {
                // Either coordinate equal to exactly -1 or 0 rejects the waypoint. Example:
                // [A(5,5), A(6,6), B(lon 0, lat 3)] becomes [A(5,5)], because the second A is a
                // duplicate and B has a zero longitude.
                if (waypoint.worldPos.worldCoord.longitude != -1 && waypoint.worldPos.worldCoord.latitude != -1 &&
                    waypoint.worldPos.worldCoord.longitude != 0 && waypoint.worldPos.worldCoord.latitude != 0)
                {
                    checkPoints.Add(waypoint);
                }
            }
        }
        return checkPoints;
    }

    /// <summary>
    /// Ensures the approach has an intermediate fix (IF). It may promote the first initial approach
    /// fix (IAF) to IF in place, and it returns false only for an approach with no IF, no IAF and
    /// at least one fix already marked as part of the flight plan.
    /// </summary>
    public bool ValidateApproachWaypoints(FlightPlan plan)
    {
        bool hasFixOnRoute = false;
        bool hasAssignedIf = false;
        // The scan breaks at the first IF. hasFixOnRoute therefore matters only when no IF exists,
        // and in that case every approach waypoint has been checked.
        foreach (Waypoint wpt in plan.assignedApproach.Waypoints)
        {
            if (wpt.isInFlightPlan)
            {
                hasFixOnRoute = true;
            }

            if (wpt.isIF)
            {
                hasAssignedIf = true;
                break;
            }
        }

        if (hasAssignedIf)
        {
            return true;
        }

        // With no IF present, the first IAF becomes the IF. This changes the plan's approach as a
        // side effect of validation.
        for (int i = 0; i < plan.assignedApproach.Waypoints.Count; i++)
        {
            Waypoint wpt = plan.assignedApproach.Waypoints[i];
            if (wpt.isIAF)
            {
                wpt.isIF = true;
                plan.assignedApproach.Waypoints[i] = wpt;
                return true;
            }
        }

        // Reached only when the approach has neither IF nor IAF; an empty approach list also ends
        // up returning true.
        if (hasFixOnRoute)
        {
            return false;
        }
        
        return true;
    }

    /// <summary>
    /// Gives every runway-flagged approach waypoint the airport's elevation as its planned
    /// altitude, so descent calculations end at field level.
    /// </summary>
    public void SetAltitudeOnArrivalRunway(Airport airport, FlightPlan flightPlan)
    {
        for (int i = 0; i < flightPlan.assignedApproach.Waypoints.Count; i++)
        {
            Waypoint wpt = flightPlan.assignedApproach.Waypoints[i];

            if (wpt.isRunway)
            {
                wpt.plannedAlt = airport.elevationFeet;
                flightPlan.assignedApproach.Waypoints[i] = wpt;
            }
        }
    }

    /// <summary>
    /// Copies restriction data across the two joins where a segment's end and the next segment's
    /// start are the same named fix: STAR start to route end, and SID end to route start. For the
    /// player, it also recomputes route altitudes from the STAR entry altitude.
    /// </summary>
    public void TryCopyAltsFromStartToEndFixes(FlightPlan flightPlan, bool isPlayer)
    {
        if (flightPlan.planHasStar && flightPlan.planHasRoute)
        {
            Waypoint starStart = flightPlan.assignedStar.ReturnFirstWaypointInProcedure();
            Waypoint routeEnd = flightPlan.route.ReturnLastWaypointInPath();

            // Only the restriction type and its upper and lower bounds are copied; the route end
            // keeps its own planned altitude. The copy is written back into the last route slot.
            if (starStart.nameId == routeEnd.nameId)
            {
                routeEnd.altitudeRestrictionType = starStart.altitudeRestrictionType;
                routeEnd.altRestrictionUpper = starStart.altRestrictionUpper;
                routeEnd.altRestrictionLower = starStart.altRestrictionLower;

                flightPlan.route.Waypoints[flightPlan.route.Waypoints.Count - 1] = routeEnd;
            }

            // Player aircraft only, and only when the STAR entry has a positive planned altitude.
            // planCruiseLevelFeet must parse as an int or int.Parse throws.
            if (isPlayer && starStart.plannedAlt > 0)
            {
                flightPlan.route.CalculateAltitudesOnPath(starStart.plannedAlt, int.Parse(flightPlan.planCruiseLevelFeet));
            }
        }

        // The SID join is handled only for a route of exactly one waypoint, where the route's
        // first fix is also its only fix.
        if (flightPlan.planHasSid && flightPlan.planHasRoute && flightPlan.route.Waypoints.Count == 1)
        {
            Waypoint sidEnd = flightPlan.assignedSid.ReturnLastWaypointInProcedure();
            Waypoint routeStart = flightPlan.route.ReturnFirstWaypointInPath();

            if (sidEnd.nameId == routeStart.nameId)
            {
                routeStart.altitudeRestrictionType = sidEnd.altitudeRestrictionType;
                routeStart.altRestrictionUpper = sidEnd.altRestrictionUpper;
                routeStart.altRestrictionLower = sidEnd.altRestrictionLower;

                flightPlan.route.Waypoints[0] = routeStart;
            }
        }
    }

    /// <summary>
    /// Recomputes planned altitudes backwards from the approach. The STAR is first, anchored on the
    /// approach's first fix, then the route, anchored on the STAR's first fix or else the
    /// approach's first fix. Finally the cruise level is raised if any arrival altitude exceeds it.
    /// Nothing happens without an approach.
    /// </summary>
    public void TrySetAltsAcrossAllFlightSegments(FlightPlan flightPlan, bool isPlayer)
    {
        if (!flightPlan.planHasApproach)
        {
            return;
        }

        // int.Parse throws FormatException if the cruise level string is not a plain integer;
        // every later use of the cruise level in this method relies on the same format.
        int flightPlannedCruiseAlt = int.Parse(flightPlan.planCruiseLevelFeet);

        if (flightPlan.planHasStar)
        {
            WaypointPath starPath = flightPlan.assignedStar.Path;
            int starAlt = flightPlan.assignedApproach.ReturnFirstWaypointInPath().plannedAlt;
            // The STAR must be recalculated before the route step, because the route reads the
            // STAR's first-fix altitude that this call sets.
            starPath.CalculateAltitudesOnPath(starAlt, flightPlannedCruiseAlt);
        }

        if (flightPlan.planHasRoute)
        {
            WaypointPath routePath = flightPlan.route;
            int routeAlt = flightPlan.planHasStar ? flightPlan.assignedStar.ReturnFirstWaypointInProcedure().plannedAlt : flightPlan.assignedApproach.ReturnFirstWaypointInPath().plannedAlt;
            // Only the route calculation also receives the departure altitude as a third bound.
            routePath.CalculateAltitudesOnPath(routeAlt, flightPlannedCruiseAlt, flightPlan.planDepartureAltFeet);
        }

        // Compares the highest planned altitudes found in the approach and in the STAR path.
        // Example: a highest arrival altitude of 12000 with cruise "10000" raises the cruise level
        // to "12000".
        int highestArrivalAlt = System.Math.Max(flightPlan.assignedApproach.ReturnHighestPlannedAltInPath(0, false), flightPlan.assignedStar.Path.ReturnHighestPlannedAltInPath(0, false));
        if (highestArrivalAlt > int.Parse(flightPlan.planCruiseLevelFeet))
        {
            flightPlan.planCruiseLevelFeet = highestArrivalAlt.ToString();
        }
    }

    /// <summary>
    /// Appends synthetic top-of-climb (TOC), midpoint (MID) and top-of-descent (TOD) waypoints to
    /// the route, plus an extension (EXT) near the destination when there is no STAR. These give
    /// traffic aircraft a cruise path between the SID end and the STAR start, or between the
    /// supplied default coordinates.
    /// </summary>
    public void CreateTrafficRouteWaypoints(FlightPlan flightPlan, WorldCoordinate defaultClimb, WorldCoordinate defaultDescend, Airport desinationAirport)
    {
        // Guard against adding a second set. Any one of MID, TOC or TOD already in the route stops
        // the method; EXT is not part of this check.
        if(flightPlan.route.Waypoints.Exists(aWaypoint => aWaypoint.nameId == MIDPOINT_TRAFFIX_WAYPOINT_NAME || aWaypoint.nameId == TRAFFIX_CLIMB_WAYPOINT_NAME || aWaypoint.nameId == TRAFFIX_DESCEND_WAYPOINT_NAME))
        {
            return;
        }

        // Sentinel values that stay in place when the plan has no SID or STAR, which the Equals
        // tests below turn into the default coordinates.
        Waypoint sidFinal = Waypoint.invalidWaypoint;
        Waypoint starFirst = Waypoint.invalidWaypoint;

        if (flightPlan.planHasSid)
        {
            sidFinal = flightPlan.assignedSid.ReturnLastWaypointInProcedure();
        }

        if (flightPlan.planHasStar)
        {
            starFirst = flightPlan.assignedStar.Path.ReturnFirstWaypointInPath();
        }

        WorldCoordinate sidCoord = sidFinal.Equals(Waypoint.invalidWaypoint) ? defaultClimb : sidFinal.worldPos.worldCoord;
        WorldCoordinate starCoord = starFirst.Equals(Waypoint.invalidWaypoint) ? defaultDescend : starFirst.worldPos.worldCoord;

        // Bearing from the climb anchor toward the descent anchor. The climb bearing is its
        // reverse, for example 250 becomes (250 + 180) % 360 = 70.
        float directionToDescend = TransformUtilities.WorldCoordBearingBetween(sidCoord, starCoord);
        float naturalDirectionToClimb = (directionToDescend + 180.0f) % 360;

        // Distance in kilometres selects the projection length in metres: at least 500 km gives
        // 250000, 200 to 500 km gives 100000, and under 200 km gives 20000. Example: 350 km gives
        // 100000 m.
        double worldCordDistance = TransformUtilities.WorldCoordDistanceKilometers(sidCoord, starCoord);
        float clampedRangeMeters = 250000.0f;

        clampedRangeMeters = worldCordDistance < 500 ? 100000.0f : clampedRangeMeters;
        clampedRangeMeters = worldCordDistance < 200 ? 20000.0f : clampedRangeMeters;

        // TOC is projected from the SID end toward the STAR, and TOD from the STAR start back
        // toward the SID, so both points move inward by the same amount.
        WorldCoordinate defaultClimbCoord = TransformUtilities.WorldCoordProjectionByBearingMeters(sidCoord, directionToDescend, clampedRangeMeters);
        WorldCoordinate defaultDescendCoord = TransformUtilities.WorldCoordProjectionByBearingMeters(starCoord, naturalDirectionToClimb, clampedRangeMeters);

        // Without a SID, TOC sits exactly at defaultClimb instead of the projected point; TOD does
        // the same with defaultDescend when there is no STAR.
        WorldPosition trafficClimbPosition = flightPlan.planHasSid ? new WorldPosition(defaultClimbCoord, commonData.PlayerData) : new WorldPosition(defaultClimb, commonData.PlayerData);
        WorldPosition trafficDescendPosition = flightPlan.planHasStar ? new WorldPosition(defaultDescendCoord, commonData.PlayerData) : new WorldPosition(defaultDescend, commonData.PlayerData);
        // MID is the halfway interpolation between the chosen TOC and TOD coordinates.
        WorldPosition middlePosition = new WorldPosition(TransformUtilities.LerpWorldCoords(trafficClimbPosition.worldCoord, trafficDescendPosition.worldCoord, 0.5f), commonData.PlayerData);

        Waypoint climbWaypoint = new Waypoint(trafficClimbPosition, true);
        climbWaypoint.isInFlightPlan = true;
        climbWaypoint.isRoute = true;
        // Every synthetic waypoint is planned at the cruise level rounded with
        // RoundToNearestThousand.
        climbWaypoint.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
        climbWaypoint.SetName(TRAFFIX_CLIMB_WAYPOINT_NAME, "Top of Climb", commonData);
        climbWaypoint.isTrafficTrackingWaypoint = true;
        // Added after any existing route fixes, so the route ends TOC, MID, TOD and then EXT when
        // it exists.
        flightPlan.route.Waypoints.Add(climbWaypoint);

        Waypoint middleWaypoint = new Waypoint(middlePosition, true);
        middleWaypoint.isInFlightPlan = true;
        middleWaypoint.isRoute = true;
        middleWaypoint.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
        middleWaypoint.SetName(MIDPOINT_TRAFFIX_WAYPOINT_NAME, "Mid Traffic Cruise", commonData);
        middleWaypoint.isTrafficTrackingWaypoint = true;
        flightPlan.route.Waypoints.Add(middleWaypoint);

        Waypoint descendWaypoint = new Waypoint(trafficDescendPosition, true);
        descendWaypoint.isInFlightPlan = true;
        descendWaypoint.isRoute = true;
        descendWaypoint.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
        descendWaypoint.SetName(TRAFFIX_DESCEND_WAYPOINT_NAME, "Top of Descent", commonData);
        descendWaypoint.isTrafficTrackingWaypoint = true;
        flightPlan.route.Waypoints.Add(descendWaypoint);

        // With no STAR, EXT is placed 8046.7 metres from the destination airport, using
        // ReturnPositionOffsetFromPointByRadius with the destination and TOD positions.
        if (!flightPlan.planHasStar)
        {
            WorldPosition destinationPosition = new WorldPosition(desinationAirport.WorldCoord, commonData.PlayerData);
            Vector3 extendedPosition = TransformUtilities.ReturnPositionOffsetFromPointByRadius(destinationPosition.Position, trafficDescendPosition.Position, 8046.7f);

            Waypoint extendedWaypoint = new Waypoint(new WorldPosition(extendedPosition, commonData.PlayerData), true);
            extendedWaypoint.isInFlightPlan = true;
            extendedWaypoint.isRoute = true;
            extendedWaypoint.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
            extendedWaypoint.SetName(EXTENSION_TRAFFIX_WAYPOINT_NAME, "Extension for Traffic", commonData);
            extendedWaypoint.isTrafficTrackingWaypoint = true;
            flightPlan.route.Waypoints.Add(extendedWaypoint);
        }
        

        // Set even if the route was empty before, so later steps treat the synthetic waypoints as
        // a route segment.
        flightPlan.planHasRoute = true;
    }

    /// <summary>
    /// Moves the first TOD waypoint in the route to a newly computed descent point and resets its
    /// altitude to the rounded cruise level. Routes without a TOD are left unchanged.
    /// </summary>
    public void AdjustTODWaypointRouteWaypoints(FlightPlan flightPlan, WorldPosition calculatedTOD)
    {
        if (!flightPlan.route.Waypoints.Exists(aWaypoint => aWaypoint.nameId == TRAFFIX_DESCEND_WAYPOINT_NAME))
        {
            return;
        }
        int descendIndex = flightPlan.route.Waypoints.FindIndex(aWaypoint => aWaypoint.nameId == TRAFFIX_DESCEND_WAYPOINT_NAME);
        Waypoint descendWaypoint = flightPlan.route.Waypoints[descendIndex];
        descendWaypoint.worldPos = calculatedTOD;
        descendWaypoint.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
        flightPlan.route.Waypoints[descendIndex] = descendWaypoint;
    }

    /// <summary>
    /// Fills missing planned altitudes in the SID. A last fix at exactly 0 takes the altitude of
    /// the first fix of the next segment (route, then STAR, then approach, else cruise), and then
    /// each earlier fix at or below 0 copies the fix after it.
    /// </summary>
    public void FixZeroAltsInSIDS(FlightPlan flightPlan)
    {
        if (!flightPlan.planHasSid)
        {
            return;
        }

        Waypoint sidFinal = flightPlan.assignedSid.ReturnLastWaypointInProcedure();
        // Only an exact 0 triggers the fallback for the last fix, while the backward pass below
        // also replaces negative values.
        if (sidFinal.plannedAlt == 0)
        {
            if (flightPlan.planHasRoute)
            {
                sidFinal.plannedAlt = flightPlan.route.ReturnFirstWaypointInPath().plannedAlt;
                flightPlan.assignedSid.Path.Waypoints[flightPlan.assignedSid.Path.Waypoints.Count - 1] = sidFinal;
            }
            else if (flightPlan.planHasStar)
            {
                sidFinal.plannedAlt = flightPlan.assignedStar.ReturnFirstWaypointInProcedure().plannedAlt;
                flightPlan.assignedSid.Path.Waypoints[flightPlan.assignedSid.Path.Waypoints.Count - 1] = sidFinal;
            }
            else if (flightPlan.planHasApproach)
            {
                sidFinal.plannedAlt = flightPlan.assignedApproach.ReturnFirstWaypointInPath().plannedAlt;
                flightPlan.assignedSid.Path.Waypoints[flightPlan.assignedSid.Path.Waypoints.Count - 1] = sidFinal;
            }
            else
            {
                // No following segment exists, so the cruise level is used; it must parse as an
                // int.
                sidFinal.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet);
                flightPlan.assignedSid.Path.Waypoints[flightPlan.assignedSid.Path.Waypoints.Count - 1] = sidFinal;
            }
        }

        // Walks from the second-to-last fix toward the first, so a run of zeros takes the next
        // valid altitude. Example: [0, 0, 5000] becomes [5000, 5000, 5000].
        for (int i = flightPlan.assignedSid.Path.Waypoints.Count - 2; i >= 0; i--)
        {
            Waypoint checkPoint = flightPlan.assignedSid.Path.Waypoints[i];
            if (checkPoint.plannedAlt <= 0)
            {
                checkPoint.plannedAlt = flightPlan.assignedSid.Path.Waypoints[i + 1].plannedAlt;
                flightPlan.assignedSid.Path.Waypoints[i] = checkPoint;
            }
        }
    }

    /// <summary>
    /// Loads the next flight segment into the given path when the current waypoint belongs to a
    /// SID, route or STAR. The order is SID, route, STAR, approach, and a candidate segment is used
    /// only if it has at least two waypoints. Returns true after loading one, false otherwise.
    /// </summary>
    public bool AdvanceFlightPath(WaypointPath path, Aircraft aircraft, Airport destinationAirport, CommonData commonData)
    {
        Waypoint currentWaypoint = path.CurrentWaypoint;

        // From a SID the aircraft moves to the route, else the STAR, else the approach. A SID
        // waypoint that also carries the route flag falls through to the route checks if none of
        // these load.
        if (currentWaypoint.isSid)
        {
            if (aircraft.FlightPlan.planHasRoute && aircraft.FlightPlan.route.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.route.Waypoints);
                // ProgressAircraftPath advances aircraft.WaypointPath, not the path argument,
                // using the aircraft's current position and altitude.
                ProgressAircraftPath(aircraft, commonData);
                return true;
            }

            if (aircraft.FlightPlan.planHasStar && aircraft.FlightPlan.assignedStar.Path.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints);
                ProgressAircraftPath(aircraft, commonData);
                return true;
            }
            
            if (aircraft.FlightPlan.assignedApproach.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints);
                ProgressAircraftPath(aircraft, commonData);
                return true;
            }
        }

        if (currentWaypoint.isRoute)
        {
            if (aircraft.FlightPlan.planHasStar && aircraft.FlightPlan.assignedStar.Path.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints);
                ProgressAircraftPath(aircraft, commonData);
                return true;
            }

            if (aircraft.FlightPlan.assignedApproach.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints);
                ProgressAircraftPath(aircraft, commonData);
                return true;
            }
        }

        // The STAR-to-approach hand-off is the only case that adjusts flags after loading.
        if (currentWaypoint.isStar)
        {
            if (aircraft.FlightPlan.assignedApproach.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints);
                ProgressAircraftPath(aircraft, commonData);

                // For a non-procedure arrival that does not join the approach directly, every
                // waypoint now in path is cleared from the flight plan.
                if (!ReturnIsIls(aircraft, destinationAirport) && !aircraft.FlightPlan.lastInFpIsFirstInApproach)
                {
                    for (int i = 0; i < path.Waypoints.Count; i++)
                    {
                        Waypoint wpt = path.Waypoints[i];
                        wpt.isInFlightPlan = false;
                        path.Waypoints[i] = wpt;
                    }
                }

                return true;
            }
        }

        // Reached when the current waypoint is an approach or go-around fix, or when no later
        // segment has two waypoints.
        return false;
    }

    /// <summary>
    /// Returns true when the plan's last fix is also the approach's first. Otherwise it returns
    /// true only if the airport is not null and the aircraft's approach type there is Procedure. A
    /// null airport yields false unless that plan flag is set.
    /// </summary>
    public bool ReturnIsIls(Aircraft aircraft, Airport airport)
    {
        bool isRegularApproach = aircraft.FlightPlan.lastInFpIsFirstInApproach;
        if (!isRegularApproach)
        {
            isRegularApproach = airport != null ? aircraft.ReturnApproachType(airport) == Airport.ApproachType.Procedure : false;
        }
        return isRegularApproach;
    }

    /// <summary>
    /// Advances the aircraft's own waypoint path using its current position and altitude.
    /// </summary>
    private void ProgressAircraftPath(Aircraft aircraft, CommonData commonData)
    {
        aircraft.WaypointPath.ProgressPath(aircraft, aircraft.WorldPosition.Position, aircraft.AircraftData.Altitude, commonData.PlayerData);
    }

    /// <summary>
    /// For plans without a SID, builds three departure waypoints (the runway start, a terrain-aware
    /// vector past the runway end, and a point a quarter of the way toward the first planned fix)
    /// and puts them at the front of the route.
    /// </summary>
    public void TryBuildDepartureVectors(FlightPlan flightPlan, Airport departureAirport, CommonData commonData, bool extendedThreshold)
    {
        if (flightPlan.planHasSid)
        {
            return;
        }

        bool hasRoute = flightPlan.planHasRoute;
        bool hasStar = flightPlan.planHasStar;
        bool hasApproach = flightPlan.planHasApproach;

        Waypoint waypointToBuildVectorsFrom;
        // The target fix is the first waypoint of the route, else the STAR, else the approach;
        // with none of these the method logs and leaves the plan unchanged.
        if (hasRoute)
        {
            waypointToBuildVectorsFrom = flightPlan.route.ReturnFirstWaypointInPath();
        }
        else if(hasStar)
        {
            waypointToBuildVectorsFrom = flightPlan.assignedStar.ReturnFirstWaypointInProcedure();
        }
        else if(hasApproach)
        {
            waypointToBuildVectorsFrom = flightPlan.assignedApproach.ReturnFirstWaypointInPath();
        }
        else
        {
            EventLogger.Log("Failed to generate departure waypoints because no ROUTE/STAR/APPROACH can be found!");
            return;
        }
        
        List<Waypoint> departurePath = new List<Waypoint>();

        PlayerData playerData = commonData.PlayerData;

        string depRwyName = flightPlan.planDepartRunway;
        // The planned departure runway must be a key in runwaysById or the indexer throws
        // KeyNotFoundException.
        RunwayDetails departureRunwayDetails = departureAirport.runwaysById[depRwyName];

        Vector3 depRwyStart = departureRunwayDetails.ReturnStartPos(playerData, extendedThreshold);
        Vector3 depRwyEnd = departureRunwayDetails.ReturnEndPos(playerData);
        Vector3 depRwyStartToEndDir = departureRunwayDetails.ReturnRunwayDir(playerData);
        // The vector search starts 1.5 miles beyond the runway end along the take-off direction.
        Vector3 pastDepRwyEnd = depRwyEnd + (depRwyStartToEndDir * TransformUtilities.MilesToMeters(1.5f));

        int namingCounter = 0;
        WorldPosition rwyDepartWorldPosition = new WorldPosition(depRwyStart, commonData.PlayerData);
        Waypoint rwyDepartWaypoint = new Waypoint(rwyDepartWorldPosition, false);
        rwyDepartWaypoint.SetName("RunwayDepart", "RunwayDepart", commonData);
        rwyDepartWaypoint.isRunway = true;
        rwyDepartWaypoint.isDepartureVector = true;
        rwyDepartWaypoint.isRoute = true;
        rwyDepartWaypoint.excludeFromAITrafficSpline = true;
        // Terrain elevation is stored on every generated waypoint;
        // CheckFlightPlanForAnyTerrainCollisions compares planned altitudes against it.
        rwyDepartWaypoint.groundElevation = TerrainWrapper.GetElevation(rwyDepartWorldPosition.worldCoord);
        rwyDepartWaypoint.plannedAlt = departureAirport.elevationFeet;
        departurePath.Add(rwyDepartWaypoint);

        WorldPosition firstVectorWpt = FindBestDepartureVector(pastDepRwyEnd, depRwyStartToEndDir, waypointToBuildVectorsFrom, playerData);
        Waypoint firstVectorWaypoint = new Waypoint(firstVectorWpt, false);
        firstVectorWaypoint.SetVectorName("Departure", namingCounter += 1);
        firstVectorWaypoint.isDepartureVector = true;
        firstVectorWaypoint.isRoute = true;
        firstVectorWaypoint.groundElevation = TerrainWrapper.GetElevation(firstVectorWpt.worldCoord);
        // Climb profile: runway at field elevation, first vector 1500 feet above it (for example
        // 420 becomes 1920), second vector at the target fix's planned altitude.
        firstVectorWaypoint.plannedAlt = departureAirport.elevationFeet + 1500;
        departurePath.Add(firstVectorWaypoint);

        Vector3 targetWaypointPos = waypointToBuildVectorsFrom.worldPos.Position;
        Vector3 closestFirstVectorPos = firstVectorWpt.Position;
        // The second vector lies 25 percent of the way from the first vector to the target; with a
        // 20-mile gap it sits 5 miles from the first vector.
        Vector3 lastVectorPosition = Vector3.Lerp(closestFirstVectorPos, targetWaypointPos, 0.25f);

        WorldPosition secondVectorWpt = new WorldPosition(lastVectorPosition, commonData.PlayerData);
        Waypoint secondVectorWaypoint = new Waypoint(secondVectorWpt, false);
        secondVectorWaypoint.SetVectorName("Departure", namingCounter += 1);
        secondVectorWaypoint.isDepartureVector = true;
        secondVectorWaypoint.isRoute = true;
        secondVectorWaypoint.groundElevation = TerrainWrapper.GetElevation(secondVectorWpt.worldCoord);
        secondVectorWaypoint.plannedAlt = waypointToBuildVectorsFrom.plannedAlt;
        departurePath.Add(secondVectorWaypoint);

        flightPlan.planHasRoute = true;
        // Inserting at index 0 in reverse order leaves the route as runway, first vector, second
        // vector and then the original fixes.
        flightPlan.route.Waypoints.Insert(0, secondVectorWaypoint);
        flightPlan.route.Waypoints.Insert(0, firstVectorWaypoint);
        flightPlan.route.Waypoints.Insert(0, rwyDepartWaypoint);
    }

    /// <summary>
    /// Samples eight points along the runway direction and picks the one with the lowest terrain
    /// maximum on the line to the target. It uses that point only when some sample's line crosses
    /// terrain higher than the target fix's ground; otherwise it returns a fixed point 3.5 miles
    /// out.
    /// </summary>
    public static WorldPosition FindBestDepartureVector(Vector3 startPos, Vector3 dirFromRunway, Waypoint targetWaypoint, PlayerData playerData)
    {
        WorldCoordinate targetCoord = targetWaypoint.worldPos.worldCoord;
        float incrementRange = TransformUtilities.MilesToMeters(0.25f);
        int targetFixMaxElevation = TerrainWrapper.GetElevation(targetWaypoint.worldPos.worldCoord);
        int maxTerrainAlt = 0;
        bool wayPointHigherThanTarget = false;
        WorldCoordinate lowestPosition = WorldCoordinate.invalidCoord;
        for(int i = 1; i <= 8; i++)
        {
            // Sample i lies i × 0.25 miles from startPos, so the samples cover 0.25 to 2.0 miles.
            WorldCoordinate testPoint = TransformUtilities.InverseTransformCoord(startPos + (dirFromRunway * (incrementRange * i)), playerData);
            int testPointMaxAlt = TerrainWrapper.GetMaxElevationBetweenWorldCoords(testPoint, targetCoord);

            // The first sample always initialises the minimum; strict comparison keeps the
            // earliest sample on ties. Example: maxima [3200, 2900, 2900, 3100] choose the second
            // sample at 0.5 miles.
            if(i == 1 || maxTerrainAlt > testPointMaxAlt)
            {
                maxTerrainAlt = testPointMaxAlt;
                lowestPosition = testPoint;
            }

            // Set if any sample's line, not only the chosen one, rises above the target's ground
            // elevation.
            if(testPointMaxAlt > targetFixMaxElevation)
            {
                wayPointHigherThanTarget = true;
            }
        }

        if(!lowestPosition.Equals(WorldCoordinate.invalidCoord) && wayPointHigherThanTarget)
        {
            return new WorldPosition(lowestPosition, playerData);
        }
        else
        {
            return new WorldPosition(TransformUtilities.InverseTransformCoord(startPos + (dirFromRunway * TransformUtilities.MilesToMeters(3.5f)), playerData), playerData);
        }
    }

    /// <summary>
    /// Marks every approach waypoint from the first IF to the end as a final-approach waypoint, and
    /// as localizer-aligned exactly when the destination runway has an ILS. Approaches without an
    /// IF are untouched.
    /// </summary>
    public void AssignLocalizerAlignedWaypoints(FlightPlan plan, Airport targetAirport)
    {
        int ifWptIndex = -1;

        for (int i = 0; i < plan.assignedApproach.Waypoints.Count; i++)
        {
            Waypoint wpt = plan.assignedApproach.Waypoints[i];
            if (wpt.isIF)
            {
                ifWptIndex = i;
                break;
            }
        }

        if (ifWptIndex == -1)
        {
            return;
        }

        string targetRwy = plan.planDestRunway;
        // planDestRunway must exist in runwaysById or this throws KeyNotFoundException.
        bool hasIls = targetAirport.runwaysById[targetRwy].hasIls;

        // Starts at the IF itself, so the IF is also marked final.
        for (int i = ifWptIndex; i < plan.assignedApproach.Waypoints.Count; i++)
        {
            Waypoint wpt = plan.assignedApproach.Waypoints[i];
            wpt.isAlignedToLocalizer = hasIls;
            wpt.isFinal = true;
            plan.assignedApproach.Waypoints[i] = wpt;
        }
    }

    /// <summary>
    /// Sets isPastIfOrIaf on every waypoint after the first IF or IAF, first within the STAR and
    /// then within the approach. IF and IAF waypoints themselves are not marked, and existing true
    /// flags are never cleared.
    /// </summary>
    public void AssignWaypointsPastIfOrIaf(FlightPlan plan)
    {
        bool hasHitIfOrIaf = false;
        if (plan.planHasStar)
        {
            for (int i = 0; i < plan.assignedStar.Path.Waypoints.Count; i++)
            {
                Waypoint wpt = plan.assignedStar.Path.Waypoints[i];
                if (wpt.isIF || wpt.isIAF)
                {
                    hasHitIfOrIaf = true;
                }
                else
                {
                    if (hasHitIfOrIaf)
                    {
                        wpt.isPastIfOrIaf = true;
                        plan.assignedStar.Path.Waypoints[i] = wpt;
                    }
                }
            }
        }

        // Reset so that an IF or IAF in the STAR does not mark the approach's leading waypoints.
        hasHitIfOrIaf = false;
        for (int i = 0; i < plan.assignedApproach.Waypoints.Count; i++)
        {
            Waypoint wpt = plan.assignedApproach.Waypoints[i];
            if (wpt.isIF || wpt.isIAF)
            {
                hasHitIfOrIaf = true;
            }
            else
            {
                if (hasHitIfOrIaf)
                {
                    wpt.isPastIfOrIaf = true;
                    plan.assignedApproach.Waypoints[i] = wpt;
                }
            }
        }
    }

    /// <summary>
    /// Returns true as soon as any segment has a waypoint whose positive planned altitude is below
    /// its stored ground elevation. Zero or negative planned altitudes are skipped in the
    /// comparison.
    /// </summary>
    public bool CheckFlightPlanForAnyTerrainCollisions(FlightPlan plan)
    {
        if(plan.planHasRoute)
        {
            if (plan.route.Waypoints.Exists(aWaypoint => aWaypoint.plannedAlt > 0 && aWaypoint.plannedAlt < aWaypoint.groundElevation))
            {
                return true;
            }
        }
        if(plan.planHasSid)
        {
            if (plan.assignedSid.Path.Waypoints.Exists(aWaypoint => aWaypoint.plannedAlt > 0 && aWaypoint.plannedAlt < aWaypoint.groundElevation))
            {
                return true;
            }
        }
        if(plan.planHasStar)
        {
            if (plan.assignedStar.Path.Waypoints.Exists(aWaypoint => aWaypoint.plannedAlt > 0 && aWaypoint.plannedAlt < aWaypoint.groundElevation))
            {
                return true;
            }
        }
        // The approach is checked whenever it has waypoints even if planHasApproach is false. Its
        // runway waypoints are skipped because they are planned at field elevation.
        if (plan.planHasApproach || plan.assignedApproach.Waypoints.Count > 0)
        {
            if (plan.assignedApproach.Waypoints.Exists(aWaypoint => !aWaypoint.isRunway && aWaypoint.plannedAlt > 0 && aWaypoint.plannedAlt < aWaypoint.groundElevation))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the missed-approach path. Three fixed points (A, B, C) follow the runway centreline
    /// and then turn to one side. A vector path then leads back to the approach IF or runway
    /// threshold, the approach is appended from its IF in procedure mode, and planned altitudes are
    /// computed.
    /// </summary>
    public void GenerateGoAroundPath(FlightPlan plan, Airport arrivalAirport, bool extendedThreshold)
    {
        string runwayHeading = plan.planDestRunway;
        RunwayDetails arrivalRunway = arrivalAirport.runwaysById[runwayHeading];
        Vector3 runwayEndPos = arrivalRunway.ReturnEndPos(commonData.PlayerData);
        Vector3 runwayStartToEndDir = arrivalRunway.ReturnRunwayDir(commonData.PlayerData);
        // A is 1 mile past the runway end; B is a further 5 miles along the same direction.
        runwayEndPos += runwayStartToEndDir * TransformUtilities.MilesToMeters(1.0f);

        WorldCoordinate goAroundPointALatLong = TransformUtilities.InverseTransformCoord(runwayEndPos, commonData.PlayerData);
        WorldCoordinate goAroundPointBLatLong = TransformUtilities.InverseTransformCoord(runwayEndPos + (runwayStartToEndDir * TransformUtilities.MilesToMeters(5.0f)), commonData.PlayerData);

        int goAroundAlt = 0;

        // Leg lengths handed to the vector-path callback; the IF branch below sets the final leg
        // to 0.
        int finalLegDistance = 8;
        int milesForWaypointBBase = 6;
        int milesForWaypointCBase = 6;

        WorldPosition waypointWorldPosA = new WorldPosition(new WorldCoordinate(goAroundPointALatLong.latitude, goAroundPointALatLong.longitude), commonData.PlayerData);
        Waypoint waypointA = new Waypoint(waypointWorldPosA, true);
        waypointA.isGoAround = true;
        
        WorldPosition waypointWorldPosB = new WorldPosition(new WorldCoordinate(goAroundPointBLatLong.latitude, goAroundPointBLatLong.longitude), commonData.PlayerData);
        Waypoint waypointB = new Waypoint(waypointWorldPosB, true);
        waypointB.isGoAround = true;

        float waypointCAdjust = 0.0f;
        // Any "R" in the runway name sends C to the right of the climb-out direction; every other
        // name sends it left. Example: "27R" turns right, "09L" and "27C" turn left.
        if(plan.planDestRunway.Contains("R"))
        {
            waypointCAdjust = 1;
        }
        else
        {
            waypointCAdjust = -1;
        }

        Vector3 waypointDir = (waypointB.worldPos.Position - waypointA.worldPos.Position).normalized;
        // Vector3.Cross(up, forward) points right in Unity's axes, so the ±1 factor picks the side
        // and C lies 6 miles sideways from B.
        Vector3 waypointCDir = Vector3.Cross(Vector3.up, waypointDir) * waypointCAdjust;

        WorldPosition waypointWorldPosC = new WorldPosition(TransformUtilities.InverseTransformCoord(waypointB.worldPos.Position + (waypointCDir * TransformUtilities.MilesToMeters(milesForWaypointCBase)), commonData.PlayerData), commonData.PlayerData);
        Waypoint waypointC = new Waypoint(waypointWorldPosC, true);
        waypointC.isGoAround = true;
        
        WorldCoordinate lastWptInFpLatLong = waypointA.worldPos.worldCoord;
        
        // Ends at the index of the first procedure IF; if none exists the index finishes at the
        // last approach waypoint and foundIfOrIaf stays false.
        int LastAltRestrictionIndex = -1;
        bool foundIfOrIaf = false;
        foreach (Waypoint wpt in plan.assignedApproach.Waypoints)
        {
            LastAltRestrictionIndex += 1;
            if (wpt.isProcedure && wpt.isIF)
            {
                foundIfOrIaf = true;
                break;
            }
        }

        // Highest terrain within radius 7 of A, in the units TerrainWrapper uses, in feet.
        int maxTerrainHitFeet = TerrainWrapper.GetMaxElevationInRadius(lastWptInFpLatLong, 7);
        EventLogger.Log($"Here is the highest point found: {maxTerrainHitFeet}");

        // The area counts as clear when that terrain is under 4000 feet, or when the plan has no
        // go-around waypoints yet.
        bool isAreaClearForStuff = maxTerrainHitFeet < 4000 || plan.goAround.Waypoints.Count < 1;
        plan.isGoAroundPathClear = isAreaClearForStuff;
        // A clear area with an IF starts at the approach's highest planned altitude; otherwise the
        // start is terrain plus 4000 feet rounded to the hundred, for example 4600 becomes 8600.
        int startingAlt = isAreaClearForStuff && foundIfOrIaf ? plan.assignedApproach.ReturnHighestPlannedAltInPath(0, true) : (maxTerrainHitFeet + 4000).RoundToNearestHundred();
 
        // An existing go-around path with two or more waypoints is kept when the area is not
        // clear; otherwise it is replaced by A, B and C.
        if (isAreaClearForStuff || plan.goAround.Waypoints.Count < 2)
        {
            waypointA.plannedAlt = startingAlt;
            waypointA.isInFlightPlan = true;
            waypointA.SetName("Go Around 1", string.Empty, commonData);
            
            waypointB.plannedAlt = startingAlt;
            waypointB.isInFlightPlan = true;
            waypointB.SetName("Go Around 2", string.Empty, commonData);
            
            waypointC.plannedAlt = startingAlt;
            // C stays out of the displayed flight plan while A and B are in it.
            waypointC.isInFlightPlan = false;
            waypointC.SetName("Go Around 3", string.Empty, commonData);

            plan.goAround.PopulatePath(new List<Waypoint>() { waypointA, waypointB, waypointC });
        }

        Vector3 destinationPos;
        Vector3 endDirection;
        int endHeading;

        // Needs an IF and at least one waypoint after it, so the next position exists for the
        // direction.
        if (foundIfOrIaf && LastAltRestrictionIndex + 1 < plan.assignedApproach.Waypoints.Count)
        {
            Waypoint lastRestriction = plan.assignedApproach.Waypoints[LastAltRestrictionIndex];
            Vector3 lastRestrictionPos = lastRestriction.worldPos.Position;
            Vector3 nextWptForRestrictionPos = plan.assignedApproach.Waypoints[LastAltRestrictionIndex + 1].worldPos.Position;

            // Points from the waypoint after the IF back to the IF, and the resulting heading is
            // handed to the vector builder as the end heading.
            endDirection = (lastRestrictionPos - nextWptForRestrictionPos).normalized;
            destinationPos = lastRestrictionPos;

            endHeading = (int)PositionUtilities.ReturnHeadingFromVector(endDirection.normalized, 0);
            finalLegDistance = 0;
            milesForWaypointBBase = 6;
            goAroundAlt = lastRestriction.plannedAlt;
        }
        else
        {
            // Without a usable IF the path ends at the runway start, heading opposite the runway
            // direction, at the runway's FAF altitude with the final leg distance left at 8.
            string runwayHeadingName = plan.planDestRunway;
            destinationPos = arrivalAirport.runwaysById[runwayHeadingName].ReturnStartPos(commonData.PlayerData, extendedThreshold);
            endHeading = (int)PositionUtilities.ReturnHeadingFromVector(-runwayStartToEndDir, 0);

            goAroundAlt = arrivalRunway.fafAltitude;
        }

        // The vector path starts from the last go-around waypoint, so the go-around list must not
        // be empty here.
        Vector3 lastWaypointPos = plan.goAround.Waypoints[plan.goAround.Waypoints.Count - 1].worldPos.Position;
        List<Waypoint> destPath = commonData.OnReturnVectorPath.Invoke("GoAround", lastWaypointPos, destinationPos, endHeading, finalLegDistance, milesForWaypointBBase, milesForWaypointCBase, false, false);
        for(int i = 0; i < destPath.Count; i++)
        {
            Waypoint wpt = destPath[i];
            wpt.isGoAround = true;
            destPath[i] = wpt;
        }
        // The returned vectors are reversed before merging with the fixed go-around points.
        destPath.Reverse();

        // Removes every vector waypoint within 1 mile of any existing go-around waypoint,
        // iterating backwards so RemoveAt does not skip elements.
        for(int i = 0; i < plan.goAround.Waypoints.Count; i++)
        {
            for(int j = destPath.Count - 1; j >= 0; j--)
            {
                Waypoint checkFromPath = plan.goAround.Waypoints[i];

                if(TransformUtilities.WorldCoordDistanceMilesFloat(destPath[j].worldPos.worldCoord, checkFromPath.worldPos.worldCoord) <= 1.0f)
                {
                    destPath.RemoveAt(j);
                }
            }
        }

        plan.goAround.AddWaypointsToPath(destPath);

        // Visual mode comes from the forced flag or the airport's approach type, and is cancelled
        // when the plan joins the approach at its first fix.
        bool isInVisualApproachMode = (plan.forceVisualArrival ? Airport.ApproachType.Visual : arrivalAirport.approachType) == Airport.ApproachType.Visual && !plan.lastInFpIsFirstInApproach;

        if (plan.planHasApproach && !isInVisualApproachMode)
        {
            // Altitudes are computed before the approach fixes are appended, so the appended
            // procedure waypoints keep their own planned altitudes.
            plan.goAround.CalculateAltitudesOnPath(goAroundAlt, startingAlt, goAroundAlt, true);
            // The last go-around waypoint is dropped so the appended approach takes its place as
            // the path's end.
            plan.goAround.Waypoints.RemoveAt(plan.goAround.Waypoints.Count - 1);

            bool add = false;
            // add turns on at the first procedure IF and stays on, so the IF and every later
            // procedure waypoint are copied in as go-around fixes.
            foreach (Waypoint wpt in plan.assignedApproach.Waypoints)
            {
                if (wpt.isProcedure)
                {
                    if (wpt.isIF)
                    {
                        add = true;
                    }

                    if (add)
                    {
                        Waypoint goAroundWaypoint = wpt;
                        goAroundWaypoint.isGoAround = true;
                        plan.goAround.AddWaypointToPath(goAroundWaypoint, true);
                    }
                }
            }
        }
        else
        {
            plan.goAround.CalculateAltitudesOnPath(goAroundAlt, startingAlt, goAroundAlt, true);
        }
    }

    /// <summary>
    /// Makes sure the plan's last fix connects forward into the approach, replacing
    /// assignedApproach with a built connection. Before that, it trims up to five trailing STAR or
    /// route fixes whose final leg would force the connection to double back. Returns false if any
    /// exception is thrown.
    /// </summary>
    public bool ConnectDestAirportToLastFixInRoute(Aircraft aircraft, Airport destAirport, FlightPlan flightPlan, bool useAircaftAltforMax = false)
    {
        try
        {
            // A plan whose last fix is already the approach's first needs no connection.
            if (flightPlan.lastInFpIsFirstInApproach)
            {
                return true;
            }

            if (flightPlan.planHasStar && flightPlan.planHasApproach)
            {
                int safetyTries = 0;
                // Each pass builds a trial connection without storing it, so assignedApproach is
                // unchanged until the loop ends.
                while (flightPlan.assignedStar.Path.Waypoints.Count > 1)
                {
                    int count = flightPlan.assignedStar.Path.Waypoints.Count;
                    if (count < 2) break;
                    Waypoint last = flightPlan.assignedStar.Path.Waypoints[count - 1];
                    Waypoint prev = flightPlan.assignedStar.Path.Waypoints[count - 2];
                    Vector3 starFinalDir = (last.worldPos.Position - prev.worldPos.Position).normalized;

                    WaypointPath testPath = ReturnVectorsToApproachFromStar(aircraft, destAirport, flightPlan, useAircaftAltforMax);
                    if (testPath.Waypoints.Count <= 1) break;
                    Waypoint connectFirst = testPath.Waypoints[0];
                    Vector3 connectSecDir = (testPath.Waypoints[1].worldPos.Position - connectFirst.worldPos.Position).normalized;

                    // A positive dot product means the connection's first leg continues roughly
                    // the same way as the STAR's final leg. Example: final leg east and connection
                    // west gives a negative dot, so the last STAR fix is removed and the test
                    // repeats.
                    if (Vector3.Dot(starFinalDir, connectSecDir) > 0.0f)
                    {
                        break;
                    }

                    flightPlan.assignedStar.Path.Waypoints.Remove(last);

                    // At most five fixes are removed per call.
                    safetyTries++;
                    if (safetyTries >= 5)
                    {
                        break;
                    }
                }
            }
            else if (!flightPlan.planHasStar && flightPlan.planHasApproach && flightPlan.planHasRoute)
            {
                int safetyTries = 0;
                // Same trimming for the route when the plan has no STAR.
                while (flightPlan.route.Waypoints.Count > 1)
                {
                    int count = flightPlan.route.Waypoints.Count;
                    if (count < 2) break;
                    Waypoint last = flightPlan.route.Waypoints[count - 1];
                    Waypoint prev = flightPlan.route.Waypoints[count - 2];
                    Vector3 starFinalDir = (last.worldPos.Position - prev.worldPos.Position).normalized;

                    WaypointPath testPath = ReturnVectorsFromApproachToRoute(aircraft, destAirport, flightPlan, useAircaftAltforMax);
                    if (testPath.Waypoints.Count <= 1) break;
                    Waypoint connectFirst = testPath.Waypoints[0];
                    Vector3 connectSecDir = (testPath.Waypoints[1].worldPos.Position - connectFirst.worldPos.Position).normalized;

                    if (Vector3.Dot(starFinalDir, connectSecDir) > 0.0f)
                    {
                        break;
                    }

                    flightPlan.route.Waypoints.Remove(last);

                    safetyTries++;
                    if (safetyTries >= 5)
                    {
                        break;
                    }
                }
            }
            

            // The builder follows the last segment present: STAR, else route, else SID. Plans with
            // none of these, or with no approach, are connected from the runway back to whatever
            // segment exists.
            if (flightPlan.planHasApproach && flightPlan.planHasStar)
            {
                flightPlan.assignedApproach = ReturnVectorsToApproachFromStar(aircraft, destAirport, flightPlan, useAircaftAltforMax);
            }
            else if (flightPlan.planHasApproach && !flightPlan.planHasStar && flightPlan.planHasRoute)
            {
                flightPlan.assignedApproach = ReturnVectorsFromApproachToRoute(aircraft, destAirport, flightPlan, useAircaftAltforMax);
            }
            else if (flightPlan.planHasApproach && !flightPlan.planHasStar && !flightPlan.planHasRoute && flightPlan.planHasSid)
            {
                flightPlan.assignedApproach = ReturnVectorsToApproachFromSid(aircraft, destAirport, flightPlan, useAircaftAltforMax);
            }
            else
            {
                flightPlan.assignedApproach = ReturnVectorsFromRunwayToStarRouteSid(aircraft, destAirport, flightPlan, useAircaftAltforMax);
            }


            return true;
        }
        catch
        {
            return false;
        }
    }


    /// <summary>
    /// Removes waypoints that sit on or near the departure or destination airports, then recomputes
    /// every segment's presence flag from its waypoint count.
    /// </summary>
    public void PruneErroneousWaypoints(FlightPlan plan, CommonData commonData)
    {
        // A one-fix route that is just the STAR's entry fix is dropped entirely.
        if (plan.planHasRoute && plan.planHasStar && plan.route.Waypoints.Count == 1)
        {
            if(plan.route.Waypoints[0].nameId == plan.assignedStar.ReturnFirstWaypointInProcedure().nameId)
            {
                plan.route.ClearPath();
                plan.planHasRoute = false;
            }
        }

        // Route fixes are pruned within 8 miles of either airport, SID end fixes within 5 miles,
        // and trailing STAR fixes within 5 miles of the destination.
        PruneRouteWaypointsOnAirports(plan, plan.planDepartureIcao, commonData, 8.0f);
        PruneRouteWaypointsOnAirports(plan, plan.planDestinationIcao, commonData, 8.0f);
        PruneSidWaypointsOnAirports(plan, plan.planDepartureIcao, commonData, 5.0f);
        PruneSidWaypointsOnAirports(plan, plan.planDestinationIcao, commonData, 5.0f);
        PruneStarWaypointsOnAirports(plan, plan.planDestinationIcao, commonData, 5.0f);

        // Recomputed here so a segment emptied by pruning is no longer reported as present.
        plan.planHasRoute = plan.route.Waypoints.Count > 0;
        plan.planHasSid = plan.assignedSid.Path.Waypoints.Count > 0;
        plan.planHasStar = plan.assignedStar.Path.Waypoints.Count > 0;
        plan.planHasApproach = plan.assignedApproach.Waypoints.Count > 0;
    }

    /// <summary>
    /// Removes fixes from the end of the STAR while they are within pruneRange miles of the airport
    /// and stops at the first one that is not. Example: distances [30, 12, 4, 2] with range 5
    /// remove the last two.
    /// </summary>
    private static void PruneStarWaypointsOnAirports(FlightPlan plan, string airportIcao, CommonData commonData, float pruneRange = 2.0f)
    {
        if(plan.planHasStar && commonData.AirportData.AirportsByIcao.ContainsKey(airportIcao))
        {
            Airport airport = commonData.AirportData.AirportsByIcao[airportIcao];
            for (int i = plan.assignedStar.Path.Waypoints.Count - 1; i >= 0; i--)
            {
                Waypoint checkWaypoint = plan.assignedStar.Path.Waypoints[i];
                if (TransformUtilities.WorldCoordDistanceMiles(checkWaypoint.worldPos.worldCoord, airport.WorldCoord) < pruneRange)
                {
                    plan.assignedStar.Path.Waypoints.Remove(checkWaypoint);
                }
                else
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Only the SID's first and last fixes, matched by instanceId, are candidates; middle fixes are
    /// never pruned here.
    /// </summary>
    private static void PruneSidWaypointsOnAirports(FlightPlan plan, string airportIcao, CommonData commonData, float pruneRange = 2.0f)
    {
        if (plan.planHasSid && commonData.AirportData.AirportsByIcao.ContainsKey(airportIcao))
        {
            Airport airport = commonData.AirportData.AirportsByIcao[airportIcao];
            Waypoint firstSidWaypoint = plan.assignedSid.ReturnFirstWaypointInProcedure();
            Waypoint lastSidWaypoint = plan.assignedSid.ReturnLastWaypointInProcedure();

            // Removals are collected first because changing a List while a foreach enumerates it
            // throws InvalidOperationException.
            List<Waypoint> remove = new List<Waypoint>();
            foreach (Waypoint checkWaypoint in plan.assignedSid.Path.Waypoints)
            {
                if (checkWaypoint.instanceId == firstSidWaypoint.instanceId || checkWaypoint.instanceId == lastSidWaypoint.instanceId)
                {
                    if (TransformUtilities.WorldCoordDistanceMiles(checkWaypoint.worldPos.worldCoord, airport.WorldCoord) < pruneRange)
                    {
                        remove.Add(checkWaypoint);
                    }
                }
            }

            if (remove.Count > 0)
            {
                foreach (Waypoint wpt in remove)
                {
                    plan.assignedSid.Path.Waypoints.Remove(wpt);
                }
            }
        }
    }

    /// <summary>
    /// Any route fix within pruneRange miles of the airport is removed, wherever it lies in the
    /// route.
    /// </summary>
    private static void PruneRouteWaypointsOnAirports(FlightPlan plan, string airportIcao, CommonData commonData, float pruneRange)
    {
        if (plan.planHasRoute && commonData.AirportData.AirportsByIcao.ContainsKey(airportIcao))
        {
            Airport airport = commonData.AirportData.AirportsByIcao[airportIcao];

            List<Waypoint> remove = new List<Waypoint>();
            foreach (Waypoint checkWaypoint in plan.route.Waypoints)
            {
                if (TransformUtilities.WorldCoordDistanceMiles(checkWaypoint.worldPos.worldCoord, airport.WorldCoord) < pruneRange)
                {
                    remove.Add(checkWaypoint);
                }
            }

            if(remove.Count > 0)
            {
                foreach(Waypoint wpt in remove)
                {
                    plan.route.Waypoints.Remove(wpt);
                }
            }
        }
    }

    /// <summary>
    /// Builds the connection from the route's last fix into the approach when there is no STAR. If
    /// the approach already starts at that fix, the approach is returned unchanged.
    /// </summary>
    public WaypointPath ReturnVectorsFromApproachToRoute(Aircraft aircraft, Airport airport, FlightPlan flightPlan, bool useAircaftAltforMax)
    {
        WaypointPath vectorPath = new WaypointPath();

        Waypoint testStartWaypoint = flightPlan.assignedApproach.Waypoints[0];
        // Matching by nameId means no vectors are needed, and a copy of the approach waypoints is
        // returned.
        if(testStartWaypoint.nameId == flightPlan.route.ReturnLastWaypointInPath().nameId)
        {
            vectorPath.PopulatePath(flightPlan.assignedApproach.Waypoints);
            return vectorPath;
        }

        Vector3 startPos = testStartWaypoint.worldPos.Position;

        Vector3 endPos;

        // The inbound reference is the approach's second fix, or the runway start when the
        // approach has at most one waypoint.
        if(!flightPlan.planHasApproach || flightPlan.assignedApproach.Waypoints.Count <= 1)
        {
            string rwy = flightPlan.planDestRunway;
            endPos = airport.runwaysById[rwy].ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
        }
        else
        {
            endPos = flightPlan.assignedApproach.Waypoints[1].worldPos.Position;
        }

        // Heading of the vector from the reference point back to the approach's first fix.
        int bearing = (int)PositionUtilities.ReturnHeadingFromVector((startPos - endPos).normalized);

        Waypoint routeFinal = flightPlan.route.ReturnLastWaypointInPath();
        Vector3 routeFinalPos = routeFinal.worldPos.Position;
        Vector3 approachFirstPos = flightPlan.assignedApproach.ReturnFirstWaypointInPath().worldPos.Position;


        int startAlt = testStartWaypoint.plannedAlt;
        // The upper altitude is the route's lowest planned altitude unless the caller asks for the
        // aircraft's current altitude.
        int maxAlt = flightPlan.route.ReturnLowestPlannedAltInPath();
        if (useAircaftAltforMax)
        {
            maxAlt = (int)aircraft.AircraftData.Altitude;
        }



        // Distance in miles between the route end and the approach start decides between the
        // direct join and full vectors inside BuildApproach.
        float dist = TransformUtilities.WorldCoordDistanceMilesFloat(routeFinal.worldPos.worldCoord, testStartWaypoint.worldPos.worldCoord);
        BuildApproach(flightPlan, airport, aircraft, startAlt, maxAlt, routeFinal, routeFinalPos, approachFirstPos, dist, bearing, ref vectorPath);

        return vectorPath;
    }

    /// <summary>
    /// Builds vectors from the last fix of the STAR, route or SID (in that order) to the
    /// destination runway, for plans without a usable approach connection. The final waypoint is
    /// flagged as runway.
    /// </summary>
    public WaypointPath ReturnVectorsFromRunwayToStarRouteSid(Aircraft aircraft, Airport airport, FlightPlan flightPlan, bool useAircaftAltforMax)
    {
        WaypointPath vectorPath = new WaypointPath();

        Vector3 startPos;
        Waypoint sidRouteStarFinal;

        int startAlt = airport.elevationFeet;
        int maxAlt = airport.elevationFeet;

        if (flightPlan.planHasStar && flightPlan.assignedStar.Path.Waypoints.Count > 0)
        {
            sidRouteStarFinal = flightPlan.assignedStar.ReturnLastWaypointInProcedure();
            // Only the STAR case lowers the ceiling to the STAR's lowest planned altitude; route
            // and SID cases keep field elevation unless the aircraft altitude flag is set.
            maxAlt = flightPlan.assignedStar.ReturnLowestPlannedAlt();
        }
        else if (flightPlan.planHasRoute)
        {
            sidRouteStarFinal = flightPlan.route.ReturnLastWaypointInPath();
        }
        else
        {
            sidRouteStarFinal = flightPlan.assignedSid.ReturnLastWaypointInProcedure();
        }

        if (useAircaftAltforMax)
        {
            maxAlt = (int)aircraft.AircraftData.Altitude;
        }

        startPos = sidRouteStarFinal.worldPos.Position;

        string rwyHeadingName = flightPlan.planDestRunway;
        RunwayDetails arrivalRunwayDetails = airport.runwaysById[rwyHeadingName];
        Vector3 endPos = arrivalRunwayDetails.ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);

        int bearing = (int)PositionUtilities.ReturnHeadingFromVector(arrivalRunwayDetails.ReturnRunwayDir(commonData.PlayerData));

        // Passing int.MaxValue as the distance makes BuildApproach always take the full-vector
        // branch.
        BuildApproach(flightPlan, airport, aircraft, startAlt, maxAlt, sidRouteStarFinal, startPos, endPos, int.MaxValue, bearing, ref vectorPath);

        // The vector path must contain at least one waypoint here, or the index is -1 and the
        // access throws.
        Waypoint lastPath = vectorPath.Waypoints[vectorPath.Waypoints.Count - 1];
        lastPath.isRunway = true;
        vectorPath.Waypoints[vectorPath.Waypoints.Count - 1] = lastPath;

        return vectorPath;
    }

    /// <summary>
    /// Builds vectors from the aircraft's current position and altitude straight to the destination
    /// runway start, marking the last waypoint as runway.
    /// </summary>
    public WaypointPath ReturnVectorsFromRunwayToAircraft(Aircraft aircraft, Airport airport, FlightPlan flightPlan)
    {
        WaypointPath vectorPath = new WaypointPath();

        Vector3 startPos;

        int startAlt = airport.elevationFeet;
        int maxAlt = airport.elevationFeet;

        maxAlt = (int)aircraft.AircraftData.Altitude;

        startPos = aircraft.WorldPosition.Position;

        string rwyHeadingName = flightPlan.planDestRunway;
        RunwayDetails arrivalRunwayDetails = airport.runwaysById[rwyHeadingName];
        Vector3 endPos = arrivalRunwayDetails.ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);

        int bearing = (int)PositionUtilities.ReturnHeadingFromVector(arrivalRunwayDetails.ReturnRunwayDir(commonData.PlayerData));

        // The aircraft's current waypoint serves as the anchor fix, and int.MaxValue again forces
        // full vectors.
        BuildApproach(flightPlan, airport, aircraft, startAlt, maxAlt, aircraft.WaypointPath.CurrentWaypoint, startPos, endPos, int.MaxValue, bearing, ref vectorPath);

        Waypoint lastPath = vectorPath.Waypoints[vectorPath.Waypoints.Count - 1];
        lastPath.isRunway = true;
        vectorPath.Waypoints[vectorPath.Waypoints.Count - 1] = lastPath;

        return vectorPath;
    }

    /// <summary>
    /// Builds the connection from the STAR's last fix into the approach, with the STAR's lowest
    /// planned altitude as the ceiling.
    /// </summary>
    public WaypointPath ReturnVectorsToApproachFromStar(Aircraft aircraft, Airport airport, FlightPlan flightPlan, bool useAircaftAltforMax)
    {
        WaypointPath vectorPath = new WaypointPath();

        Waypoint firstWaypoint = flightPlan.assignedApproach.Waypoints[0];
        Vector3 startPos = firstWaypoint.worldPos.Position;
        Vector3 endPos;

        if (!flightPlan.planHasApproach || flightPlan.assignedApproach.Waypoints.Count <= 1)
        {
            string rwy = flightPlan.planDestRunway;
            endPos = airport.runwaysById[rwy].ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
        }
        else
        {
            endPos = flightPlan.assignedApproach.Waypoints[1].worldPos.Position;
        }
        
        int bearing = (int)PositionUtilities.ReturnHeadingFromVector((startPos - endPos).normalized);

        Waypoint starFinal = flightPlan.assignedStar.ReturnLastWaypointInProcedure();
        Waypoint approachFirst = flightPlan.assignedApproach.ReturnFirstWaypointInPath();
        float dist = TransformUtilities.WorldCoordDistanceMilesFloat(starFinal.worldPos.worldCoord, approachFirst.worldPos.worldCoord);

        Vector3 starFinalPos = flightPlan.assignedStar.ReturnLastWaypointInProcedure().worldPos.Position;
        Vector3 approachFirstPos = flightPlan.assignedApproach.ReturnFirstWaypointInPath().worldPos.Position;

        int startAlt = firstWaypoint.plannedAlt;
        int maxAlt = flightPlan.assignedStar.ReturnLowestPlannedAlt();
        if (useAircaftAltforMax)
        {
            maxAlt = (int)aircraft.AircraftData.Altitude;
        }

        // A non-positive ceiling falls back to the rounded cruise level, which must parse as an
        // int.
        if (maxAlt <= 0)
        {
            maxAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
        }
        BuildApproach(flightPlan, airport, aircraft, startAlt, maxAlt, starFinal, starFinalPos, approachFirstPos, dist, bearing, ref vectorPath);

        return vectorPath;
    }

    /// <summary>
    /// Builds the connection from the SID's last fix into the approach, with the SID's highest
    /// planned altitude as the ceiling.
    /// </summary>
    public WaypointPath ReturnVectorsToApproachFromSid(Aircraft aircraft, Airport airport, FlightPlan flightPlan, bool useAircaftAltforMax)
    {
        WaypointPath vectorPath = new WaypointPath();

        Waypoint firstWaypoint = flightPlan.assignedApproach.Waypoints[0];
        Vector3 startPos = firstWaypoint.worldPos.Position;
        Vector3 endPos;

        if (!flightPlan.planHasApproach || flightPlan.assignedApproach.Waypoints.Count <= 1)
        {
            string rwy = flightPlan.planDestRunway;
            endPos = airport.runwaysById[rwy].ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
        }
        else
        {
            endPos = flightPlan.assignedApproach.Waypoints[1].worldPos.Position;
        }

        int bearing = (int)PositionUtilities.ReturnHeadingFromVector((startPos - endPos).normalized);

        Waypoint sidFinal = flightPlan.assignedSid.ReturnLastWaypointInProcedure();
        Waypoint approachFirst = flightPlan.assignedApproach.ReturnFirstWaypointInPath();
        float dist = TransformUtilities.WorldCoordDistanceMilesFloat(sidFinal.worldPos.worldCoord, approachFirst.worldPos.worldCoord);

        Vector3 sidFinalPos = flightPlan.assignedSid.ReturnLastWaypointInProcedure().worldPos.Position;
        Vector3 approachFirstPos = flightPlan.assignedApproach.ReturnFirstWaypointInPath().worldPos.Position;

        int startAlt = firstWaypoint.plannedAlt;
        int maxAlt = flightPlan.assignedSid.ReturnHighestPlannedAlt();
        if (useAircaftAltforMax)
        {
            maxAlt = (int)aircraft.AircraftData.Altitude;
        }

        // A non-positive ceiling falls back to the approach's first-fix altitude.
        if (maxAlt <= 0)
        {
            maxAlt = startAlt;
        }
        BuildApproach(flightPlan, airport, aircraft, startAlt, maxAlt, sidFinal, sidFinalPos, approachFirstPos, dist, bearing, ref vectorPath);

        return vectorPath;
    }

    /// <summary>
    /// Fills returnPath with the connection into the approach. A short gap with little altitude to
    /// lose gets a single clamp waypoint or visual vectors; otherwise visual or ILS vectors are
    /// generated, reversed and given computed altitudes. Outside visual mode the approach waypoints
    /// are appended at the end.
    /// </summary>
    void BuildApproach(FlightPlan flightPlan, Airport airport, Aircraft aircraft, int startAlt, int maxAlt, Waypoint sidRouteStarFinal, Vector3 startPos, Vector3 endPos, float dist, int bearing, ref WaypointPath returnPath)
    {
        bool isInVisualApproachMode = aircraft.ReturnApproachType(airport) == Airport.ApproachType.Visual || (flightPlan.forceVisualArrival && !flightPlan.lastInFpIsFirstInApproach);
        if (isInVisualApproachMode)
        {
            // In visual mode the lower altitude bound becomes field elevation rounded to the
            // hundred, whatever the caller passed.
            startAlt = airport.elevationFeet.RoundToNearestHundred();
        }

        // Short case: under 6 miles and less than 300 feet per mile to lose. Example: dist 4 gives
        // a limit of 1200, so maxAlt 3000 with startAlt 2000 (1000 to lose) is short.
        if(dist < 6.0f && (maxAlt - startAlt) < (int)(dist * 300))
        {
            if(isInVisualApproachMode)
            {
                List<Waypoint> vectorsPath = CalculateVisualApproachVectors(flightPlan, startPos, aircraft, airport, startAlt, maxAlt);
                vectorsPath.Reverse();
                returnPath.PopulatePath(vectorsPath);
                returnPath.CalculateAltitudesOnPath(startAlt, maxAlt, -1, false);
            }
            else
            {
                // Non-visual short case: a single waypoint at the anchor fix's coordinates,
                // flagged as a descent clamp, leads directly into the appended approach.
                WorldPosition todPosition = new WorldPosition(sidRouteStarFinal.worldPos.worldCoord, commonData.PlayerData);
                Waypoint todWaypoint = new Waypoint(todPosition, false);
                todWaypoint.SetVectorName("ApproachConnect", 1);
                todWaypoint.isTodClamp = true;

                List<Waypoint> directPath = new List<Waypoint>() { todWaypoint };
                returnPath.PopulatePath(directPath);
            }
        }
        else
        {
            List<Waypoint> vectorsPath = isInVisualApproachMode ? CalculateVisualApproachVectors(flightPlan, startPos, aircraft, airport, startAlt, maxAlt) : CalculateILSApproachVectors(aircraft, startPos, endPos, startAlt, maxAlt, bearing, commonData);
            
            // The builders list points from the runway outward, so reversing puts the far end
            // first.
            vectorsPath.Reverse();
            returnPath.PopulatePath(vectorsPath);
            returnPath.CalculateAltitudesOnPath(startAlt, maxAlt, -1, false);
            if(!isInVisualApproachMode)
            {
                // For ILS vectors the last generated waypoint is removed, so the appended approach
                // waypoints follow the remaining vectors.
                returnPath.Waypoints.RemoveAt(vectorsPath.Count - 1);
            }
        }

        if (!isInVisualApproachMode)
        {
            returnPath.AddWaypointsToPath(flightPlan.assignedApproach.Waypoints);
        }
    }

    /// <summary>
    /// Requests an ILS-style vector path from the OnReturnVectorPath callback using the aircraft's
    /// final and base leg distances. When the start is more than 5 miles from the second-to-last
    /// waypoint, a buffer waypoint is added, and every waypoint is flagged as a descent clamp.
    /// </summary>
    private List<Waypoint> CalculateILSApproachVectors(Aircraft aircraft, Vector3 startPos, Vector3 endPos, int endAlt, int maxAlt, int bearing, CommonData commonData)
    {
        float waypointCNauticalMiles = aircraft.AircraftPerformanceData.arrivalLegs.finalLegDistance;
        float waypointBNauticalMiles = aircraft.AircraftPerformanceData.arrivalLegs.baseLegDistance;

        List<Waypoint> vectorsPathList = commonData.OnReturnVectorPath.Invoke("ILS", startPos, endPos, bearing, waypointCNauticalMiles, 2.0f, waypointBNauticalMiles, false, true);
        if (vectorsPathList.Count > 1)
        {
            WorldPosition customWPos = new WorldPosition(TransformUtilities.InverseTransformCoord(startPos, commonData.PlayerData), commonData.PlayerData);
            // The second-to-last element is the vector nearest the start position in the returned
            // order.
            int maxIndex = vectorsPathList.Count - 2;
            WorldCoordinate frontElement = vectorsPathList[maxIndex].worldPos.worldCoord;
            // Example: an element 12 miles from the start gets a buffer 1.2 miles from it toward
            // the start, inserted just before the last element.
            if (TransformUtilities.WorldCoordDistanceMilesFloat(customWPos.worldCoord, frontElement) > 5.0f)
            {
                WorldPosition customInnerLerp = new WorldPosition(TransformUtilities.LerpWorldCoords(frontElement, customWPos.worldCoord, 0.1f), commonData.PlayerData);
                Waypoint customInnerLerpWpt = new Waypoint(customInnerLerp, false);
                customInnerLerpWpt.SetVectorName("ILS_BUFFER", vectorsPathList.Count - 1);
                vectorsPathList.Insert(vectorsPathList.Count - 1, customInnerLerpWpt);
            }
        }

        for (int i = 0; i < vectorsPathList.Count; i++)
        {
            Waypoint wpt = vectorsPathList[i];
            wpt.isTodClamp = true;
            vectorsPathList[i] = wpt;
        }

        return vectorsPathList;
    }

    /// <summary>
    /// Builds a visual pattern outward from the runway: threshold (A), 1.5 miles out (B), final-leg
    /// distance plus attempts miles out (C), an optional angled point (E), an optional descent
    /// point, and then the last fix. It retries with C a mile further out each time while the legs
    /// are too short for the descent.
    /// </summary>
    public List<Waypoint> CalculateVisualApproachVectors(FlightPlan flightPlan, Vector3 lastFixPos, Aircraft aircraft, Airport airport, int startAlt, int maxAlt, int attempts = 0)
    {
        List<Waypoint> vectorsPathList = new List<Waypoint>();

        // Each retry lengthens the final by one mile through attempts.
        float waypointCNauticalMiles = aircraft.AircraftPerformanceData.arrivalLegs.finalLegDistance + attempts;
        float waypointBNauticalMiles = aircraft.AircraftPerformanceData.arrivalLegs.baseLegDistance;

        string rwy = flightPlan.planDestRunway;
        RunwayDetails runwayDetails = airport.runwaysById[rwy];

        Vector3 runwayStart = runwayDetails.ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
        Vector3 runwayEnd = runwayDetails.ReturnEndPos(commonData.PlayerData);

        Vector3 runwayHeadingDir = (runwayEnd - runwayStart).normalized;
        Vector3 runwayHeadingDirInverse = (runwayStart - runwayEnd).normalized;

        float waypointAdjustedDistance = 1.5f;

        WorldCoordinate lastFixLatLong = TransformUtilities.InverseTransformCoord(lastFixPos, commonData.PlayerData);

        Vector3 waypointB = runwayStart + (runwayHeadingDirInverse * TransformUtilities.MilesToMeters(waypointAdjustedDistance));
        Vector3 waypointC = runwayStart + (runwayHeadingDirInverse * TransformUtilities.MilesToMeters(waypointCNauticalMiles));

        // Miles still needed for the descent, from ReturnMilesForDescent of the altitude to lose,
        // clamped at zero and reduced by each leg as it is added.
        float distanceFromWaypointC = Mathf.Max(TransformUtilities.ReturnMilesForDescent(maxAlt - startAlt, 3), 0.0f);

        //if the aircrafts far behind a waypoint start waypoint E so we can line up
        Vector3 approachAircraftDir = (lastFixPos - waypointC).normalized;
        // The normalised dot product above 0.259 means the last fix lies within about 75 degrees
        // of the runway heading as seen from C.
        bool addWaypointE = Vector3.Dot(runwayHeadingDir, approachAircraftDir) > 0.259f;

        bool hasIls = false;
        string rwyName = flightPlan.planDestRunway;
        if (airport.runwaysById.ContainsKey(rwyName))
        {
            hasIls = airport.runwaysById[rwyName].hasIls;
        }

        int namingCounter = 0;

        WorldPosition waypointAPosition = new WorldPosition(TransformUtilities.InverseTransformCoord(runwayStart, commonData.PlayerData), commonData.PlayerData);
        Waypoint waypointA = new Waypoint(waypointAPosition, false);
        waypointA.isRunway = true;
        waypointA.isFinal = true;
        waypointA.isAlignedToLocalizer = hasIls;
        waypointA.SetName("RunwayArrival", "RunwayArrival", commonData);
        waypointA.isTodClamp = true;
        vectorsPathList.Add(waypointA);

        WorldPosition waypointBPosition = new WorldPosition(TransformUtilities.InverseTransformCoord(waypointB, commonData.PlayerData), commonData.PlayerData);
        Waypoint waypointBWpt = new Waypoint(waypointBPosition, false);
        waypointBWpt.isAlignedToLocalizer = hasIls;
        waypointBWpt.isFinal = true;
        waypointBWpt.SetVectorName("Visual", namingCounter += 1);
        waypointBWpt.isTodClamp = true;
        vectorsPathList.Add(waypointBWpt);
        // Each leg length is subtracted so the remainder shows how much descent distance is still
        // missing.
        distanceFromWaypointC -= TransformUtilities.WorldCoordDistanceMilesFloat(waypointBWpt.worldPos.worldCoord, waypointA.worldPos.worldCoord);

        WorldPosition waypointCPosition = new WorldPosition(TransformUtilities.InverseTransformCoord(waypointC, commonData.PlayerData), commonData.PlayerData);
        Waypoint waypointCWpt = new Waypoint(waypointCPosition, false);
        waypointCWpt.isAlignedToLocalizer = hasIls;
        waypointCWpt.isFinal = true;
        waypointCWpt.SetVectorName("Visual", namingCounter += 1);
        waypointCWpt.isTodClamp = true;
        vectorsPathList.Add(waypointCWpt);
        distanceFromWaypointC -= TransformUtilities.WorldCoordDistanceMilesFloat(waypointCWpt.worldPos.worldCoord, waypointBWpt.worldPos.worldCoord);

        WorldCoordinate maxLaunchPoint = waypointCPosition.worldCoord;

        if (addWaypointE)
        {
            // The side the last fix lies on relative to the runway heading sets the rotation sign.
            int leftOrRight = PositionUtilities.ReturnLeftRightFromVectors(runwayHeadingDir, approachAircraftDir) == PositionUtilities.LeftRight.Right ? -1 : 1;
            // A 120-degree rotation in the horizontal plane; E is placed base-leg miles from C
            // along the rotated direction.
            float adjustAmount = (2 * Mathf.PI / 3) * leftOrRight;
            Vector3 flatRunwayDir = new Vector3(runwayHeadingDir.x, 0.0f, runwayHeadingDir.z).normalized;

            //rotate the flat direction for where the aircraft needs to go..
            float updatedX = Mathf.Cos(adjustAmount) * flatRunwayDir.x - Mathf.Sin(adjustAmount) * flatRunwayDir.z;
            float updatedZ = Mathf.Sin(adjustAmount) * flatRunwayDir.x + Mathf.Cos(adjustAmount) * flatRunwayDir.z;

            Vector3 rotatedDir = new Vector3(updatedX, 0.0f, updatedZ).normalized;
            WorldCoordinate waypointLatLong = TransformUtilities.InverseTransformCoord(waypointC + (rotatedDir * TransformUtilities.MilesToMeters(waypointBNauticalMiles)), commonData.PlayerData);

            WorldPosition waypointEWorldPos = new WorldPosition(waypointLatLong, commonData.PlayerData);
            Waypoint waypointE = new Waypoint(waypointEWorldPos, false);
            waypointE.SetVectorName("Visual", namingCounter += 1);
            waypointE.isTodClamp = true;
            vectorsPathList.Add(waypointE);

            maxLaunchPoint = waypointLatLong;
            distanceFromWaypointC -= TransformUtilities.WorldCoordDistanceMilesFloat(waypointE.worldPos.worldCoord, waypointCWpt.worldPos.worldCoord);
        }

        WorldPosition lastFixWorldPos = new WorldPosition(TransformUtilities.InverseTransformCoord(lastFixPos, commonData.PlayerData), commonData.PlayerData);

        float distanceBetweenFixes = TransformUtilities.WorldCoordDistanceMilesFloat(lastFixWorldPos.worldCoord, maxLaunchPoint);
        bool useClamp = false;
        // For a last fix over 5 miles from the launch point, with less descent distance still
        // needed than that gap, a waypoint is added where the descent should start. Example: 4
        // miles needed and a 12-mile gap put it 4/12 of the way from the launch point.
        if(distanceBetweenFixes > 5.0f && distanceFromWaypointC < distanceBetweenFixes)
        {
            WorldPosition waypointCLerp = new WorldPosition(TransformUtilities.LerpWorldCoords(maxLaunchPoint, lastFixWorldPos.worldCoord, distanceFromWaypointC / distanceBetweenFixes), commonData.PlayerData);
            Waypoint waypointCLerpWpt = new Waypoint(waypointCLerp, false);
            waypointCLerpWpt.SetVectorName("Visual", namingCounter += 1);
            waypointCLerpWpt.isTodClamp = true;
            vectorsPathList.Add(waypointCLerpWpt);
            useClamp = true;
        }

        Waypoint lastFixWaypoint = new Waypoint(lastFixWorldPos, false);
        lastFixWaypoint.SetVectorName("Visual", namingCounter += 1);
        lastFixWaypoint.plannedAlt = maxAlt;
        // The last fix is a descent clamp only when no separate descent waypoint was inserted.
        lastFixWaypoint.isTodClamp = !useClamp;
        lastFixWaypoint.isRoute = true;
        vectorsPathList.Add(lastFixWaypoint);

        distanceFromWaypointC -= TransformUtilities.WorldCoordDistanceMilesFloat(lastFixWaypoint.worldPos.worldCoord, maxLaunchPoint);
        distanceFromWaypointC -= TransformUtilities.WorldCoordDistanceMilesFloat(lastFixLatLong, lastFixWaypoint.worldPos.worldCoord);

        // Recurses while distance is still missing, up to attempts 11, so at most twelve builds
        // run; only the last list is returned.
        if (distanceFromWaypointC > 0 && attempts <= 10)
        {
            return CalculateVisualApproachVectors(flightPlan, lastFixPos, aircraft, airport, startAlt, maxAlt, attempts + 1);
        }

        return vectorsPathList;
    }

    /// <summary>
    /// Regenerates the arrival side (runway, STAR, approach, go-around) on a scratch copy and
    /// copies the results into the aircraft's plan. Returns true only when the runway, STAR or
    /// approach name changed. The return is false both for a failed generation and for a successful
    /// one that changed none of them.
    /// </summary>
    public bool RegenerateDestinationPlan(Airport airport, Aircraft aircraft, CommonData commonData)
    {
        FlightPlan destinationPlan = aircraft.FlightPlan;
        FlightPlan scratchPad = FlightPlan.CopyProceduresFromFlightPlan(destinationPlan, commonData);

        if (!destinationPlan.lockRunwayAssignment)
        {
            // A locked runway assignment keeps the planned runway; otherwise the airport chooses
            // one for this aircraft.
            scratchPad.planDestRunway = airport.GetArrivalRunwayForAircraft(aircraft);
        }
        // The value returned here is applied to the airport again after all plan steps have run.
        Airport.ApproachType initialApproachState = airport.QueryApproachTypeFromMetar(scratchPad.planDestRunway, commonData);

        bool successfulGenerationOfFlightPlan = true;

        if (scratchPad.planHasStar)
        {
            (bool, string) summaryFromStar = ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(scratchPad, commonData, aircraft.IsPlayer);
            successfulGenerationOfFlightPlan = summaryFromStar.Item1;
        }

        if (!successfulGenerationOfFlightPlan)
        {
            return false;
        }

        // Pruning runs after STAR generation so near-airport fixes from the new STAR are removed
        // too.
        PruneErroneousWaypoints(scratchPad, commonData);

        // A runway missing from the airport ends regeneration before any runwaysById lookup can
        // throw.
        if (!airport.runwaysById.ContainsKey(scratchPad.planDestRunway))
        {
            return false;
        }

        scratchPad.shelfAltitide = airport.runwaysById[scratchPad.planDestRunway].fafAltitude;
        if (airport.approachType == Airport.ApproachType.Procedure || scratchPad.planHasStar || scratchPad.planHasRoute)
        {
            (bool, string) summaryFromRunwayFacilities = ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(scratchPad.planDestRunway, scratchPad, airport, commonData);
            successfulGenerationOfFlightPlan = summaryFromRunwayFacilities.Item1;
            if (!successfulGenerationOfFlightPlan)
            {
                return false;
            }

            if (scratchPad.lastInStarIsFirstInApproach)
            {
                Waypoint starLast = scratchPad.assignedStar.ReturnLastWaypointInProcedure();
                Waypoint appFirst = scratchPad.assignedApproach.ReturnFirstWaypointInPath();

                if (starLast.nameId == appFirst.nameId)
                {
                    // When the STAR ends on the approach's first fix, that STAR fix takes the
                    // approach's planned altitude so both segments agree.
                    scratchPad.assignedStar.UpdatePlannedAltWaypoint(starLast.nameId, appFirst.plannedAlt);
                }
            }
        }

        ConnectDestAirportToLastFixInRoute(aircraft, airport, scratchPad, false);

        if (!ValidateApproachWaypoints(scratchPad))
        {
            return false;
        }

        // The order matters: altitudes are set across segments, then copied across joins, then the
        // runway is set to field elevation before IF flags and go-around building read them.
        AssignLocalizerAlignedWaypoints(scratchPad, airport);
        TrySetAltsAcrossAllFlightSegments(scratchPad, aircraft.IsPlayer);
        TryCopyAltsFromStartToEndFixes(scratchPad, aircraft.IsPlayer);
        SetAltitudeOnArrivalRunway(airport, scratchPad);
        AssignLocalizerAlignedWaypoints(scratchPad, airport);
        AssignWaypointsPastIfOrIaf(scratchPad);
        scratchPad.DefineJointFixes();
        GenerateGoAroundPath(scratchPad, airport, aircraft.AircraftStateFlags.assignedExtendedThreshold);
        airport.SetApproachType(initialApproachState);

        // Compared before the copy-back, which overwrites these fields on the aircraft's plan.
        bool changedRunways = destinationPlan.planDestRunway != scratchPad.planDestRunway || destinationPlan.plannedStar != scratchPad.plannedStar || destinationPlan.approachNameRaw != scratchPad.approachNameRaw;

        destinationPlan.planDestRunway = scratchPad.planDestRunway;
        destinationPlan.assignedApproach = scratchPad.assignedApproach;
        destinationPlan.assignedStar = scratchPad.assignedStar;
        destinationPlan.plannedStar = scratchPad.plannedStar;
        destinationPlan.plannedStarX = scratchPad.plannedStarX;
        destinationPlan.planHasStar = scratchPad.planHasStar;
        destinationPlan.goAround = scratchPad.goAround;
        destinationPlan.shelfAltitide = scratchPad.shelfAltitide;
        destinationPlan.approachNameRaw = scratchPad.approachNameRaw;
        destinationPlan.approachName = scratchPad.approachName;
        destinationPlan.tsPlannedApproachTransition = scratchPad.tsPlannedApproachTransition;

        destinationPlan.lastInRouteIsFirstInStar = scratchPad.lastInRouteIsFirstInStar;
        destinationPlan.lastInRouteIsFirstInApproach = scratchPad.lastInRouteIsFirstInApproach;
        destinationPlan.lastInSidIsFirstInApproach = scratchPad.lastInSidIsFirstInApproach;
        destinationPlan.lastInStarIsFirstInApproach = scratchPad.lastInStarIsFirstInApproach;
        
        return changedRunways;
    }

    /// <summary>
    /// Rebuilds only the approach for the current destination runway and copies approach fields
    /// back. Unlike RegenerateDestinationPlan, it keeps the runway and STAR and connects using the
    /// aircraft's current altitude. Returns true on success.
    /// </summary>
    public bool RegenerateApproach(Aircraft aircraft, Airport airport, CommonData commonData)
    {
        FlightPlan destinationPlan = aircraft.FlightPlan;
        FlightPlan scratchPad = FlightPlan.CopyProceduresFromFlightPlan(destinationPlan, commonData);

        Airport.ApproachType initialApproachState = airport.QueryApproachTypeFromMetar(scratchPad.planDestRunway, commonData);

        bool successfulGenerationOfFlightPlan = true;

        PruneErroneousWaypoints(scratchPad, commonData);
        if (airport.approachType == Airport.ApproachType.Procedure || scratchPad.planHasStar || scratchPad.planHasRoute)
        {
            (bool, string) summaryFromRunwayFacilities = ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(scratchPad.planDestRunway, scratchPad, airport, commonData);
            successfulGenerationOfFlightPlan = summaryFromRunwayFacilities.Item1;
            if (!successfulGenerationOfFlightPlan)
            {
                return false;
            }

            if (scratchPad.lastInStarIsFirstInApproach)
            {
                Waypoint starLast = scratchPad.assignedStar.ReturnLastWaypointInProcedure();
                Waypoint appFirst = scratchPad.assignedApproach.ReturnFirstWaypointInPath();

                if (starLast.nameId == appFirst.nameId)
                {
                    // Before regenerating, the shared STAR/approach fix is set to the
                    // aircraft's current altitude.
                    scratchPad.assignedStar.UpdatePlannedAltWaypoint(starLast.nameId, (int)aircraft.AircraftData.Altitude);
                }
            }
        }

        // true makes every connection builder use the aircraft's current altitude as the ceiling.
        ConnectDestAirportToLastFixInRoute(aircraft, airport, scratchPad, true);

        if (!ValidateApproachWaypoints(scratchPad))
        {
            return false;
        }

        AssignLocalizerAlignedWaypoints(scratchPad, airport);
        TrySetAltsAcrossAllFlightSegments(scratchPad, aircraft.IsPlayer);
        TryCopyAltsFromStartToEndFixes(scratchPad, aircraft.IsPlayer);
        SetAltitudeOnArrivalRunway(airport, scratchPad);
        AssignLocalizerAlignedWaypoints(scratchPad, airport);
        AssignWaypointsPastIfOrIaf(scratchPad);
        scratchPad.DefineJointFixes();
        airport.SetApproachType(initialApproachState);

        destinationPlan.assignedApproach = scratchPad.assignedApproach;
        destinationPlan.approachNameRaw = scratchPad.approachNameRaw;
        destinationPlan.approachName = scratchPad.approachName;
        destinationPlan.tsPlannedApproachTransition = scratchPad.tsPlannedApproachTransition;

        destinationPlan.lastInRouteIsFirstInStar = scratchPad.lastInRouteIsFirstInStar;
        destinationPlan.lastInRouteIsFirstInApproach = scratchPad.lastInRouteIsFirstInApproach;
        destinationPlan.lastInSidIsFirstInApproach = scratchPad.lastInSidIsFirstInApproach;
        destinationPlan.lastInStarIsFirstInApproach = scratchPad.lastInStarIsFirstInApproach;

        return true;
    }

    /// <summary>
    /// Regenerates the departure runway and SID on a scratch copy and copies departure fields back.
    /// Without skipRunwayUpdate, an unchanged runway choice returns false before anything is
    /// regenerated.
    /// </summary>
    public bool RegenerateDeparturePlan(Airport airport, Aircraft aircraft, CommonData commonData, bool skipRunwayUpdate = false)
    {
        FlightPlan destinationPlan = aircraft.FlightPlan;
        FlightPlan scratchPad = FlightPlan.CopyProceduresFromFlightPlan(destinationPlan, commonData);

        if (!skipRunwayUpdate)
        {
            scratchPad.planDepartRunway = airport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            // The same runway as before means there is nothing to regenerate, so false here is not
            // an error.
            if (scratchPad.planDepartRunway == aircraft.FlightPlan.planDepartRunway)
            {
                return false;
            }
            EventLogger.Log("Planned departure runway is not active, updated to closest active " + scratchPad.planDepartRunway);
        }

        

        Airport.ApproachType initialApproachState = airport.QueryApproachTypeFromMetar(scratchPad.planDepartRunway, commonData);

        bool successfulGenerationOfFlightPlan = true;

        if (scratchPad.planHasSid)
        {
            (bool, string) summaryFromSid = ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(scratchPad, commonData, aircraft.IsPlayer);
            successfulGenerationOfFlightPlan = summaryFromSid.Item1;
        }

        if (!successfulGenerationOfFlightPlan)
        {
            return false;
        }
        // SID altitudes are filled after cross-join copying, so zero-altitude SID fixes can
        // inherit from the route just aligned with them.
        PruneErroneousWaypoints(scratchPad, commonData);
        TryCopyAltsFromStartToEndFixes(scratchPad, aircraft.IsPlayer);
        FixZeroAltsInSIDS(scratchPad);
        scratchPad.DefineJointFixes();
        airport.SetApproachType(initialApproachState);

        aircraft.FlightPlan.planDepartRunway = scratchPad.planDepartRunway;
        aircraft.FlightPlan.assignedApproach = scratchPad.assignedApproach;
        aircraft.FlightPlan.assignedSid = scratchPad.assignedSid;
        aircraft.FlightPlan.plannedSid = scratchPad.plannedSid;
        aircraft.FlightPlan.plannedSidX = scratchPad.plannedSidX;
        aircraft.FlightPlan.planHasSid = scratchPad.planHasSid;
        aircraft.FlightPlan.lastInSidIsFirstInRoute = scratchPad.lastInSidIsFirstInRoute;
        aircraft.FlightPlan.lastInSidIsFirstInApproach = scratchPad.lastInSidIsFirstInApproach;

        return true;
    }

    /// <summary>
    /// Loads the first segment with at least two waypoints (SID, then route, then STAR) into an
    /// aircraft whose path is empty, falling back to the complete plan path. Aircraft that already
    /// have waypoints are left alone.
    /// </summary>
    public static void TryAssignAircraftFlightPath(Aircraft aircraft)
    {
        if (aircraft.WaypointPath.HasWaypoints)
        {
            return;
        }

        List<Waypoint> flightPath = new List<Waypoint>();

        bool sidHasPath = aircraft.FlightPlan.assignedSid.Path.HasAtLeastTwoWaypoints;
        bool routeHasPath = aircraft.FlightPlan.route.HasAtLeastTwoWaypoints;
        bool starHasPath = aircraft.FlightPlan.assignedStar.Path.HasAtLeastTwoWaypoints;
        if (sidHasPath)
        {
            flightPath.AddRange(aircraft.FlightPlan.assignedSid.Path.Waypoints);
        }
        else if (routeHasPath)
        {
            flightPath.AddRange(aircraft.FlightPlan.route.Waypoints);
        }
        else if (starHasPath)
        {
            flightPath.AddRange(aircraft.FlightPlan.assignedStar.Path.Waypoints);
        }
        else
        {
            flightPath.AddRange(aircraft.FlightPlan.ReturnCompletePath().Waypoints);
        }

        aircraft.WaypointPath.AddWaypointsToPath(flightPath);
    }

    /// <summary>
    /// Places an aircraft into a flight phase: 1 en-route, 2 descent, 3 approach, and any other
    /// value the departure start. It sets the matching clearance flags and waypoint path. Returns
    /// false only when the departure airport is unknown in the default case.
    /// </summary>
    public static bool SetFlightPhase(Aircraft aircraft, int phase, CommonData commonData)
    {        
        AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;
        string departureIcao = aircraft.FlightPlan.planDepartureIcao;
        // IFR and take-off clearance are set for every phase, including the unknown-airport case
        // that returns false.
        aircraftStateFlags.hasIfrClearance = true;
        aircraftStateFlags.hasTakeoffClearance = true;

        #region enum
        switch (phase)
        {
            // Departure start regenerates the departure plan through the singleton instance, then
            // builds departure vectors on the updated plan.
            default:    // starter phase
                if (!commonData.AirportData.AirportsByIcao.ContainsKey(departureIcao))
                {
                    return false;
                }

                Airport depAirport = commonData.AirportData.AirportsByIcao[departureIcao];

                Singleton<FlightPlanningUtilities>.main.RegenerateDeparturePlan(depAirport, aircraft, commonData, false);
                Singleton<FlightPlanningUtilities>.main.TryBuildDepartureVectors(aircraft.FlightPlan, depAirport, commonData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
                break;

            case 1:     // en-route phase

                // An aircraft above its filed cruise level raises it. Example: altitude 37000 with
                // cruise "35000" sets "37000", and the assigned altitude follows.
                if ((int)aircraft.AircraftData.Altitude > int.Parse(aircraft.FlightPlan.planCruiseLevelFeet))
                {
                    aircraft.FlightPlan.planCruiseLevelFeet = ((int)aircraft.AircraftData.Altitude).RoundToNearestThousand().ToString();
                }
                aircraft.AircraftStateFlags.assignedAltitude = int.Parse(aircraft.FlightPlan.planCruiseLevelFeet);
                break;

            case 2:     // descent phase

                string destinationIcao = aircraft.FlightPlan.planDestinationIcao;
                if (commonData.AirportData.AirportsByIcao.ContainsKey(destinationIcao))
                {
                    Airport destAirport = commonData.AirportData.AirportsByIcao[destinationIcao];
                    aircraftStateFlags.traconHandlesApproach = destAirport.hasApproachFrequency;
                }

                aircraftStateFlags.waitingCallReadyDescent = true;
                aircraftStateFlags.hasDescentInstruction = true;

                FlightPlan flightPlan = aircraft.FlightPlan;
                // After a go-around the path is not replaced, so the missed-approach path keeps
                // running.
                if (!aircraftStateFlags.enteredGoAroundState)
                {
                    if (flightPlan.planHasStar)
                    {
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints);
                    }
                    else if (flightPlan.planHasRoute)
                    {
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.route.Waypoints);
                    }
                }

                break;

            case 3:     // approach phase

                string destIcao = aircraft.FlightPlan.planDestinationIcao;
                if (commonData.AirportData.AirportsByIcao.ContainsKey(destIcao))
                {
                    Airport destAirport = commonData.AirportData.AirportsByIcao[destIcao];
                    aircraftStateFlags.traconHandlesApproach = destAirport.hasApproachFrequency;
                }

                aircraftStateFlags.assignedRunway = aircraft.FlightPlan.planDestRunway;

                // Outside a go-around, every approach and landing flag is set at once, landing
                // clearance is withheld, and the approach waypoints become the active path.
                if (!aircraftStateFlags.enteredGoAroundState)
                {
                    aircraftStateFlags.isOnApproach = true;
                    aircraftStateFlags.isClearedIf = true;
                    aircraftStateFlags.isClearedIaf = true;
                    aircraftStateFlags.waitingCallFieldInSight = true;
                    aircraftStateFlags.calledFieldInSight = true;
                    aircraftStateFlags.waitingCallReadyDescent = true;
                    aircraftStateFlags.hasDescentInstruction = true;
                    aircraftStateFlags.isLandingPhase = true;
                    aircraftStateFlags.hasLandingClearance = false;
                    aircraftStateFlags.hasSpokenContinue = false;

                    aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints);
                }
                break;
        }
        #endregion
        return true;
    }

    /// <summary>
    /// Runs the departure regeneration sequence: new runway and SID, departure vectors when there
    /// is no SID, altitudes across segments, then the initial aircraft path. A grounded player
    /// aircraft then has its runway regeneration locked by the controller AI.
    /// </summary>
    public void SetupDepartureRegeneration(Airport airport, Aircraft aircraft, AICommunicationSystem.ControllerAI controllerAI, bool skipRunwayUpdate = false)
    {
        RegenerateDeparturePlan(airport, aircraft, commonData, skipRunwayUpdate);
        TryBuildDepartureVectors(aircraft.FlightPlan, airport, commonData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
        TrySetAltsAcrossAllFlightSegments(aircraft.FlightPlan, aircraft.IsPlayer);
        TryAssignAircraftFlightPath(aircraft);

        if (aircraft.AircraftData.IsOnGround && aircraft.IsPlayer)
        {
            controllerAI.TryLockRunwayRegeneration(aircraft);
        }
    }

    /// <summary>
    /// nameId values of the synthetic traffic waypoints. CreateTrafficRouteWaypoints checks the
    /// first three to avoid adding a second set, and AdjustTODWaypointRouteWaypoints finds TOD by
    /// this name.
    /// </summary>
    private const string MIDPOINT_TRAFFIX_WAYPOINT_NAME = "MID";
    private const string TRAFFIX_CLIMB_WAYPOINT_NAME = "TOC";
    private const string TRAFFIX_DESCEND_WAYPOINT_NAME = "TOD";
    private const string EXTENSION_TRAFFIX_WAYPOINT_NAME = "EXT";
}
