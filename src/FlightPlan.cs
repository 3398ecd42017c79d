/*
 * Holds one aircraft's flight plan: identifiers, airports, altitudes, transponder code and the
 * assigned legs (SID, route, STAR, approach, go-around), which ReturnCompletePath joins in that
 * order and caches between calls. Once the legs and cruise level are set, InitializeFlightPlan
 * finds the first and last fixes, flags where consecutive legs share a fix, computes initial-climb
 * and departure altitudes from the cruise level and SID restrictions, and assigns a squawk code.
 * CopyProceduresFromFlightPlan and ResetFlightPlan build or clear plans field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using Newtonsoft.Json;


[System.Serializable]
public class FlightPlan
{
    [Header("Aircraft")]
    public string planAirlineIcao;
    public string planFlightNumber;
    public string planCallsign;
    public string planAircraftType;

    [Header("Airports")]
    public string planDepartureIcao;
    public string planDestinationIcao;
    public string planAlternateIcao;

    [Header("Procedures")]
    public bool doNotTransferToCenter;
    public bool holdForRelease;
    public bool forceVisualArrival;
    public bool lockRunwayAssignment;

    [Header("Scenery")]
    public string planDepartureSceneryCode;
    public string planDestinationSceneryCode;
    public string planAlternateSceneryCode;

    [Header("Altitudes")]
    public int planInitialClimbAltFeet;
    public int planDepartureAltFeet;
    public bool planDepartureClimbsHigher;
    /// <summary>
    /// Held as text, but SetInitialClimbAltitude and SetDepartureAltitude read it with int.Parse,
    /// so it must hold a plain integer number of feet or those calls throw.
    /// </summary>
    public string planCruiseLevelFeet;

    public string planOriginTransitionAltitude;
    public string planDestinationTransitionAltitude;
    public int planOriginAirportAltitude;
    public int planDestinationAirportAltitude;

    [Header("Transponder")]
    public string squawkCode;

    [Header("Regional")]
    public bool isDomestic;

    [Header("Traffic")]
    public WorldCoordinate TrafficDestinationParkPosition = WorldCoordinate.invalidCoord;
    public WorldCoordinate TrafficTOCPosition = WorldCoordinate.invalidCoord;
    public WorldCoordinate TrafficTODPosition = WorldCoordinate.invalidCoord;

    [Header("Terminal Procedures")]
    public bool planHasRoute;
    public bool planHasApproach;
    public bool planHasGoAroundProcedure;

    [Space]
    public bool planHasSid;
    public bool planHasStar;
    [Space]
    public string plannedSid;
    public string plannedStar;
    [Space]
    [HideInInspector]
    public Waypoint firstFixInFp = Waypoint.invalidWaypoint;
    [HideInInspector]
    public Waypoint firstRouteFixInFp = Waypoint.invalidWaypoint;
    [HideInInspector]
    public Waypoint lastRouteFixInFp = Waypoint.invalidWaypoint;

    [Space]
    public string plannedSidX;
    public string plannedStarX;
    [Space]
    public TextSpeakPhrase tsPlannedApproachTransition;
    [Space]
    public bool lastInSidIsFirstInRoute;
    public bool lastInRouteIsFirstInStar;
    public bool lastInStarIsFirstInApproach;
    public bool lastInRouteIsFirstInApproach;
    public bool lastInSidIsFirstInApproach;

    [Space]
    public int shelfAltitide;
    [Space]
    public string approachNameRaw;
    public TextSpeakPhrase approachName;





    /// <summary>
    /// True when the SID, route or STAR ends on the fix where the approach begins.
    /// </summary>
    public bool lastInFpIsFirstInApproach
    {
        get
        {
            return lastInSidIsFirstInApproach || lastInRouteIsFirstInApproach || lastInStarIsFirstInApproach;
        }
    }

    [Multiline(3)]
    public string planRouteRaw;
    [Space]
    public List<RouteRawWaypoint> planRouteRawWaypoints = new List<RouteRawWaypoint>();

    [Header("Runways")]
    public string planDepartRunway = string.Empty;
    public string planDestRunway = string.Empty;

    [Space]
    public ProcedureRoute assignedSid;
    public WaypointPath route;
    public ProcedureRoute assignedStar;
    public WaypointPath assignedApproach;
    public WaypointPath goAround;

    // Helpers...
    private WaypointPath completePath;
    private int lastCompletePathCount = -1;
    public int highestInGoAround = -1;
    public bool isGoAroundPathClear = true;


    /// <summary>
    /// Makes a new plan carrying over airport, flight number, altitude, procedure-name and runway
    /// fields, with fresh empty SID and STAR procedures and paths that are then filled from the
    /// source's waypoints. Fields not copied here, such as callsign, squawk code, join flags and
    /// first fixes, keep a new plan's defaults.
    /// </summary>
    public static FlightPlan CopyProceduresFromFlightPlan(FlightPlan copyFromFp, CommonData commonData)
    {
        FlightPlan copyToFp = new FlightPlan();
        copyToFp.planDepartureIcao = copyFromFp.planDepartureIcao;
        copyToFp.planDestinationIcao = copyFromFp.planDestinationIcao;
        copyToFp.planAirlineIcao = copyFromFp.planAirlineIcao;
        copyToFp.planFlightNumber = copyFromFp.planFlightNumber;
        copyToFp.planDepartureIcao = copyFromFp.planDepartureIcao;
        copyToFp.planDestinationIcao = copyFromFp.planDestinationIcao;
        copyToFp.planAlternateIcao = copyFromFp.planAlternateIcao;
        copyToFp.planInitialClimbAltFeet = copyFromFp.planInitialClimbAltFeet;
        copyToFp.planDepartureAltFeet = copyFromFp.planDepartureAltFeet;
        copyToFp.planDepartureClimbsHigher = copyFromFp.planDepartureClimbsHigher;
        copyToFp.planCruiseLevelFeet = copyFromFp.planCruiseLevelFeet;
        copyToFp.planOriginTransitionAltitude = copyFromFp.planOriginTransitionAltitude;
        copyToFp.planDestinationTransitionAltitude = copyFromFp.planDestinationTransitionAltitude;
        copyToFp.planOriginAirportAltitude = copyFromFp.planOriginAirportAltitude;
        copyToFp.planDestinationAirportAltitude = copyFromFp.planDestinationAirportAltitude;
        copyToFp.planHasRoute = copyFromFp.planHasRoute;
        copyToFp.planHasSid = copyFromFp.planHasSid;
        copyToFp.planHasStar = copyFromFp.planHasStar;
        copyToFp.planHasGoAroundProcedure = copyFromFp.planHasGoAroundProcedure;
        copyToFp.planHasApproach = copyFromFp.planHasApproach;
        copyToFp.plannedSid = copyFromFp.plannedSid;
        copyToFp.plannedStar = copyFromFp.plannedStar;
        copyToFp.plannedSidX = copyFromFp.plannedSidX;
        copyToFp.plannedStarX = copyFromFp.plannedStarX;
        // Placeholders are created even when the source has no SID or STAR, so later code that
        // reads Path.Waypoints on these legs has an object to read.
        copyToFp.assignedSid = new ProcedureRoute(string.Empty, default(TextSpeakPhrase), string.Empty, new List<Waypoint>(), commonData, false, false, false);
        copyToFp.route = new WaypointPath();
        copyToFp.assignedStar = new ProcedureRoute(string.Empty, default(TextSpeakPhrase), string.Empty, new List<Waypoint>(), commonData, false, false, false);
        copyToFp.assignedApproach = new WaypointPath();
        copyToFp.goAround = new WaypointPath();
        copyToFp.planDepartRunway = copyFromFp.planDepartRunway;
        copyToFp.planDestRunway = copyFromFp.planDestRunway;

        // The SID, route and STAR are copied only when the source flags them, but the approach and
        // go-around are always copied, so the source's assignedApproach and goAround must be set.
        if (copyFromFp.planHasSid) copyToFp.assignedSid.Path.PopulatePath(copyFromFp.assignedSid.Path.Waypoints, true);
        if (copyFromFp.planHasRoute) copyToFp.route.PopulatePath(copyFromFp.route.Waypoints, true);
        if (copyFromFp.planHasStar) copyToFp.assignedStar.Path.PopulatePath(copyFromFp.assignedStar.Path.Waypoints, true);
        copyToFp.assignedApproach.PopulatePath(copyFromFp.assignedApproach.Waypoints, true);
        copyToFp.goAround.PopulatePath(copyFromFp.goAround.Waypoints, true);


        return copyToFp;
    }
    /// <summary>
    /// Returns the route's first waypoint when it has any; otherwise the first waypoint of an
    /// assigned STAR with waypoints; otherwise invalidWaypoint. route itself must not be null.
    /// </summary>
    public Waypoint ReturnFirstFixInRouteOrStar()
    {
        if (!route.HasWaypoints)
        {
            if (assignedStar != null && assignedStar.Path.HasWaypoints) return assignedStar.Path.ReturnFirstWaypointInPath(false);
            else return Waypoint.invalidWaypoint;
        }
        else return route.Waypoints.First();
    }
    /// <summary>
    /// Rebuilds only when the summed waypoint count of all legs differs from the last build; reuse
    /// depends on that count alone, so a change that keeps the total the same returns the cached
    /// path. Example: SID 3, route 5, STAR 4, approach 6 and go-around 2 give 20 with the go-around
    /// or 18 without, so switching includeGoAround rebuilds unless the go-around is empty. All five
    /// legs must not be null.
    /// </summary>
    public WaypointPath ReturnCompletePath(bool includeGoAround = true)
    {
        int completePathLength = assignedSid.Path.Waypoints.Count;
        completePathLength += route.Waypoints.Count;
        completePathLength += assignedStar.Path.Waypoints.Count;
        completePathLength += assignedApproach.Waypoints.Count;
        if (includeGoAround) completePathLength += goAround.Waypoints.Count;
        if (completePathLength == lastCompletePathCount)
        {
            return completePath;
        }
        else
        {
            WaypointPath thisCompletePath = new WaypointPath();
            thisCompletePath.AddWaypointsToPath(assignedSid.Path.Waypoints, true);
            thisCompletePath.AddWaypointsToPath(route.Waypoints, true);
            thisCompletePath.AddWaypointsToPath(assignedStar.Path.Waypoints, true);
            thisCompletePath.AddWaypointsToPathCollate(assignedApproach.Waypoints, ref thisCompletePath, true);
            if (includeGoAround) thisCompletePath.AddWaypointsToPath(goAround.Waypoints, false);
            completePath = thisCompletePath;
            lastCompletePathCount = completePathLength;
            return thisCompletePath;
        }
    }

    /// <summary>
    /// Expects the legs, their planHas flags and planCruiseLevelFeet to be set first; route must
    /// not be null because DefineFirstFixes reads it unconditionally. The departure airport
    /// supplies elevation and region to the two altitude steps.
    /// </summary>
    public void InitializeFlightPlan(string departIcao, string destIcao, Phraseology departPhraseology, Phraseology destPhraseology, Airport departureAirport)
    {
        DefineFirstFixes();
        DefineJointFixes();
        SetInitialClimbAltitude(departureAirport);
        SetDepartureAltitude(departureAirport);
        SetSquawkCode(departIcao, destIcao, departPhraseology, destPhraseology);
    }

    /// <summary>
    /// Asks the destination airport which arrival runway it now gives this aircraft; if that
    /// differs from planDestRunway, the destination plan is regenerated before planDestRunway is
    /// updated, and the airport's runway is returned either way.
    /// </summary>
    public string GetAndValidateDestRunway(Aircraft aircraft, CommonData commonData)
    {
        Airport destAirport = aircraft.ReturnDestAirport();
        string runwayForAircraft = destAirport.GetArrivalRunwayForAircraft(aircraft);
        if (runwayForAircraft != planDestRunway)
        {
            FlightPlanningUtilities.main.RegenerateDestinationPlan(destAirport, aircraft, commonData);
            planDestRunway = runwayForAircraft;
            return runwayForAircraft;
        }
        else
        {
            return planDestRunway;
        }

    }
    #region Initialization support functions
    /// <summary>
    /// Walks the approach twice, IFs then IAFs. Each restricted fix overwrites the running value
    /// with the larger of its lower and upper limits, and the first fix of that kind with no
    /// restriction ends the walk, so the value comes from the last restricted fix before it.
    /// Returns the larger of the two, or -1 with no approach or no restricted IF or IAF. Example:
    /// IF 3000/3000 and IAF 4000/5000 give max(3000, 5000) = 5000.
    /// </summary>
    public int ReturnShelfAltFromApproach()
    {
        if (planHasApproach)
        {
            int shelfAlt = -1;
            foreach (Waypoint wpt in assignedApproach.Waypoints)
            {
                // IFs are always checked first
                if (wpt.isIF)
                {
                    if (wpt.HasAltRestriction)
                    {
                        shelfAlt = Mathf.Max(wpt.altRestrictionLower, wpt.altRestrictionUpper);
                    }
                    else
                    {
                        break;
                    }

                }
            }
            int iafAlt = -1;
            foreach (Waypoint wpt in assignedApproach.Waypoints)
            {
                if (wpt.isIAF)
                {
                    if (wpt.HasAltRestriction)
                    {
                        iafAlt = Mathf.Max(wpt.altRestrictionLower, wpt.altRestrictionUpper);
                    }
                    else
                    {
                        break;
                    }

                }
            }

            return Mathf.Max(shelfAlt, iafAlt);
        }
        else
        {
            return -1;
        }
    }
    /// <summary>
    /// Each flag is updated only when both legs it compares are present; otherwise it keeps its
    /// previous value.
    /// </summary>
    public void DefineJointFixes()
    {
        if (planHasSid && planHasRoute)
        {
            Waypoint lastInSid = assignedSid.ReturnLastWaypointInProcedure();
            Waypoint firstInRoute = route.ReturnFirstWaypointInPath(false);
            lastInSidIsFirstInRoute = lastInSid.nameId == firstInRoute.nameId;
        }
        if (planHasRoute && planHasStar)
        {
            Waypoint lastInRoute = route.ReturnLastWaypointInPath();
            Waypoint firstInStar = assignedStar.ReturnFirstWaypointInProcedure();
            lastInRouteIsFirstInStar = lastInRoute.nameId == firstInStar.nameId;
        }
        if (planHasRoute && planHasApproach)
        {
            Waypoint lastInRoute = route.ReturnLastWaypointInPath();
            Waypoint firstInApproach = assignedApproach.ReturnFirstWaypointInPath(false);
            lastInRouteIsFirstInApproach = lastInRoute.nameId == firstInApproach.nameId;
        }
        if (planHasSid && planHasApproach)
        {
            Waypoint lastInSid = assignedSid.ReturnLastWaypointInProcedure();
            Waypoint firstInApproach = assignedApproach.ReturnFirstWaypointInPath(false);
            lastInSidIsFirstInApproach = lastInSid.nameId == firstInApproach.nameId;
        }

        // When the approach starts where an earlier leg ends, the last fix of the latest enroute
        // leg present (STAR, else route, else SID) gets isTodClamp. The choice stops at the first
        // present leg, so a one-fix STAR means nothing is flagged. Writing into the final slot
        // assumes the leg's last waypoint is that final list element.
        if (lastInRouteIsFirstInApproach || lastInStarIsFirstInApproach || lastInSidIsFirstInApproach)
        {
            if (planHasStar)
            {
                if (assignedStar.Path.Waypoints.Count > 1)
                {
                    Waypoint lastInStar = assignedStar.ReturnLastWaypointInProcedure();
                    lastInStar.isTodClamp = true;
                    assignedStar.Path.Waypoints[assignedStar.Path.Waypoints.Count - 1] = lastInStar;
                }
            }
            else if (planHasRoute)
            {
                if (route.Waypoints.Count > 1)
                {
                    Waypoint lastInRoute = route.ReturnLastWaypointInPath();
                    lastInRoute.isTodClamp = true;
                    route.Waypoints[route.Waypoints.Count - 1] = lastInRoute;
                }
            }
            else if (planHasSid && assignedSid.Path.Waypoints.Count > 1)
            {
                Waypoint lastInSid = assignedSid.ReturnLastWaypointInProcedure();
                lastInSid.isTodClamp = true;
                assignedSid.Path.Waypoints[assignedSid.Path.Waypoints.Count - 1] = lastInSid;
            }

        }
    }
    /// <summary>
    /// Route fixes come from the route when it has waypoints, else from the STAR when one is
    /// flagged, else invalidWaypoint; the plan's first fix is the SID's first when there is a SID,
    /// otherwise the first route fix.
    /// </summary>
    public void DefineFirstFixes()
    {
        if (route.HasWaypoints)
        {
            firstRouteFixInFp = route.ReturnFirstWaypointInPath(true);
            lastRouteFixInFp = route.ReturnLastWaypointInPath();
        }
        else if (planHasStar)
        {
            firstRouteFixInFp = assignedStar.ReturnFirstWaypointInProcedure();
            lastRouteFixInFp = assignedStar.ReturnLastWaypointInProcedure();
        }
        else
        {
            firstRouteFixInFp = Waypoint.invalidWaypoint;
            lastRouteFixInFp = Waypoint.invalidWaypoint;
        }
        if (planHasSid)
        {
            firstFixInFp = assignedSid.ReturnFirstWaypointInProcedure();
        }
        else
        {
            firstFixInFp = firstRouteFixInFp;
        }


    }

    /// <summary>
    /// elevationBase is added to the SID's highest restriction before rounding, and airportAltitude
    /// holds the parsed cruise level used as the cap. In the JP region, a restricted SID whose
    /// rounded highest value exceeds 5000 gives its rounded lowest restriction, capped and returned
    /// early; otherwise 4000 plus elevation, rounded. Elsewhere a restricted SID gives its rounded
    /// highest value, else 6000 plus elevation, rounded. Example: outside JP, no SID, elevation 0
    /// and cruise "5000" give 6000, capped to 5000.
    /// </summary>
    public void SetInitialClimbAltitude(Airport departureAirport)
    {
        int elevationBase = departureAirport.elevationFeet;
        int airportAltitude = int.Parse(planCruiseLevelFeet);
        int sidHighestWithAirport = ((planHasSid) ? assignedSid.HighestRestriction : 0) + elevationBase;
        int highestSidWaypoint = sidHighestWithAirport.RoundToNearestThousand();

        if (departureAirport.region == Constants.RegionCode.JP)
        {
            if (planHasSid && assignedSid.HasAltitudeRestrictions && highestSidWaypoint > 5000)
            {
                planInitialClimbAltFeet = assignedSid.LowestRestriction.RoundToNearestThousand();
                if (planInitialClimbAltFeet > airportAltitude)
                {
                    planInitialClimbAltFeet = airportAltitude;
                }
                return;
            }

            planInitialClimbAltFeet = (4000 + elevationBase).RoundToNearestThousand();

        }
        else
        {
            if (planHasSid && assignedSid.HasAltitudeRestrictions)
            {
                planInitialClimbAltFeet = highestSidWaypoint;
            }
            else
            {
                planInitialClimbAltFeet = (6000 + elevationBase).RoundToNearestThousand();
            }
        }


        if (planInitialClimbAltFeet > airportAltitude)
        {
            planInitialClimbAltFeet = airportAltitude;
        }
    }

    /// <summary>
    /// Starts from half the cruise level, rounded, held to at most 19000; below 10000 it becomes
    /// the cruise level or 10000, whichever is lower. Examples: cruise 40000 gives 20000, capped to
    /// 19000; cruise 8000 gives 4000, raised to min(8000, 10000) = 8000.
    /// </summary>
    public void SetDepartureAltitude(Airport departureAirport)
    {
        int airportAltitude = int.Parse(planCruiseLevelFeet);
        int departAltTenths = (airportAltitude / 2).RoundToNearestThousand();
        planDepartureAltFeet = departAltTenths;

        if (planDepartureAltFeet > 19000)
        {
            planDepartureAltFeet = 19000;
        }
        if (planDepartureAltFeet < 10000)
        {
            planDepartureAltFeet = Mathf.Min(airportAltitude, 10000);
        }
        planDepartureClimbsHigher = true;

        // Only for JP with a restricted SID that has a top altitude: a top above 10000 replaces
        // the departure altitude outright and clears planDepartureClimbsHigher, while a lower top
        // replaces it only if higher.
        if (departureAirport.region == Constants.RegionCode.JP && planHasSid && assignedSid.HasAltitudeRestrictions && assignedSid.HasTopAltitude)
        {
            if (assignedSid.TopAltitude > 10000) //This check needs to be done here to prevent planDepartureAltFeet from shifting the below statement.
            {
                planDepartureClimbsHigher = false;
            }

            if (planDepartureClimbsHigher && assignedSid.TopAltitude > planDepartureAltFeet)
            {
                planDepartureAltFeet = assignedSid.TopAltitude;

            }
            else if (!planDepartureClimbsHigher)
            {
                planDepartureAltFeet = assignedSid.TopAltitude;
            }
        }
    }


    public void SetSquawkCode(string departIcao, string destIcao, Phraseology departPhraseology, Phraseology destPhraseology)
    {
        squawkCode = FlightPlanningUtilities.ReturnSquawkCode(departIcao, destIcao, departPhraseology, destPhraseology);
    }
    /// <summary>
    /// Domestic when both ICAO codes start with K, both with C, both with Y, or both share their
    /// first two letters, as EDDF and EDDM do with "ED". Codes shorter than two characters can make
    /// Substring throw ArgumentOutOfRangeException.
    /// </summary>
    public void SetFlightPlanDomesticStatus()
    {
        isDomestic = (planDepartureIcao.Substring(0, 1) == "K" && planDestinationIcao.Substring(0, 1) == "K") || (planDepartureIcao.Substring(0, 1) == "C" && planDestinationIcao.Substring(0, 1) == "C") || (planDepartureIcao.Substring(0, 1) == "Y" && planDestinationIcao.Substring(0, 1) == "Y") || (planDepartureIcao.Substring(0, 2) == planDestinationIcao.Substring(0, 2));

    }
    #endregion

    /// <summary>
    /// The assigned legs, callsign, aircraft type, scenery codes, lockRunwayAssignment,
    /// planHasApproach, planHasGoAroundProcedure, join flags and the ReturnCompletePath cache are
    /// left as they were.
    /// </summary>
    public void ResetFlightPlan()
    {
        planAirlineIcao = string.Empty;
        planFlightNumber = string.Empty;
        planDepartureIcao = string.Empty;
        planDestinationIcao = string.Empty;
        planAlternateIcao = string.Empty;
        doNotTransferToCenter = false;
        holdForRelease = false;
        forceVisualArrival = false;
        planInitialClimbAltFeet = 0;
        planDepartureAltFeet = 0;
        planDepartureClimbsHigher = true;
        planCruiseLevelFeet = string.Empty;
        planOriginTransitionAltitude = string.Empty;
        planDestinationTransitionAltitude = string.Empty;
        planOriginAirportAltitude = 0;
        planDestinationAirportAltitude = 0;
        squawkCode = string.Empty;
        planHasRoute = false;
        planHasSid = false;
        planHasStar = false;
        plannedSid = string.Empty;
        plannedStar = string.Empty;
        plannedSidX = string.Empty;
        plannedStarX = string.Empty;
        firstFixInFp = Waypoint.invalidWaypoint;
        firstRouteFixInFp = Waypoint.invalidWaypoint;
        lastRouteFixInFp = Waypoint.invalidWaypoint;
        tsPlannedApproachTransition = default(TextSpeakPhrase);
        approachNameRaw = string.Empty;
        approachName = default(TextSpeakPhrase);
        planRouteRawWaypoints = new List<RouteRawWaypoint>();
        planRouteRaw = string.Empty;
        planDepartRunway = string.Empty;
        planDestRunway = string.Empty;
    }

}
