/*
 * Final-approach and rollout substate. Entry sets the Land phase (removing the aircraft on
 * failure) and tunes approach if no controller is tuned; exit zeroes speed unless going around.
 * Airborne ticks track height above the field, drop speed instructions below 300 ft and fly the
 * landing. Before clearance they assign a gate once and request arrival from tower; once cleared
 * at the player airport they register with its instance. Ground ticks roll along the spline,
 * brake, pin altitude and work spoilers, reversers and flaps by ground speed.
 */
using UnityEngine;

namespace TrafficAI
{
    public class LandFlightState : TrafficLogicStateBase
    {
          private IStateMachine parent;
          private TaxiReservationSystem reservationSystem => CurrentAirport.airportInstance.ReservationSystem;

          public LandFlightState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
          {
               this.parent = parent;
          }

          public override void OnEnter()
          {
               AircraftStateFlags flags = aircraft.AircraftStateFlags;
               bool success = FlightPlanningUtilities.SetFlightPhase(aircraft, (int) Phase.Land, logicController.CommonData);
               if (!success) {
                    Debug.LogError($"Aircraft {aircraft.name} was unable to set their flight state. Removing aircraft.");
                    aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft);
                    return;
               }
               if (aircraft.TunedControllerAI)
                    return;
               logicController.TryTuneController(CurrentAirport.GetApproachFrequencyType());
          }
          public override void OnExit()
          {
               // During a go-around, speed is kept so the aircraft can climb away instead of
               // stopping.
               if (aircraft.AircraftStateFlags.isGoingAround)
                    return;
               logicController.VelocityController.NullifySpeed();
          }
          public override void OnTick()
          {
               // Height of the CG above the destination field, e.g. 620 ft altitude − 400 ft field
               // − 20 ft CG height = 200.
               float altitudeDelta = aircraft.AircraftData.Altitude - aircraft.FlightPlan.planDestinationAirportAltitude - aircraft.AircraftData.CGHeightFeet;
               aircraft.AircraftData.SetLandingAltitudeDelta(altitudeDelta);
               if (!aircraft.AircraftData.IsOnGround) {
                    // The sim's ground altitude is only queried below 200 ft for an aircraft
                    // present in the sim with a positive object id. Non-positive answers are
                    // ignored.
                    if (altitudeDelta < 200 && aircraft.AircraftData.InSim && aircraft.AircraftData.SimObjectId > 0) {
                         double alt = Singleton<SimConnectServerCommunicator>.main.simConnectBindingWrapper.GetGroundAlt(aircraft.AircraftData.SimObjectId);
                         if (alt > 0) {
                              aircraft.AircraftData.SetSimAltitudeAboveGround((float) alt);
                         }
                    }
                    // Cancel ATC instructions if under 300 feet
                    bool cancelSpeedInstruction = altitudeDelta < 300;
                    // The block flag makes the desired-speed cancellation happen once rather than
                    // every tick.
                    if (!aircraft.AircraftStateFlags.blockSpeedInstructions && cancelSpeedInstruction) {
                         logicController.VelocityController.CancelDesiredSpeed();
                         aircraft.AircraftStateFlags.blockSpeedInstructions = true;
                    }
                    FlightController.Land(aircraft, aircraft.AILogicController.FlightSpline, cancelSpeedInstruction);
                    // Runs while landing without clearance, and only after the tuned controller
                    // has registered the aircraft.
                    if (aircraft.AircraftStateFlags.isLandingPhase && !aircraft.AircraftStateFlags.hasLandingClearance) {
                         if (!aircraft.TunedControllerAI) {
                              return;
                         }
                         if (!aircraft.TunedControllerAI.ReturnAircraftRegistered(aircraft)) {
                              return;
                         }
                         // A null gate leaves gateAssignmentComplete false, so assignment is
                         // retried on the next tick. A successful one rebuilds the spline toward
                         // that gate.
                         if (!aircraft.AircraftStateFlags.gateAssignmentComplete) {
                              Airport destinationAirport = aircraft.ReturnClosestAirport();
                              if(destinationAirport.airportInstance)
                              {
                                   GateDetails gateDetails =
                                        destinationAirport.airportInstance.GateController.AssignGateByPositionTraffic(aircraft,
                                             logicController.CommonData, false, false,
                                             aircraft.FlightPlan.TrafficDestinationParkPosition);
                                   if (gateDetails != null) {
                                        aircraft.AircraftStateFlags.assignedGate = gateDetails;
                                        aircraft.AircraftStateFlags.gateAssignmentComplete = true;
                                        this.logicController.UpdateFlightSpline(
                                             FlightSplineGenerator.GenerateFlightSpline(
                                                  aircraft, Pathing.TaxiDirection.Incoming));
                                   }
                              }
                         }
                         // Reached on every qualifying tick, whether or not a gate was found.
                         logicController.TrySubmitRequestAction<AICommunicationSystem.TowerArrivalRequestAction>();
                    }

                    // Registration needs the player airport, landing clearance, no existing taxi
                    // reservation, a live airport instance and a named destination runway.
                    if (CurrentAirport.isPlayerAirport && aircraft.AircraftStateFlags.isLandingPhase && aircraft.AircraftStateFlags.hasLandingClearance && !reservationSystem.HasReservation(aircraft) &&
                        logicController.CurrentAirport.airportInstance &&
                        !string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway)) {
                         Airport airport = logicController.CurrentAirport;
                         string runway = aircraft.FlightPlan.planDestRunway;
                         airport.airportInstance.Pathing.ReturnRunwayPathById(runway);
                         airport.airportInstance.RegisterAircraft(aircraft);
                         return;
                    }
               } else {
                    // On the ground the aircraft follows the spline in landing mode and stops
                    // using sim ground altitude (-1).
                    FlightController.MoveAlongSplineLanding(aircraft, aircraft.AILogicController.FlightSpline,
                         true);
                    aircraft.AircraftData.SetSimAltitudeAboveGround(-1);
                    // Altitude is pinned to the height derived from the current Y position, and
                    // the sim is forced to 0.
                    float yAssignedAltitude = logicController.ReturnAltitudeFromY();
                    aircraft.AircraftData.SetAltitude(yAssignedAltitude);
                    logicController.VelocityController.Break();
                    if (aircraft.AircraftData.InSim)
                         aircraft.AircraftData.TrafficInjector.AircraftForceAlt(
                              aircraft.AircraftData.SimObjectId, 0);
                    // Deploys above 80 kt and retracts below 60 kt once set, so between the two
                    // nothing changes: 90 kt deploys, and 55 kt then retracts.
                    if (aircraft.AircraftData.GroundSpeedKnots > 80) {
                         if (aircraft.AircraftData.InSim) {
                              aircraft.AircraftData.TrafficInjector.AircraftReversersOn(
                                   aircraft.AircraftData.SimObjectId);
                              aircraft.AircraftData.TrafficInjector.AircraftSpoilersOn(
                                   aircraft.AircraftData.SimObjectId);
                         }

                         aircraft.AircraftData.SetIsSpoilerSet(true);
                    }

                    // The isSpoilerSet check makes the retraction, with flaps, happen once per
                    // deployment.
                    if (aircraft.AircraftData.GroundSpeedKnots < 60 && aircraft.AircraftData.isSpoilerSet) {
                         if (aircraft.AircraftData.InSim) {
                              aircraft.AircraftData.TrafficInjector.AircraftSpoilersOff(
                                   aircraft.AircraftData.SimObjectId);
                              aircraft.AircraftData.TrafficInjector.AircraftFlapsRetract(
                                   aircraft.AircraftData.SimObjectId);
                         }

                         aircraft.AircraftData.SetIsSpoilerSet(false);
                         aircraft.AircraftData.SetIsFlapsSet(false);
                    }
               }
          }
     }
}
