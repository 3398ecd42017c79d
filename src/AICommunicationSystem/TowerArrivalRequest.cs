/*
 * Returned by TowerArrivalRequestAction.ReturnRequest; holds only the announcing aircraft.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class TowerArrivalRequest : AtcRequestBase
    {
        public TowerArrivalRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
