/*
 * Descent substate. On entry it sets the Descend phase (removing the aircraft on failure) and,
 * with no tuned controller, tunes Center above 10,000 ft or the approach frequency below. Each
 * tick flies FlightController.Land and pushes LandFlightState once the landing-phase flag is set.
 */
using UnityEngine;

namespace TrafficAI
{
    public class DescendFlightState : TrafficLogicStateBase
    {
          private const float acceleration = 0.1f;
          private IStateMachine parent;
          public DescendFlightState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
          {
               this.parent = parent;
          }
          public override void OnEnter()
          {
               bool success = FlightPlanningUtilities.SetFlightPhase(aircraft, (int) Phase.Descend, logicController.CommonData);
               if (!success) {
                    Debug.LogError($"Aircraft {aircraft.name} was unable to set their flight state. Removing aircraft.");
                    aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft);
                    return;
               }
               if (aircraft.TunedControllerAI)
                    return;
               Frequency frequency = aircraft.AircraftData.Altitude > 10_000 ? Frequency.Center : CurrentAirport.GetApproachFrequencyType();
               logicController.TryTuneController(frequency);
          }
          public override void OnTick()
          {
               // Passes false for the last argument; LandFlightState passes true once it is under
               // 300 ft.
               FlightController.Land(aircraft, aircraft.AILogicController.FlightSpline, false);
               if (aircraft.AircraftStateFlags.isLandingPhase) {
                    parent.PushSubstate<LandFlightState>();
               }
          }
     }
}
