/*
 * Returned by TowerDepartureRequestAction.ReturnRequest; holds only the departing aircraft.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class TowerDepartureRequest : AtcRequestBase
    {
        public TowerDepartureRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
