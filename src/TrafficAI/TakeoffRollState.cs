/*
 * Runs the takeoff roll. On entry it builds an outgoing flight spline and stores it on the logic
 * controller, and each tick FlightController.TakeOff flies the aircraft along it.
 */
namespace TrafficAI
{
    public class TakeoffRollState : TrafficLogicStateBase
    {
        public TakeoffRollState(TrafficLogicController logicController) : base(logicController)
        {
        }

        public override void OnEnter()
        {
            logicController.UpdateFlightSpline(FlightSplineGenerator.GenerateFlightSpline(aircraft, Pathing.TaxiDirection.Outgoing));
        }

        public override void OnTick()
        {
            FlightController.TakeOff(aircraft, aircraft.AILogicController.FlightSpline);
        }
    }
}
