/*
 * Request type carrying only the aircraft given to AtcRequestBase.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class PushbackRequest : AtcRequestBase
    {
        public PushbackRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
