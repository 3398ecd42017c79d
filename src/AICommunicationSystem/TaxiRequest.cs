/*
 * Request type carrying only the aircraft given to AtcRequestBase.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class TaxiRequest : AtcRequestBase
    {
        public TaxiRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
