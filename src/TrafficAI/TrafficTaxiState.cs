/*
 * Parent state machine for the Taxi flight state. The constructor registers the taxi substates,
 * and OnTick and OnExit pass control to whichever one is current. On entry, a landing aircraft
 * gets a path to its assigned gate, while a departing aircraft gets a path to its target runway.
 * An aircraft with no gate or no valid runway path is removed instead. A spline is then built,
 * HasBlockers is set so TaxiState clears blockers on its first tick, and the first substate is
 * chosen. TaxiOntoRunway is shared with TaxiState and WaitingForTakeoffClearanceState to signal
 * clearance onto the runway.
 */
using System.Runtime.InteropServices.ComTypes;
using UnityEngine;
using Unity.Mathematics;

namespace TrafficAI
{
    public class TrafficTaxiState : StateMachineStateBase
    {

        public override FlightState FlightState { get; protected set; } = FlightState.Taxi;

        private TrafficSplineController splineController => logicController.SplineController;
        /// <summary>
        /// Read and reset by TaxiState on its first tick, so blocker cleanup runs once per entry.
        /// </summary>
        public bool HasBlockers { get; private set; } = true;

        /// <summary>
        /// Set by WaitingForTakeoffClearanceState once cleared. While true, TaxiState skips
        /// hold-short checks.
        /// </summary>
        public bool TaxiOntoRunway { get; set; }

        public TrafficTaxiState(TrafficLogicController logicController) : base(logicController)
        {
            // The same logicController is shared by every substate, and PushSubstate selects among
            // these instances by type.
            subStates.Add(new TaxiTuneGroundState(this, logicController));
            subStates.Add(new RequestTaxiInstructionsState(this, logicController));
            subStates.Add(new WaitingForTaxiInstructionsState(this, logicController));
            subStates.Add(new TaxiState(this, logicController, this));
            subStates.Add(new SwitchToTowerTaxiState(this, logicController));
            subStates.Add(new WaitingForTakeoffClearanceState(this, logicController, this));
        }

        public void SetHasBlockers(bool value)
        {
            HasBlockers = value;
        }
        
        public void SetTaxiOntoRunway(bool value) 
        {
            TaxiOntoRunway = value;
        }

        public override void OnEnter()
        {
            // Reset on every entry, so a clearance from a previous taxi phase does not carry over.
            TaxiOntoRunway = false;
            
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            if (flags.isLandingPhase)
            {
                GateDetails assignedGate = flags.assignedGate;

                // With no gate, the aircraft returns to WaitingForSpawn and is removed, so no
                // spline or substate is set up.
                if (assignedGate == null)
                {
                    logicController.PushFlightState(FlightState.WaitingForSpawn);
                    aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft, true);
                    return;
                }

                logicController.GeneratePathToGate(assignedGate);

                
                // The aircraft has left the runway, so it is taken out of the runway controller's
                // records.
                logicController.CurrentAirport.airportInstance.RunwayController.CleanupOnAircraftRemoval(aircraft);
            }
            else
            {
                // On failure, the aircraft is removed and the method returns before any spline or
                // substate is created.
                bool validPath = logicController.GenerateTaxiPathToRunway(splineController.RunwayTargetId, true,
                    flags.assignedExtendedThreshold);

                if (validPath == false)
                {
                    aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft, true);
                    Debug.LogError(
                        $"Aircraft {aircraft.name} was unable to generate a taxi path to the runway. Removing aircraft.");
                    return;
                }

                logicController.TryTuneGround();

                // The departure gate is released once the path away from it exists.
                aircraft.AircraftData.TrySetGateUnoccupied();
            }

            splineController.GenerateTaxiSplinePath();

            // Set after path generation, so TaxiState's first tick clears this aircraft's taxi
            // blockers.
            HasBlockers = true;

            // Before the application is ready, the aircraft taxis straight away and the method
            // returns before the injector is notified.
            if (logicController.CommonData.ApplicationReady.Value == false)
            {
                this.PushSubstate<TaxiState>();
                return;
            }

            // Aircraft that already have instructions skip the ground-tuning and request steps.
            if (aircraft.AircraftStateFlags.hasTaxiInstructions)
            {
                this.PushSubstate<TaxiState>();
            }
            else
            {
                PushSubstate<TaxiTuneGroundState>();
            }

            aircraft.AircraftData.TrafficInjector.AircraftToTaxiState(aircraft);
        }

        public override void OnExit()
        {
            if (currentSubstate == null)
            {
                return;
            }
            currentSubstate.OnExit();
        }

        public override void OnTick()
        {
            // No substate is pushed when OnEnter returns early after removing the aircraft.
            if (currentSubstate == null)
            {
                return;
            }

            currentSubstate.OnTick();

        }
    }
}
