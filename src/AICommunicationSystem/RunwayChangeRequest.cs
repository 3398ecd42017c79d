/*
 * Request type holding nothing beyond the aircraft passed to its base.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class RunwayChangeRequest : AtcRequestBase
    {
        public RunwayChangeRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
