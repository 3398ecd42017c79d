/*
 * Request type carrying only the aircraft given to AtcRequestBase.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class ReadyForDescentRequest : AtcRequestBase
    {
        public ReadyForDescentRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
