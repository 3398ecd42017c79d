/*
 * Parent flight state for pushback, holding data shared by its four substates: pushback positions,
 * start time, engine phase index and start flag. On entry it requires a taxi path to the runway of
 * at least three points, a pushback spline, a known departure runway and a route with a
 * hold-short. Any failure sets hasNoTaxiPath and returns to Parked. On success it caches the
 * pushback positions, sets the injector to pushback and starts at RequestPushbackState. Exit
 * destroys the spline.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace TrafficAI
{
    public class TrafficPushbackState : StateMachineStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.Pushback;

        /// <summary>
        /// Filled only by a successful OnEnter; DoPushbackState reads it to place taxi blockers.
        /// </summary>
        private List<WorldPosition> pushbackPositions;

        private TrafficSplineController splineController => logicController.SplineController;

        /// <summary>
        /// Read-only view, so substates can iterate the positions but not change the list through
        /// it.
        /// </summary>
        public ReadOnlyCollection<WorldPosition> PushbackPositions => pushbackPositions.AsReadOnly();
        /// <summary>
        /// 0 for the first pushback speed phase and 1 for the second; DoPushbackState advances it.
        /// </summary>
        public int StartEngineIndex { get; private set; }
        /// <summary>
        /// Time.time at which the current speed phase started.
        /// </summary>
        public float StartPushbackTime { get; private set; }
        /// <summary>
        /// DoPushbackState sets this on its first tick so blocker setup runs once.
        /// </summary>
        public bool StartPushbackFlag { get; private set; }

        public TrafficPushbackState(TrafficLogicController logicController) : base(logicController)
        {
            subStates.Add(new RequestPushbackState(this, logicController, this));
            subStates.Add(new WaitPushbackInstructionState(this, logicController, this));
            subStates.Add(new RequestWaitTugState(this, logicController, this));
            subStates.Add(new DoPushbackState(this, logicController, this));
        }

        public void SetStateEngineIndex(int index)
        {
            StartEngineIndex = index;
        }

        public void SetPushbackTime(float time)
        {
            StartPushbackTime = time;
        }

        public void SetStartPushbackFlag(bool flag)
        {
            StartPushbackFlag = flag;
        }

        public void ConcludePushbackSubstate()
        {
            logicController.PushFlightState(FlightState.Taxi);
        }

        public override void OnEnter()
        {
            // A false TaxiToRunway or fewer than 3 path points counts as no taxi path. For
            // example, a two-point path goes straight back to Parked.
            if (!splineController.TaxiToRunway || splineController.TaxiPath.Count < 3)
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            var(result, generatedtaxiFollowPath) = splineController.GeneratePushbackSpline();

            if (!result)
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"{aircraft.name} failed to generate pushback spline.");
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            // HACK: This should never happen.
            string departRunway = aircraft.FlightPlan.planDepartRunway;
            if (!CurrentAirport.runwaysById.ContainsKey(departRunway))
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"{aircraft.name} is trying to create path to runway {departRunway} that does not exist at airport {CurrentAirport.icaoId}.");
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            var taxiCalculator = CurrentAirport.airportInstance.Pathing.PathCalculator;
            var currentPos = aircraft.transform.position;

            var closestPointToRunwayLine = CurrentAirport.airportInstance.Pathing.ReturnRunwayPathById(departRunway).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(departRunway, currentPos);

            // Creata path to runway
            var pathResult = taxiCalculator.ReturnTaxiReadback(
                currentPos,
                closestPointToRunwayLine,
                departRunway,
                aircraft.RunwayIdCrossingsIssued.ToList(),
                Pathing.TaxiDirection.Outgoing);

            // Bad path, fail to pushback
            if (!pathResult.targetRunwayHasHoldShort)
            {
                // Only the hold-short result of this route is used here; DoPushbackState plans its
                // own route on entry.
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"{aircraft.name} failed to find hold short node for target runway {departRunway}.");
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            pushbackPositions = generatedtaxiFollowPath;

            // Set AI aircraft to pushback state so we don't shift position before pathing.
            aircraft.AircraftData.TrafficInjector.AircraftToPushbackState(aircraft);
            // Now that we have cached the taxi path, move to pushback substate
            PushSubstate<RequestPushbackState>();
        }

        public override void OnTick()
        {
            if (currentSubstate == null)
            {
                return;
            }

            currentSubstate.OnTick();
        }

        public override void OnExit()
        {
            splineController.DestroySpline();

            // Try to force recalculate, ignore time.
            if (aircraft.AircraftData.InSim)
            {
                // Only aircraft present in the sim get an immediate control check on leaving
                // pushback.
                aircraft.AircraftData.TrafficInjector.TriggerControlCheck(aircraft.AircraftData.SimObjectId);
            }
        }
    }
}
