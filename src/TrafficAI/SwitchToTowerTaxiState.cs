namespace TrafficAI
{
    /// <summary>
    /// Sets flaps, then waits for the tower handoff before tuning tower and waiting for takeoff
    /// clearance.
    /// </summary>
    public class SwitchToTowerTaxiState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        public SwitchToTowerTaxiState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }


        public override void OnTick()
        {
            if (aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.AircraftFlapsSet(aircraft.AircraftData.SimObjectId);
            }
            aircraft.AircraftData.SetIsFlapsSet(true);

            // This if statement will handle case where airport does not have a tower and user doesn't intervene
            if (CurrentAirport.hasTowerFrequency && !Flags.handedOffTower)
            {
                return;
            }

            // Attempt to succeed tuning
            if (logicController.TryTuneTower())
            {
                parentStateMachine.PushSubstate<WaitingForTakeoffClearanceState>();
                return;
            }
        }
    }
}
