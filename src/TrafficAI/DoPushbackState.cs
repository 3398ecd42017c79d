/*
 * Drives the pushback itself once the tug is connected. On entry it plans a route to the departure
 * runway, derives the pushback path from it, then replans from where the pushback ends and
 * reserves that route. Each tick it advances the pushback spline, moves the tug to its disconnect
 * step, and runs the pushback speed profile in two engine phases. It concludes only when spline,
 * tug and speed profile all report done. The start time, engine phase and start flag live on the
 * parent, so they persist across ticks.
 */
using System.Linq;
using UnityEngine;

namespace TrafficAI
{
    public class DoPushbackState : TrafficLogicStateBase
    {
        /// <summary>
        /// Parent state: it holds the shared start flag, start time, engine index and the pushback
        /// positions used as blockers.
        /// </summary>
        private TrafficPushbackState trafficPushbackState;

        private AIAircraftPushbackTugController tugController => logicController.PushbackTugController;
        private TrafficSplineController splineController => logicController.SplineController;

        public DoPushbackState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.trafficPushbackState = trafficPushbackState;
        }

        public override void OnEnter()
        {
            // Get runway name & position
            string departRunway = aircraft.FlightPlan.planDepartRunway;

            // HACK: This should never happen.
            if (!CurrentAirport.runwaysById.ContainsKey(departRunway))
            {
                // Returns without planning or reserving any route.
                return;
            }

            var taxiCalculator = CurrentAirport.airportInstance.Pathing.PathCalculator;
            var currentPos = aircraft.transform.position;

            // The target is the taxi point nearest the aircraft within the extended line of the
            // departure runway.
            var closestPointToRunwayLine = CurrentAirport.airportInstance.Pathing.ReturnRunwayPathById(departRunway).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(departRunway, currentPos);

            // Creata path to runway
            var pathResult = taxiCalculator.ReturnTaxiReadback(
                currentPos,
                closestPointToRunwayLine,
                departRunway,
                aircraft.RunwayIdCrossingsIssued.ToList(),
                Pathing.TaxiDirection.Outgoing);
            var taxiPath = pathResult.taxiPointPath.ToList();

            // Create pushback path
            var pushbackPath = taxiCalculator.CalculatePushbackPath(taxiPath, aircraft);

            // No push back path, just cull back to parked.
            if (pushbackPath == null || pushbackPath.Count == 0)
            {
                // With no pushback segment the aircraft goes back to the Parked flight state
                // instead of pushing.
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            // Replans from the pushback end so the reserved route starts where the aircraft will
            // be after pushing, not at the gate.
            var pushbackEnd = pushbackPath.Last().Position;

            // Calculate new path with new push back start
            pathResult = taxiCalculator.ReturnTaxiReadback(pushbackEnd, closestPointToRunwayLine, string.Empty, aircraft.RunwayIdCrossingsIssued.ToList(), Pathing.TaxiDirection.Outgoing);
            taxiPath = pathResult.taxiPointPath.ToList();

            CurrentAirport.airportInstance.ReservationSystem.RegisterNewReservation(aircraft, taxiPath);
        }

        public override void OnTick()
        {
            // Runs while the flag is false. It stamps the start time used by the speed profile and
            // blocks each pushback position for other taxi traffic.
            if (!trafficPushbackState.StartPushbackFlag)
            {
                trafficPushbackState.SetStartPushbackFlag(true);
                trafficPushbackState.SetPushbackTime(Time.time);

                foreach (var taxiBlockerPos in trafficPushbackState.PushbackPositions)
                {
                    CurrentAirport.airportInstance.TaxiManager.AddTaxiBlocker(aircraft, taxiBlockerPos, false);
                }
            }

            var isPushbackDone = splineController.OnTickPushback();

            // The tug moves to its disconnect step only once the spline is done and the tug
            // reports it is ready.
            if (isPushbackDone && tugController.DoDisconnectReadyFlag)
            {
                tugController.SetPushbackState(AIAircraftPushbackTugController.PushbackState.WaitDisconnectTug);
            }

            var isTugComplete = tugController.IsTugSequenceComplete;

            var taxiComplete = logicController.VelocityController.CalculatePushbackNodalSpeeds(trafficPushbackState.StartPushbackTime, trafficPushbackState.StartEngineIndex);
            // The speed profile runs in two phases keyed by StartEngineIndex. When phase 0
            // finishes, the clock restarts and phase 1 begins, so completing phase 0 never counts
            // as done. Example: phase 0 completes at time 40, StartPushbackTime becomes 40, and
            // the next tick evaluates phase 1 from there.
            if (taxiComplete && trafficPushbackState.StartEngineIndex == 0)
            {
                trafficPushbackState.SetPushbackTime(Time.time);
                trafficPushbackState.SetStateEngineIndex(1);
                taxiComplete = false;
            }

            // Check once more to make sure taxi is done to proceed
            if (taxiComplete && isPushbackDone && isTugComplete)
            {
                trafficPushbackState.ConcludePushbackSubstate();
            }
        }
    }
}
