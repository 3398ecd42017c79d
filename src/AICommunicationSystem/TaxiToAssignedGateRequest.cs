/*
 * Request type holding nothing beyond the aircraft passed to its base.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class TaxiToAssignedGateRequest : AtcRequestBase
    {
        public TaxiToAssignedGateRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
