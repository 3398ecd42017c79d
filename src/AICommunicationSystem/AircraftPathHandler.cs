/*
 * Keeps each controlled aircraft's waypoint path moving without speaking; OnEvaluate never returns
 * a script. Per aircraft, in order, it latches STAR entry, lets FlightPlanningUtilities assign a
 * flight path, and regenerates the destination plan once near top of descent or at the end of the
 * route. It then either installs the go-around path through TryPushGoAround or advances to the
 * next waypoint when the current segment is nearly flown. The flags set here,
 * finalDescentPathComplete and hasEnteredStar, are read by the descent handler.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Aircraft Path Handler")]
    public class AircraftPathHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.ControlledAircraft[i];

                // set the hasEnteredStar flag on aircraft if they are going to the next star wp
                if ((!aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) &&
                     aircraft.WaypointPath.CurrentWaypoint.isStar) ||
                    (!aircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint) &&
                     aircraft.WaypointPath.LastWaypoint.isStar))
                {
                    // hasEnteredStar is only ever set to true here, when the current or last
                    // waypoint is a STAR waypoint. Nothing in this method clears it.
                    aircraft.AircraftStateFlags.hasEnteredStar = true;
                }
                
                FlightPlanningUtilities.TryAssignAircraftFlightPath(aircraft);
            
                // destination planning stuff
                var stateFlags = aircraft.AircraftStateFlags;
                var path = aircraft.WaypointPath;
                 // final route down to final plan path
                Waypoint lastInRouteWaypoint = !aircraft.FlightPlan.planHasRoute ? Waypoint.invalidWaypoint :
                    aircraft.FlightPlan.route.ReturnLastWaypointInPath();

                // True for aircraft without a descent instruction that have both a valid last
                // route waypoint and a valid current waypoint. Together with the name match below,
                // it catches an aircraft heading to the route's final fix.
                bool hasShiftedToRoute = !stateFlags.hasDescentInstruction &&
                                         !lastInRouteWaypoint.Equals(Waypoint.invalidWaypoint) &&
                                         !path.CurrentWaypoint.Equals(Waypoint.invalidWaypoint);
                var tod = aircraft.TopOfDescent;
                bool passedTod = false;
                if (tod != null)
                {
                    // Uses a 30-mile margin, 10 more than the descent handler's expect-STAR check,
                    // so the destination plan can be regenerated before that notice is considered.
                    // For example, a ReturnTodDistance of 40 sets passedTod once within 70 miles
                    // of the top of descent.
                    var todDistance = aircraft.ReturnTodDistance(atcAI.Region) + 30;
                    var distance = TransformUtilities.WorldCoordDistanceMilesFloat(tod.worldCoord,
                        aircraft.ReturnAircraftPointAlongPath());
                    passedTod = distance < todDistance;
                }

                // Aircraft whose destination ICAO is not in the airport data get no regeneration,
                // go-around or path advance.
                if (atcAI.CommonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
                {
                    var destinationAirport = atcAI.CommonData.AirportData.AirportsByIcao[aircraft.FlightPlan.planDestinationIcao];
                    // Regeneration happens once per aircraft. finalDescentPathComplete is set true
                    // whether or not RegenerateDestinationPlan succeeded; the success result is
                    // kept in hasChangedDescent.
                    if (!aircraft.AircraftStateFlags.finalDescentPathComplete && 
                        (passedTod || 
                        (hasShiftedToRoute && path.CurrentWaypoint.isRoute && 
                         path.CurrentWaypoint.nameId == lastInRouteWaypoint.nameId)))
                    {
                        bool regenerated = FlightPlanningUtilities.main.RegenerateDestinationPlan(
                            destinationAirport, aircraft, atcAI.CommonData);
                        aircraft.AircraftStateFlags.hasChangedDescent = regenerated;
                        aircraft.AircraftStateFlags.finalDescentPathComplete = true;
                        if (aircraft.IsPlayer)
                            atcAI.TryLockRunwayRegeneration(aircraft);
                    }

                    // if we are going around, push the go around path onto the path
                    if (!TryPushGoAround(aircraft, destinationAirport))
                    {
                        // check if the aircraft is ready to move waypoints, move to the next one
                        if (path.PathNextComplete && path.CurrentSegmentProgress >= .9f)
                        {
                            // The aircraft advances only on a call where no go-around path was
                            // pushed, PathNextComplete is true, and the segment is at least 90%
                            // flown.
                            FlightPlanningUtilities.main.AdvanceFlightPath(path, aircraft,
                                destinationAirport, atcAI.CommonData);
                        }
                    }
                }
            }
            
            return (false, null, null);
        }

        /// <summary>
        /// Returns true only on the call that installs the go-around path; isAssignedGoAroundPath
        /// then keeps later calls returning false, so normal advancing follows the new path. A null
        /// airport returns false without touching the aircraft.
        /// </summary>
        public static bool TryPushGoAround(Aircraft aircraft, Airport airport)
        {
            if (airport == null)
                return false;
            // assign the aircrafts flight plan go around path to the waypoints
            var stateFlags = aircraft.AircraftStateFlags;
            var path = aircraft.WaypointPath;
            if (stateFlags.isGoingAround && !stateFlags.isAssignedGoAroundPath)
            {
                // assign the go around path
                stateFlags.isAssignedGoAroundPath = true;
                path.PopulatePath(aircraft.FlightPlan.goAround.Waypoints);
                // When the approach is not ILS, every approach waypoint in the newly populated
                // go-around path is marked as outside the flight plan and written back into the
                // list by index.
                bool isIls = FlightPlanningUtilities.main.ReturnIsIls(aircraft, airport);
                if (!isIls)
                {
                    for (int i = 0; i < path.Waypoints.Count; i++)
                    {
                        var wp = path.Waypoints[i];
                        if (!wp.isApproach)
                            continue;
                        wp.isInFlightPlan = false;
                        path.Waypoints[i] = wp;
                    }
                }
                return true;
            }
            return false;
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            return null;
        }
    }
}
