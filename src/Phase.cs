/// <summary>
/// Flight phases as FlightPlanningUtilities.SetFlightPhase numbers them; any other number is the
/// starter phase.
/// </summary>
public enum Phase
{
    Cruise = 1, Descend = 2, Land = 3
}
