/*
 * Builds the controller's "cleared direct" call and the pilot's readback for a fix that has
 * already been agreed on. It also applies the clearance to the aircraft while the script is being
 * generated, not when it is played. If the current waypoint and the requested fix are not both
 * SID, both route or both STAR fixes, the flight path is advanced first. After that, the path
 * index is set from the fix name and the fix id is stored in the aircraft's state flags.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AICommunicationSystem
{
    public class DoDirectToFixScript : ScriptGenerator
    {
        private Waypoint requestFix;

        public DoDirectToFixScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint requestFix) : base(targetAircraft, controllerAI, isProxy)
        {
            this.requestFix = requestFix;
        }

        public override Script GenerateScript()
        {
            CommonData data = ControllerAI.CommonData;
            
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();

            atcComm.transmission.NewPhrase(
                        callsignText + ", roger, cleared direct to " + requestFix.nameId + ".",
                        callsignSpoken + ", roger, cleared direct to " + requestFix.nameSpoken + ".");
                
            // If we are cancelling a SID or STAR then we need to update the path and shift it forward
            Waypoint currentWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;
            
            // Example: the current waypoint is a SID fix and the request is a route fix. None of
            // the three pairs match, so the path is advanced before it is re-indexed. If both are
            // STAR fixes, the path is only re-indexed.
            if (((currentWaypoint.isSid && requestFix.isSid) || (currentWaypoint.isRoute && requestFix.isRoute) || (currentWaypoint.isStar && requestFix.isStar))
                == false)
            {
                WaypointPath waypointPathInstance = TargetAircraft.WaypointPath;
                // The airport passed to AdvanceFlightPath is the flight plan's destination, looked
                // up by its ICAO code.
                Airport airport = ControllerAI.CommonData.AirportData.AirportsByIcao[TargetAircraft.FlightPlan.planDestinationIcao];
                FlightPlanningUtilities.main.AdvanceFlightPath(waypointPathInstance, TargetAircraft, airport, data);
            }
            
            // This runs after any advance, so the index is set on the path that has already been
            // advanced.
            TargetAircraft.WaypointPath.SetIndexFromSampleIdMinusOne(requestFix.nameId);

            // The fix id is recorded here whether or not the path was advanced.
            TargetAircraft.AircraftStateFlags.clearedDirectWaypointId = requestFix.nameId;

            pilotComm = script.NewPilotCommunication();

            action = pilotComm.NewAction(TargetAircraft, data,
                ScriptCommon.acknowledgeInstruction,
                true,
                "",
                "");

            action.transmission.NewPhrase(
                "Cleared direct to " + requestFix.nameId + ", " + callsignText + ".",
                "Cleared direct to " + requestFix.nameSpoken + ", " + callsignSpoken + ".");

            // passOnAnyResponse lets any pilot reply count as the readback, so the exchange cannot
            // stall on wording.
            action.parseEntry.NewEvaluator(true, 0, "",
                    ElementAppendRule.Join)
                .passOnAnyResponse = true;

            return script;
        }
    }
}
